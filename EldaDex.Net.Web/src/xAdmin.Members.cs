/*
 * Serves the admin user screens. ProcessUserAdmin handles POSTs by "at": a balance change that
 * writes a pay_list row and a tracker entry, the extended-field settings, or a full profile update
 * with privilege and uniqueness checks. Its GETs handle user delete, extended-field delete,
 * logging in as a user, or a filtered, sortable, paged user list. ProcessUserGroup reorders,
 * deletes, creates or updates rows in utype_list. Group type (uttype) 10 marks administrator
 * groups throughout: they cannot be deleted, impersonated, or edited by admins lacking the "mut"
 * right.
 */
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
        /// <summary>
        /// Handles both POST actions and GET listing for user accounts. sb is assigned only on the
        /// GET path, the only path that renders the admin_users template.
        /// </summary>
        private static string ProcessUserAdmin(string action, string adminUid, NameValueCollection query, NameValueCollection form)
        {
            StringBuilder sb = null;
            string at = query["at"];
            MsSQL Conn = new MsSQL(SiteHelper.mCode());
            // fieldId is used only by the "del_user_field" action.
            string fieldId = (!Common.IsNum(query["id"])) ? "0" : query["id"];
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                if (at == "cb")
                {
                    //更改余额
                    double userNewBalance = (!Common.IsNum(form["balance"])) ? 0 : double.Parse(form["balance"]);
                    // Missing or non-numeric balance and total become 0.
                    double userNewTotal = (!Common.IsNum(form["total"])) ? 0 : double.Parse(form["total"]);
                    string userId = (!Common.IsNum(form["uid"])) ? "0" : form["uid"];
                    string userAddDes = Common.ConvertString(form["pdes"]);

                    if (userAddDes == string.Empty)
                        Common.responseMsg("-1|Description is empty");

                    Conn.OpenConnection(SiteHelper.connString());

                    // Balance changes require the "mbalance" right from IsAdminAllowed. The
                    // connection is closed before the refusal is reported.
                    if (!IsAdminAllowed(Conn, false, "mbalance", adminUid))
                    {
                        Conn.CloseConnection();
                        Common.responseMsg("-1|No administrative privileges");
                    }

                    // An invalid uid has already become "0", so it finds no row and is reported as
                    // a missing user.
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
                    // The log text records old values, new values and the operator, for example
                    // "refund|Old{balance:10,total:50} New{balance:25,total:50}|Operator:#3".
                    string payLogDes = userAddDes + "|Old{balance:" + userOldBalance + ",total:" + userOldTotal + "} New{balance:" + userNewBalance + ",total:" + userNewTotal + "}|Operator:#" + adminUid;
                    // The variable is reused as the delta, new minus old: 25 - 10 gives an amount
                    // of 15. A zero delta writes no pay_list row, but the update and the tracker
                    // entry still run.
                    userOldBalance = userNewBalance - userOldBalance;

                    if (userOldBalance != 0)
                    {
                        if (payLogDes.Length > 255)
                            payLogDes = payLogDes.Substring(0, 255);

                        // pstatus 1 is the status BuildPaymentListPage filters on, so these
                        // adjustments appear in the payment list. The row id comes from
                        // SiteHelper.getPayLogID for this user.
                        Conn.ExecuteSql("insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values (" + SiteHelper.getPayLogID(userId) + "," + userId + "," + userOldBalance + ",'" + payLogDes + "',1,5," + userNewBalance.ToString() + ");");
                    }

                    // total is set straight from the form, independent of the balance delta.
                    Conn.ExecuteSql("update [user_list] set balance=" + userNewBalance.ToString() + ",total=" + userNewTotal.ToString() + " where uid=" + userId);

                    InsertTrackerLog(adminUid, "0", "Update User[#" + userId + "] Balance: " + payLogDes, Conn);
                    Conn.CloseConnection();
                }
                else if (at == "suf")
                {
                    // Every posted field is copied into the extended-field settings and stored as
                    // JSON in cvalue.
                    NameValueCollection extFieldSetting = new NameValueCollection();

                    foreach (string key in form.AllKeys)
                    {
                        extFieldSetting[key] = Common.ConvertString(form[key]);
                    }

                    Conn.OpenConnection(SiteHelper.connString());
                    Conn.ExecuteSql("update [sys_config] set cvalue='" + JSON.Serialize(extFieldSetting) + "' where ctype=0 and cname='user_extfield_setting'");
                    Conn.CloseConnection();
                    // readConfig("reload") runs only after the new value is written and the
                    // connection closed.
                    SiteHelper.readConfig("reload");
                }
                else
                {
                    //修改用户信息
                    string userId = (!Common.IsNum(form["uid"])) ? "0" : int.Parse(form["uid"]).ToString();
                    // A missing or zero uid is rejected before any field is read.
                    if (userId == "0")
                        Common.responseMsg("-1|Parameter error");
                    string userName = Common.ConvertString(form["uname"]);
                    // Usernames must be 5 to 30 characters long and pass Common.CheckChar.
                    if (userName.Length < 5 || userName.Length > 30 || !Common.CheckChar(userName))
                    {
                        Common.responseMsg("-1|Invalid username");
                    }
                    string realName = Common.ConvertString(form["name"]);
                    if (realName.Length > 50)
                        realName = realName.Substring(0, 50);
                    string userMail = Common.ConvertString(form["umail"]);
                    if (!Common.IsEmail(userMail))
                    {
                        Common.responseMsg("-1|Invalid email");
                    }
                    // vcount defaults to 0, and negative values are raised to 0.
                    string serviceCount = (!Common.IsNum(form["vcount"])) ? "0" : form["vcount"];
                    if (int.Parse(serviceCount) < 0)
                        serviceCount = "0";
                    string groupId = (!Common.IsNum(form["utype"])) ? "0" : form["utype"];
                    string userTel = (!Common.IsNum(form["tel"])) ? "0" : form["tel"];
                    string userQq = (!Common.IsNum(form["qq"])) ? "0" : form["qq"];
                    string userReferral = (!Common.IsNum(form["referral"])) ? "0" : form["referral"];
                    string userReseller = (!Common.IsNum(form["reseller"])) ? "0" : form["reseller"];
                    string userStatus = (!Common.IsNum(form["ustatus"])) ? "0" : form["ustatus"];
                    string userDes = Common.ConvertString(form["udes"]);
                    if (userDes.Length > 255)
                        userDes = userDes.Substring(0, 255);
                    string userApiKey = Common.ConvertString(form["apikey"]);
                    if (userApiKey.Length > 255)
                        userApiKey = userApiKey.Substring(0, 255);
                    // Passwords are lowercased before hashing. An empty field leaves the stored
                    // hash untouched because no fragment is added. The upass fragment ends with a
                    // comma to sit before umail, and the adminps fragment starts with one to
                    // follow apikey.
                    string userPass = form["upass"] == null ? "" : form["upass"].ToLower();
                    string userAdminPass = form["adminps"] == null ? "" : form["adminps"].ToLower();
                    if (userPass != "")
                    {
                        userPass = "upass='" + encryptor.MD5(userPass, encryptionKey) + "',";
                    }
                    if (userAdminPass != "")
                    {
                        userAdminPass = ",adminps='" + encryptor.MD5(userAdminPass, encryptionKey) + "'";
                    }
                    // cvdate defaults to today as an eight-digit yyyyMMdd number.
                    string cvDate = (!Common.IsNum(form["cvdate"])) ? DateTime.Now.ToString("yyyyMMdd") : form["cvdate"];
                    string rvCount = (!Common.IsNum(form["rvcount"])) ? "0" : form["rvcount"];
                    string dvCount = (!Common.IsNum(form["dvcount"])) ? "0" : form["dvcount"];
                    // The two verification flags are stored inside the uconfig JSON, not in their
                    // own columns.
                    string mailVerified = form["mail_verified"] == "1" ? "1" : "0";
                    string mobileVerified = form["mobile_verified"] == "1" ? "1" : "0";
                    Hashtable uconfigTable = new Hashtable();

                    Conn.OpenConnection(SiteHelper.connString());

                    // Without the "mut" right, an admin cannot move a user into a uttype-10 group;
                    // clearing groupId leaves utype unchanged. Such an admin also cannot edit
                    // another uttype-10 account, and may edit their own only without changing its
                    // group.
                    if (!IsAdminAllowed(Conn, false, "mut", adminUid))
                    {
                        if (Conn.SingleColValue("select uttype from [utype_list] where utype=" + groupId) == "10")
                        {
                            groupId = "";
                        }

                        string oldGroupType = Conn.SingleColValue("select uttype from [utype_list] where utype=(select utype from [user_list] where uid=" + userId + ")");

                        if (oldGroupType == "10")
                        {
                            if (adminUid != userId)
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

                    // A non-empty groupId becomes a ",utype=N" fragment. An empty one leaves the
                    // column out of the update.
                    if (groupId != "")
                    {
                        groupId = ",utype=" + groupId;
                    }

                    // The existing uconfig is loaded first, so keys other than the two
                    // verification flags are preserved.
                    string uconfig = Conn.SingleColValue("select uconfig from [user_list] where uid=" + userId);
                    if (uconfig != string.Empty)
                        uconfigTable = (Hashtable)JSON.Deserialize(uconfig);
                    uconfigTable["mail_verified"] = mailVerified;
                    uconfigTable["mobile_verified"] = mobileVerified;

                    // Status 2 marks the uid as banned in WebCache. Any other status removes that
                    // mark.
                    if (userStatus == "2")
                    {
                        SiteHelper.WebCache["is_banneduid_" + userId] = "yes";
                    }
                    else if (SiteHelper.WebCache["is_banneduid_" + userId] != null)
                    {
                        SiteHelper.WebCache.Remove("is_banneduid_" + userId);
                    }

                    // uname, umail and any non-zero tel must not belong to a different uid. The
                    // user's own row is excluded from each check.
                    if (Conn.SingleColValue("select uid from [user_list] where uid<>" + userId + " and uname='" + userName + "'") != null)
                        SiteHelper.responseMsg("Username exists", true, Conn);
                    if (Conn.SingleColValue("select uid from [user_list] where uid<>" + userId + " and umail='" + userMail + "'") != null)
                        SiteHelper.responseMsg("Email exists", true, Conn);
                    if (userTel != "0" && Conn.SingleColValue("select uid from [user_list] where uid<>" + userId + " and tel=" + userTel) != null)
                        SiteHelper.responseMsg("Tel exists", true, Conn);

                    // The update statement is built from the fragments prepared above, including
                    // the optional password and group pieces.
                    string upStr = "update [user_list] set uname='" + userName + "',name='" + realName + "'," + userPass + "umail='" + userMail + "',vcount=" + serviceCount + groupId + ",tel=" + userTel + ",qq=" + userQq + ",referral=" + userReferral + ",udes='" + userDes + "',apikey='" + userApiKey + "'" + userAdminPass + ",cvdate=" + cvDate + ",rvcount=" + rvCount + ",dvcount=" + dvCount + ",reseller=" + userReseller + ",uconfig='" + JSON.Serialize(uconfigTable) + "',ustatus=" + userStatus;

                    // Extended fields run from 1 to userExtFieldsCount-1; a count of 6 gives
                    // extfield1 to extfield5. Only posted fields are updated, each cut to 255
                    // characters with quotes doubled.
                    for (int i = 1; i < SiteHelper.userExtFieldsCount; i++)
                    {
                        string fieldKey = "extfield" + i.ToString();
                        string fieldValue = form[fieldKey];

                        if (fieldValue != null)
                        {
                            if (fieldValue.Length > 255)
                                fieldValue = fieldValue.Substring(0, 255);

                            upStr = upStr + "," + fieldKey + "= '" + fieldValue.Replace("'", "''") + "'";
                        }
                    }

                    upStr = upStr + " where uid=" + userId;

                    Conn.ExecuteSql(upStr);
                    Conn.CloseConnection();
                }

                // All POST branches end with "0|0" here, after their own writes.
                Common.responseMsg("0|0");
            }
            else
            {
                //GET
                sb = new StringBuilder(SiteHelper.readTP("admin_users", action));

                // uid from the query drives delete and login. Later it also becomes an exact-id
                // filter for the list.
                string userid = (!Common.IsNum(query["uid"])) ? "0" : query["uid"];

                if (at == "del")
                {
                    if (userid != "0")
                    {
                        Conn.OpenConnection(SiteHelper.connString());
                        // Deletion is refused while the user still owns services or belongs to a
                        // uttype-10 group.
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

                        // The user's logs, referral pays, payments, tickets, fields and account
                        // row go in one batch. The uid is then marked banned in WebCache, the same
                        // key used for status 2.
                        Conn.ExecuteSql("delete from [log_list] where uid=" + userid + ";delete from [referral_pay] where uid=" + userid + ";delete from [pay_list] where uid=" + userid + ";delete from [ticket_list] where uid=" + userid + ";delete from [user_list] where uid=" + userid + ";delete from [user_field] where uid=" + userid + ";");
                        InsertTrackerLog(adminUid, "0", "Remove User[#" + userid + "]", Conn);
                        Conn.CloseConnection();
                        SiteHelper.WebCache["is_banneduid_" + userid] = "yes";
                    }

                    Common.responseMsg("0");
                }
                else if (at == "del_user_field")
                {
                    // Removes one user_field row by fid when a numeric id was given.
                    if (fieldId != "0")
                    {
                        Conn.OpenConnection(SiteHelper.connString());
                        Conn.ExecuteSql("delete from [user_field] where fid=" + fieldId + ";");
                        Conn.CloseConnection();
                    }

                    Common.responseMsg("0");
                }
                else if (at == "login")
                {
                    // Logging in as a user sets three cookies: uname, uss from
                    // xUser.Action("getcookies"), and lus. Accounts in uttype-10 groups are
                    // refused.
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
                            // The reader is closed before the next query runs on the same
                            // connection.
                            uRs.Close();

                            // The group id is replaced by that group's uttype, and the uttype is
                            // what goes into the session data.
                            userType = Conn.SingleColValue("select uttype from [utype_list] where utype=" + userType);

                            HttpContext.Current.Response.Cookies["uname"].Value = userName;

                            NameValueCollection uss = new NameValueCollection();

                            uss["cookieType"] = "user";
                            uss["userid"] = userid;
                            uss["username"] = userName;
                            uss["usertype"] = userType;
                            uss["userip"] = HttpContext.Current.Request.UserHostAddress == null ? "" : HttpContext.Current.Request.UserHostAddress;

                            HttpContext.Current.Response.Cookies["uss"].Value = xUser.Action("getcookies", uss);

                            uss.Clear();
                            // The lus cookie encodes "userid.adminUid." followed by
                            // SiteHelper.UName(), for example "42.3." plus that name. It is keyed
                            // by the target uid concatenated with encryptionKey.
                            userName = userid + "." + adminUid + "." + SiteHelper.UName();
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

                StringBuilder rows = new StringBuilder();
                int page = (!Common.IsNum(query["page"])) ? 1 : int.Parse(query["page"]);
                string strWhere = "1=1";
                int pageCount = 1;
                string uName = Common.ConvertString(query["uname"]);
                string realName = Common.ConvertString(query["name"]);
                string uMail = Common.ConvertString(query["umail"]);
                string resellerDomain = Common.ConvertString(query["resellerdomain"]);
                // utype and ustatus use "-1" as "not set" because 0 is a real value for both. The
                // other numeric filters use "0".
                string uType = (!Common.IsNum(query["utype"])) ? "-1" : query["utype"];
                string uTel = (!Common.IsNum(query["tel"])) ? "0" : query["tel"];
                string uQQ = (!Common.IsNum(query["qq"])) ? "0" : query["qq"];
                string uReferral = (!Common.IsNum(query["referral"])) ? "0" : query["referral"];
                string uReseller = (!Common.IsNum(query["reseller"])) ? "0" : query["reseller"];
                string ustatus = (!Common.IsNum(query["ustatus"])) ? "-1" : query["ustatus"];
                string ip = Common.ConvertString(query["ip"]);
                string uDes = Common.ConvertString(query["udes"]);
                // The sort column falls back to uid unless it passes CheckChar. The direction is
                // only ever "asc" or "desc".
                string order = Common.ConvertString(query["order"]);
                if (!Common.CheckChar(order))
                    order = "uid";
                string direction = query["oda"] == "asc" ? "asc" : "desc";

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
                    // The ip text matches either the registration or the last login address.
                    strWhere = strWhere + " and (reg_ip like '%" + ip + "%' or login_ip like '%" + ip + "%')";
                }
                if (ustatus != "-1")
                {
                    strWhere = strWhere + " and ustatus=" + ustatus;
                }
                string extQuery = string.Empty;
                // Each non-empty extended field adds a like filter and is also collected into
                // extQuery for the paging links.
                for (int i = 1; i < SiteHelper.userExtFieldsCount; i++)
                {
                    string fieldKey = "extfield" + i.ToString();
                    string fieldValue = Common.ConvertString(query[fieldKey]);
                    if (fieldValue != "")
                    {
                        strWhere = strWhere + " and " + fieldKey + " like '%" + fieldValue + "%'";
                        extQuery = extQuery + "&" + fieldKey + "=" + fieldValue;
                    }
                }

                Conn.OpenConnection(SiteHelper.connString());

                // A reseller domain resolves to its owner's uid. When none is found, "-1" is used,
                // which matches no user.
                if (resellerDomain != "")
                {
                    userid = Conn.SingleColValue("select uid from [reseller_config] where rctype=1 and rcname='" + resellerDomain + "'");
                    if (userid == null)
                        userid = "-1";
                }

                // An exact uid replaces the whole where clause, so all other filters are ignored.
                if (userid != "0")
                {
                    strWhere = "uid=" + userid;
                }

                int totalCount = int.Parse(Conn.SingleColValue("select count(uid) from [user_list] where " + strWhere));

                if (totalCount > 0)
                {
                    int pageSize = 10;

                    // Same paging as elsewhere: 10 per page, a ceiling page count, and the page
                    // clamped into 1..pageCount.
                    if (totalCount > pageSize)
                        pageCount = (totalCount + pageSize - 1) / pageSize;
                    if (page < 1)
                        page = 1;
                    else if (page > pageCount)
                        page = pageCount;

                    // This overload also takes the chosen sort column and direction. Reader
                    // ordinals follow the column list: 0 uid through 8 ustatus.
                    SqlDataReader uRs = Conn.ExecuteSqlRs(pageSize, page, "uid,uname,name,vcount,balance,total,utype,udes,ustatus", "user_list", strWhere, "uid", order, direction);
                    while (uRs.Read())
                    {
                        // udes ({7}) becomes the row's title attribute. The service count links to
                        // the mservice page filtered by this uid.
                        rows.Append(string.Format("<tr id=\"tr{0}\" title=\"{7}\"><td class=\"ct\" name=\"id\">{0}</td><td>{1}</td><td class=\"ct\" name=\"name\">{2}</td><td><strong><a href=\"?c=mservice&uid={0}\" target=\"_blank\">{3}</a></strong></td><td>{4}</td><td>{5}</td><td class=\"ct\" name=\"ut\">{6}</td><td class=\"ct\" name=\"status\">{8}</td><td  class=\"ct\" name=\"mbtn\"></td></tr>", new object[] { uRs.GetInt32(0).ToString(), uRs.GetString(1), uRs.GetString(2), uRs.GetInt32(3).ToString(), uRs.GetDouble(4).ToString("0.00"), uRs.GetDouble(5).ToString("0.00"), uRs.GetInt32(6).ToString(), uRs.GetString(7), uRs.GetInt32(8).ToString() }));
                    }
                    uRs.Close();
                }

                // The template then receives the extended-field settings and count, the rows and
                // the totals. Its paging URL repeats every filter, the sort, the reseller domain
                // and extQuery so page links keep the current view.
                Conn.CloseConnection();
                //输出
                sb.Replace("{$eldadex_ufsetting}", SiteHelper.readConfig("user_extfield_setting")).Replace("{$eldadex_ufcount}", SiteHelper.userExtFieldsCount.ToString()).Replace("{$eldadex_list}", rows.ToString()).Replace("{$eldadex_tc}", totalCount.ToString()).Replace("{$eldadex_pc}", pageCount.ToString()).Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + action + "&uid=" + userid + "&uname=" + uName + "&umail=" + uMail + "&utype=" + uType + "&name="
                            + realName + "&tel=" + uTel + "&qq=" + uQQ + "&udes=" + uDes + "&order=" + order + "&oda=" + direction + "&referral=" + uReferral + "&ip=" + ip + "&ustatus=" + ustatus + "&reseller=" + uReseller + "&resellerdomain=" + resellerDomain + extQuery + "&page=$page", page, pageCount));
            }

            return sb.ToString();
        }
        /// <summary>
        /// On POST, "sorder" and "del" build SQL in upStr that runs at the end, while create and
        /// update write immediately. A GET only returns the usergroup template.
        /// </summary>
        private static string ProcessUserGroup(string action, NameValueCollection query, NameValueCollection form)
        {
            StringBuilder sb = new StringBuilder(SiteHelper.readTP("admin_users", "usergroup"));

            string upStr = string.Empty;
            string at = query["at"];
            MsSQL Conn = new MsSQL(SiteHelper.mCode());
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                if (at == "sorder")
                {
                    // Each numeric id in "ids" takes its order from the field "order{id}",
                    // defaulting to 0. Non-numeric ids are skipped.
                    string[] groupIds = (form["ids"] != null) ? Common.ConvertString(form["ids"]).Split(',') : null;
                    if (groupIds != null)
                    {
                        for (int i = 0; i < groupIds.Length; i++)
                        {
                            if (!Common.IsNum(groupIds[i]))
                                continue;
                            int order = (!Common.IsNum(form["order" + groupIds[i]])) ? 0 : int.Parse(form["order" + groupIds[i]]);
                            upStr = upStr + "update [utype_list] set utorder=" + order + " where utype=" + groupIds[i] + ";";
                        }
                    }
                }
                else if (at == "del")
                {
                    string groupId = (!Common.IsNum(query["utype"])) ? "0" : query["utype"];
                    // Groups 0 and 10 cannot be removed. Users of a deleted group are moved to
                    // group 0 before the group row is deleted.
                    if (groupId == "0" || groupId == "10")
                        Common.responseMsg("-1|Can not remove the default user group");
                    upStr = "update [user_list] set utype=0 where utype=" + groupId + ";delete from [utype_list] where utype=" + groupId + ";";
                }
                else
                {
                    // utype "-2" requests a new group. A missing or non-numeric value becomes
                    // "-1".
                    string groupId = (!Common.IsNum(form["utype"])) ? "-1" : int.Parse(form["utype"]).ToString();
                    string groupType = (!Common.IsNum(form["uttype"])) ? "0" : int.Parse(form["uttype"]).ToString();
                    string groupName = Common.ConvertString(form["tname"]);
                    // The group name must be 1 to 50 characters long.
                    if (groupName.Length < 1 || groupName.Length > 50)
                        Common.responseMsg("-1|Username length must be between 1 and 50");
                    Hashtable groupConfig = new Hashtable();
                    // Every "config_" field is stored with the 7-character prefix removed, so
                    // config_utupgrade becomes utupgrade. For uttype-10 groups, utupgrade settings
                    // are forced to "-1".
                    foreach (string key in form.AllKeys)
                    {
                        if (key.StartsWith("config_"))
                        {
                            string configValue = form[key] == null ? "-1" : Common.ConvertString(form[key]);

                            if (groupType == "10" && key.StartsWith("config_utupgrade"))
                            {
                                configValue = "-1";
                            }

                            groupConfig[key.Substring(7)] = configValue;
                        }
                    }

                    Conn.OpenConnection(SiteHelper.connString());

                    if (groupId == "-2")
                    {
                        // A new group id is the highest existing utype plus one. With groups 0, 1
                        // and 10 the new id is 11.
                        groupId = Conn.SingleColValue("select top 1 utype+1 from [utype_list] order by utype desc");
                        Conn.ExecuteSql("insert into [utype_list] (utype,tname,uttype,utconfig) values (" + groupId + ",'" + groupName + "'," + groupType + ",'" + JSON.Serialize(groupConfig) + "')");
                    }
                    else
                    {
                        Conn.ExecuteSql("update [utype_list] set tname='" + groupName + "',uttype=" + groupType + ",utconfig='" + JSON.Serialize(groupConfig) + "' where utype=" + groupId);
                    }

                    Conn.CloseConnection();
                }

                // Only the "sorder" and "del" branches fill upStr, so the create and update path
                // skips this block.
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
            string octet = "(25[0-5]|2[0-4]\\d|[0-1]\\d{2}|[1-9]?\\d)";

            return Regex.IsMatch(ip, ("^" + octet + "\\." + octet + "\\." + octet + "\\." + octet + "$"));
        }
    }
}
