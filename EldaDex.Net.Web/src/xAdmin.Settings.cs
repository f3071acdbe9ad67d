/*
 * Serves the admin settings screens, which read and write rows of the [sys_config] table.
 * RenderConfigPage branches first on the HTTP method and then on the "at" parameter. POST branches
 * build SQL batches that save the sort order, the system settings, the sender settings or a single
 * config row. GET branches delete a row, change its status, return its cconfig, refresh the SMS
 * balance, sync the license or clear caches, then render the page template with the config list.
 * After a write, caches are refreshed either by config type through ClearConfigCache or with
 * SiteHelper.readConfig("update"). CleanupOldData deletes rows older than a given number of days
 * from the chosen tables and can empty the temp upload folder.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Specialized;

using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.SessionState;

using System.IO;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xAdmin
    {
        /// <summary>
        /// Query values are normalised first: "ct" falls back to "-1", and "cid" and "cstatus" fall
        /// back to "0" when they are missing or fail Common.IsNum. The int.Parse round trip gives
        /// canonical digits, so a "cid" of "007" that passes IsNum becomes "7". The default POST
        /// branch reads these three again from the form.
        /// </summary>
        private static string RenderConfigPage(string action, string adminUid, NameValueCollection pRequest, NameValueCollection pForm)
        {
            string ctype = pRequest["ct"] == null || !Common.IsNum(pRequest["ct"]) ? "-1" : int.Parse(pRequest["ct"]).ToString();
            string cid = pRequest["cid"] == null || !Common.IsNum(pRequest["cid"]) ? "0" : int.Parse(pRequest["cid"]).ToString();
            string cname = Common.ConvertString(pRequest["cname"]);
            // When CheckChar rejects "mt", the theme is "base". It becomes part of the template
            // name action + "_" + theme read near the end.
            string theme = !Common.CheckChar(pRequest["mt"]) ? "base" : Common.ConvertString(pRequest["mt"]);
            string cstatus = pRequest["cstatus"] == null || !Common.IsNum(pRequest["cstatus"]) ? "0" : int.Parse(pRequest["cstatus"]).ToString();

            // sb is only built on the GET path. The POST branches answer through
            // Common.responseMsg instead of through the returned string.
            StringBuilder sb = null;
            MsSQL sql = new MsSQL(SiteHelper.mCode());
            string at = pRequest["at"];
            string strdata = string.Empty;
            string sqlstr = string.Empty;
            // The method is taken from HttpContext.Current and not from pRequest, so pRequest and
            // pForm only supply values.
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                //POST
                switch (at)
                {
                    // "ids" is a comma list, and each id has a matching "order<id>" form field.
                    // With ids "4,9", order4=1 and order9=2, the batch is "update ... corder=1
                    // where cid=4;update ... corder=2 where cid=9;". A non-numeric id or a missing
                    // order field makes int.Parse throw before any SQL runs.
                    case "sorder":
                        string[] ids = pForm["ids"] == null ? null : Common.ConvertString(pForm["ids"]).Split(',');
                        if (ids != null)
                        {
                            for (int i = 0; i < ids.Length; i++)
                            {
                                sqlstr += "update [sys_config] set corder=" + int.Parse(pForm["order" + ids[i]]).ToString() + " where cid=" + int.Parse(ids[i]) + ";";
                            }
                            if (sqlstr != String.Empty)
                            {
                                sql.OpenConnection(SiteHelper.connString());
                                sql.ExecuteSql(sqlstr);
                                sql.CloseConnection();
                            }
                        }
                        Common.responseMsg("0");
                        break;
                    // The host key, client id and license id go to SiteHelper.hostOnlineCheck with
                    // action "hostkey". After that, every general setting is added as its own
                    // update on the ctype=0 row with the matching cname, and all of them run in
                    // one batch.
                    case "system":
                        System.Collections.Specialized.NameValueCollection valpair = new System.Collections.Specialized.NameValueCollection();
                        valpair["action"] = "hostkey";
                        valpair["hostKey"] = pForm["hostkey"];
                        valpair["clientID"] = pForm["clientid"];
                        valpair["licenseID"] = pForm["license_acid"];
                        string hostCheckResult = SiteHelper.hostOnlineCheck(valpair);

                        //General setting
                        strdata = pForm["clientid"];
                        // clientid is written only if it is numeric and is "0" otherwise, so it
                        // needs no quote escaping.
                        strdata = !Common.IsNum(strdata) ? "0" : strdata;
                        sqlstr += "update [sys_config] set cvalue='" + strdata + "' where cname='clientid' and ctype=0;";
                        strdata = Common.ConvertString(pForm["hostkey"]);
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(strdata) + "' where cname='hostkey' and ctype=0;";
                        strdata = Common.ConvertString(pForm["idcname"]);
                        // An empty site name gets a fixed default, and anything over 255
                        // characters is cut to its first 255. The mail and homepage fields below
                        // follow the same rule with their own defaults.
                        if (strdata.Length < 1)
                        {
                            strdata = "IDC System";
                        }
                        else if (strdata.Length > 255)
                        {
                            strdata = strdata.Substring(0, 255);
                        }
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(strdata) + "' where cname='idcname' and ctype=0;";
                        strdata = Common.ConvertString(pForm["idcmail"]);
                        if (strdata == "")
                        {
                            strdata = "service@mail.example";
                        }
                        else if (strdata.Length > 255)
                        {
                            strdata = strdata.Substring(0, 255);
                        }
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(strdata) + "' where cname='idcmail' and ctype=0;";
                        strdata = Common.ConvertString(pForm["idcmobile"]);
                        if (strdata.Length > 255)
                        {
                            strdata = strdata.Substring(0, 255);
                        }
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(strdata) + "' where cname='idcmobile' and ctype=0;";
                        strdata = Common.ConvertString(pForm["apikey"]);
                        if (strdata.Length > 255)
                        {
                            strdata = strdata.Substring(0, 255);
                        }
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(strdata) + "' where cname='apikey' and ctype=0;";
                        strdata = Common.ConvertString(pForm["homepage"]);
                        if (strdata == "")
                        {
                            strdata = "www.vendor.example";
                        }
                        else if (strdata.Length > 255)
                        {
                            strdata = strdata.Substring(0, 255);
                        }
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(strdata) + "' where cname='homepage' and ctype=0;";

                        //Maintenance setting
                        Hashtable ht = new Hashtable();
                        // site_status is stored as a JSON object holding the status and the
                        // trimmed message.
                        ht["status"] = Common.ConvertString(pForm["site_status_status"]);
                        ht["msg"] = Common.ConvertString(pForm["site_status_msg"]).Trim();
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(ht)) + "' where cname='site_status' and ctype=0;";

                        ht = new Hashtable();
                        ht["server"] = Common.ConvertString(pForm["ntp_setting_server"]);
                        // NTP counts as disabled only when the form sends exactly "0", so a
                        // missing field leaves it enabled.
                        ht["enabled"] = pForm["ntp_setting_enabled"] == "0" ? "0" : "1";
                        if (ht["enabled"].ToString() != "0")
                        {
                            // When enabled, the time comes from the configured NTP server and is
                            // shown in server local time. Otherwise the local clock is used.
                            DateTime ntpTime = new Networks(SiteHelper.mCode()).GetNTP(ht["server"].ToString());

                            strdata = ntpTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            strdata = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }

                        // A time string containing 1900-01-01 is treated as a failed NTP lookup
                        // and answered with an error message.
                        if (strdata.IndexOf("1900-01-01") > -1)
                        {
                            SiteHelper.responseMsg("Invalid NTP server", true, null);
                        }

                        ht["time"] = strdata;
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(ht)) + "' where cname='ntp_setting' and ctype=0;";

                        //Access control
                        ht = new Hashtable();
                        // Each checkbox flag is "1" only when the form value is exactly "1".
                        // Anything else, including a missing field, stores "0".
                        ht["vcode_reg_graph"] = pForm["vcode_reg_graph"] == "1" ? "1" : "0";
                        ht["vcode_login_graph"] = pForm["vcode_login_graph"] == "1" ? "1" : "0";
                        ht["vcode_reg_email"] = pForm["vcode_reg_email"] == "1" ? "1" : "0";
                        ht["vcode_reg_sms"] = pForm["vcode_reg_sms"] == "1" ? "1" : "0";
                        ht["vcode_resetps_email"] = pForm["vcode_resetps_email"] == "1" ? "1" : "0";
                        ht["vcode_resetps_sms"] = pForm["vcode_resetps_sms"] == "1" ? "1" : "0";
                        // The captcha length falls back to "5" and the font size to "12" when the
                        // submitted value is not numeric.
                        ht["vcode_length"] = Common.IsNum(pForm["vcode_length"]) ? Common.ConvertString(pForm["vcode_length"]) : "5";
                        ht["vcode_fontsize"] = Common.IsNum(pForm["vcode_fontsize"]) ? Common.ConvertString(pForm["vcode_fontsize"]) : "12";
                        ht["vcode_font"] = Common.ConvertString(pForm["vcode_font"]);
                        ht["vcode_color0"] = Common.ConvertString(pForm["vcode_color0"]);
                        ht["vcode_color1"] = Common.ConvertString(pForm["vcode_color1"]);
                        ht["vcode_color2"] = Common.ConvertString(pForm["vcode_color2"]);
                        ht["vcode_color3"] = Common.ConvertString(pForm["vcode_color3"]);
                        ht["verification_login"] = pForm["verification_login"] == "1" ? "1" : "0";
                        ht["verification_order"] = pForm["verification_order"] == "1" ? "1" : "0";
                        ht["verification_manual"] = pForm["verification_manual"] == "1" ? "1" : "0";
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(ht)) + "'";

                        strdata = Common.ConvertString(pForm["ip_blacklist"]);
                        // Line breaks become "|" separators, so "a\r\nb" becomes "a||b" and then
                        // "a|b". The result is capped at 3900 characters before it is wrapped in
                        // JSON.
                        strdata = strdata.Replace("\r", "|").Replace("\n", "|").Replace("||", "|");
                        if (strdata.Length > 3900)
                        {
                            strdata = strdata.Substring(0, 3900);
                        }
                        ht = new Hashtable();
                        ht["ip_blacklist"] = strdata;
                        sqlstr += ",cconfig='" + EscapeSqlText(JSON.Serialize(ht)) + "' where cname='access_control' and ctype=0;";
                        // Usernames are lowercased and separated by commas. Unlike the IP list,
                        // they are stored as plain text in cconfig and not as JSON.
                        strdata = Common.ConvertString(pForm["username_blacklist"]).ToLower();
                        strdata = strdata.Replace("\r", ",").Replace("\n", ",").Replace(",,", ",");
                        if (strdata.Length > 3900)
                        {
                            strdata = strdata.Substring(0, 3900);
                        }
                        sqlstr += "update [sys_config] set cconfig='" + EscapeSqlText(strdata) + "' where cname='username_blacklist' and ctype=0;";
                        // The whole system batch runs in one ExecuteSql call on one open
                        // connection.
                        sql.OpenConnection(SiteHelper.connString());
                        sql.ExecuteSql(sqlstr);
                        sql.CloseConnection();

                        // As in the sender branch and the SMS balance refresh, readConfig is
                        // called with "update" after the settings rows change.
                        SiteHelper.readConfig("update");
                        Common.responseMsg("0");
                        break;
                    case "sender":
                        //Server
                        ht = new Hashtable();
                        ht["host"] = Common.ConvertString(pForm["smtp_host"]);
                        ht["username"] = Common.ConvertString(pForm["smtp_username"]);
                        ht["password"] = Common.ConvertString(pForm["smtp_password"]);
                        // Non-numeric values fall back to port 25, 5 for numberofsend and a 60
                        // timeout.
                        ht["port"] = Common.IsNum(pForm["smtp_port"]) ? Common.ConvertString(pForm["smtp_port"]) : "25";
                        ht["enablessl"] = pForm["smtp_enablessl"] == "1" ? "1" : "0";
                        ht["numberofsend"] = Common.IsNum(pForm["smtp_numberofsend"]) ? Common.ConvertString(pForm["smtp_numberofsend"]) : "5";
                        ht["timeout"] = Common.IsNum(pForm["smtp_timeout"]) ? Common.ConvertString(pForm["smtp_timeout"]) : "60";
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(ht)) + "' where cname='smtp' and ctype=0;";

                        //Notification
                        ht = new Hashtable();
                        ht["email_service_renew"] = pForm["email_service_renew"] == "1" ? "1" : "0";
                        ht["email_service_del"] = pForm["email_service_del"] == "1" ? "1" : "0";
                        ht["sms_service_renew"] = pForm["sms_service_renew"] == "1" ? "1" : "0";
                        ht["sms_service_del"] = pForm["sms_service_del"] == "1" ? "1" : "0";
                        ht["sms_admin_login"] = pForm["sms_admin_login"] == "1" ? "1" : "0";
                        ht["email_admin_login"] = pForm["email_admin_login"] == "1" ? "1" : "0";
                        strdata = Common.ConvertString(pForm["sms_signature"]);
                        // The SMS signature is cut to its first 6 characters.
                        if (strdata.Length > 6)
                        {
                            strdata = strdata.Substring(0, 6);
                        }

                        ht["sms_signature"] = strdata;
                        sqlstr += "update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(ht)) + "' where cname='notification' and ctype=0;";

                        sql.OpenConnection(SiteHelper.connString());
                        sql.ExecuteSql(sqlstr);
                        sql.CloseConnection();

                        SiteHelper.readConfig("update");
                        Common.responseMsg("0");
                        break;
                    // Any other POST action creates or updates one sys_config row. ctype, cid,
                    // cname and cstatus are read again from the form and replace the query-string
                    // values.
                    default:
                        ctype = pForm["ct"] == null || !Common.IsNum(pForm["ct"]) ? "-1" : int.Parse(pForm["ct"]).ToString();
                        cid = pForm["cid"] == null || !Common.IsNum(pForm["cid"]) ? "0" : int.Parse(pForm["cid"]).ToString();
                        string sname = Common.ConvertString(pForm["sname"]);
                        cname = Common.ConvertString(pForm["cname"]);
                        string cdes = Common.ConvertString(pForm["cdes"]);
                        string cconfig = Common.ConvertString(pForm["cconfig"]);
                        cstatus = pForm["cstatus"] == null || !Common.IsNum(pForm["cstatus"]) ? "0" : int.Parse(pForm["cstatus"]).ToString();
                        string corder = pForm["corder"] == null || !Common.IsNum(pForm["corder"]) ? "0" : int.Parse(pForm["corder"]).ToString();
                        string extfield1 = pForm["extfield1"] == null || !Common.IsNum(pForm["extfield1"]) ? "0" : int.Parse(pForm["extfield1"]).ToString();
                        string extfield2 = pForm["extfield2"] == null || !Common.IsNum(pForm["extfield2"]) ? "0" : int.Parse(pForm["extfield2"]).ToString();
                        // Both names are required. ctype must not be negative, so the "-1" default
                        // is rejected.
                        if (sname == "" || cname == "")
                        {
                            Common.responseMsg("-1|Invalid name");
                        }
                        if (double.Parse(ctype) < 0)
                        {
                            Common.responseMsg("-1|Invalid configuration type");
                        }
                        // Length caps: sname 50, cname 30, cdes 255. A cconfig over 4000
                        // characters is rejected instead of truncated.
                        if (sname.Length > 50)
                        {
                            sname = sname.Substring(0, 50);
                        }
                        if (cname.Length > 30)
                        {
                            cname = cname.Substring(0, 30);
                        }
                        if (cdes.Length > 255)
                        {
                            cdes = cdes.Substring(0, 255);
                        }

                        NameValueCollection cvalueMap = new NameValueCollection();
                        NameValueCollection cconfigMap = new NameValueCollection();
                        string cvalue = "";
                        // The length check applies to the raw "cconfig" field, before any
                        // field-map JSON below replaces it.
                        if (cconfig != string.Empty && cconfig.Length > 4000)
                        {
                            Common.responseMsg("-1|Exceeds the maximum length");
                        }

                        // Three field families fill the maps. A pair such as cname_1=color with
                        // cvalue_1=red gives cconfigMap["color"]="red". config_K=v gives
                        // cconfigMap["K"]=v, and configvalue_K=v gives cvalueMap["K"]=v.
                        // "configvalue_" never matches "config_", because its seventh character is
                        // 'v'. A repeated key keeps the last value set.
                        foreach (string item in pForm.AllKeys)
                        {
                            if (item.StartsWith("cname_"))
                            {
                                // The substring keeps the underscore, so "cname_1" yields "_1",
                                // and "cvalue" + "_1" names the partner field. A cname_ field with
                                // an empty value adds nothing.
                                strdata = item.Substring(item.IndexOf("_"));
                                if (pForm[item] != "")
                                {
                                    strdata = pForm["cvalue" + strdata];
                                    cconfigMap[Common.ConvertString(pForm[item])] = Common.ConvertString(strdata);
                                }

                            }
                            else if (item.StartsWith("config_"))
                            {
                                strdata = item.Substring(item.IndexOf("_") + 1);
                                cconfigMap[Common.ConvertString(strdata)] = Common.ConvertString(pForm[item]);
                            }
                            else if (item.StartsWith("configvalue_"))
                            {
                                strdata = item.Substring(item.IndexOf("_") + 1);
                                cvalueMap[Common.ConvertString(strdata)] = Common.ConvertString(pForm[item]);
                            }
                        }

                        // If any field-map entries exist, their JSON replaces the raw "cconfig"
                        // form value entirely.
                        if (cconfigMap.Count > 0)
                        {
                            cconfig = JSON.Serialize(cconfigMap);
                        }

                        // With no configvalue_ fields, cvalue stays empty, and the update below clears
                        // cvalue.
                        if (cvalueMap.Count > 0)
                        {
                            cvalue = JSON.Serialize(cvalueMap);
                        }

                        sql.OpenConnection(SiteHelper.connString());
                        // A nonzero cid updates the row matching both cid and ctype. Otherwise a
                        // row is inserted and its cid is read back.
                        if (cid != "0")
                        {
                            sql.ExecuteSql("update [sys_config] set sname='" + EscapeSqlText(sname) + "',cname='" + EscapeSqlText(cname) + "',cvalue='" + EscapeSqlText(cvalue) + "',cdes='" + EscapeSqlText(cdes) + "',cconfig='" + EscapeSqlText(cconfig) + "',cstatus=" + cstatus + ",corder=" + corder + ",extfield1=" + extfield1 + ",extfield2=" + extfield2 + " where cid=" + cid + " and ctype=" + ctype + "");
                        }
                        else
                        {
                            sql.ExecuteSql("insert into [sys_config] (sname,cname,cvalue,cdes,ctype,cconfig,cstatus,corder,extfield1,extfield2) values ('" + EscapeSqlText(sname) + "','" + EscapeSqlText(cname) + "','" + EscapeSqlText(cvalue) + "','" + EscapeSqlText(cdes) + "'," + ctype + ",'" + EscapeSqlText(cconfig) + "'," + cstatus + "," + corder + "," + extfield1 + "," + extfield2 + ")");
                            // The read-back takes the highest cid with the same cname and ctype,
                            // so among duplicate names the newest row's id is returned.
                            cid = sql.SingleColValue("select top 1 cid from [sys_config] where cname='" + EscapeSqlText(cname) + "' and ctype=" + ctype + " order by cid desc");
                        }
                        sql.CloseConnection();
                        // The caches tied to this ctype are cleared, and the reply is "0|"
                        // followed by the row id.
                        ClearConfigCache(ctype);
                        Common.responseMsg("0|" + cid);
                        break;
                }
            }
            else
            {
                switch (at)
                {
                    case "del":
                        // Deletion is skipped for cid 0, but "0" is still returned. Type-specific
                        // cleanup runs before the sys_config row is removed.
                        if (cid != "0")
                        {
                            string pathKey = string.Empty;
                            string uploadAction = string.Empty;

                            sql.OpenConnection(SiteHelper.connString());
                            if (ctype == "3")
                            {
                                // A type 3 row is refused while any product_list row references it
                                // as its module.
                                if (sql.SingleColValue("select pid from [product_list] where module=" + cid) != null)
                                {
                                    sql.CloseConnection();
                                    Common.responseMsg("-1|Can not delete modules with product existing");
                                }
                            }
                            else if (ctype == "2" || ctype == "4" || ctype == "10")
                            {

                                // For types 2, 4 and 10, cvalue is JSON. Its "files" value is a
                                // "|"-separated list of DLL base names, and its path key points to
                                // an uploaded folder.
                                string cvalue = sql.SingleColValue("select cvalue from [sys_config] where cid=" + cid + " and ctype=" + ctype + "");
                                pathKey = string.Empty;
                                uploadAction = string.Empty;
                                string[] dllFiles = JSON.GetValue(cvalue, "files").Split('|');

                                // Mapping by type: 2 uses "jspath" with the js_plugin upload
                                // settings, 4 uses "path" with btheme, and 10 uses "path" with
                                // ftheme.
                                if (ctype == "2")
                                {
                                    pathKey = "jspath";
                                    uploadAction = "js_plugin";
                                }
                                else if (ctype == "4")
                                {
                                    pathKey = "path";
                                    uploadAction = "btheme";

                                }
                                else if (ctype == "10")
                                {
                                    pathKey = "path";
                                    uploadAction = "ftheme";
                                }

                                try
                                {
                                    // Backslashes are stripped from the stored path, so a
                                    // JSON-escaped "\/" reads as "/".
                                    strdata = JSON.GetValue(cvalue, pathKey).Replace(@"\", "");
                                    // The folder is deleted recursively, and only when its path
                                    // starts with the upload prefix configured for that action.
                                    if (strdata.StartsWith(SiteHelper.getUploadConfig(uploadAction, "prefix")))
                                    {
                                        strdata = HttpContext.Current.Server.MapPath(strdata);
                                        if (Directory.Exists(strdata))
                                        {
                                            Directory.Delete(strdata, true);
                                        }
                                    }
                                    //Delete dll file
                                    for (int i = 0; i < dllFiles.Length; i++)
                                    {
                                        // Each name maps into the bin folder, so "Foo" becomes
                                        // MapPath("/bin/Foo.dll"). Names whose file does not exist
                                        // are passed over.
                                        strdata = HttpContext.Current.Server.MapPath("/bin/" + dllFiles[i] + ".dll");
                                        if (File.Exists(strdata))
                                        {
                                            File.Delete(strdata);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Any file-system error is reported through
                                    // SiteHelper.responseMsg along with the open sql object.
                                    SiteHelper.responseMsg(e.Message, true, sql);
                                }




                            }
                            else if (ctype == "1")
                            {
                                // For type 1, the reseller_config rows of type 5 named "pmid"
                                // followed by the cid are removed as well.
                                sql.ExecuteSql("delete from [reseller_config] where rctype=5 and rcname='pmid" + cid + "';");
                            }


                            sql.ExecuteSql("delete from [sys_config] where cid=" + cid + " and ctype=" + ctype + "");
                            sql.CloseConnection();

                            ClearConfigCache(ctype);
                        }
                        Common.responseMsg("0");
                        break;
                    case "savecstatus":
                        if (cid != "0")
                        {
                            sql.OpenConnection(SiteHelper.connString());
                            // ctype is read from the row itself instead of the query, so
                            // ClearConfigCache clears the caches for the row's actual type.
                            ctype = sql.SingleColValue("select ctype from [sys_config] where cid=" + cid + "");
                            sql.ExecuteSql("update [sys_config] set cstatus=" + cstatus + " where cid=" + cid);
                            sql.CloseConnection();
                            ClearConfigCache(ctype);
                        }
                        Common.responseMsg("0");
                        break;
                    case "getconfig":
                        if (cid != "0")
                        {
                            sql.OpenConnection(SiteHelper.connString());
                            // strdata stays empty when cid is 0, so the reply is then an empty
                            // string.
                            strdata = sql.SingleColValue("select cconfig from [sys_config] where cid=" + cid + (" and ctype=" + ctype + ""));
                            // UnConvertString is applied and newlines are removed before cconfig
                            // is sent back.
                            strdata = Common.UnConvertString(strdata).Replace("\n", "");
                            sql.CloseConnection();
                        }
                        Common.responseMsg(strdata);
                        break;
                    case "updatesmsc":
                        // Random.Next(1, 11) picks a host number from 1 to 10, because the upper
                        // bound is exclusive.
                        string posturl = "https://vs" + new Random().Next(1, 11).ToString() + ".vendor.example/app.aspx?c=sms";
                        NameValueCollection postdata = new NameValueCollection();
                        postdata["clientid"] = SiteHelper.readConfig("clientid");
                        postdata["hostkey"] = SiteHelper.readConfig("hostkey");
                        postdata["action"] = "getbalance";
                        string reply = new Networks(SiteHelper.mCode()).PostData(posturl, postdata, "utf-8");
                        // Only a numeric reply is saved as the "sms" cvalue. The reply is returned
                        // to the caller either way.
                        if (Common.IsNum(reply))
                        {
                            sql.OpenConnection(SiteHelper.connString());
                            sql.ExecuteSql("update [sys_config] set cvalue='" + reply + "' where cname='sms'");
                            sql.CloseConnection();
                            SiteHelper.readConfig("update");
                        }
                        Common.responseMsg(reply);
                        break;
                    case "licensesync":
                        SiteHelper.acsyn();
                        break;

                    case "clear_cache":
                        // ClearConfigCache always returns "0", so that is the reply.
                        Common.responseMsg(ClearConfigCache(ctype));
                        break;
                }
                // Once the switch has run, including when "at" is missing or unmatched, the page
                // template is loaded and filled in.
                sb = new StringBuilder(SiteHelper.readTP("admin_system", action + "_" + theme));
                sql.OpenConnection(SiteHelper.connString());
                string clist = Ajax.getAjax("config", "0", true, true, false, "0", "", "0", sql);
                sql.CloseConnection();

                // The placeholders take the config list, the current server time and "1" or "0"
                // from SiteHelper.ntpIsMatch.
                sb.Replace("{$eldadex_cList}", clist)
    .Replace("{$eldadex_serverTime}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                .Replace("{$eldadex_ntpIsMatch}", SiteHelper.ntpIsMatch() ? "1" : "0");
            }



            return sb.ToString();

        }

        /// <summary>
        /// Clears the named caches for a config type. Type 2 clears js_plugin. Type 3 clears
        /// js_plugin and module. Type 4 clears css, tp_backend and config. Type 10 clears config
        /// and tp_frontend. Types 6, 7 and 8 clear menu. Any other type clears nothing, and the
        /// result is always "0".
        /// </summary>
        private static string ClearConfigCache(string ctype)
        {
            switch (ctype)
            {
                case "2":
                    ClearCache("js_plugin");
                    break;
                case "3":
                    ClearCache("js_plugin");
                    ClearCache("module");
                    break;
                case "4":
                    ClearCache("css");
                    ClearCache("tp_backend");
                    ClearCache("config");
                    break;
                case "10":
                    ClearCache("config");
                    ClearCache("tp_frontend");
                    break;
                case "6":
                case "7":
                case "8":
                    ClearCache("menu");
                    break;
            }
            return "0";
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, so "it's"
        /// becomes "it''s". A null value gives an empty string.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? string.Empty : value.Replace("'", "''");
        }
        /// <summary>
        /// On POST, "cdt" names the data kinds to clean and "cdays" sets their age. Rows older than
        /// now minus cdays are deleted, and every statement for the selected kinds runs in one
        /// batch.
        /// </summary>
        private static string CleanupOldData(string action, string adminUid, NameValueCollection pRequest, NameValueCollection pForm)
        {
            StringBuilder sb = new StringBuilder(SiteHelper.readTP("admin_system", action));
            MsSQL sql = new MsSQL(SiteHelper.mCode());

            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                string cdt = Common.ConvertString(pForm["cdt"]);
                // A missing or non-numeric day count becomes 0 and is rejected along with any
                // value under 1.
                int cdays = pForm["cdays"] == null || !Common.IsNum(pForm["cdays"]) ? 0 : int.Parse(pForm["cdays"]);
                if (cdays < 1)
                {
                    Common.responseMsg("-1|The number of days for data cleaning up can not be less than 1");
                }

                if (cdt != "")
                {
                    DateTime dt = DateTime.Now.AddDays(-cdays);
                    // Wrapping the list in commas makes each check match a whole token. For
                    // "plog", cdt becomes ",plog,", which contains ",plog," but not ",log,".
                    cdt = "," + cdt + ",";
                    string sqlstr = string.Empty;

                    if (cdt.IndexOf(",log,") > -1)
                    {
                        // dt.ToString("s") is the ISO 8601 form (yyyy-MM-ddTHH:mm:ss), which the
                        // database reads the same whatever the server's culture.
                        sqlstr += "delete from [log_list] where ltime<'" + dt.ToString("s") + "';";
                    }
                    if (cdt.IndexOf(",mail,") > -1)
                    {
                        // mail_list stores its time as an integer, so the cutoff is converted with
                        // Common.convertTime2Int instead of being formatted as text.
                        sqlstr += "delete from [mail_list] where mtime<" + Common.convertTime2Int(dt) + ";";
                    }

                    if (cdt.IndexOf(",ticket,") > -1)
                    {
                        sqlstr += "delete from [ticket_list] where ttime<'" + dt.ToString("s") + "';";
                    }

                    if (cdt.IndexOf(",plog,") > -1)
                    {
                        // Payment rows of types 4 to 7 are kept whatever their age.
                        sqlstr += "delete from [pay_list] where ptime<'" + dt.ToString("s") + "' and ptype not in (4,5,6,7);";
                    }

                    if (cdt.IndexOf(",referral,") > -1)
                    {
                        // Only referral rows with rstatus 1 are removed.
                        sqlstr += "delete from [referral_pay] where rstatus=1 and rtime<'" + dt.ToString("s") + "';";
                    }

                    if (sqlstr != "")
                    {
                        // A log row is added only when at least one table was selected. adminUid
                        // is written as the uid.
                        sqlstr += "insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus) values (" + adminUid + ",0,-1,0,'清理系统数据：" + EscapeSqlText(cdt) + "',1);";
                        sql.OpenConnection(SiteHelper.connString());
                        sql.ExecuteSql(sqlstr);
                        // The tracker entry is written on the same connection, after the batch and
                        // before the connection closes.
                        InsertTrackerLog(adminUid, "0", "Clear Date " + dt.ToString() + " Logs: " + cdt, sql);
                        sql.CloseConnection();
                    }

                    //Clear tempfiles
                    if (cdt.IndexOf(",tempfiles,") > -1)
                    {

                        // The temp folder is deleted with its contents and then recreated, so it
                        // exists and is empty afterwards. This step does not depend on whether any
                        // table was selected.
                        string strdata = HttpContext.Current.Server.MapPath(SiteHelper.getUploadConfig("get_temp_dir", "prefix"));
                        if (Directory.Exists(strdata))
                        {
                            Directory.Delete(strdata, true);
                        }
                        Directory.CreateDirectory(strdata);
                    }

                }
                Common.responseMsg("0");



            }

            // On GET this returns the cleanup page template. POST answers through
            // Common.responseMsg.
            return sb.ToString();
        }






    }
}
