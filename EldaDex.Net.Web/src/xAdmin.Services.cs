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
        private static string RenderServiceAdmin(string action, string adminUid, NameValueCollection query, NameValueCollection form)
        {
            StringBuilder sb = new StringBuilder(SiteHelper.readTP("admin_users", action));
            string sid = query["sid"] == null ? "" : Common.ConvertString(query["sid"]);
            if (sid == "") sid = "0";
            if (!Regex.IsMatch(sid, "^[0-9,]+$")) sid = "0";

            #region GET

            string uid = Common.IsNum(query["uid"]) ? "" + int.Parse(query["uid"]) : "0";
            string pid = Common.IsNum(query["pid"]) ? "" + int.Parse(query["pid"]) : "0";
            string ssid = Common.IsNum(query["ssid"]) ? Common.ConvertString(query["ssid"]) : "0";
            string at = query["at"];
            string sql = string.Empty;
            string filter_stype = Common.IsNum(query["stype"]) ? "" + int.Parse(query["stype"]) : "0";
            string filter_sname = Common.ConvertString(query["sname"]);
            string filter_slabel = Common.ConvertString(query["slabel"]);
            string filter_strial = Common.IsNum(query["strial"]) ? Common.ConvertString(query["strial"]) : "0";

            #endregion GET

            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                #region POST

                if (at == "ssc")
                {
                    if (sid != "0")
                    {
                        NameValueCollection serviceConfig = new NameValueCollection();
                        foreach (string key in form.AllKeys)
                        {
                            serviceConfig[key] = Common.ConvertString(form[key]);
                        }
                        serviceConfig.Remove("updateSubService");
                        msSQL.OpenConnection(SiteHelper.connString());
                        msSQL.ExecuteSql("update [service_list] set sconfig='" + JSON.Serialize(serviceConfig) + "' where sid="+sid+";");
                        msSQL.CloseConnection();
                        if (form["updateSubService"] == "1")
                        {
                            serviceConfig["action"] = "update_service";
                            serviceConfig["userID"] = uid;
                            serviceConfig["productID"] = pid;
                            serviceConfig["serviceID"] = sid;
                            serviceConfig["ssid"] = ssid;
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
                    Common.responseMsg("0|-1");
                }
                else if (at == "sconsumer")
                {
                    sid = Common.IsNum(form["sid"]) ? "" + int.Parse(form["sid"]) : "0";
                    uid = Common.IsNum(form["uid"]) ? "" + int.Parse(form["uid"]) : "0";
                    if (sid != "0" || uid != "0")
                    {
                        sql = "serviceid="+ sid;
                        if (uid != "0")
                        {
                            sql = "uid=" + uid;
                            sid = uid;
                        }
                        
                        Hashtable cconfigTable = new Hashtable();
                        msSQL.OpenConnection(SiteHelper.connString());
                        SqlDataReader sdr = msSQL.ExecuteSqlRs("select cid,amount,stime,etime,cconfig,ctime from [consumer_list] where " +sql);
                        sql = string.Empty;
                        while (sdr.Read())
                        {
                            string cid = "" + sdr.GetInt32(0);
                            string amount = Common.IsNum(form["amount" + cid]) ? double.Parse(form["amount" + cid]).ToString("0.00") : sdr.GetDouble(1).ToString("0.00");
                            string stime = Common.isDateTime(form["stime" + cid]) ? "" + Common.convertTime2Int(DateTime.Parse(form["stime" + cid])) : "" + sdr.GetInt32(2);
                            string etime = Common.isDateTime(form["etime" + cid]) ? "" + Common.convertTime2Int(DateTime.Parse(form["etime" + cid])) : "" + sdr.GetInt32(3);
                            string ctime = Common.isDateTime(form["ctime" + cid]) ? "" + Common.convertTime2Int(DateTime.Parse(form["ctime" + cid])) : "" + sdr.GetInt32(5);
                            string cconfig = sdr.GetString(4);

                            string resellerRevenue = Common.IsNum(form["reseller" + cid]) ? double.Parse(form["reseller" + cid]).ToString("0.00") : "0.00";
                            string referralRevenue = Common.IsNum(form["referral" + cid]) ? double.Parse(form["referral" + cid]).ToString("0.00") : "0.00";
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

                            sql += "update [consumer_list] set amount=" + amount + ",stime=" + stime + ",etime=" + etime + ",cconfig='" + cconfig + "',ctime=" + ctime + " where cid=" + cid + ";";
                        }
                        sdr.Close();
                        if (sql != string.Empty)
                            msSQL.ExecuteSql(sql);
                        msSQL.CloseConnection();
                        Common.responseMsg("0|" + sid);
                    }
                }
                else
                {
                    sid = Common.IsNum(form["sid"]) ? "" + int.Parse(form["sid"]) : "0";
                    if (sid != "0")
                    {
                        uid = Common.IsNum(form["uid"]) ? "" + int.Parse(form["uid"]) : "0";
                        pid = Common.IsNum(form["pid"]) ? "" + int.Parse(form["pid"]) : "1";
                        string newSsid = Common.IsNum(form["newssid"]) ? "" + int.Parse(form["newssid"]) : "0";
                        string sfprice = Common.IsNum(form["sfprice"]) ? double.Parse(form["sfprice"]).ToString() : "0";
                        string sprice = Common.IsNum(form["sprice"]) ? double.Parse(form["sprice"]).ToString() : "0";
                        string spmothod = Common.IsNum(form["spmothod"]) ? "" + int.Parse(form["spmothod"]) : "0";
                        string spcycle = Common.IsNum(form["spcycle"]) ? "" + int.Parse(form["spcycle"]) : "0";
                        string sstatus = Common.IsNum(form["sstatus"]) ? "" + int.Parse(form["sstatus"]) : "0";
                        string strial = Common.IsNum(form["strial"]) ? "" + int.Parse(form["strial"]) : "0";
                        string autorenew = form["autorenew"] == "0" ? "0" : "1";
                        string checktime = Common.IsNum(form["checktime"]) ? "" + int.Parse(form["checktime"]) : DateTime.Now.ToString("yyyyMMdd");
                        string createTime = form["ctime"];
                        string startTime = form["stime"];
                        string endTime = form["etime"];
                        if (!Common.isDateTime(createTime) || !Common.isDateTime(startTime) || !Common.isDateTime(endTime))
                        {
                            SiteHelper.responseMsg("Create, start or termination time format is incorrect", true);
                        }
                        createTime = "" + Common.convertTime2Int(DateTime.Parse(createTime));
                        startTime = "" + Common.convertTime2Int(DateTime.Parse(startTime));
                        endTime = "" + Common.convertTime2Int(DateTime.Parse(endTime));

                        string slabel = Common.ConvertString(form["slabel"]);
                        string sulabel = Common.ConvertString(form["sulabel"]);
                        string sdes = Common.ConvertString(form["sdes"]);
                        string sname = Common.ConvertString(form["sname"]);
                        if (slabel.Length > 50) slabel = slabel.Substring(0, 50);
                        if (sulabel.Length > 255) sulabel = sulabel.Substring(0, 255);
                        if (sdes.Length > 255) sdes = sdes.Substring(0, 255);
                        if (sname.Length > 255) sname = sname.Substring(0, 255);

                        Hashtable service_setting = new Hashtable();
                        foreach (string key in form.AllKeys)
                        {
                            if (key.StartsWith("setting_"))
                            {
                                service_setting[key.Substring(8)] = Common.ConvertString(form[key]);
                            }
                        }

                        msSQL.OpenConnection(SiteHelper.connString());
                        string oldUid = uid;
                        string oldPid = pid;
                        string oldSsid = ssid;
                        string oldSconfig = "";
                        SqlDataReader sdr = msSQL.ExecuteSqlRs("select uid,pid,stype,ssid,sconfig from [service_list] where sid=" + sid);
                        if (sdr.Read())
                        {
                            oldUid = "" + sdr.GetInt32(0);
                            oldPid = "" + sdr.GetInt32(1);
                            filter_stype = "" + sdr.GetInt32(2);
                            oldSsid = "" + sdr.GetInt32(3);
                            oldSconfig = sdr.GetString(4);
                        }
                        sdr.Close();

                        sql = "update [service_list] set uid=" + uid + ",pid=" + pid + ",ssid=" + newSsid + ",sfprice=" + sfprice + ",sprice=" + sprice + ",spmothod=" + spmothod + ",spcycle=" + spcycle
                            + ",ctime=" + createTime + ",stime=" + startTime + ",sstatus=" + sstatus + ",autorenew=" + autorenew + ",etime=" + endTime + ",sdes='" + sdes + "',sname='" + sname + "',checktime=" + checktime + ",strial=" + strial
                            + ",slabel='" + slabel + "',ssetting='" + JSON.Serialize(service_setting) + "',sulabel='" + sulabel + "' where sid=" + sid + ";";

                        if (oldUid != uid)
                        {
                            sql += "update [user_list] set vcount=(select count(sid) from [service_list] where uid=" + oldUid + ") where uid=" + oldUid + ";update [user_list] set vcount=(select count(sid) from [service_list] where uid=" + uid + ") where uid=" + uid + ";";
                        }
                        if (oldPid != pid)
                        {
                            sql += "update [product_list] set psales=(select count(sid) from [service_list] where pid=" + oldPid + ") where pid=" + oldPid + ";update [product_list] set psales=(select count(sid) from [service_list] where pid=" + pid + ") where pid=" + pid + ";update [consumer_list] set pid="+pid+" where serviceid=" + sid + ";";
                        }
                        msSQL.ExecuteSql(sql);
                        string outUserData = Ajax.getAjax("user", uid, false, false, false, "", "", "module", msSQL);
                        msSQL.CloseConnection();
                        if (form["updatess"] == "1")
                        {
                            NameValueCollection service_parameter = new NameValueCollection();
                            service_parameter["action"] = "update_service";
                            service_parameter["userID"] = oldUid;
                            service_parameter["productID"] = pid;
                            service_parameter["serviceID"] = sid;
                            service_parameter["ssid"] = oldSsid;
                            service_parameter["userData"] = outUserData;
                            if(oldUid != uid)
                                service_parameter["newUserID"] = uid;
                            if (oldSsid != newSsid)
                                service_parameter["newssid"] = newSsid;
                            service_parameter["serviceStatus"] = sstatus; //强制修改交货状态 
                            service_parameter["serviceConfig"] = oldSconfig;
                            service_parameter["actionFrom"] = "admin";
                            string moduleReply = xModules.Action("getModuleResponse", service_parameter);
                            if (moduleReply != "0")
                            {
                                if (!moduleReply.StartsWith("-1|"))
                                    moduleReply = "-1|" + moduleReply;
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
                uid = Common.IsNum(query["uid"]) ? ""+int.Parse(query["uid"]) : "0";
                pid = Common.IsNum(query["pid"]) ? ""+int.Parse(query["pid"]) : "0";
                if (at == "del")
                {
                    #region 删除服务

                    NameValueCollection delParameters = new NameValueCollection();
                    ssid = Common.IsNum(query["ssid"]) ? ""+int.Parse(query["ssid"]) : "0";
                    string returnBalance = query["unrb"] == "true" ? "0" : "1";
                    string forceDelete = query["forcedelete"] == "true" ? "1" : "0";
                    delParameters["serviceid"] = sid;
                    delParameters["returnBalance"] = returnBalance;
                    delParameters["forceDelete"] = forceDelete;
                    delParameters["logDes"] = "Remove Service[#" + sid + "], Operator:#" + adminUid;
                    msSQL.OpenConnection(SiteHelper.connString());
                    filter_sname = msSQL.SingleColValue("select sname from [service_list] where sid=" + sid);
                    InsertTrackerLog(adminUid, sid, "Remove Service[#" + sid + "] \"" + filter_sname + "\"", msSQL);
                    msSQL.CloseConnection();
                    Common.responseMsg(xService.Action("del", delParameters));
                    #endregion
                }
                else if (at == "service_config")
                {
                    #region 获取配置选项

                    NameValueCollection getConfigParameter = new NameValueCollection();
                    getConfigParameter["action"] = "admin_service_config";
                    getConfigParameter["productID"] = pid;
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
                int page = Common.IsNum(query["page"]) ? int.Parse(query["page"]) : 1;
                sql = "1=1";
                string spmothod = Common.IsNum(query["spmothod"]) ? "" + int.Parse(query["spmothod"]) : "0";
                string sstatus = Common.IsNum(query["sstatus"]) ? "" + int.Parse(query["sstatus"]) : "-100";
                string cstime = Common.ConvertString(query["cstime"]);
                string cetime = Common.ConvertString(query["cetime"]);
                string sstime = Common.ConvertString(query["sstime"]);
                string setime = Common.ConvertString(query["setime"]);
                string order = Common.ConvertString(query["order"]);
                if (!Common.CheckChar(order))
                    order = "sid";
                string oda = query["oda"] == "asc" ? "asc" : "desc";
                if (sid != "0")
                {
                    if (sid.IndexOf(",") > 0)
                    {
                        sql += " and sid in (" + sid + ")";
                    }
                    else
                    {
                        sql += " and sid=" + sid;
                    }
                }
                else
                {
                    if (uid != "0")
                    {
                        sql += " and uid=" + uid;
                    }
                    if (pid != "0")
                    {
                        sql += " and pid=" + pid;
                    }
                    if (filter_stype != "0")
                    {
                        sql += " and stype=" + filter_stype;
                    }
                    if (ssid != "0")
                    {
                        if (ssid.IndexOf(",") > 0)
                        {
                            sql += " and ssid in (" + ssid + ")";
                        }
                        else
                        {
                            sql += " and ssid=" + ssid;
                        }
                    }
                    if (spmothod != "0")
                    {
                        sql += " and spmothod=" + spmothod;
                    }
                    if (Common.isDateTime(cstime))
                    {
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
                    if (sstatus != "-100")
                    {
                        sql += " and sstatus=" + sstatus;
                    }
                    if (filter_sname != "")
                    {
                        sql += " and sname like '%" + filter_sname + "%'";
                    }
                    if (filter_strial != "0")
                    {
                        sql += " and strial>0";
                    }
                    if (filter_slabel != "")
                    {
                        sql += " and (slabel like '%" + filter_slabel + "%' or  sulabel like '%" + filter_slabel + "%')";
                    }
                }
                string pagesize = Common.IsNum(query["pagesize"]) ? query["pagesize"] : "";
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
                msSQL.OpenConnection(SiteHelper.connString());
                total = int.Parse(msSQL.SingleColValue("select count(sid) from [service_list] where " + sql));
                if (total > 0)
                {
                    int pageSize = int.Parse(pagesize);
                    if (total > pageSize)
                    {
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

                    SqlDataReader sdr = msSQL.ExecuteSqlRs(pageSize, page, "sid,uid,pid,stype,ssid,sprice,spmothod,spcycle,stime,etime,sstatus,sname,strial,slabel,ssetting", "service_list", sql, "sid", order, oda);
                    while (sdr.Read())
                    {
                        string thisSID = "" + sdr.GetInt32(0);
                        string ssetting = sdr.GetString(14);
                        string ssetting_cycle = JSON.GetValue(ssetting, "time_cycle");
                        if (!Common.IsNum(ssetting_cycle))
                            ssetting_cycle = "0";
                        rows.Append(string.Format("<tr id=\"tr{0}\"><td>{0}</td><td class=\"ct\" name=\"uid\">{1}</td><td class=\"ct\" name=\"pid\">{2}_{3}</td><td class=\"ct\" name=\"ssid\" title=\"{11}\">{3}_{4}</td><td class=\"ct\"  name=\"price\">{5}_{6}_{7}_{14}</td><td>{8} - {9}</td><td class=\"ct\" name=\"status\">{10}_{12}</td><td class=\"ct\" name=\"label\" id=\"slabel_{0}\">{13}</td><td class=\"mbtn\"></td></tr>",
                            thisSID, "" + sdr.GetInt32(1), "" + sdr.GetInt32(2), "" + sdr.GetInt32(3), "" + sdr.GetInt32(4), sdr.GetDouble(5).ToString("0.00"), "" + sdr.GetInt32(6), "" + sdr.GetInt32(7),
                            Common.convertInt2Time(sdr.GetInt32(8)).ToString("yyyy/MM/dd"), Common.convertInt2Time(sdr.GetInt32(9)).ToString("yyyy/MM/dd"),
                            "" + sdr.GetInt32(10), sdr.GetString(11), "" + sdr.GetInt32(12), sdr.GetString(13), ssetting_cycle));
                    }
                    sdr.Close();
                }
                string sales = Ajax.getAjax("count", adminUid, true, true, false, "0", "income", "sql_selec*t sid fro*m [service$list] wher*e " + sql, msSQL);
                msSQL.CloseConnection();
                sb.Replace("{$eldadex_pageSize}", pagesize)
                    .Replace("{$eldadex_list}", rows.ToString())
                    .Replace("{$eldadex_tc}", "" + total)
                    .Replace("{$eldadex_pc}", "" + pageCount)
                    .Replace("{$eldadex_sales}", sales)
                    .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + action + "&sid=" + sid + "&uid=" + uid + "&pid=" + pid + "&stype=" + filter_stype + "&ssid=" + ssid +
                        "&sname=" + filter_sname + "&slabel=" + filter_slabel + "&spmothod=" + spmothod + "&sstatus=" + sstatus + "&cstime=" + cstime + "&cetime=" + cetime + "&sstime=" + sstime + "&setime=" + setime + "&order=" + order + "&oda=" + oda + "&page=$page", page, pageCount));
            }

            return sb.ToString();
        }
    }
}
