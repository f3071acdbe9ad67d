using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Web;
using EldaDex.Net.Lib;
namespace EldaDex.Net.Web
{
    public partial class xAdmin
    {
        private static string RenderModulesPage(string moduleTag, string userId, NameValueCollection pForm, NameValueCollection pQuery)
        {
            string text5 = ((pForm["mt"] == null) ? "" : pForm["mt"]);
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            string text4 = "3";
            string text6 = string.Empty;
            // Parsing and reformatting sends only a canonical integer on to the SQL text, so "007"
            // becomes "7". A missing or non-numeric cid becomes "0", which means no cid filter.
            string cid = (Common.IsNum(pForm["cid"]) ? int.Parse(pForm["cid"]).ToString() : "0");
            int page = (Common.IsNum(pForm["page"]) ? int.Parse(pForm["page"]) : 1);
            int pageCount = 1;
            string text2 = ((pForm["at"] == null) ? "" : pForm["at"]);
            string text3 = ((pForm["subaction"] == null) ? "" : pForm["subaction"].ToString());
            string value2;
            string extData;
            string title;
            string text8;
            // Maps the module type to its sys_config ctype: payment is 1, plugin is 2, and product
            // or anything else is 3.
            if (text5 != null)
            {
                if (!(text5 == "payment"))
                {
                    if (!(text5 == "plugin"))
                    {
                        if (text5 == "product")
                        {
                            text4 = "3";
                        }
                    }
                    else
                    {
                        text4 = "2";
                    }
                }
                else
                {
                    text4 = "1";
                }
            }
            StringBuilder stringBuilder = null;
            if (text2 != "")
            {
                if (text2 == "payment_config")
                {
                    NameValueCollection nameValueCollection = new NameValueCollection();
                    nameValueCollection["action"] = "admin_payment_config";
                    nameValueCollection["pmid"] = cid;
                    nameValueCollection["subaction"] = text3;
                    text8 = xModules.Action("getPaymentResponse", nameValueCollection);
                    // A reply starting with "-1|" is an error. Its text is wrapped in a script
                    // that writes it into the page, and apostrophes become backticks so the
                    // message cannot end the single-quoted script string early.
                    if (text8.StartsWith("-1|") && text3 == "load_param")
                    {
                        text8 = "$('#paymentDescription').html('<strong style=\"color:#ff0000;\">" + text8.Substring(3).Replace("'", "`") + "</strong>');";
                    }
                    Common.responseMsg(text8);
                }
                else if (text2 == "module_config")
                {
                    NameValueCollection nameValueCollection2 = new NameValueCollection();
                    nameValueCollection2["action"] = "admin_module_config";
                    nameValueCollection2["moduleID"] = cid;
                    nameValueCollection2["subaction"] = text3;
                    nameValueCollection2["userID"] = userId;
                    text8 = xModules.Action("getModuleResponse", nameValueCollection2);
                    // Module errors are wrapped only for load_param and custom_param. For any
                    // other subaction the raw "-1|" reply is sent.
                    if (text8.StartsWith("-1|"))
                    {
                        string text9 = text3;
                        if (text9 != null)
                        {
                            if (!(text9 == "load_param"))
                            {
                                if (text9 == "custom_param")
                                {
                                    text8 = "$('#suwin').html('<p style=\"color:#ff0000;padding-top:20px;\">" + text8.Substring(3).Replace("'", "`") + "</p>');";
                                }
                            }
                            else
                            {
                                text8 = "$('#moduleDescription').html('<strong style=\"color:#ff0000;\">" + text8.Substring(3).Replace("'", "`") + "</strong>');";
                            }
                        }
                    }
                    Common.responseMsg(text8);
                }
            }
            // Template key is moduleTag, an underscore, then the module type. An unknown type
            // still loads a template but fills no placeholders.
            stringBuilder = new StringBuilder(SiteHelper.readTP("admin_modules", moduleTag + "_" + text5));
            if (text5 == "product")
            {
                msSQL.OpenConnection(SiteHelper.connString());
                value2 = "ctype=" + text4;
                // cname is filtered only as a number. Zero, or a non-numeric value, adds no cname
                // condition.
                string text7 = (Common.IsNum(pForm["cname"]) ? int.Parse(pForm["cname"]).ToString() : "0");
                if (!Common.IsNum(text7))
                {
                    text7 = "0";
                }
                if (text7 != "0")
                {
                    value2 = "cname='" + text7 + "' and " + value2;
                }
                if (cid != "0")
                {
                    value2 = "cid=" + cid + " and " + value2;
                }
                int num = int.Parse(msSQL.SingleColValue("select count(cid) from [sys_config] where " + value2));
                if (num > 0)
                {
                    int pageSize = 10;
                    if (num > 10)
                    {
                        // Ceiling division. For example, 25 rows with a page size of 10 gives
                        // (25+9)/10 = 3 pages. With 10 rows or fewer, pageCount stays 1.
                        pageCount = (num + pageSize - 1) / pageSize;
                    }
                    // The requested page is clamped into 1..pageCount, so a page number beyond the
                    // end shows the last page.
                    if (page < 1)
                    {
                        page = 1;
                    }
                    else if (page > pageCount)
                    {
                        page = pageCount;
                    }
                    SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs(pageSize, page, "cid,sname,cname,cstatus", "sys_config", value2, "cid", "desc");
                    while (sqlDataReader.Read())
                    {
                        // Column {2} (cname) fills both the ptype cell and the mbtn cell.
                        text6 += string.Format("<tr id=\"tr{0}\"><td>{0}</td><td>{1}</td><td class=\"ct\" name=\"ptype\">{2}</td><td class=\"ct\" name=\"cstatus\">{3}</td><td class=\"ct\" name=\"mbtn\">{2}</td></tr>", sqlDataReader.GetInt32(0).ToString(), sqlDataReader.GetString(1), sqlDataReader.GetString(2), sqlDataReader.GetInt32(3).ToString());
                    }
                    sqlDataReader.Close();
                }
                // The row stores a remote and a local version per package type. The page gets "1"
                // when they differ and "0" when they match, including when both are absent.
                extData = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                if (JSON.GetValue(extData, "module_product") != JSON.GetValue(extData, "local_module_product"))
                {
                    extData = "1";
                }
                else
                {
                    extData = "0";
                }
                msSQL.CloseConnection();
                title = ListPackageFolders("modules/product");
                stringBuilder.Replace("{$eldadex_list}", text6).Replace("{$eldadex_updates}", extData).Replace("{$eldadex_tc}", num.ToString())
                    .Replace("{$eldadex_pc}", pageCount.ToString())
                    .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + moduleTag + "&cname=" + text7 + "&mt=" + text5 + "&page=$page", page, pageCount))
                    .Replace("{$eldadex_moduleList}", title);
            }
            else if (text5 == "payment")
            {
                msSQL.OpenConnection(SiteHelper.connString());
                SqlDataReader sqlDataReader2 = msSQL.ExecuteSqlRs("select cid,sname,cname,cvalue,cstatus,corder,extfield2 from [sys_config] where ctype=" + text4 + " order by corder asc,cid desc");
                text6 = JSON.SqlDataReaderToJson(sqlDataReader2);
                sqlDataReader2.Close();
                extData = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                if (JSON.GetValue(extData, "module_payment") != JSON.GetValue(extData, "local_module_payment"))
                {
                    extData = "1";
                }
                else
                {
                    extData = "0";
                }
                msSQL.CloseConnection();
                title = ListPackageFolders("modules/payment");
                stringBuilder.Replace("{$eldadex_paymentList}", text6).Replace("{$eldadex_moduleList}", title).Replace("{$eldadex_updates}", extData);
            }
            else if (text5 == "plugin")
            {
                msSQL.OpenConnection(SiteHelper.connString());
                value2 = "ctype=" + text4;
                if (cid != "0")
                {
                    value2 = "cid=" + cid + " and " + value2;
                }
                int num3 = int.Parse(msSQL.SingleColValue("select count(cid) from [sys_config] where " + value2));
                if (num3 > 0)
                {
                    int pageSize2 = 10;
                    if (num3 > 10)
                    {
                        pageCount = (num3 + pageSize2 - 1) / pageSize2;
                    }
                    if (page < 1)
                    {
                        page = 1;
                    }
                    else if (page > pageCount)
                    {
                        page = pageCount;
                    }
                    SqlDataReader sqlDataReader3 = msSQL.ExecuteSqlRs(pageSize2, page, "cid,sname,cstatus,corder", "sys_config", value2, "cid", "corder", "asc,cid desc");
                    while (sqlDataReader3.Read())
                    {
                        text6 += string.Format("<tr id=\"tr{0}\"><td class=\"ct\" name=\"id\">{0}</td><td>{1}</td><td class=\"ct\" name=\"status\">{2}</td><td class=\"ct\" name=\"order\">{3}</td><td class=\"ct\" name=\"mbtn\"></td></tr>", sqlDataReader3.GetInt32(0).ToString(), sqlDataReader3.GetString(1), sqlDataReader3.GetInt32(2).ToString(), sqlDataReader3.GetInt32(3).ToString());
                    }
                    sqlDataReader3.Close();
                }
                extData = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                if (JSON.GetValue(extData, "js_plugin") != JSON.GetValue(extData, "local_js_plugin"))
                {
                    extData = "1";
                }
                else
                {
                    extData = "0";
                }
                msSQL.CloseConnection();
                title = ListPackageFolders("js_plugin");
                stringBuilder.Replace("{$eldadex_list}", text6).Replace("{$eldadex_moduleList}", title).Replace("{$eldadex_updates}", extData).Replace("{$eldadex_tc}", num3.ToString())
                    .Replace("{$eldadex_pc}", pageCount.ToString())
                    .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + moduleTag + "&&mt=" + text5 + "&page=$page", page, pageCount));
                text8 = "js_plugin";
                stringBuilder.Replace("{$eldadex_upload_action}", text8).Replace("{$eldadex_dir_prefix}", SiteHelper.getUploadConfig(text8, "prefix")).Replace("{$eldadex_file_exts}", SiteHelper.getUploadConfig(text8, "exts"));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns a JSON object that describes each subfolder of /files/&lt;folder&gt;.
        /// Directory.GetDirectories throws if that folder does not exist.
        /// </summary>
        private static string ListPackageFolders(string folder)
        {
            string[] directories = Directory.GetDirectories(HttpContext.Current.Server.MapPath("/files/" + folder));
            string text = string.Empty;
            string text2 = string.Empty;
            Hashtable hashtable = new Hashtable();
            foreach (string directory in directories)
            {
                // The default key and name are the last folder segment, and the default version is
                // "1.0".
                text = directory.Substring(directory.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                Hashtable hashtable2 = new Hashtable();
                hashtable2["name"] = text;
                hashtable2["version"] = "1.0";
                // The path starts at the last "\files\" and uses forward slashes with a trailing
                // slash. For example, "D:\site\files\modules\payment\abc" becomes
                // "/files/modules/payment/abc/".
                hashtable2["path"] = directory.Substring(directory.LastIndexOf(Path.DirectorySeparatorChar + "files" + Path.DirectorySeparatorChar)).Replace("\\", "/") + "/";
                // When details.cs exists, its content is read as JSON. Its tag, name and version
                // replace the defaults, and two folders with the same tag leave only the later one
                // in the result.
                text2 = Path.Combine(directory, "details.cs");
                if (File.Exists(text2))
                {
                    text2 = File.ReadAllText(text2, Encoding.UTF8);
                    text = JSON.GetValue(text2, "tag");
                    hashtable2["name"] = JSON.GetValue(text2, "name");
                    hashtable2["version"] = JSON.GetValue(text2, "version");
                }
                hashtable[text] = hashtable2;
            }
            return JSON.Serialize(hashtable);
        }

        private static string RenderBackendThemes(string moduleTag, NameValueCollection pForm, NameValueCollection pQuery)
        {
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            string ctype = "4";
            string text = ((pForm["at"] == null) ? "" : pForm["at"]);
            StringBuilder stringBuilder = null;
            string json = string.Empty;
            if (text == "setting")
            {
                // Any value other than "1" turns the backend cache off.
                string text2 = ((pForm["backend_cache"] == "1") ? "1" : "0");
                json = SiteHelper.readConfig("tp_path");
                // The whole tp_path object is read, one key is changed, and all of it is written
                // back, so its other keys keep their values.
                System.Collections.Hashtable hashtable = (System.Collections.Hashtable)JSON.Deserialize(json);
                hashtable["backend_cache"] = text2;
                msSQL.OpenConnection(SiteHelper.connString());
                msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(hashtable)) + "' where cname='tp_path' and ctype=0");
                msSQL.CloseConnection();
                // Clears the cached config so that later reads see the new tp_path.
                ClearCache("config");
                Common.responseMsg("0");
            }
            else
            {
                if (text == "active")
                {
                    string text3 = (Common.IsNum(pForm["id"]) ? int.Parse(pForm["id"]).ToString() : "0");
                    json = SiteHelper.readConfig("tp_path");
                    System.Collections.Hashtable hashtable = (System.Collections.Hashtable)JSON.Deserialize(json);

                    msSQL.OpenConnection(SiteHelper.connString());
                    json = msSQL.SingleColValue("select cvalue from [sys_config] where cid=" + text3 + " and ctype=" + ctype);
                    // Backslashes are removed from the stored path before the prefix check and
                    // before it is saved as the backend theme path.
                    string text4 = JSON.GetValue(json, "path").Replace("\\", "");
                    // Only a path that starts with the btheme upload prefix is accepted. Any other
                    // path leaves the settings untouched, but the reply is still "0".
                    if (text4.StartsWith(SiteHelper.getUploadConfig("btheme", "prefix")))
                    {
                        hashtable["backend"] = text4;
                        hashtable["backend_theme_id"] = text3;
                        hashtable["backend_theme_key"] = JSON.GetValue(json, "lkey");
                        // The three statements run as one batch in this order: save tp_path, mark
                        // every ctype 4 theme inactive, then mark only the chosen one active, so
                        // at most one backend theme row ends with cstatus 1.
                        msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(hashtable)) + "' where cname='tp_path' and ctype=0;update [sys_config] set cstatus=0 where ctype=" + ctype + ";update [sys_config] set cstatus=1 where cid=" + text3 + ";");
                        ClearConfigCache(ctype);
                    }
                    msSQL.CloseConnection();
                    Common.responseMsg("0");
                }
                else
                {
                    stringBuilder = new StringBuilder(SiteHelper.readTP("admin_theme", moduleTag));
                    string text5 = "btheme";
                    msSQL.OpenConnection(SiteHelper.connString());
                    System.Data.SqlClient.SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select cid,sname,cname,cvalue,cdes,cstatus,extfield1,extfield2,corder from [sys_config] where ctype=" + ctype + " order by corder asc");
                    string text6 = JSON.SqlDataReaderToJson(sqlDataReader);
                    sqlDataReader.Close();
                    string value = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                    if (JSON.GetValue(value, text5) != JSON.GetValue(value, "local_" + text5))
                    {
                        value = "1";
                    }
                    else
                    {
                        value = "0";
                    }
                    msSQL.CloseConnection();
                    stringBuilder.Replace("{$eldadex_themeList}", text6).Replace("{$eldadex_updates}", value);
                    stringBuilder.Replace("{$eldadex_upload_action}", text5).Replace("{$eldadex_dir_prefix}", SiteHelper.getUploadConfig(text5, "prefix")).Replace("{$eldadex_file_exts}", SiteHelper.getUploadConfig(text5, "exts"));
                }
            }
            return stringBuilder.ToString();
        }

        private static string RenderFrontendThemes(string moduleTag, NameValueCollection pForm, NameValueCollection pQuery)
        {
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            string ctype = "10";
            string text = ((pForm["at"] == null) ? "" : pForm["at"]);
            StringBuilder stringBuilder = null;
            string json = string.Empty;
            if (text == "setting")
            {
                string text2 = ((pForm["frontend_cache"] == "1") ? "1" : "0");
                // A non-numeric homepage mode is stored as "0".
                string text3 = (Common.IsNum(pForm["homepage_url_mode"]) ? int.Parse(pForm["homepage_url_mode"]).ToString() : "0");
                string text4 = Common.ConvertString(pForm["homepage_url_url"]);
                json = SiteHelper.readConfig("tp_path");
                System.Collections.Hashtable hashtable = (System.Collections.Hashtable)JSON.Deserialize(json);
                hashtable["frontend_cache"] = text2;
                msSQL.OpenConnection(SiteHelper.connString());
                // tp_path is saved first, then homepage_url is replaced as a new object holding
                // only mode and url.
                msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(hashtable)) + "' where cname='tp_path' and ctype=0");
                hashtable = new System.Collections.Hashtable();
                hashtable["mode"] = text3;
                hashtable["url"] = text4;
                msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(hashtable)) + "' where cname='homepage_url' and ctype=0");
                msSQL.CloseConnection();
                ClearCache("config");
                Common.responseMsg("0");
            }
            else
            {
                if (text == "active")
                {
                    string text5 = (Common.IsNum(pForm["id"]) ? int.Parse(pForm["id"]).ToString() : "0");
                    // An id of 0, which is also what a missing or non-numeric id becomes, skips
                    // the whole switch and replies "0".
                    if (text5 != "0")
                    {
                        json = SiteHelper.readConfig("tp_path");
                        System.Collections.Hashtable hashtable = (System.Collections.Hashtable)JSON.Deserialize(json);

                        msSQL.OpenConnection(SiteHelper.connString());
                        json = msSQL.SingleColValue("select cvalue from [sys_config] where cid=" + text5 + " and ctype=" + ctype);
                        string text6 = JSON.GetValue(json, "path").Replace("\\", "");
                        if (text6.StartsWith(SiteHelper.getUploadConfig("ftheme", "prefix")))
                        {
                            hashtable["frontend_theme_id"] = text5;
                            hashtable["frontend_theme_key"] = JSON.GetValue(json, "lkey");
                            hashtable["frontend"] = text6;
                            // Backslashes and ".." are stripped from the pages value before it is
                            // saved, so "..\\html" becomes "html".
                            hashtable["frontend_pages"] = JSON.GetValue(json, "pages").Replace("\\", "").Replace("..", "");
                            // Same batch order as the backend switch: save tp_path, clear cstatus
                            // on every ctype 10 row, then set it on the chosen row, leaving one
                            // active frontend theme.
                            msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(hashtable)) + "' where cname='tp_path' and ctype=0;update [sys_config] set cstatus=0 where ctype=" + ctype + ";update [sys_config] set cstatus=1 where cid=" + text5 + ";");
                            ClearConfigCache(ctype);
                        }
                        msSQL.CloseConnection();
                    }
                    Common.responseMsg("0");
                }
                else
                {
                    stringBuilder = new StringBuilder(SiteHelper.readTP("admin_theme", moduleTag));
                    string text7 = "ftheme";
                    msSQL.OpenConnection(SiteHelper.connString());
                    // Frontend themes are listed in cid order, while backend themes use corder.
                    System.Data.SqlClient.SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select cid,sname,cname,cvalue,cdes,cstatus,extfield2 from [sys_config] where ctype=" + ctype + " order by cid asc");
                    string text8 = JSON.SqlDataReaderToJson(sqlDataReader);
                    sqlDataReader.Close();
                    string value = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                    if (JSON.GetValue(value, text7) != JSON.GetValue(value, "local_" + text7))
                    {
                        value = "1";
                    }
                    else
                    {
                        value = "0";
                    }
                    msSQL.CloseConnection();
                    stringBuilder.Replace("{$eldadex_themeList}", text8).Replace("{$eldadex_updates}", value);
                    stringBuilder.Replace("{$eldadex_upload_action}", text7).Replace("{$eldadex_dir_prefix}", SiteHelper.getUploadConfig(text7, "prefix")).Replace("{$eldadex_file_exts}", SiteHelper.getUploadConfig(text7, "exts"));
                }
            }
            return stringBuilder.ToString();
        }

        private static void ProcessMarketRequest(string moduleTag, NameValueCollection pForm, NameValueCollection pQuery)
        {
            string text = ((pForm["subaction"] == null) ? "" : pForm["subaction"]);
            string text2 = (Common.IsNum(pForm["type"]) ? pForm["type"] : "1");
            string text3 = "10";
            string text4 = "";
            string text5 = text2;
            // Market type maps to a sys_config ctype and an update key: 1 ftheme/10, 2 btheme/4, 3
            // js_plugin/2, 4 module_payment/1, 5 module_product/3. Any other value keeps ctype 10
            // with an empty key.
            if (text5 != null)
            {
                if (!(text5 == "1"))
                {
                    if (!(text5 == "2"))
                    {
                        if (!(text5 == "3"))
                        {
                            if (!(text5 == "4"))
                            {
                                if (text5 == "5")
                                {
                                    text3 = "3";
                                    text4 = "module_product";
                                }
                            }
                            else
                            {
                                text3 = "1";
                                text4 = "module_payment";
                            }
                        }
                        else
                        {
                            text3 = "2";
                            text4 = "js_plugin";
                        }
                    }
                    else
                    {
                        text3 = "4";
                        text4 = "btheme";
                    }
                }
                else
                {
                    text3 = "10";
                    text4 = "ftheme";
                }
            }
            string text6 = string.Empty;
            NameValueCollection nameValueCollection = new NameValueCollection();
            if (text == "cat")
            {
                // Only the value "1" acknowledges updates. Anything else leaves the stored
                // versions unchanged.
                string text7 = (Common.IsNum(pForm["updates"]) ? pForm["updates"] : "0");
                nameValueCollection["type"] = text2;
                nameValueCollection["action"] = text;
                text6 = NotAvailable("market", nameValueCollection);
                // The flag is acknowledged only when the caller sends updates=1 and the type
                // mapped to a known package key. For an unmapped type the key stays empty and this
                // is skipped.
                if (text7 == "1" && text4 != "")
                {
                    MsSQL msSQL = new MsSQL(SiteHelper.mCode());
                    msSQL.OpenConnection(SiteHelper.connString());
                    text7 = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                    if (!string.IsNullOrEmpty(text7))
                    {
                        System.Collections.Hashtable hashtable = (System.Collections.Hashtable)JSON.Deserialize(text7);
                        // Copying the remote version into its "local_" key makes the two equal,
                        // which clears the update flag the list pages show for this package type.
                        hashtable["local_" + text4] = hashtable[text4];
                        text7 = JSON.Serialize(hashtable);
                        msSQL.ExecuteSql("update [sys_config] set cconfig='" + EscapeSqlText(text7) + "' where cname='sys_check_update' and ctype=0");
                    }
                    msSQL.CloseConnection();
                }
            }
            else if (text == "list")
            {
                string text8 = (Common.IsNum(pForm["catid"]) ? pForm["catid"] : "1");
                string text9 = (Common.IsNum(pForm["page"]) ? pForm["page"] : "1");
                nameValueCollection["type"] = text2;
                nameValueCollection["action"] = text;
                nameValueCollection["category"] = text8;
                nameValueCollection["page"] = text9;
                text6 = NotAvailable("market", nameValueCollection);
                if (text6 == "")
                {
                    // An empty market reply is turned into a one-element placeholder array, so the
                    // client always receives a JSON array.
                    text6 = "[{\"isEmpty\":\"true\"}]";
                }
            }
            else if (text == "download")
            {
                // A missing or non-numeric id falls back to market id "1".
                string text10 = (Common.IsNum(pForm["id"]) ? pForm["id"] : "1");
                nameValueCollection["type"] = text2;
                nameValueCollection["action"] = text;
                nameValueCollection["mid"] = text10;
                text6 = NotAvailable("market", nameValueCollection);
                if (text6 == "")
                {
                    SiteHelper.responseMsg("Invalid request", true);
                }
                // System.Uri throws on a relative or malformed durl.
                System.Uri uri = new System.Uri(JSON.GetValue(text6, "durl"));
                string text11 = string.Empty;
                string str = Common.UnConvertString(JSON.GetValue(text6, "mvalue"));
                // The download URL is accepted only when its host is the market host itself or one
                // of its subdomains. Because the parsed Host is compared, a host that merely
                // contains that name in another position does not match.
                if (!(uri.Host == "vendor-market.example" || uri.Host.EndsWith(".vendor-market.example")))
                {
                    SiteHelper.responseMsg("Invalid request", true);
                }
                else
                {
                    string text12 = JSON.GetValue(text6, "mtag");
                    // The package is imported before its sys_config row is written or updated.
                    ImportPackage(text4, uri.ToString(), text12);
                    string text13 = "0";
                    NameValueCollection nameValueCollection2 = new NameValueCollection();
                    string text14 = text2;
                    if (text14 != null)
                    {
                        if (!(text14 == "1"))
                        {
                            if (!(text14 == "2"))
                            {
                                if (!(text14 == "3"))
                                {
                                    if (!(text14 == "4"))
                                    {
                                        if (text14 == "5")
                                        {
                                            nameValueCollection2["module"] = JSON.GetValue(str, "module");
                                            nameValueCollection2["encryption_key"] = "";
                                            text11 = JSON.GetValue(str, "cname");
                                        }
                                    }
                                    else
                                    {
                                        nameValueCollection2["encryption_key"] = "";
                                        nameValueCollection2["module"] = JSON.GetValue(str, "module");
                                        text11 = JSON.GetValue(str, "cname");
                                    }
                                }
                                else
                                {
                                    nameValueCollection2["jspath"] = JSON.GetValue(str, "jspath");
                                    text11 = JSON.GetValue(str, "cname");
                                }
                            }
                            else
                            {
                                nameValueCollection2["path"] = JSON.GetValue(str, "path");
                                text11 = JSON.GetValue(str, "cname");
                                // Backend themes are the only type stored with corder 1.
                                text13 = "1";
                            }
                        }
                        else
                        {
                            // Frontend themes always get "html/" as their pages folder.
                            nameValueCollection2["pages"] = "html/";
                            nameValueCollection2["path"] = JSON.GetValue(str, "path");
                            text11 = JSON.GetValue(str, "cname");
                        }
                    }
                    // When the package config has no cname, the market tag is used as the name.
                    if (text11 == "")
                    {
                        text11 = text12;
                    }
                    nameValueCollection2["version"] = JSON.GetValue(text6, "mversion");
                    nameValueCollection2["mtag"] = text12;
                    nameValueCollection2["files"] = JSON.GetValue(text6, "mfiles");
                    MsSQL msSQL2 = new MsSQL(SiteHelper.mCode());
                    msSQL2.OpenConnection(SiteHelper.connString());
                    // A market package is matched to its row by ctype plus extfield2, which holds
                    // the market id. Installing the same id again updates that row instead of
                    // adding a second one.
                    string text15 = msSQL2.SingleColValue("select top 1 cid from [sys_config] where ctype=" + text3 + " and extfield2=" + text10 + " order by cid desc");
                    if (text15 == null)
                    {
                        // A new row starts with cstatus 0 and corder 1 for backend themes or 0
                        // otherwise. The cid is read back afterwards because the insert does not
                        // return it.
                        msSQL2.ExecuteSql("insert into [sys_config] (sname,cname,cvalue,ctype,cconfig,cstatus,corder,extfield2) values ('" + EscapeSqlText(JSON.GetValue(text6, "mname")) + "','" + EscapeSqlText(Common.ConvertString(text11)) + "','" + EscapeSqlText(JSON.Serialize(nameValueCollection2)) + "'," + text3 + ",'" + EscapeSqlText(Common.UnConvertString(JSON.GetValue(text6, "mconfig"))) + "',0," + text13 + "," + text10 + ")");
                        text15 = msSQL2.SingleColValue("select top 1 cid from [sys_config] where ctype=" + text3 + " and extfield2=" + text10 + " order by cid desc");
                    }
                    else
                    {
                        // On reinstall only cvalue is rewritten. Name, cconfig, status and order
                        // keep their current values.
                        msSQL2.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(nameValueCollection2)) + "' where cid=" + text15 + ";");
                    }
                    msSQL2.CloseConnection();
                    nameValueCollection2.Clear();
                    // Reply format "0|cid", for example "0|57".
                    text6 = "0|" + text15;
                }
            }
            Common.responseMsg(text6);
        }
    }
}
