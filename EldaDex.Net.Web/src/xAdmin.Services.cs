/*
 * Serves the admin service pages. The pages cover storing a service's configuration and passing it
 * to its module, editing its consumer_list rows, editing the service record, deleting it, fetching
 * module configuration options, and listing services with filters and paging. The identifiers sid,
 * uid, pid, ssid and at come from the query, and saves also read the posted form; at picks the
 * branch. POST branches write service_list, consumer_list, user_list and product_list through one
 * MsSQL object and may then call xModules.Action so the product's module applies the change.
 * Replies go out through Common.responseMsg with a "0" or "-1|message" prefix. A GET fills the
 * admin_users template with rows, counts, pages and a sales figure.
 */
using System;
using System.Web;
using System.Data;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xAdmin
    {
        /// <summary>
        /// nameValue_GET holds the query and nameValue_POST holds the posted form. adminUid is the
        /// operator, who is written into logs and passed to count and module calls. The return
        /// value is the filled template and is used only on the GET path.
        /// </summary>
        private static string RenderServiceAdmin(string action, string adminUid, NameValueCollection nameValue_GET, NameValueCollection nameValue_POST)
        {
            StringBuilder sb_tpl = new StringBuilder(SiteHelper.readTP("admin_users", action));
            // sid may be a comma list such as "12,15", which later becomes an IN filter. Text with
            // anything other than digits and commas becomes "0".
            string asid = nameValue_GET["sid"] == null ? "" : Common.ConvertString(nameValue_GET["sid"]);
            if (asid == "") asid = "0";
            if (!Regex.IsMatch(asid, "^[0-9,]+$")) asid = "0";

            #region GET

            // The uid and pid values go through int.Parse so they reach the SQL text as plain
            // integers; missing or invalid values become "0".
            string guid = Common.IsNum(nameValue_GET["uid"]) ? "" + int.Parse(nameValue_GET["uid"]) : "0";
            string gpid = Common.IsNum(nameValue_GET["pid"]) ? "" + int.Parse(nameValue_GET["pid"]) : "0";
            string gssid = Common.IsNum(nameValue_GET["ssid"]) ? Common.ConvertString(nameValue_GET["ssid"]) : "0";
            string at = nameValue_GET["at"];
            string sql = string.Empty;
            // filter_stype is a list filter, but the service edit branch overwrites it with the
            // stype read from the stored row.
            string filter_stype = Common.IsNum(nameValue_GET["stype"]) ? "" + int.Parse(nameValue_GET["stype"]) : "0";
            string filter_sname = Common.ConvertString(nameValue_GET["sname"]);
            string filter_slabel = Common.ConvertString(nameValue_GET["slabel"]);
            string filter_strial = Common.IsNum(nameValue_GET["strial"]) ? Common.ConvertString(nameValue_GET["strial"]) : "0";

            #endregion GET

            MsSQL msn = new MsSQL(SiteHelper.mCode());
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                #region POST

                // Saves every posted field except updateSubService as JSON in the service's
                // sconfig, and only runs when a sid was given.
                if (at == "ssc")
                {
                    if (asid != "0")
                    {
                        NameValueCollection serviceConfig = new NameValueCollection();
                        foreach (string key in nameValue_POST.AllKeys)
                        {
                            serviceConfig[key] = Common.ConvertString(nameValue_POST[key]);
                        }
                        serviceConfig.Remove("updateSubService");
                        msn.OpenConnection(SiteHelper.connString());
                        msn.ExecuteSql("update [service_list] set sconfig='" + JSON.Serialize(serviceConfig) + "' where sid="+asid+";");
                        msn.CloseConnection();
                        // When updateSubService is "1", the same collection, with action, ids and
                        // actionFrom added, is sent to the module. Any reply other than "0" goes
                        // back as an error, prefixed "-1|" when it lacks that prefix.
                        if (nameValue_POST["updateSubService"] == "1")
                        {
                            serviceConfig["action"] = "update_service";
                            serviceConfig["userID"] = guid;
                            serviceConfig["productID"] = gpid;
                            serviceConfig["serviceID"] = asid;
                            serviceConfig["ssid"] = gssid;
                            serviceConfig["actionFrom"] = "admin";

                            string moduleReply = xModules.Action("getModuleResponse", serviceConfig);
                            if (moduleReply != "0")
                            {
                                if (!moduleReply.StartsWith("-1|"))
                                    moduleReply = "-1|" + moduleReply;
                                Common.responseMsg(moduleReply);
                            }
                        }
                    }
                    // The final reply of this branch is "0|-1", which follows a completed save and
                    // also a request without a sid.
                    Common.responseMsg("0|-1");
                }
                else if (at == "sconsumer")
                {
                    // Edits consumer_list rows for one service, selected by serviceid, or for one
                    // user when uid is given. A uid takes priority and is copied into asid so the
                    // reply echoes it.
                    asid = Common.IsNum(nameValue_POST["sid"]) ? "" + int.Parse(nameValue_POST["sid"]) : "0";
                    guid = Common.IsNum(nameValue_POST["uid"]) ? "" + int.Parse(nameValue_POST["uid"]) : "0";
                    if (asid != "0" || guid != "0")
                    {
                        sql = "serviceid="+ asid;
                        if (guid != "0")
                        {
                            sql = "uid=" + guid;
                            asid = guid;
                        }
                        
                        Hashtable cconfigTable = new Hashtable();
                        msn.OpenConnection(SiteHelper.connString());
                        // Each stored row is rewritten from posted fields keyed by its cid, such
                        // as amount17 and stime17 for cid 17. A missing or invalid posted value
                        // keeps the stored one.
                        SqlDataReader sdr = msn.ExecuteSqlRs("select cid,amount,stime,etime,cconfig,ctime from [consumer_list] where " +sql);
                        sql = string.Empty;
                        while (sdr.Read())
                        {
                            string cid = "" + sdr.GetInt32(0);
                            // Amounts are written with two decimals, so a posted "5" becomes
                            // "5.00". Posted times are converted to integers by
                            // Common.convertTime2Int.
                            string amount = Common.IsNum(nameValue_POST["amount" + cid]) ? double.Parse(nameValue_POST["amount" + cid]).ToString("0.00") : sdr.GetDouble(1).ToString("0.00");
                            string stime = Common.isDateTime(nameValue_POST["stime" + cid]) ? "" + Common.convertTime2Int(DateTime.Parse(nameValue_POST["stime" + cid])) : "" + sdr.GetInt32(2);
                            string etime = Common.isDateTime(nameValue_POST["etime" + cid]) ? "" + Common.convertTime2Int(DateTime.Parse(nameValue_POST["etime" + cid])) : "" + sdr.GetInt32(3);
                            string ctime = Common.isDateTime(nameValue_POST["ctime" + cid]) ? "" + Common.convertTime2Int(DateTime.Parse(nameValue_POST["ctime" + cid])) : "" + sdr.GetInt32(5);
                            string cconfig = sdr.GetString(4);

                            // Reseller and referral revenue default to 0.00. A positive value is
                            // written into cconfig, and a zero or negative value removes its key.
                            // If no keys remain, cconfig is stored as an empty string rather than
                            // an empty JSON object.
                            string resellerRevenue = Common.IsNum(nameValue_POST["reseller" + cid]) ? double.Parse(nameValue_POST["reseller" + cid]).ToString("0.00") : "0.00";
                            string referralRevenue = Common.IsNum(nameValue_POST["referral" + cid]) ? double.Parse(nameValue_POST["referral" + cid]).ToString("0.00") : "0.00";
                            if (cconfig != "")
                            {
                                cconfigTable = (Hashtable)JSON.Deserialize(cconfig);
                            }
                            else
                            {
                                cconfigTable = new Hashtable();
                            }
 
                            cconfigTable["reseller_revenue"] = resellerRevenue;
                            if (double.Parse(resellerRevenue) <= 0)
                            {
                                cconfigTable.Remove("reseller_revenue");
                            }
                            cconfigTable["referral_revenue"] = referralRevenue;
                            if (double.Parse(referralRevenue) <= 0)
                            {
                                cconfigTable.Remove("referral_revenue");
                            }
                            cconfig = cconfigTable.Count > 0 ? JSON.Serialize(cconfigTable) : "";

                            // The updates are collected while reading and run as one batch after
                            // the reader is closed.
                            sql += "update [consumer_list] set amount=" + amount + ",stime=" + stime + ",etime=" + etime + ",cconfig='" + cconfig + "',ctime=" + ctime + " where cid=" + cid + ";";
                        }
                        sdr.Close();
                        if (sql != string.Empty)
                            msn.ExecuteSql(sql);
                        msn.CloseConnection();
                        Common.responseMsg("0|" + asid);
                    }
                }
                else
                {
                    // This branch is the full service edit, and nothing is changed unless the form
                    // gives a numeric sid. The reply is then "0|0".
                    asid = Common.IsNum(nameValue_POST["sid"]) ? "" + int.Parse(nameValue_POST["sid"]) : "0";
                    if (asid != "0")
                    {
                        guid = Common.IsNum(nameValue_POST["uid"]) ? "" + int.Parse(nameValue_POST["uid"]) : "0";
                        // Here the product id defaults to "1", unlike the "0" used when reading
                        // the query.
                        gpid = Common.IsNum(nameValue_POST["pid"]) ? "" + int.Parse(nameValue_POST["pid"]) : "1";
                        string gnewssid = Common.IsNum(nameValue_POST["newssid"]) ? "" + int.Parse(nameValue_POST["newssid"]) : "0";
                        string gsfprice = Common.IsNum(nameValue_POST["sfprice"]) ? double.Parse(nameValue_POST["sfprice"]).ToString() : "0";
                        string gsprice = Common.IsNum(nameValue_POST["sprice"]) ? double.Parse(nameValue_POST["sprice"]).ToString() : "0";
                        string gspmothod = Common.IsNum(nameValue_POST["spmothod"]) ? "" + int.Parse(nameValue_POST["spmothod"]) : "0";
                        string gspcycle = Common.IsNum(nameValue_POST["spcycle"]) ? "" + int.Parse(nameValue_POST["spcycle"]) : "0";
                        string gsstatus = Common.IsNum(nameValue_POST["sstatus"]) ? "" + int.Parse(nameValue_POST["sstatus"]) : "0";
                        string gstrial = Common.IsNum(nameValue_POST["strial"]) ? "" + int.Parse(nameValue_POST["strial"]) : "0";
                        string autorenew = nameValue_POST["autorenew"] == "0" ? "0" : "1";
                        // checktime defaults to the current date written as an eight-digit
                        // year-month-day number.
                        string gchecktime = Common.IsNum(nameValue_POST["checktime"]) ? "" + int.Parse(nameValue_POST["checktime"]) : DateTime.Now.ToString("yyyyMMdd");
                        string createTime = nameValue_POST["ctime"];
                        string startTime = nameValue_POST["stime"];
                        string endTime = nameValue_POST["etime"];
                        // All three times must parse, or an error is sent through
                        // SiteHelper.responseMsg. They are then stored as integers by
                        // Common.convertTime2Int.
                        if (!Common.isDateTime(createTime) || !Common.isDateTime(startTime) || !Common.isDateTime(endTime))
                        {
                            SiteHelper.responseMsg("Create, start or termination time format is incorrect", true);
                        }
                        createTime = "" + Common.convertTime2Int(DateTime.Parse(createTime));
                        startTime = "" + Common.convertTime2Int(DateTime.Parse(startTime));
                        endTime = "" + Common.convertTime2Int(DateTime.Parse(endTime));

                        // Labels are cut to 50 characters and the other texts to 255 before being
                        // put into the SQL text.
                        string gslabel = Common.ConvertString(nameValue_POST["slabel"]);
                        string gsulabel = Common.ConvertString(nameValue_POST["sulabel"]);
                        string gsdes = Common.ConvertString(nameValue_POST["sdes"]);
                        string gsname = Common.ConvertString(nameValue_POST["sname"]);
                        if (gslabel.Length > 50) gslabel = gslabel.Substring(0, 50);
                        if (gsulabel.Length > 255) gsulabel = gsulabel.Substring(0, 255);
                        if (gsdes.Length > 255) gsdes = gsdes.Substring(0, 255);
                        if (gsname.Length > 255) gsname = gsname.Substring(0, 255);

                        // Each field setting_X becomes key X of the JSON stored in ssetting, which
                        // replaces the previous value.
                        Hashtable service_setting = new Hashtable();
                        foreach (string key in nameValue_POST.AllKeys)
                        {
                            if (key.StartsWith("setting_"))
                            {
                                service_setting[key.Substring(8)] = Common.ConvertString(nameValue_POST[key]);
                            }
                        }

                        msn.OpenConnection(SiteHelper.connString());
                        // The old values default to the new ones and are overwritten from the
                        // stored row. This lets the comparisons below detect a changed owner,
                        // product or sub-service. The stored sconfig is kept so it can be handed
                        // to the module.
                        string oldUid = guid;
                        string oldPid = gpid;
                        string oldSsid = gssid;
                        string oldSconfig = "";
                        SqlDataReader sdr = msn.ExecuteSqlRs("select uid,pid,stype,ssid,sconfig from [service_list] where sid=" + asid);
                        if (sdr.Read())
                        {
                            oldUid = "" + sdr.GetInt32(0);
                            oldPid = "" + sdr.GetInt32(1);
                            filter_stype = "" + sdr.GetInt32(2);
                            oldSsid = "" + sdr.GetInt32(3);
                            oldSconfig = sdr.GetString(4);
                        }
                        sdr.Close();

                        sql = "update [service_list] set uid=" + guid + ",pid=" + gpid + ",ssid=" + gnewssid + ",sfprice=" + gsfprice + ",sprice=" + gsprice + ",spmothod=" + gspmothod + ",spcycle=" + gspcycle
                            + ",ctime=" + createTime + ",stime=" + startTime + ",sstatus=" + gsstatus + ",autorenew=" + autorenew + ",etime=" + endTime + ",sdes='" + gsdes + "',sname='" + gsname + "',checktime=" + gchecktime + ",strial=" + gstrial
                            + ",slabel='" + gslabel + "',ssetting='" + JSON.Serialize(service_setting) + "',sulabel='" + gsulabel + "' where sid=" + asid + ";";

                        // When the owner changes, vcount is recounted for both the old and the new
                        // user.
                        if (oldUid != guid)
                        {
                            sql += "update [user_list] set vcount=(select count(sid) from [service_list] where uid=" + oldUid + ") where uid=" + oldUid + ";update [user_list] set vcount=(select count(sid) from [service_list] where uid=" + guid + ") where uid=" + guid + ";";
                        }
                        // When the product changes, psales is recounted for both products, and
                        // this service's consumer rows move to the new pid.
                        if (oldPid != gpid)
                        {
                            sql += "update [product_list] set psales=(select count(sid) from [service_list] where pid=" + oldPid + ") where pid=" + oldPid + ";update [product_list] set psales=(select count(sid) from [service_list] where pid=" + gpid + ") where pid=" + gpid + ";update [consumer_list] set pid="+gpid+" where serviceid=" + asid + ";";
                        }
                        msn.ExecuteSql(sql);
                        // User data is fetched after the update on the still-open connection, so
                        // the module receives the state after the edit.
                        string outUserData = Ajax.getAjax("user", guid, false, false, false, "", "", "module", msn);
                        msn.CloseConnection();
                        // When updatess is "1", the module receives the old uid and old ssid as
                        // the service's identity. newUserID and newssid are added only when they
                        // changed.
                        if (nameValue_POST["updatess"] == "1")
                        {
                            NameValueCollection service_parameter = new NameValueCollection();
                            service_parameter["action"] = "update_service";
                            service_parameter["userID"] = oldUid;
                            service_parameter["productID"] = gpid;
                            service_parameter["serviceID"] = asid;
                            service_parameter["ssid"] = oldSsid;
                            service_parameter["userData"] = outUserData;
                            if(oldUid != guid)
                                service_parameter["newUserID"] = guid;
                            if (oldSsid != gnewssid)
                                service_parameter["newssid"] = gnewssid;
                            service_parameter["serviceStatus"] = gsstatus; //强制修改交货状态 
                            service_parameter["serviceConfig"] = oldSconfig;
                            service_parameter["actionFrom"] = "admin";
                            string moduleReply = xModules.Action("getModuleResponse", service_parameter);
                            if (moduleReply != "0")
                            {
                                if (!moduleReply.StartsWith("-1|"))
                                    moduleReply = "-1|" + moduleReply;
                                // A module reply of "-1|The current operation is not allowed" is
                                // ignored, and any other non-"0" reply is returned as an error.
                                if (moduleReply != "-1|The current operation is not allowed")
                                    Common.responseMsg(moduleReply);
                            }
                        }
                    }
                }
                Common.responseMsg("0|0");

                #endregion POST
            }
            else
            {
                // On GET, uid and pid are re-read as normalized integers for the delete, config
                // and list paths.
                guid = Common.IsNum(nameValue_GET["uid"]) ? ""+int.Parse(nameValue_GET["uid"]) : "0";
                gpid = Common.IsNum(nameValue_GET["pid"]) ? ""+int.Parse(nameValue_GET["pid"]) : "0";
                if (at == "del")
                {
                    #region 删除服务

                    NameValueCollection delParameters = new NameValueCollection();
                    gssid = Common.IsNum(nameValue_GET["ssid"]) ? ""+int.Parse(nameValue_GET["ssid"]) : "0";
                    // unrb=true sends returnBalance "0" and any other value sends "1".
                    // forcedelete=true sends forceDelete "1".
                    string returnBalance = nameValue_GET["unrb"] == "true" ? "0" : "1";
                    string forceDelete = nameValue_GET["forcedelete"] == "true" ? "1" : "0";
                    delParameters["serviceid"] = asid;
                    delParameters["returnBalance"] = returnBalance;
                    delParameters["forceDelete"] = forceDelete;
                    delParameters["logDes"] = "Remove Service[#" + asid + "], Operator:#" + adminUid;
                    msn.OpenConnection(SiteHelper.connString());
                    // The service name is read before deletion so the tracker log can include it.
                    // filter_sname is reused to hold it.
                    filter_sname = msn.SingleColValue("select sname from [service_list] where sid=" + asid);
                    InsertTrackerLog(adminUid, asid, "Remove Service[#" + asid + "] \"" + filter_sname + "\"", msn);
                    msn.CloseConnection();
                    // The deletion itself is done by xService.Action("del"), and its reply is
                    // passed straight back.
                    Common.responseMsg(xService.Action("del", delParameters));
                    #endregion
                }
                else if (at == "service_config")
                {
                    #region 获取配置选项

                    // Works like the product configuration request, but for services: it asks the
                    // module for its options, and a "-1|" error becomes a script that writes a red
                    // message into #ServiceConfig.
                    NameValueCollection getConfigParameter = new NameValueCollection();
                    getConfigParameter["action"] = "admin_service_config";
                    getConfigParameter["productID"] = gpid;
                    getConfigParameter["userID"] = adminUid;
                    string responseText = xModules.Action("getModuleResponse", getConfigParameter);
                    if (responseText.StartsWith("-1|"))
                    {
                        responseText = "$('#ServiceConfig').html('<p style=\"color:#ff0000;padding-top:20px;\">" + responseText.Substring(3).Replace("'", "`") + "</p>');";
                    }
                    Common.responseMsg(responseText);

                    #endregion
                }

                StringBuilder rows = new StringBuilder();
                int page = Common.IsNum(nameValue_GET["page"]) ? int.Parse(nameValue_GET["page"]) : 1;
                // sql is reused as the WHERE text for the list and starts as "1=1" so conditions
                // can be appended.
                sql = "1=1";
                string gspmothod = Common.IsNum(nameValue_GET["spmothod"]) ? "" + int.Parse(nameValue_GET["spmothod"]) : "0";
                // "-100" means no status filter, which keeps 0 usable as a real status value.
                string gsstatus = Common.IsNum(nameValue_GET["sstatus"]) ? "" + int.Parse(nameValue_GET["sstatus"]) : "-100";
                string cstime = Common.ConvertString(nameValue_GET["cstime"]);
                string cetime = Common.ConvertString(nameValue_GET["cetime"]);
                string sstime = Common.ConvertString(nameValue_GET["sstime"]);
                string setime = Common.ConvertString(nameValue_GET["setime"]);
                string order = Common.ConvertString(nameValue_GET["order"]);
                if (!Common.CheckChar(order))
                    order = "sid";
                string oda = nameValue_GET["oda"] == "asc" ? "asc" : "desc";
                // A given sid overrides all other filters. A comma list becomes an IN clause and a
                // single id becomes an equality test.
                if (asid != "0")
                {
                    if (asid.IndexOf(",") > 0)
                    {
                        sql += " and sid in (" + asid + ")";
                    }
                    else
                    {
                        sql += " and sid=" + asid;
                    }
                }
                else
                {
                    if (guid != "0")
                    {
                        sql += " and uid=" + guid;
                    }
                    if (gpid != "0")
                    {
                        sql += " and pid=" + gpid;
                    }
                    if (filter_stype != "0")
                    {
                        sql += " and stype=" + filter_stype;
                    }
                    // ssid is used as text, so a comma list is also turned into an IN clause here.
                    if (gssid != "0")
                    {
                        if (gssid.IndexOf(",") > 0)
                        {
                            sql += " and ssid in (" + gssid + ")";
                        }
                        else
                        {
                            sql += " and ssid=" + gssid;
                        }
                    }
                    if (gspmothod != "0")
                    {
                        sql += " and spmothod=" + gspmothod;
                    }
                    if (Common.isDateTime(cstime))
                    {
                        // The start bounds exclude the given instant. The end bounds add one day,
                        // so the whole end date is included: rows up to the start of the following
                        // day pass the "<" test.
                        sql += " and ctime>" + Common.convertTime2Int(DateTime.Parse(cstime));
                    }
                    if (Common.isDateTime(cetime))
                    {
                        sql += " and ctime<" + Common.convertTime2Int(DateTime.Parse(cetime).AddDays(1));
                    }
                    if (Common.isDateTime(sstime))
                    {
                        sql += " and stime>" + Common.convertTime2Int(DateTime.Parse(sstime));
                    }
                    if (Common.isDateTime(setime))
                    {
                        sql += " and etime<" + Common.convertTime2Int(DateTime.Parse(setime).AddDays(1));
                    }
                    if (gsstatus != "-100")
                    {
                        sql += " and sstatus=" + gsstatus;
                    }
                    if (filter_sname != "")
                    {
                        sql += " and sname like '%" + filter_sname + "%'";
                    }
                    // Any nonzero strial filter matches services whose strial is above zero.
                    if (filter_strial != "0")
                    {
                        sql += " and strial>0";
                    }
                    if (filter_slabel != "")
                    {
                        sql += " and (slabel like '%" + filter_slabel + "%' or  sulabel like '%" + filter_slabel + "%')";
                    }
                }
                // The page size comes from the query and is saved to the is_service_pagesize
                // cookie. Without a query value it comes from that cookie, and a value that is not
                // numeric or is below 1 falls back to 10.
                string pagesize = Common.IsNum(nameValue_GET["pagesize"]) ? nameValue_GET["pagesize"] : "";
                if (pagesize == "")
                {
                    pagesize = HttpContext.Current.Request.Cookies["is_service_pagesize"] == null ? "" : HttpContext.Current.Request.Cookies["is_service_pagesize"].Value;
                }
                else
                {
                    HttpContext.Current.Response.Cookies["is_service_pagesize"].Value = pagesize;
                }
                int pagesizeValue;
                if (!int.TryParse(pagesize, out pagesizeValue) || pagesizeValue < 1)
                    pagesize = "10";

                int total = 0;
                int pageCount = 1;
                msn.OpenConnection(SiteHelper.connString());
                total = int.Parse(msn.SingleColValue("select count(sid) from [service_list] where " + sql));
                if (total > 0)
                {
                    int pageSize = int.Parse(pagesize);
                    if (total > pageSize)
                    {
                        // Rounds up the page count: 45 services at a page size of 20 gives
                        // (45+19)/20 = 3. The requested page is then clamped to the range 1
                        // through pageCount.
                        pageCount = (total + pageSize - 1) / pageSize;
                    }
                    if (page < 1)
                    {
                        page = 1;
                    }
                    else if (page > pageCount)
                    {
                        page = pageCount;
                    }

                    // The column order here fixes the reader indices 0 to 14 used below.
                    SqlDataReader sdr = msn.ExecuteSqlRs(pageSize, page, "sid,uid,pid,stype,ssid,sprice,spmothod,spcycle,stime,etime,sstatus,sname,strial,slabel,ssetting", "service_list", sql, "sid", order, oda);
                    while (sdr.Read())
                    {
                        string thisSID = "" + sdr.GetInt32(0);
                        string ssetting = sdr.GetString(14);
                        // time_cycle is read from the ssetting JSON and set to "0" when it is not
                        // numeric. It becomes the last part of the price cell, which holds sprice,
                        // spmothod, spcycle and the cycle joined by underscores, such as
                        // "12.50_1_3_0".
                        string ssetting_cycle = JSON.GetValue(ssetting, "time_cycle");
                        if (!Common.IsNum(ssetting_cycle))
                            ssetting_cycle = "0";
                        // Start and end times are converted back to dates and shown as yyyy/MM/dd.
                        rows.Append(string.Format("<tr id=\"tr{0}\"><td>{0}</td><td class=\"ct\" name=\"uid\">{1}</td><td class=\"ct\" name=\"pid\">{2}_{3}</td><td class=\"ct\" name=\"ssid\" title=\"{11}\">{3}_{4}</td><td class=\"ct\"  name=\"price\">{5}_{6}_{7}_{14}</td><td>{8} - {9}</td><td class=\"ct\" name=\"status\">{10}_{12}</td><td class=\"ct\" name=\"label\" id=\"slabel_{0}\">{13}</td><td class=\"mbtn\"></td></tr>",
                            thisSID, "" + sdr.GetInt32(1), "" + sdr.GetInt32(2), "" + sdr.GetInt32(3), "" + sdr.GetInt32(4), sdr.GetDouble(5).ToString("0.00"), "" + sdr.GetInt32(6), "" + sdr.GetInt32(7),
                            Common.convertInt2Time(sdr.GetInt32(8)).ToString("yyyy/MM/dd"), Common.convertInt2Time(sdr.GetInt32(9)).ToString("yyyy/MM/dd"),
                            "" + sdr.GetInt32(10), sdr.GetString(11), "" + sdr.GetInt32(12), sdr.GetString(13), ssetting_cycle));
                    }
                    sdr.Close();
                }
                // The sales figure comes from Ajax.getAjax with the "count" request, using the
                // same filter appended to fixed query text. It runs before the connection is
                // closed.
                string sales = Ajax.getAjax("count", adminUid, true, true, false, "0", "income", "sql_selec*t sid fro*m [service$list] wher*e " + sql, msn);
                msn.CloseConnection();
                // The pager URL repeats every current filter and leaves $page for
                // SiteHelper.getPageString to fill for each page link.
                sb_tpl.Replace("{$eldadex_pageSize}", pagesize)
                    .Replace("{$eldadex_list}", rows.ToString())
                    .Replace("{$eldadex_tc}", "" + total)
                    .Replace("{$eldadex_pc}", "" + pageCount)
                    .Replace("{$eldadex_sales}", sales)
                    .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + action + "&sid=" + asid + "&uid=" + guid + "&pid=" + gpid + "&stype=" + filter_stype + "&ssid=" + gssid +
                        "&sname=" + filter_sname + "&slabel=" + filter_slabel + "&spmothod=" + gspmothod + "&sstatus=" + gsstatus + "&cstime=" + cstime + "&cetime=" + cetime + "&sstime=" + sstime + "&setime=" + setime + "&order=" + order + "&oda=" + oda + "&page=$page", page, pageCount));
            }

            return sb_tpl.ToString();
        }
    }
}
