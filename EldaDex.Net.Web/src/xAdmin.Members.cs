using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using System.Web;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xAdmin
    {
        private static string ProcessUserAdmin(string strM, string clientIP, NameValueCollection NameValueC, NameValueCollection Cookie)
        {
            StringBuilder sb = null;
            string DoType = NameValueC["at"];
            MsSQL Conn = new MsSQL(SiteHelper.mCode());
            string sId = (!Common.IsNum(NameValueC["id"])) ? "0" : NameValueC["id"];
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                if (DoType == "cb")
                {
                    //更改余额
                    double userNewBalance = (!Common.IsNum(Cookie["balance"])) ? 0 : double.Parse(Cookie["balance"]);
                    double userNewTotal = (!Common.IsNum(Cookie["total"])) ? 0 : double.Parse(Cookie["total"]);
                    string userId = (!Common.IsNum(Cookie["uid"])) ? "0" : Cookie["uid"];
                    string userAddDes = Common.ConvertString(Cookie["pdes"]);

                    if (userAddDes == string.Empty)
                        Common.responseMsg("-1|Description is empty");

                    Conn.OpenConnection(SiteHelper.connString());

                    if (!IsAdminAllowed(Conn, false, "mbalance", clientIP))
                    {
                        Conn.CloseConnection();
                        Common.responseMsg("-1|No administrative privileges");
                    }

                    SqlDataReader uRs = Conn.ExecuteSqlRs("select balance,total from [user_list] where uid=" + userId);
                    if (!uRs.Read())
                    {
                        uRs.Close();
                        Conn.CloseConnection();
                        Common.responseMsg("-1|User does not exist");
                    }
                    double userOldBalance = uRs.GetDouble(0);
                    double userOldTotal = uRs.GetDouble(1);
                    uRs.Close();
                    string payLogDes = userAddDes + "|Old{balance:" + userOldBalance + ",total:" + userOldTotal + "} New{balance:" + userNewBalance + ",total:" + userNewTotal + "}|Operator:#" + clientIP;
                    userOldBalance = userNewBalance - userOldBalance;

                    if (userOldBalance != 0)
                    {
                        if (payLogDes.Length > 255)
                            payLogDes = payLogDes.Substring(0, 255);

                        Conn.ExecuteSql("insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values (" + SiteHelper.getPayLogID(userId) + "," + userId + "," + userOldBalance + ",'" + payLogDes + "',1,5," + userNewBalance.ToString() + ");");
                    }

                    Conn.ExecuteSql("update [user_list] set balance=" + userNewBalance.ToString() + ",total=" + userNewTotal.ToString() + " where uid=" + userId);

                    InsertTrackerLog(clientIP, "0", "Update User[#" + userId + "] Balance: " + payLogDes, Conn);
                    Conn.CloseConnection();
                }
                else if (DoType == "suf")
                {
                    NameValueCollection ext_fieldSetting = new NameValueCollection();

                    foreach (string key in Cookie.AllKeys)
                    {
                        ext_fieldSetting[key] = Common.ConvertString(Cookie[key]);
                    }

                    Conn.OpenConnection(SiteHelper.connString());
                    Conn.ExecuteSql("update [sys_config] set cvalue='" + JSON.Serialize(ext_fieldSetting) + "' where ctype=0 and cname='user_extfield_setting'");
                    Conn.CloseConnection();
                    SiteHelper.readConfig("reload");
                }
                else
                {
                    //修改用户信息
                    string userId = (!Common.IsNum(Cookie["uid"])) ? "0" : int.Parse(Cookie["uid"]).ToString();
                    if (userId == "0")
                        Common.responseMsg("-1|Parameter error");
                    string userName = Common.ConvertString(Cookie["uname"]);
                    if (userName.Length < 5 || userName.Length > 30 || !Common.CheckChar(userName))
                    {
                        Common.responseMsg("-1|Invalid username");
                    }
                    string realName = Common.ConvertString(Cookie["name"]);
                    if (realName.Length > 50)
                        realName = realName.Substring(0, 50);
                    string userMail = Common.ConvertString(Cookie["umail"]);
                    if (!Common.IsEmail(userMail))
                    {
                        Common.responseMsg("-1|Invalid email");
                    }
                    string userVC = (!Common.IsNum(Cookie["vcount"])) ? "0" : Cookie["vcount"];
                    if (int.Parse(userVC) < 0)
                        userVC = "0";
                    string groupId = (!Common.IsNum(Cookie["utype"])) ? "0" : Cookie["utype"];
                    string userTel = (!Common.IsNum(Cookie["tel"])) ? "0" : Cookie["tel"];
                    string userQq = (!Common.IsNum(Cookie["qq"])) ? "0" : Cookie["qq"];
                    string userReferral = (!Common.IsNum(Cookie["referral"])) ? "0" : Cookie["referral"];
                    string userReseller = (!Common.IsNum(Cookie["reseller"])) ? "0" : Cookie["reseller"];
                    string userStatus = (!Common.IsNum(Cookie["ustatus"])) ? "0" : Cookie["ustatus"];
                    string userDes = Common.ConvertString(Cookie["udes"]);
                    if (userDes.Length > 255)
                        userDes = userDes.Substring(0, 255);
                    string userApiKey = Common.ConvertString(Cookie["apikey"]);
                    if (userApiKey.Length > 255)
                        userApiKey = userApiKey.Substring(0, 255);
                    string userPass = Cookie["upass"] == null ? "" : Cookie["upass"].ToLower();
                    string userAdminPass = Cookie["adminps"] == null ? "" : Cookie["adminps"].ToLower();
                    if (userPass != "")
                    {
                        userPass = "upass='" + encryptor.MD5(userPass, encryptionKey) + "',";
                    }
                    if (userAdminPass != "")
                    {
                        userAdminPass = ",adminps='" + encryptor.MD5(userAdminPass, encryptionKey) + "'";
                    }
                    string cvDate = (!Common.IsNum(Cookie["cvdate"])) ? DateTime.Now.ToString("yyyyMMdd") : Cookie["cvdate"];
                    string rvCount = (!Common.IsNum(Cookie["rvcount"])) ? "0" : Cookie["rvcount"];
                    string dvCount = (!Common.IsNum(Cookie["dvcount"])) ? "0" : Cookie["dvcount"];
                    string mv = Cookie["mail_verified"] == "1" ? "1" : "0";
                    string pv = Cookie["mobile_verified"] == "1" ? "1" : "0";
                    Hashtable uConfigH = new Hashtable();

                    Conn.OpenConnection(SiteHelper.connString());

                    if (!IsAdminAllowed(Conn, false, "mut", clientIP))
                    {
                        if (Conn.SingleColValue("select uttype from [utype_list] where utype=" + groupId) == "10")
                        {
                            groupId = "";
                        }

                        string oldGroupType = Conn.SingleColValue("select uttype from [utype_list] where utype=(select utype from [user_list] where uid=" + userId + ")");

                        if (oldGroupType == "10")
                        {
                            if (clientIP != userId)
                            {
                                Conn.CloseConnection();
                                Common.responseMsg("-1|Can not modify other administrator's profile");
                            }
                            else
                            {
                                groupId = "";
                            }
                        }
                    }

                    if (groupId != "")
                    {
                        groupId = ",utype=" + groupId;
                    }

                    string U_userConfig = Conn.SingleColValue("select uconfig from [user_list] where uid=" + userId);
                    if (U_userConfig != string.Empty)
                        uConfigH = (Hashtable)JSON.Deserialize(U_userConfig);
                    uConfigH["mail_verified"] = mv;
                    uConfigH["mobile_verified"] = pv;

                    if (userStatus == "2")
                    {
                        SiteHelper.WebCache["is_banneduid_" + userId] = "yes";
                    }
                    else if (SiteHelper.WebCache["is_banneduid_" + userId] != null)
                    {
                        SiteHelper.WebCache.Remove("is_banneduid_" + userId);
                    }

                    if (Conn.SingleColValue("select uid from [user_list] where uid<>" + userId + " and uname='" + userName + "'") != null)
                        SiteHelper.responseMsg("Username exists", true, Conn);
                    if (Conn.SingleColValue("select uid from [user_list] where uid<>" + userId + " and umail='" + userMail + "'") != null)
                        SiteHelper.responseMsg("Email exists", true, Conn);
                    if (userTel != "0" && Conn.SingleColValue("select uid from [user_list] where uid<>" + userId + " and tel=" + userTel) != null)
                        SiteHelper.responseMsg("Tel exists", true, Conn);

                    string upStr = "update [user_list] set uname='" + userName + "',name='" + realName + "'," + userPass + "umail='" + userMail + "',vcount=" + userVC + groupId + ",tel=" + userTel + ",qq=" + userQq + ",referral=" + userReferral + ",udes='" + userDes + "',apikey='" + userApiKey + "'" + userAdminPass + ",cvdate=" + cvDate + ",rvcount=" + rvCount + ",dvcount=" + dvCount + ",reseller=" + userReseller + ",uconfig='" + JSON.Serialize(uConfigH) + "',ustatus=" + userStatus;

                    for (int i = 1; i < SiteHelper.userExtFieldsCount; i++)
                    {
                        string fieldKey = "extfield" + i.ToString();
                        string field_postValue = Cookie[fieldKey];

                        if (field_postValue != null)
                        {
                            if (field_postValue.Length > 255)
                                field_postValue = field_postValue.Substring(0, 255);

                            upStr = upStr + "," + fieldKey + "= '" + field_postValue.Replace("'", "''") + "'";
                        }
                    }

                    upStr = upStr + " where uid=" + userId;

                    Conn.ExecuteSql(upStr);
                    Conn.CloseConnection();
                }

                Common.responseMsg("0|0");
            }
            else
            {
                //GET
                sb = new StringBuilder(SiteHelper.readTP("admin_users", strM));

                string userid = (!Common.IsNum(NameValueC["uid"])) ? "0" : NameValueC["uid"];

                if (DoType == "del")
                {
                    if (userid != "0")
                    {
                        Conn.OpenConnection(SiteHelper.connString());
                        if (Conn.SingleColValue("select sid from [service_list] where uid=" + userid) != null)
                        {
                            Conn.CloseConnection();
                            Common.responseMsg("-1|Services exist");
                        }

                        if (Conn.SingleColValue("select uttype from [utype_list] where utype=(select utype from [user_list] where uid=" + userid + ")") == "10")
                        {
                            Conn.CloseConnection();
                            Common.responseMsg("-1|Can not delete administrator");
                        }

                        Conn.ExecuteSql("delete from [log_list] where uid=" + userid + ";delete from [referral_pay] where uid=" + userid + ";delete from [pay_list] where uid=" + userid + ";delete from [ticket_list] where uid=" + userid + ";delete from [user_list] where uid=" + userid + ";delete from [user_field] where uid=" + userid + ";");
                        InsertTrackerLog(clientIP, "0", "Remove User[#" + userid + "]", Conn);
                        Conn.CloseConnection();
                        SiteHelper.WebCache["is_banneduid_" + userid] = "yes";
                    }

                    Common.responseMsg("0");
                }
                else if (DoType == "del_user_field")
                {
                    if (sId != "0")
                    {
                        Conn.OpenConnection(SiteHelper.connString());
                        Conn.ExecuteSql("delete from [user_field] where fid=" + sId + ";");
                        Conn.CloseConnection();
                    }

                    Common.responseMsg("0");
                }
                else if (DoType == "login")
                {
                    if (userid != "0")
                    {
                        Conn.OpenConnection(SiteHelper.connString());
                        if (Conn.SingleColValue("select uttype from [utype_list] where utype=(select utype from [user_list] where uid=" + userid + ")") == "10")
                        {
                            Conn.CloseConnection();
                            Common.responseMsg("-1|Can not login as other administrator");
                        }

                        SqlDataReader uRs = Conn.ExecuteSqlRs("select top 1 uname,utype from [user_list] where uid=" + userid);

                        if (uRs.Read())
                        {
                            string userName = uRs.GetString(0);
                            string userType = uRs.GetInt32(1).ToString();
                            uRs.Close();

                            userType = Conn.SingleColValue("select uttype from [utype_list] where utype=" + userType);

                            HttpContext.Current.Response.Cookies["uname"].Value = userName;

                            NameValueCollection U_uss = new NameValueCollection();

                            U_uss["cookieType"] = "user";
                            U_uss["userid"] = userid;
                            U_uss["username"] = userName;
                            U_uss["usertype"] = userType;
                            U_uss["userip"] = HttpContext.Current.Request.UserHostAddress == null ? "" : HttpContext.Current.Request.UserHostAddress;

                            HttpContext.Current.Response.Cookies["uss"].Value = xUser.Action("getcookies", U_uss);

                            U_uss.Clear();
                            userName = userid + "." + clientIP + "." + SiteHelper.UName();
                            HttpContext.Current.Response.Cookies["lus"].Value = encryptor.Encode(userName, userid + encryptionKey);
                        }
                        else
                        {
                            uRs.Close();
                        }

                        Conn.CloseConnection();
                    }

                    Common.responseMsg("0");
                }

                StringBuilder strTemp = new StringBuilder();
                int page = (!Common.IsNum(NameValueC["page"])) ? 1 : int.Parse(NameValueC["page"]);
                string strWhere = "1=1";
                int pageCount = 1;
                string uName = Common.ConvertString(NameValueC["uname"]);
                string realName = Common.ConvertString(NameValueC["name"]);
                string uMail = Common.ConvertString(NameValueC["umail"]);
                string resellerDomain = Common.ConvertString(NameValueC["resellerdomain"]);
                string uType = (!Common.IsNum(NameValueC["utype"])) ? "-1" : NameValueC["utype"];
                string uTel = (!Common.IsNum(NameValueC["tel"])) ? "0" : NameValueC["tel"];
                string uQQ = (!Common.IsNum(NameValueC["qq"])) ? "0" : NameValueC["qq"];
                string uReferral = (!Common.IsNum(NameValueC["referral"])) ? "0" : NameValueC["referral"];
                string uReseller = (!Common.IsNum(NameValueC["reseller"])) ? "0" : NameValueC["reseller"];
                string ustatus = (!Common.IsNum(NameValueC["ustatus"])) ? "-1" : NameValueC["ustatus"];
                string ip = Common.ConvertString(NameValueC["ip"]);
                string uDes = Common.ConvertString(NameValueC["udes"]);
                string order_Str = Common.ConvertString(NameValueC["order"]);
                if (!Common.CheckChar(order_Str))
                    order_Str = "uid";
                string os_Str = NameValueC["oda"] == "asc" ? "asc" : "desc";

                if (uName != "")
                {
                    strWhere = strWhere + " and uname like '%" + uName + "%'";
                }
                if (realName != "")
                {
                    strWhere = strWhere + " and name like '%" + realName + "%'";
                }
                if (uMail != "")
                {
                    strWhere = strWhere + " and umail like '%" + uMail + "%'";
                }
                if (uType != "-1")
                {
                    strWhere = strWhere + " and utype=" + uType;
                }
                if (uTel != "0")
                {
                    strWhere = strWhere + " and tel=" + uTel;
                }
                if (uQQ != "0")
                {
                    strWhere = strWhere + " and qq=" + uQQ;
                }
                if (uReferral != "0")
                {
                    strWhere = strWhere + " and referral=" + uReferral;
                }
                if (uDes != "")
                {
                    strWhere = strWhere + " and udes like '%" + uDes + "%'";
                }
                if (uReseller != "0")
                {
                    strWhere = strWhere + " and reseller=" + uReseller;
                }
                if (ip != "")
                {
                    strWhere = strWhere + " and (reg_ip like '%" + ip + "%' or login_ip like '%" + ip + "%')";
                }
                if (ustatus != "-1")
                {
                    strWhere = strWhere + " and ustatus=" + ustatus;
                }
                string extQuery = string.Empty;
                for (int i = 1; i < SiteHelper.userExtFieldsCount; i++)
                {
                    string postColumn = "extfield" + i.ToString();
                    string postV = Common.ConvertString(NameValueC[postColumn]);
                    if (postV != "")
                    {
                        strWhere = strWhere + " and " + postColumn + " like '%" + postV + "%'";
                        extQuery = extQuery + "&" + postColumn + "=" + postV;
                    }
                }

                Conn.OpenConnection(SiteHelper.connString());

                if (resellerDomain != "")
                {
                    userid = Conn.SingleColValue("select uid from [reseller_config] where rctype=1 and rcname='" + resellerDomain + "'");
                    if (userid == null)
                        userid = "-1";
                }

                if (userid != "0")
                {
                    strWhere = "uid=" + userid;
                }

                int totalCount = int.Parse(Conn.SingleColValue("select count(uid) from [user_list] where " + strWhere));

                if (totalCount > 0)
                {
                    int pageSize = 10;

                    if (totalCount > pageSize)
                        pageCount = (totalCount + pageSize - 1) / pageSize;
                    if (page < 1)
                        page = 1;
                    else if (page > pageCount)
                        page = pageCount;

                    SqlDataReader uRs = Conn.ExecuteSqlRs(pageSize, page, "uid,uname,name,vcount,balance,total,utype,udes,ustatus", "user_list", strWhere, "uid", order_Str, os_Str);
                    while (uRs.Read())
                    {
                        strTemp.Append(string.Format("<tr id=\"tr{0}\" title=\"{7}\"><td class=\"ct\" name=\"id\">{0}</td><td>{1}</td><td class=\"ct\" name=\"name\">{2}</td><td><strong><a href=\"?c=mservice&uid={0}\" target=\"_blank\">{3}</a></strong></td><td>{4}</td><td>{5}</td><td class=\"ct\" name=\"ut\">{6}</td><td class=\"ct\" name=\"status\">{8}</td><td  class=\"ct\" name=\"mbtn\"></td></tr>", new object[] { uRs.GetInt32(0).ToString(), uRs.GetString(1), uRs.GetString(2), uRs.GetInt32(3).ToString(), uRs.GetDouble(4).ToString("0.00"), uRs.GetDouble(5).ToString("0.00"), uRs.GetInt32(6).ToString(), uRs.GetString(7), uRs.GetInt32(8).ToString() }));
                    }
                    uRs.Close();
                }

                Conn.CloseConnection();
                //输出
                sb.Replace("{$eldadex_ufsetting}", SiteHelper.readConfig("user_extfield_setting")).Replace("{$eldadex_ufcount}", SiteHelper.userExtFieldsCount.ToString()).Replace("{$eldadex_list}", strTemp.ToString()).Replace("{$eldadex_tc}", totalCount.ToString()).Replace("{$eldadex_pc}", pageCount.ToString()).Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + strM + "&uid=" + userid + "&uname=" + uName + "&umail=" + uMail + "&utype=" + uType + "&name="
                            + realName + "&tel=" + uTel + "&qq=" + uQQ + "&udes=" + uDes + "&order=" + order_Str + "&oda=" + os_Str + "&referral=" + uReferral + "&ip=" + ip + "&ustatus=" + ustatus + "&reseller=" + uReseller + "&resellerdomain=" + resellerDomain + extQuery + "&page=$page", page, pageCount));
            }

            return sb.ToString();
        }
        private static string ProcessUserGroup(string strM, NameValueCollection NameValueC, NameValueCollection Cookie)
        {
            StringBuilder sb = new StringBuilder(SiteHelper.readTP("admin_users", "usergroup"));

            string upStr = string.Empty;
            string DoType = NameValueC["at"];
            MsSQL Conn = new MsSQL(SiteHelper.mCode());
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                if (DoType == "sorder")
                {
                    string[] uorderPostIds = (Cookie["ids"] != null) ? Common.ConvertString(Cookie["ids"]).Split(',') : null;
                    if (uorderPostIds != null)
                    {
                        for (int i = 0; i < uorderPostIds.Length; i++)
                        {
                            if (!Common.IsNum(uorderPostIds[i]))
                                continue;
                            int uorderPR = (!Common.IsNum(Cookie["order" + uorderPostIds[i]])) ? 0 : int.Parse(Cookie["order" + uorderPostIds[i]]);
                            upStr = upStr + "update [utype_list] set utorder=" + uorderPR + " where utype=" + uorderPostIds[i] + ";";
                        }
                    }
                }
                else if (DoType == "del")
                {
                    string orderType_D = (!Common.IsNum(NameValueC["utype"])) ? "0" : NameValueC["utype"];
                    if (orderType_D == "0" || orderType_D == "10")
                        Common.responseMsg("-1|Can not remove the default user group");
                    upStr = "update [user_list] set utype=0 where utype=" + orderType_D + ";delete from [utype_list] where utype=" + orderType_D + ";";
                }
                else
                {
                    string U_Ugroup = (!Common.IsNum(Cookie["utype"])) ? "-1" : int.Parse(Cookie["utype"]).ToString();
                    string U_utype = (!Common.IsNum(Cookie["uttype"])) ? "0" : int.Parse(Cookie["uttype"]).ToString();
                    string U_groupname = Common.ConvertString(Cookie["tname"]);
                    if (U_groupname.Length < 1 || U_groupname.Length > 50)
                        Common.responseMsg("-1|Username length must be between 1 and 50");
                    Hashtable uConfigH = new Hashtable();
                    foreach (string key in Cookie.AllKeys)
                    {
                        if (key.StartsWith("config_"))
                        {
                            string field_postValue = Cookie[key] == null ? "-1" : Common.ConvertString(Cookie[key]);

                            if (U_utype == "10" && key.StartsWith("config_utupgrade"))
                            {
                                field_postValue = "-1";
                            }

                            uConfigH[key.Substring(7)] = field_postValue;
                        }
                    }

                    Conn.OpenConnection(SiteHelper.connString());

                    if (U_Ugroup == "-2")
                    {
                        U_Ugroup = Conn.SingleColValue("select top 1 utype+1 from [utype_list] order by utype desc");
                        Conn.ExecuteSql("insert into [utype_list] (utype,tname,uttype,utconfig) values (" + U_Ugroup + ",'" + U_groupname + "'," + U_utype + ",'" + JSON.Serialize(uConfigH) + "')");
                    }
                    else
                    {
                        Conn.ExecuteSql("update [utype_list] set tname='" + U_groupname + "',uttype=" + U_utype + ",utconfig='" + JSON.Serialize(uConfigH) + "' where utype=" + U_Ugroup);
                    }

                    Conn.CloseConnection();
                }

                if (upStr != string.Empty)
                {
                    Conn.OpenConnection(SiteHelper.connString());
                    Conn.ExecuteSql(upStr);
                    Conn.CloseConnection();
                }

                Common.responseMsg("0");
            }

            //GET
            return sb.ToString();
        }
        //Regex验证IP v4地址
        private static bool IsValidIpAddress(string ip)
        {
            string num = "(25[0-5]|2[0-4]\\d|[0-1]\\d{2}|[1-9]?\\d)";

            return Regex.IsMatch(ip, ("^" + num + "\\." + num + "\\." + num + "\\." + num + "$"));
        }
    }
}
