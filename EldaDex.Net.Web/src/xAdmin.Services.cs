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
        private static string RenderServiceAdmin(string myCODE, string siteSid, NameValueCollection nameValue_GET, NameValueCollection nameValue_POST)
        {
            StringBuilder sb_tpl = new StringBuilder(SiteHelper.readTP("admin_users", myCODE));
            string asid = nameValue_GET["sid"] == null ? "" : Common.ConvertString(nameValue_GET["sid"]);
            if (asid == "") asid = "0";
            if (!Regex.IsMatch(asid, "^[0-9,]+$")) asid = "0";

            #region GET

            string guid = Common.IsNum(nameValue_GET["uid"]) ? "" + int.Parse(nameValue_GET["uid"]) : "0";
            string gpid = Common.IsNum(nameValue_GET["pid"]) ? "" + int.Parse(nameValue_GET["pid"]) : "0";
            string gssid = Common.IsNum(nameValue_GET["ssid"]) ? Common.ConvertString(nameValue_GET["ssid"]) : "0";
            string atype = nameValue_GET["at"];
            string gsids = string.Empty;
            string filter_stype = Common.IsNum(nameValue_GET["stype"]) ? "" + int.Parse(nameValue_GET["stype"]) : "0";
            string filter_sname = Common.ConvertString(nameValue_GET["sname"]);
            string filter_slabel = Common.ConvertString(nameValue_GET["slabel"]);
            string filter_strial = Common.IsNum(nameValue_GET["strial"]) ? Common.ConvertString(nameValue_GET["strial"]) : "0";

            #endregion GET

            MsSQL msn = new MsSQL(SiteHelper.mCode());
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                #region POST

                if (atype == "ssc")
                {
                    if (asid != "0")
                    {
                        NameValueCollection nameValue_serviceConfig = new NameValueCollection();
                        foreach (string key in nameValue_POST.AllKeys)
                        {
                            nameValue_serviceConfig[key] = Common.ConvertString(nameValue_POST[key]);
                        }
                        nameValue_serviceConfig.Remove("updateSubService");
                        msn.OpenConnection(SiteHelper.connString());
                        msn.ExecuteSql("update [service_list] set sconfig='" + JSON.Serialize(nameValue_serviceConfig) + "' where sid="+asid+";");
                        msn.CloseConnection();
                        if (nameValue_POST["updateSubService"] == "1")
                        {
                            nameValue_serviceConfig["action"] = "update_service";
                            nameValue_serviceConfig["userID"] = guid;
                            nameValue_serviceConfig["productID"] = gpid;
                            nameValue_serviceConfig["serviceID"] = asid;
                            nameValue_serviceConfig["ssid"] = gssid;
                            nameValue_serviceConfig["actionFrom"] = "admin";

                            string uploadResult = xModules.Action("getModuleResponse", nameValue_serviceConfig);
                            if (uploadResult != "0")
                            {
                                if (!uploadResult.StartsWith("-1|"))
                                    uploadResult = "-1|" + uploadResult;
                                Common.responseMsg(uploadResult);
                            }
                        }
                    }
                    Common.responseMsg("0|-1");
                }
                else if (atype == "sconsumer")
                {
                    asid = Common.IsNum(nameValue_POST["sid"]) ? "" + int.Parse(nameValue_POST["sid"]) : "0";
                    guid = Common.IsNum(nameValue_POST["uid"]) ? "" + int.Parse(nameValue_POST["uid"]) : "0";
                    if (asid != "0" || guid != "0")
                    {
                        gsids = "serviceid="+ asid;
                        if (guid != "0")
                        {
                            gsids = "uid=" + guid;
                            asid = guid;
                        }
                        
                        Hashtable CID_COST = new Hashtable();
                        msn.OpenConnection(SiteHelper.connString());
                        SqlDataReader sdr = msn.ExecuteSqlRs("select cid,amount,stime,etime,cconfig,ctime from [consumer_list] where " +gsids);
                        gsids = string.Empty;
                        while (sdr.Read())
                        {
                            string cid = "" + sdr.GetInt32(0);
                            string amount = Common.IsNum(nameValue_POST["amount" + cid]) ? double.Parse(nameValue_POST["amount" + cid]).ToString("0.00") : sdr.GetDouble(1).ToString("0.00");
                            string stime = Common.isDateTime(nameValue_POST["stime" + cid]) ? "" + Common.convertTime2Int(DateTime.Parse(nameValue_POST["stime" + cid])) : "" + sdr.GetInt32(2);
                            string etime = Common.isDateTime(nameValue_POST["etime" + cid]) ? "" + Common.convertTime2Int(DateTime.Parse(nameValue_POST["etime" + cid])) : "" + sdr.GetInt32(3);
                            string ctime = Common.isDateTime(nameValue_POST["ctime" + cid]) ? "" + Common.convertTime2Int(DateTime.Parse(nameValue_POST["ctime" + cid])) : "" + sdr.GetInt32(5);
                            string cconfig = sdr.GetString(4);

                            string ccost_render = Common.IsNum(nameValue_POST["reseller" + cid]) ? double.Parse(nameValue_POST["reseller" + cid]).ToString("0.00") : "0.00";
                            string mcost_render = Common.IsNum(nameValue_POST["referral" + cid]) ? double.Parse(nameValue_POST["referral" + cid]).ToString("0.00") : "0.00";
                            if (cconfig != "")
                            {
                                CID_COST = (Hashtable)JSON.Deserialize(cconfig);
                            }
                            else
                            {
                                CID_COST = new Hashtable();
                            }
 
                            CID_COST["reseller_revenue"] = ccost_render;
                            if (double.Parse(ccost_render) <= 0)
                            {
                                CID_COST.Remove("reseller_revenue");
                            }
                            CID_COST["referral_revenue"] = mcost_render;
                            if (double.Parse(mcost_render) <= 0)
                            {
                                CID_COST.Remove("referral_revenue");
                            }
                            cconfig = CID_COST.Count > 0 ? JSON.Serialize(CID_COST) : "";

                            gsids += "update [consumer_list] set amount=" + amount + ",stime=" + stime + ",etime=" + etime + ",cconfig='" + cconfig + "',ctime=" + ctime + " where cid=" + cid + ";";
                        }
                        sdr.Close();
                        if (gsids != string.Empty)
                            msn.ExecuteSql(gsids);
                        msn.CloseConnection();
                        Common.responseMsg("0|" + asid);
                    }
                }
                else
                {
                    asid = Common.IsNum(nameValue_POST["sid"]) ? "" + int.Parse(nameValue_POST["sid"]) : "0";
                    if (asid != "0")
                    {
                        guid = Common.IsNum(nameValue_POST["uid"]) ? "" + int.Parse(nameValue_POST["uid"]) : "0";
                        gpid = Common.IsNum(nameValue_POST["pid"]) ? "" + int.Parse(nameValue_POST["pid"]) : "1";
                        string gnewssid = Common.IsNum(nameValue_POST["newssid"]) ? "" + int.Parse(nameValue_POST["newssid"]) : "0";
                        string gsfprice = Common.IsNum(nameValue_POST["sfprice"]) ? double.Parse(nameValue_POST["sfprice"]).ToString() : "0";
                        string gsprice = Common.IsNum(nameValue_POST["sprice"]) ? double.Parse(nameValue_POST["sprice"]).ToString() : "0";
                        string gspmothod = Common.IsNum(nameValue_POST["spmothod"]) ? "" + int.Parse(nameValue_POST["spmothod"]) : "0";
                        string gspcycle = Common.IsNum(nameValue_POST["spcycle"]) ? "" + int.Parse(nameValue_POST["spcycle"]) : "0";
                        string gsstatus = Common.IsNum(nameValue_POST["sstatus"]) ? "" + int.Parse(nameValue_POST["sstatus"]) : "0";
                        string gstrial = Common.IsNum(nameValue_POST["strial"]) ? "" + int.Parse(nameValue_POST["strial"]) : "0";
                        string autorenew = nameValue_POST["autorenew"] == "0" ? "0" : "1";
                        string gchecktime = Common.IsNum(nameValue_POST["checktime"]) ? "" + int.Parse(nameValue_POST["checktime"]) : DateTime.Now.ToString("yyyyMMdd");
                        string cc = nameValue_POST["ctime"];
                        string cs = nameValue_POST["stime"];
                        string ce = nameValue_POST["etime"];
                        if (!Common.isDateTime(cc) || !Common.isDateTime(cs) || !Common.isDateTime(ce))
                        {
                            SiteHelper.responseMsg("Create, start or termination time format is incorrect", true);
                        }
                        cc = "" + Common.convertTime2Int(DateTime.Parse(cc));
                        cs = "" + Common.convertTime2Int(DateTime.Parse(cs));
                        ce = "" + Common.convertTime2Int(DateTime.Parse(ce));

                        string gslabel = Common.ConvertString(nameValue_POST["slabel"]);
                        string gsulabel = Common.ConvertString(nameValue_POST["sulabel"]);
                        string gsdes = Common.ConvertString(nameValue_POST["sdes"]);
                        string gsname = Common.ConvertString(nameValue_POST["sname"]);
                        if (gslabel.Length > 50) gslabel = gslabel.Substring(0, 50);
                        if (gsulabel.Length > 255) gsulabel = gsulabel.Substring(0, 255);
                        if (gsdes.Length > 255) gsdes = gsdes.Substring(0, 255);
                        if (gsname.Length > 255) gsname = gsname.Substring(0, 255);

                        Hashtable service_setting = new Hashtable();
                        foreach (string key in nameValue_POST.AllKeys)
                        {
                            if (key.StartsWith("setting_"))
                            {
                                service_setting[key.Substring(8)] = Common.ConvertString(nameValue_POST[key]);
                            }
                        }

                        msn.OpenConnection(SiteHelper.connString());
                        string OLD_GUID = guid;
                        string OLD_GPID = gpid;
                        string OLD_SSID = gssid;
                        string OLD_SCONFIG = "";
                        SqlDataReader sdr = msn.ExecuteSqlRs("select uid,pid,stype,ssid,sconfig from [service_list] where sid=" + asid);
                        if (sdr.Read())
                        {
                            OLD_GUID = "" + sdr.GetInt32(0);
                            OLD_GPID = "" + sdr.GetInt32(1);
                            filter_stype = "" + sdr.GetInt32(2);
                            OLD_SSID = "" + sdr.GetInt32(3);
                            OLD_SCONFIG = sdr.GetString(4);
                        }
                        sdr.Close();

                        gsids = "update [service_list] set uid=" + guid + ",pid=" + gpid + ",ssid=" + gnewssid + ",sfprice=" + gsfprice + ",sprice=" + gsprice + ",spmothod=" + gspmothod + ",spcycle=" + gspcycle
                            + ",ctime=" + cc + ",stime=" + cs + ",sstatus=" + gsstatus + ",autorenew=" + autorenew + ",etime=" + ce + ",sdes='" + gsdes + "',sname='" + gsname + "',checktime=" + gchecktime + ",strial=" + gstrial
                            + ",slabel='" + gslabel + "',ssetting='" + JSON.Serialize(service_setting) + "',sulabel='" + gsulabel + "' where sid=" + asid + ";";

                        if (OLD_GUID != guid)
                        {
                            gsids += "update [user_list] set vcount=(select count(sid) from [service_list] where uid=" + OLD_GUID + ") where uid=" + OLD_GUID + ";update [user_list] set vcount=(select count(sid) from [service_list] where uid=" + guid + ") where uid=" + guid + ";";
                        }
                        if (OLD_GPID != gpid)
                        {
                            gsids += "update [product_list] set psales=(select count(sid) from [service_list] where pid=" + OLD_GPID + ") where pid=" + OLD_GPID + ";update [product_list] set psales=(select count(sid) from [service_list] where pid=" + gpid + ") where pid=" + gpid + ";update [consumer_list] set pid="+gpid+" where serviceid=" + asid + ";";
                        }
                        msn.ExecuteSql(gsids);
                        string outUserData = Ajax.getAjax("user", guid, false, false, false, "", "", "module", msn);
                        msn.CloseConnection();
                        if (nameValue_POST["updatess"] == "1")
                        {
                            NameValueCollection service_parameter = new NameValueCollection();
                            service_parameter["action"] = "update_service";
                            service_parameter["userID"] = OLD_GUID;
                            service_parameter["productID"] = gpid;
                            service_parameter["serviceID"] = asid;
                            service_parameter["ssid"] = OLD_SSID;
                            service_parameter["userData"] = outUserData;
                            if(OLD_GUID != guid)
                                service_parameter["newUserID"] = guid;
                            if (OLD_SSID != gnewssid)
                                service_parameter["newssid"] = gnewssid;
                            service_parameter["serviceStatus"] = gsstatus; //强制修改交货状态 
                            service_parameter["serviceConfig"] = OLD_SCONFIG;
                            service_parameter["actionFrom"] = "admin";
                            string uploadResult = xModules.Action("getModuleResponse", service_parameter);
                            if (uploadResult != "0")
                            {
                                if (!uploadResult.StartsWith("-1|"))
                                    uploadResult = "-1|" + uploadResult;
                                if (uploadResult != "-1|The current operation is not allowed")
                                    Common.responseMsg(uploadResult);
                            }
                        }
                    }
                }
                Common.responseMsg("0|0");

                #endregion POST
            }
            else
            {
                guid = Common.IsNum(nameValue_GET["uid"]) ? ""+int.Parse(nameValue_GET["uid"]) : "0";
                gpid = Common.IsNum(nameValue_GET["pid"]) ? ""+int.Parse(nameValue_GET["pid"]) : "0";
                if (atype == "del")
                {
                    #region 删除服务

                    NameValueCollection delServiceNameValue = new NameValueCollection();
                    gssid = Common.IsNum(nameValue_GET["ssid"]) ? ""+int.Parse(nameValue_GET["ssid"]) : "0";
                    string delSSC = nameValue_GET["unrb"] == "true" ? "0" : "1";
                    string df = nameValue_GET["forcedelete"] == "true" ? "1" : "0";
                    delServiceNameValue["serviceid"] = asid;
                    delServiceNameValue["returnBalance"] = delSSC;
                    delServiceNameValue["forceDelete"] = df;
                    delServiceNameValue["logDes"] = "Remove Service[#" + asid + "], Operator:#" + siteSid;
                    msn.OpenConnection(SiteHelper.connString());
                    filter_sname = msn.SingleColValue("select sname from [service_list] where sid=" + asid);
                    InsertTrackerLog(siteSid, asid, "Remove Service[#" + asid + "] \"" + filter_sname + "\"", msn);
                    msn.CloseConnection();
                    Common.responseMsg(xService.Action("del", delServiceNameValue));
                    #endregion
                }
                else if (atype == "service_config")
                {
                    #region 获取配置选项

                    NameValueCollection getConfigParameter = new NameValueCollection();
                    getConfigParameter["action"] = "admin_service_config";
                    getConfigParameter["productID"] = gpid;
                    getConfigParameter["userID"] = siteSid;
                    string responseText = xModules.Action("getModuleResponse", getConfigParameter);
                    if (responseText.StartsWith("-1|"))
                    {
                        responseText = "$('#ServiceConfig').html('<p style=\"color:#ff0000;padding-top:20px;\">" + responseText.Substring(3).Replace("'", "`") + "</p>');";
                    }
                    Common.responseMsg(responseText);

                    #endregion
                }

                StringBuilder sb_list = new StringBuilder();
                int page = Common.IsNum(nameValue_GET["page"]) ? int.Parse(nameValue_GET["page"]) : 1;
                gsids = "1=1";
                string gspmothod = Common.IsNum(nameValue_GET["spmothod"]) ? "" + int.Parse(nameValue_GET["spmothod"]) : "0";
                string gsstatus = Common.IsNum(nameValue_GET["sstatus"]) ? "" + int.Parse(nameValue_GET["sstatus"]) : "-100";
                string cstime = Common.ConvertString(nameValue_GET["cstime"]);
                string cetime = Common.ConvertString(nameValue_GET["cetime"]);
                string sstime = Common.ConvertString(nameValue_GET["sstime"]);
                string setime = Common.ConvertString(nameValue_GET["setime"]);
                string order = Common.ConvertString(nameValue_GET["order"]);
                if (!Common.CheckChar(order))
                    order = "sid";
                string oda = nameValue_GET["oda"] == "asc" ? "asc" : "desc";
                if (asid != "0")
                {
                    if (asid.IndexOf(",") > 0)
                    {
                        gsids += " and sid in (" + asid + ")";
                    }
                    else
                    {
                        gsids += " and sid=" + asid;
                    }
                }
                else
                {
                    if (guid != "0")
                    {
                        gsids += " and uid=" + guid;
                    }
                    if (gpid != "0")
                    {
                        gsids += " and pid=" + gpid;
                    }
                    if (filter_stype != "0")
                    {
                        gsids += " and stype=" + filter_stype;
                    }
                    if (gssid != "0")
                    {
                        if (gssid.IndexOf(",") > 0)
                        {
                            gsids += " and ssid in (" + gssid + ")";
                        }
                        else
                        {
                            gsids += " and ssid=" + gssid;
                        }
                    }
                    if (gspmothod != "0")
                    {
                        gsids += " and spmothod=" + gspmothod;
                    }
                    if (Common.isDateTime(cstime))
                    {
                        gsids += " and ctime>" + Common.convertTime2Int(DateTime.Parse(cstime));
                    }
                    if (Common.isDateTime(cetime))
                    {
                        gsids += " and ctime<" + Common.convertTime2Int(DateTime.Parse(cetime).AddDays(1));
                    }
                    if (Common.isDateTime(sstime))
                    {
                        gsids += " and stime>" + Common.convertTime2Int(DateTime.Parse(sstime));
                    }
                    if (Common.isDateTime(setime))
                    {
                        gsids += " and etime<" + Common.convertTime2Int(DateTime.Parse(setime).AddDays(1));
                    }
                    if (gsstatus != "-100")
                    {
                        gsids += " and sstatus=" + gsstatus;
                    }
                    if (filter_sname != "")
                    {
                        gsids += " and sname like '%" + filter_sname + "%'";
                    }
                    if (filter_strial != "0")
                    {
                        gsids += " and strial>0";
                    }
                    if (filter_slabel != "")
                    {
                        gsids += " and (slabel like '%" + filter_slabel + "%' or  sulabel like '%" + filter_slabel + "%')";
                    }
                }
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

                int gtotal = 0;
                int tpage = 1;
                msn.OpenConnection(SiteHelper.connString());
                gtotal = int.Parse(msn.SingleColValue("select count(sid) from [service_list] where " + gsids));
                if (gtotal > 0)
                {
                    int pageSize = int.Parse(pagesize);
                    if (gtotal > pageSize)
                    {
                        tpage = (gtotal + pageSize - 1) / pageSize;
                    }
                    if (page < 1)
                    {
                        page = 1;
                    }
                    else if (page > tpage)
                    {
                        page = tpage;
                    }

                    SqlDataReader sdr = msn.ExecuteSqlRs(pageSize, page, "sid,uid,pid,stype,ssid,sprice,spmothod,spcycle,stime,etime,sstatus,sname,strial,slabel,ssetting", "service_list", gsids, "sid", order, oda);
                    while (sdr.Read())
                    {
                        string thisSID = "" + sdr.GetInt32(0);
                        string ssetting = sdr.GetString(14);
                        string ssetting_cycle = JSON.GetValue(ssetting, "time_cycle");
                        if (!Common.IsNum(ssetting_cycle))
                            ssetting_cycle = "0";
                        sb_list.Append(string.Format("<tr id=\"tr{0}\"><td>{0}</td><td class=\"ct\" name=\"uid\">{1}</td><td class=\"ct\" name=\"pid\">{2}_{3}</td><td class=\"ct\" name=\"ssid\" title=\"{11}\">{3}_{4}</td><td class=\"ct\"  name=\"price\">{5}_{6}_{7}_{14}</td><td>{8} - {9}</td><td class=\"ct\" name=\"status\">{10}_{12}</td><td class=\"ct\" name=\"label\" id=\"slabel_{0}\">{13}</td><td class=\"mbtn\"></td></tr>",
                            thisSID, "" + sdr.GetInt32(1), "" + sdr.GetInt32(2), "" + sdr.GetInt32(3), "" + sdr.GetInt32(4), sdr.GetDouble(5).ToString("0.00"), "" + sdr.GetInt32(6), "" + sdr.GetInt32(7),
                            Common.convertInt2Time(sdr.GetInt32(8)).ToString("yyyy/MM/dd"), Common.convertInt2Time(sdr.GetInt32(9)).ToString("yyyy/MM/dd"),
                            "" + sdr.GetInt32(10), sdr.GetString(11), "" + sdr.GetInt32(12), sdr.GetString(13), ssetting_cycle));
                    }
                    sdr.Close();
                }
                string gssales = Ajax.getAjax("count", siteSid, true, true, false, "0", "income", "sql_selec*t sid fro*m [service$list] wher*e " + gsids, msn);
                msn.CloseConnection();
                sb_tpl.Replace("{$eldadex_pageSize}", pagesize)
                    .Replace("{$eldadex_list}", sb_list.ToString())
                    .Replace("{$eldadex_tc}", "" + gtotal)
                    .Replace("{$eldadex_pc}", "" + tpage)
                    .Replace("{$eldadex_sales}", gssales)
                    .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + myCODE + "&sid=" + asid + "&uid=" + guid + "&pid=" + gpid + "&stype=" + filter_stype + "&ssid=" + gssid +
                        "&sname=" + filter_sname + "&slabel=" + filter_slabel + "&spmothod=" + gspmothod + "&sstatus=" + gsstatus + "&cstime=" + cstime + "&cetime=" + cetime + "&sstime=" + sstime + "&setime=" + setime + "&order=" + order + "&oda=" + oda + "&page=$page", page, tpage));
            }

            return sb_tpl.ToString();
        }
    }
}
