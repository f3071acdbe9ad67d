/*
 * Serves the web user area's group page, group upgrades, logout, login and the administrator
 * sign-in, all through cookies and SQL Server queries. BuildUserGroupPage either hands an
 * "upgrade" request to ProcessUpgrade or renders a grid of groups against the visible product
 * types. ProcessUpgrade compares the user's summed consumption for each product type with the
 * group's thresholds, then writes the new group and a zero-amount pay_list row. Reseller customers
 * take their groups from reseller_config (rctype=4, keys gu_/gp_/gd_), other users from utype_list
 * (keys utupgrade_/utprice_/utdes_). Login and AuthorizeAdmin set the "uss" and "ugs" cookies from
 * BuildAuthToken, and Logout clears them together with "uname" and "lus".
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xUser
    {

        /// <summary>
        /// With at=upgrade, only the result of ProcessUpgrade is passed to Common.responseMsg.
        /// Otherwise it loads the "user"/"utype" template, builds the group table and fills the
        /// template's placeholders.
        /// </summary>
        private static string BuildUserGroupPage(NameValueCollection parameters)
        {
            string userId = SiteHelper.getUCS("uss", 1);
            System.Text.StringBuilder template = null;
            string action = parameters["at"];
            if (action == "upgrade")
            {
                // A numeric ut is passed through int.Parse, so "007" becomes "7". Anything
                // non-numeric becomes "0", which ProcessUpgrade rejects as an invalid group.
                string userType = Common.IsNum(parameters["ut"]) ? int.Parse(parameters["ut"]).ToString() : "0";
                NameValueCollection upgradeParams = new NameValueCollection();
                upgradeParams["utype"] = userType;
                upgradeParams["uid"] = userId;
                Common.responseMsg(ProcessUpgrade(upgradeParams));
            }
            else
            {
                template = new System.Text.StringBuilder(SiteHelper.readTP("user", "utype"));
                string groupName = "Default Users";
                MsSQL mssql = new MsSQL(SiteHelper.mCode());
                mssql.OpenConnection(SiteHelper.connString());
                // The result of Read() is not checked, so the user's row must exist. Column 3 is
                // the reseller uid, where 0 means no reseller, and column 4 is the user's group id
                // under that reseller.
                SqlDataReader reader = mssql.ExecuteSqlRs("select utype,balance,total,reseller,sutype from [user_list] where uid=" + userId);
                reader.Read();
                string currentType = reader.GetInt32(0).ToString();
                double balance = reader.GetDouble(1);
                double total = reader.GetDouble(2);
                string resellerId = reader.GetInt32(3).ToString();
                string resellerGroup = reader.GetInt32(4).ToString();
                reader.Close();
                // This is the group id reported as the user's current group. For reseller
                // customers it is replaced by their reseller group id.
                string myType = currentType;
                string html = "<table><thead><tr><th>&nbsp;</th>";
                string typeIds = string.Empty;
                reader = mssql.ExecuteSqlRs("select ptid,ptname from [product_type] where pthidden=0 order by ptorder asc");
                while (reader.Read())
                {
                    // Each id gets a leading comma, so ids 3 and 5 give ",3,5". Split then yields
                    // ["", "3", "5"], which is why the column loops below start at index 1.
                    typeIds = typeIds + "," + reader.GetInt32(0).ToString();
                    html = html + "<th>" + reader.GetString(1) + "</th>";
                }
                reader.Close();
                string[] typeIdList = typeIds.Split(new char[] { ',' });
                html = html + "<th>&nbsp;</th></tr></thead><tbody>";
                string groupConfig = string.Empty;
                // A non-zero reseller id means the group list and the group name come from that
                // reseller's rctype=4 configuration.
                if (resellerId != "0")
                {
                    myType = resellerGroup;
                    if (resellerGroup != "0")
                    {
                        // resellerGroup is reused here: it held the group id and now holds that
                        // group's JSON config. When the id is "0", groupName stays "Default
                        // Users".
                        resellerGroup = mssql.SingleColValue("select rcvalue from [reseller_config] where rcid=" + resellerGroup + " and uid=" + resellerId + " and rctype=4");
                        groupName = JSON.GetValue(resellerGroup, "gname");
                    }
                    // One row is built per reseller-defined group, in rcid order. The row id
                    // "tr"+rcid ties each row to the id that ProcessUpgrade later receives as
                    // utype.
                    reader = mssql.ExecuteSqlRs("select rcid,rcvalue from [reseller_config] where uid=" + resellerId + " and rctype=4 order by rcid asc");
                    while (reader.Read())
                    {
                        html = html + "<tr id=\"tr" + reader.GetInt32(0).ToString() + "\">";
                        groupConfig = reader.GetString(1);
                        html = html + "<td class=\"ct\" name=\"tname\">" + JSON.GetValue(groupConfig, "gname") + "</td>";
                        for (int i = 1; i < typeIdList.Length; i++)
                        {
                            // Each cell packs "price$upgradeAmount$description". A missing
                            // threshold becomes -1, which ProcessUpgrade treats as not allowed,
                            // and a missing price becomes 1. For example, gu_3="50", no gp_3 and
                            // gd_3="x" give "1$50$x".
                            string upgradeAmount = JSON.GetValue(groupConfig, "gu_" + typeIdList[i]);
                            if (!Common.IsNum(upgradeAmount))
                            {
                                upgradeAmount = "-1";
                            }
                            string price = JSON.GetValue(groupConfig, "gp_" + typeIdList[i]);
                            if (!Common.IsNum(price))
                            {
                                price = "1";
                            }
                            string description = JSON.GetValue(groupConfig, "gd_" + typeIdList[i]);
                            html = html + "<td class=\"ct\" name=\"utp\">" + price + "$" + upgradeAmount + "$" + description + "</td>";
                        }
                        html = html + "<td class=\"ct\" name=\"mbtns\"></td></tr>";
                    }
                    reader.Close();
                }
                else
                {
                    // If the user's utype has no row, the category stays "0" and the list shows
                    // the groups of category 0.
                    string typeCategory = "0";
                    reader = mssql.ExecuteSqlRs("select tname,uttype from [utype_list] where utype=" + currentType);
                    if (reader.Read())
                    {
                        groupName = reader.GetString(0);
                        typeCategory = reader.GetInt32(1).ToString();
                    }
                    reader.Close();
                    // Only groups in the same uttype category as the user's current group are
                    // listed.
                    reader = mssql.ExecuteSqlRs("select utype,tname,utconfig from [utype_list] where uttype=" + typeCategory + " order by utorder asc");
                    while (reader.Read())
                    {
                        groupConfig = reader.GetString(2);
                        // Groups whose config sets upgrade_hidden to "1" are left out of the
                        // table.
                        if (JSON.GetValue(groupConfig, "upgrade_hidden") != "1")
                        {
                            html = html + "<tr id=\"tr" + reader.GetInt32(0).ToString() + "\"><td>" + reader.GetString(1) + "</td>";
                            for (int j = 1; j < typeIdList.Length; j++)
                            {
                                string upgradeAmount = JSON.GetValue(groupConfig, "utupgrade_" + typeIdList[j]);
                                if (!Common.IsNum(upgradeAmount))
                                {
                                    upgradeAmount = "-1";
                                }
                                string price = JSON.GetValue(groupConfig, "utprice_" + typeIdList[j]);
                                if (!Common.IsNum(price))
                                {
                                    price = "1";
                                }
                                string description = JSON.GetValue(groupConfig, "utdes_" + typeIdList[j]);
                                html = html + "<td class=\"ct\" name=\"utp\">" + price + "$" + upgradeAmount + "$" + description + "</td>";
                            }
                            html = html + "<td class=\"ct\" name=\"mbtns\"></td></tr>";
                        }
                    }
                    reader.Close();
                }
                mssql.CloseConnection();
                html = html + "</tbody></table>";
                // The total-recharge figure is balance plus total; for example, 12.5 and 7.25 give
                // "19.75". All money values are formatted with two decimals.
                template.Replace("{$eldadex_totalRecharge}", (balance + total).ToString("0.00")).Replace("{$eldadex_balance}", balance.ToString("0.00")).Replace("{$eldadex_total}", total.ToString("0.00")).Replace("{$eldadex_myUType}", myType).Replace("{$eldadex_tname}", groupName).Replace("{$eldadex_list}", html);
            }
            return template.ToString();
        }

        /// <summary>
        /// Returns "0" on success and "-1|message" otherwise. A consumption shortfall also appends
        /// the consumed amount, the required amount and the product type name, separated by "|".
        /// </summary>
        private static string ProcessUpgrade(NameValueCollection parameters)
        {
            string userId = parameters["uid"];
            string targetType = parameters["utype"];

            // "0" is the value BuildUserGroupPage substitutes for a non-numeric ut.
            if (targetType == "0")
            {
                return "-1|Invalid user group";
            }
            MsSQL mssql = new MsSQL(SiteHelper.mCode());
            mssql.OpenConnection(SiteHelper.connString());
            SqlDataReader reader = mssql.ExecuteSqlRs("select utype,reseller from [user_list] where uid=" + userId);
            reader.Read();
            string currentType = reader.GetInt32(0).ToString();
            string resellerId = reader.GetInt32(1).ToString();
            reader.Close();
            string typeIds = string.Empty;
            string typeNames = string.Empty;
            reader = mssql.ExecuteSqlRs("select ptid,ptname from [product_type] where pthidden=0 order by ptorder asc");
            while (reader.Read())
            {
                typeIds = typeIds + "," + reader.GetInt32(0).ToString();
                // Commas are removed from the names so that splitting on "," keeps typeNameList
                // aligned index for index with typeIdList.
                typeNames = typeNames + "," + reader.GetString(1).Replace(",", "");
            }
            reader.Close();
            string[] typeIdList = typeIds.Split(new char[] { ',' });
            string[] typeNameList = typeNames.Split(new char[] { ',' });
            string groupConfig = string.Empty;
            string groupName = string.Empty;
            string requiredAmount = string.Empty;
            string consumedAmount = string.Empty;
            string sql = string.Empty;
            if (resellerId != "0")
            {
                groupConfig = mssql.SingleColValue("select rcvalue from [reseller_config] where rcid=" + targetType + " and uid=" + resellerId + " and rctype=4");
                // A null result from SingleColValue is treated as the group not existing for this
                // reseller.
                if (groupConfig == null)
                {
                    mssql.CloseConnection();
                    return "-1|Invalid user group";
                }
                groupName = JSON.GetValue(groupConfig, "gname");
                // Every visible product type must have a numeric threshold, so one missing
                // threshold blocks the upgrade completely. A consumption sum that is not numeric,
                // such as a NULL sum with no rows, counts as 0. With gu_3="100" and a consumed sum
                // of 80, the method returns at the first type that falls short.
                for (int i = 1; i < typeIdList.Length; i++)
                {
                    requiredAmount = JSON.GetValue(groupConfig, "gu_" + typeIdList[i]);
                    if (!Common.IsNum(requiredAmount))
                    {
                        requiredAmount = "-1";
                    }
                    if (requiredAmount == "-1")
                    {
                        mssql.CloseConnection();
                        return "-1|Not allowed to upgrade";
                    }
                    consumedAmount = mssql.SingleColValue("select sum(amount) from [consumer_list] where uid=" + userId + " and stype=" + typeIdList[i]);
                    if (!Common.IsNum(consumedAmount))
                    {
                        consumedAmount = "0";
                    }
                    if (double.Parse(consumedAmount) < double.Parse(requiredAmount))
                    {
                        mssql.CloseConnection();
                        return "-1|Insufficiency of consumption amount|" + consumedAmount + "|" + requiredAmount + "|" + typeNameList[i];
                    }
                }
                // Reseller customers have their sutype changed, not their utype. The pay_list row
                // records amount 0, and its description is passed as the @pdes parameter.
                sql = "update [user_list] set sutype=" + targetType + " where uid=" + userId + ";insert into [pay_list] (id,uid,amount,pdes,pstatus) values (" + SiteHelper.getPayLogID(userId) + "," + userId + ",0,@pdes,1);";
            }
            else
            {
                // currentType now holds the category of the current group. Category "10" is also
                // the one AuthorizeAdmin requires for administrators, and such users get no
                // upgrade.
                currentType = mssql.SingleColValue("select uttype from [utype_list] where utype=" + currentType);
                if (currentType == "10")
                {
                    mssql.CloseConnection();
                    return "-1|No need to upgrade";
                }
                // The uttype<10 filter means a category-10 group can never be chosen as an upgrade
                // target.
                reader = mssql.ExecuteSqlRs("select tname,utconfig from [utype_list] where utype=" + targetType + " and uttype<10");
                if (reader.Read())
                {
                    groupName = reader.GetString(0);
                    groupConfig = reader.GetString(1);
                }
                reader.Close();
                // groupConfig stays empty when no row matched the target id and category filter.
                if (groupConfig == string.Empty)
                {
                    mssql.CloseConnection();
                    return "-1|The user group does not exist";
                }
                for (int j = 1; j < typeIdList.Length; j++)
                {
                    requiredAmount = JSON.GetValue(groupConfig, "utupgrade_" + typeIdList[j]);
                    if (!Common.IsNum(requiredAmount))
                    {
                        requiredAmount = "-1";
                    }
                    if (requiredAmount == "-1")
                    {
                        mssql.CloseConnection();
                        return "-1|Not allowed to upgrade";
                    }
                    consumedAmount = mssql.SingleColValue("select sum(amount) from [consumer_list] where uid=" + userId + " and stype=" + typeIdList[j]);
                    if (!Common.IsNum(consumedAmount))
                    {
                        consumedAmount = "0";
                    }
                    if (double.Parse(consumedAmount) < double.Parse(requiredAmount))
                    {
                        mssql.CloseConnection();
                        return "-1|Insufficiency of consumption amount|" + consumedAmount + "|" + requiredAmount + "|" + typeNameList[j];
                    }
                }
                sql = "update [user_list] set utype=" + targetType + " where uid=" + userId + ";insert into [pay_list] (id,uid,amount,pdes,pstatus) values (" + SiteHelper.getPayLogID(userId) + "," + userId + ",0,@pdes,1);";
            }
            if (sql != string.Empty)
            {
                // The group name is sent as a parameter and not concatenated into the batch, so
                // brackets or quotes in the name go into the description unchanged.
                mssql.ExecuteSql(sql, new SqlParameter("@pdes", "Upgrade to level [" + groupName + "]"));
            }
            mssql.CloseConnection();
            return "0";
        }

        private static void Logout(NameValueCollection parameters)
        {
            string returnUrl;
            if (parameters["rurl"] == null)
            {
                returnUrl = "";
            }
            else
            {
                returnUrl = System.Web.HttpContext.Current.Server.UrlDecode(parameters["rurl"]);
            }
            if (returnUrl.StartsWith("http"))
            {
                int pathStart = returnUrl.IndexOf("/", Math.Min(returnUrl.IndexOf("://") + 4, returnUrl.Length));
                returnUrl = pathStart < 0 ? "/" : returnUrl.Substring(pathStart);
            }
            if (returnUrl == "")
            {
                returnUrl = "page.aspx?c=login";
            }
            // These are the cookies set by Login and AuthorizeAdmin. Their values are set to null
            // and their expiry is left as it is.
            System.Web.HttpContext.Current.Response.Cookies["uss"].Value = null;
            System.Web.HttpContext.Current.Response.Cookies["ugs"].Value = null;
            System.Web.HttpContext.Current.Response.Cookies["uname"].Value = null;
            System.Web.HttpContext.Current.Response.Cookies["lus"].Value = null;
            System.Web.HttpContext.Current.Response.Redirect(returnUrl);
        }

        private static void Login(NameValueCollection parameters)
        {
            string userName = Common.ConvertString(parameters["uname"]);
            // The check code is upper-cased, and the password is lower-cased before hashing, so
            // password case does not matter at login.
            string checkCode = Common.ConvertString(parameters["vcode_graph"]).ToUpper();
            string password = Common.ConvertString(parameters["ps"]).ToLower();
            bool remember = parameters["remember"] == "1";
            string reseller = Common.IsNum(parameters["reseller"]) ? int.Parse(parameters["reseller"]).ToString() : "0";
            string returnUrl = parameters["rurl"] == null ? "" : System.Web.HttpContext.Current.Server.UrlDecode(parameters["rurl"]);
            // A return URL containing "javascript:" anywhere, in any letter case, is discarded.
            if (returnUrl.ToLower().IndexOf("javascript:") > -1)
            {
                returnUrl = "";
            }
            if (returnUrl.ToLower().StartsWith("http"))
            {
                int pathStart = returnUrl.IndexOf("/", Math.Min(returnUrl.IndexOf("://") + 4, returnUrl.Length));
                returnUrl = pathStart < 0 ? "/" : returnUrl.Substring(pathStart);
            }
            else if (returnUrl == "")
            {
                // The default landing path depends on whether a reseller id was posted. A random
                // suffix is added to the query.
                returnUrl = ((reseller != "0") ? SiteHelper.getFilePath(1) : SiteHelper.getFilePath(0)) + "?" + Common.RandomString(1);
            }
            string from = Common.ConvertString(parameters["from"]);
            if (userName.Length < 5)
            {
                ShowResponse(from, "Invalid_username", parameters);
            }
            if (password.Length < 6)
            {
                ShowResponse(from, "Invalid_password", parameters);
            }
            string clientIp = (System.Web.HttpContext.Current.Request.UserHostAddress == null) ? "" : System.Web.HttpContext.Current.Request.UserHostAddress;
            string accessControl = SiteHelper.readConfig("access_control");
            string checkCodeKey = "is_vcode_graph_login_exKey";
            // The graphic check code is compared only when access_control sets vcode_login_graph
            // to "1". An empty submitted code or an empty session value fails the check.
            if (JSON.GetValue(accessControl, "vcode_login_graph") == "1")
            {
                string expectedCode = (System.Web.HttpContext.Current.Session[checkCodeKey] == null) ? "" : System.Web.HttpContext.Current.Session[checkCodeKey].ToString();
                if ((checkCode == "") || (expectedCode == "") || (checkCode != expectedCode))
                {
                    ShowResponse(from, "Invalid_checkCode", parameters);
                }
            }
            // The lower-cased password is hashed with passwordSalt and then compared with the
            // stored upass.
            password = encryptor.MD5(password, passwordSalt);
            // The login matches uname, or umail when "@" appears after the first character. Single
            // quotes are doubled for the SQL literal.
            string condition = "uname='" + userName.Replace("'", "''") + "'";
            if (userName.IndexOf("@") > 0)
            {
                condition = "umail='" + userName.Replace("'", "''") + "'";
            }
            MsSQL mssql = new MsSQL(SiteHelper.mCode());
            mssql.OpenConnection(SiteHelper.connString());
            string configJSON = SiteHelper.readConfig("access_control");
            // The IP blacklist is read from the sys_config row in the database, while the
            // verification flags come from SiteHelper.readConfig.
            string accessConfig = mssql.SingleColValue("select cconfig from [sys_config] where cname='access_control'");
            if (!SiteHelper.isIpAllowed(clientIp, JSON.GetValue(accessConfig, "ip_blacklist")))
            {
                mssql.CloseConnection();
                ShowResponse(from, "IP_blocked", parameters);
            }
            SqlDataReader reader = mssql.ExecuteSqlRs("select top 1 uid,upass,utype,uconfig,ustatus,reg_ip from [user_list] where " + condition);
            if (reader.Read())
            {
                string userId = reader.GetInt32(0).ToString();
                if (password == reader.GetString(1))
                {
                    string userType = reader.GetInt32(2).ToString();
                    // The uconfig column is read and its value discarded.
                    reader.GetString(3);
                    int status = reader.GetInt32(4);
                    string regIp = reader.GetString(5);
                    reader.Close();
                    // Status 1 blocks login only when verification_manual and verification_login
                    // are both "1". Status 2 blocks login in every case.
                    if ((JSON.GetValue(configJSON, "verification_manual") == "1") && (JSON.GetValue(configJSON, "verification_login") == "1"))
                    {
                        if (status == 1)
                        {
                            mssql.CloseConnection();
                            ShowResponse(from, "Account_pending_manual_verification", parameters);
                        }
                    }
                    if (status == 2)
                    {
                        mssql.CloseConnection();
                        ShowResponse(from, "Account_suspended", parameters);
                    }
                    // The first successful login with an empty reg_ip stores the current client IP
                    // as reg_ip.
                    if (regIp == "")
                    {
                        regIp = clientIp;
                    }
                    mssql.ExecuteSql("update [user_list] set logintime=getdate(),reg_ip='" + regIp + "',login_ip='" + clientIp + "' where uid=" + userId);
                    // userType is replaced by the group's uttype category, and it is this
                    // category, not the group id, that goes into the token. When site_status is
                    // "1", every category except "10" receives the site message instead of the
                    // landing URL.
                    userType = mssql.SingleColValue("select uttype from [utype_list] where utype=" + userType);
                    mssql.CloseConnection();
                    string siteStatus = SiteHelper.readConfig("site_status");
                    if ((JSON.GetValue(siteStatus, "status") == "1") && (userType != "10"))
                    {
                        ShowResponse(from, JSON.GetValue(siteStatus, "msg"), parameters);
                    }
                    System.Web.HttpContext.Current.Response.Cookies["uname"].Value = userName;
                    // Only the uname cookie gets a 365-day expiry when remember is set; no expiry
                    // is set on uss here.
                    if (remember)
                    {
                        System.Web.HttpContext.Current.Response.Cookies["uname"].Expires = DateTime.Now.AddDays(365);
                    }
                    NameValueCollection tokenParams = new NameValueCollection();
                    tokenParams["cookieType"] = "user";
                    tokenParams["userid"] = userId;
                    tokenParams["username"] = userName;
                    tokenParams["usertype"] = userType;
                    tokenParams["userip"] = clientIp;
                    System.Web.HttpContext.Current.Response.Cookies["uss"].Value = BuildAuthToken(tokenParams);
                    tokenParams.Clear();
                    // The session check code is removed after a successful login, so the same code
                    // cannot be reused.
                    System.Web.HttpContext.Current.Session.Remove(checkCodeKey);
                    ShowResponse(from, "0|" + returnUrl, parameters);
                }else
                {
                    reader.Close();
                    mssql.CloseConnection();
                    ShowResponse(from, "Invalid_password", parameters);
                }
            }else
            {
                reader.Close();
                mssql.CloseConnection();
                ShowResponse(from, "Invalid_username", parameters);
            }
        }

        private static string BuildAuthToken(NameValueCollection parameters)
        {
            string cookieType = parameters["cookieType"] == null ? "" : parameters["cookieType"];
            string cookieString = string.Empty;
            string clientIp = parameters["userip"];
            if (clientIp.IndexOf('.') > 0)
            {
                clientIp = clientIp.Substring(clientIp.IndexOf('.') + 1);
            }
            if (clientIp.IndexOf('.') > 0)
            {
                clientIp = clientIp.Substring(clientIp.IndexOf('.') + 1);
            }
            clientIp = clientIp.Replace(".", "");
            string serverIp = (System.Web.HttpContext.Current.Request.ServerVariables["Local_Addr"] == null) ? "" : System.Web.HttpContext.Current.Request.ServerVariables["Local_Addr"];
            if (serverIp.IndexOf('.') > 0)
            {
                serverIp = serverIp.Substring(serverIp.LastIndexOf('.') + 1);
            }
            if (cookieType == "user")
            {
                // The payload is "userid.username.usertype". Dots are removed from the username so
                // the payload always has exactly two "." separators.
                cookieString = parameters["userid"] + "." + parameters["username"].Replace(".", "") + "." + parameters["usertype"];
                cookieString = encryptor.Encode(cookieString, clientIp + serverIp + passwordSalt);
                return cookieString;
            }
            if (cookieType == "admin")
            {
                cookieString = SiteHelper.getUCS("uss", 0);
                // The admin payload is a 16-character slice of the salted hash of getUCS("uss",
                // 0), followed by "." and the last part of the server IP. It is then encoded with
                // the same address-bound key as user tokens.
                cookieString = encryptor.MD5(cookieString, passwordSalt).Substring(8, 16) + "." + serverIp;
                cookieString = encryptor.Encode(cookieString, clientIp + serverIp + passwordSalt);
            }
            return cookieString;
        }

        private static void AuthorizeAdmin(NameValueCollection parameters, NameValueCollection form)
        {
            string userId = SiteHelper.getUCS("uss", 1);
            string action = parameters["at"];
            // For at=lus, the lus cookie is decoded with the current user id plus passwordSalt.
            // Its first dot-separated part must equal the current user id; the second and third
            // parts become the new session's user id and name. The new token carries usertype
            // "10", lus is cleared, and the browser is redirected through process.aspx to
            // "?c=muser".
            if (action == "lus")
            {
                string loginToken = System.Web.HttpContext.Current.Request.Cookies["lus"] == null ? "" : System.Web.HttpContext.Current.Request.Cookies["lus"].Value;
                if (loginToken != "")
                {
                    loginToken = encryptor.Decode(loginToken, userId + passwordSalt);
                    if (loginToken.IndexOf(".") > 0)
                    {
                        string[] tokenParts = loginToken.Split(new char[] { '.' });
                        if (userId == tokenParts[0])
                        {
                            NameValueCollection tokenParams = new NameValueCollection();
                            tokenParams["cookieType"] = "user";
                            tokenParams["userid"] = tokenParts[1];
                            tokenParams["username"] = tokenParts[2];
                            tokenParams["usertype"] = "10";
                            tokenParams["userip"] = (System.Web.HttpContext.Current.Request.UserHostAddress == null) ? "" : System.Web.HttpContext.Current.Request.UserHostAddress;
                            System.Web.HttpContext.Current.Response.Cookies["uname"].Value = tokenParts[2];
                            System.Web.HttpContext.Current.Response.Cookies["uss"].Value = BuildAuthToken(tokenParams);
                            System.Web.HttpContext.Current.Response.Cookies["lus"].Value = null;
                            tokenParams.Clear();
                            System.Web.HttpContext.Current.Response.Redirect("process.aspx?c=go&url=" + System.Web.HttpContext.Current.Server.UrlEncode("?c=muser"));
                        }
                        else
                        {
                            loginToken = "";
                        }
                    }
                    else
                    {
                        loginToken = "";
                    }
                }
                // Every failed step leaves loginToken empty, so a missing, undecodable or
                // mismatched cookie always leads to the re-login message.
                if (loginToken == "")
                {
                    Common.responseMsg("Unauthorized access, please re-login!");
                }
            }
            else
            {
                string adminPassword;
                if (form["aps"] == null)
                {
                    adminPassword = "";
                }
                else
                {
                    // The admin password is lower-cased and then salted and hashed, the same way
                    // as the login password.
                    adminPassword = form["aps"].ToLower();
                }
                if (adminPassword == "")
                {
                    Common.responseMsg("-1|Invalid password");
                }
                MsSQL mssql = new MsSQL(SiteHelper.mCode());
                mssql.OpenConnection(SiteHelper.connString());
                adminPassword = encryptor.MD5(adminPassword, passwordSalt);
                string storedPassword = string.Empty;
                string userType = string.Empty;
                SqlDataReader reader = mssql.ExecuteSqlRs("select utype,adminps from [user_list] where uid=" + userId);
                if (reader.Read())
                {
                    userType = reader.GetInt32(0).ToString();
                    storedPassword = reader.GetString(1);
                }
                reader.Close();
                // If the user row was not found, storedPassword stays empty and is compared
                // against the computed hash.
                if (adminPassword != storedPassword)
                {
                    mssql.CloseConnection();
                    Common.responseMsg("-1|Invalid password");
                }
                // The user's group must be in category "10" for the admin sign-in to go further.
                if (mssql.SingleColValue("select uttype from [utype_list] where utype=" + userType) != "10")
                {
                    mssql.CloseConnection();
                    Common.responseMsg("-1|Invalid administrator role");
                }
                string adminUrl = form["adminurl"] == null ? "" : System.Web.HttpContext.Current.Server.UrlDecode(form["adminurl"]);
                if (adminUrl == "")
                {
                    adminUrl = "?c=admin";
                }
                else if (adminUrl.StartsWith("http"))
                {
                    int pathStart = adminUrl.IndexOf("/", Math.Min(adminUrl.IndexOf("://") + 4, adminUrl.Length));
                    adminUrl = pathStart < 0 ? "/" : adminUrl.Substring(pathStart);
                }
                // A random segment is added after "&", so the default becomes "?c=admin&" followed
                // by that segment.
                adminUrl = adminUrl + "&" + Common.RandomString(1);
                string clientIp = (System.Web.HttpContext.Current.Request.UserHostAddress == null) ? "" : System.Web.HttpContext.Current.Request.UserHostAddress;
                // The newest mail of type 4 or 106, the types used for the notices below, is
                // checked for the client IP. If its body already contains the IP, no new email or
                // SMS is sent, so repeated sign-ins from one address notify only once.
                string lastMessage = mssql.SingleColValue("select top 1 body from [mail_list] where mtype in (4,106) order by mailid desc");
                if (lastMessage == null)
                {
                    lastMessage = "";
                }
                string sql = string.Empty;
                string configJSON = SiteHelper.readConfig("notification");
                NameValueCollection tagValues = new NameValueCollection();
                tagValues["user_id"] = userId;
                tagValues["user_name"] = SiteHelper.UName();
                tagValues["sms_signature"] = JSON.GetValue(configJSON, "sms_signature");
                string subject = string.Empty;
                string tags = string.Empty;
                string option = string.Empty;
                reader = mssql.ExecuteSqlRs("select sname,cvalue,cconfig from [sys_config] where cname='mail_admin_login' and ctype=9");
                if (reader.Read())
                {
                    subject = reader.GetString(0);
                    option = reader.GetString(1);
                    tags = SiteHelper.setMsgTags(reader.GetString(2), tagValues);
                }
                reader.Close();
                if (lastMessage.IndexOf(clientIp) < 0)
                {
                    string smsConfig = SiteHelper.readConfig("sms");
                    if (JSON.GetValue(configJSON, "email_admin_login") == "1")
                    {
                        // The text returned by sendMessages is appended to sql and runs in the
                        // same batch as the log inserts below.
                        sql = sql + SiteHelper.sendMessages(true, userId, "0", subject, tags, SiteHelper.readConfig("idcmail"), "4", JSON.GetValue(option, "sendername"), JSON.GetValue(option, "ishtml") == "1", null, null);
                    }
                    // An SMS is sent only when the notification flag is on and the "sms" config is
                    // not "0".
                    if ((JSON.GetValue(configJSON, "sms_admin_login") == "1") && (smsConfig != "0"))
                    {
                        string configInfo = mssql.SingleColValue("select cconfig from [sys_config] where cname='sms_admin_login' and ctype=9");
                        sql = sql + SiteHelper.sendMessages(true, userId, "0", "SMS Sender", SiteHelper.setMsgTags(configInfo, tagValues), SiteHelper.readConfig("idcmobile"), "106", "", true, null, null);
                    }
                }
                // HTML tags are stripped and the text is cut to 255 characters before it is stored
                // as the log description.
                tags = System.Text.RegularExpressions.Regex.Replace(tags, "<[^>]*>", string.Empty);
                if (tags.Length > 255)
                {
                    tags = tags.Substring(0, 255);
                }
                // The log row uses ltype -1, and the tracker row records the client IP and a time
                // converted by Common.convertTime2Int. Both rows are written in one ExecuteSql
                // call with the notification SQL.
                sql = sql + "insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus) values (" + userId + ",0,-1,0,@ldes,1);insert into [is_tracker_list] (uid,sid,tip,tdes,ttime) values (" + userId + ",0,'" + clientIp + "',@tdes," + Common.convertTime2Int(DateTime.Now) + ");";
                mssql.ExecuteSql(sql, new SqlParameter("@ldes", tags), new SqlParameter("@tdes", "Administrator \"" + SiteHelper.UName() + "\" Logined!"));
                mssql.CloseConnection();
                NameValueCollection adminTokenParams = new NameValueCollection();
                adminTokenParams["cookieType"] = "admin";
                adminTokenParams["userip"] = (System.Web.HttpContext.Current.Request.UserHostAddress == null) ? "" : System.Web.HttpContext.Current.Request.UserHostAddress;
                // The ugs cookie receives the admin token built from the client address, and the
                // response carries "0|" followed by the admin URL.
                System.Web.HttpContext.Current.Response.Cookies["ugs"].Value = BuildAuthToken(adminTokenParams);
                adminTokenParams.Clear();
                Common.responseMsg("0|" + adminUrl);
            }
        }
    }
}
