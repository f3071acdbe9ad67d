/*
 * Serves the reseller back office: it saves and shows a reseller's site settings, manages the
 * reseller's sub-users and their discount groups, and moves funds from a reseller to a sub-user.
 * Every setting lives in [reseller_config] rows keyed by the signed-in user id and an rctype: 0
 * holds the base_config JSON, 1 the domain, 2 and 3 single name/value entries, 4 user groups and 5
 * payment gateway parameters. GET requests fill a template read with SiteHelper.readTP, while POST
 * requests and small actions reply through Common.responseMsg. The deposit action of
 * UserManagePage hands the work to TransferFunds, which checks the balance and writes both ledger
 * entries in one SQL batch.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using EldaDex.Net.Lib;
using System.Data;

namespace EldaDex.Net.Web
{
    /// <summary>
    /// Class xUser.
    /// </summary>
    public partial class xUser
    {
        /// <summary>
        /// Saves the reseller configuration (POST) or renders the reseller configuration page.
        /// </summary>
        /// <param name="pageCode">The page template code.</param>
        /// <param name="query">The query string values.</param>
        /// <param name="form">The posted form values.</param>
        /// <returns>System.String.</returns>
        private static string ResellerConfigPage(string pageCode, NameValueCollection query, NameValueCollection form)
        {
            // ucs is the signed-in user's id; every read and write below filters on uid=ucs or
            // reseller=ucs, so a reseller only reaches its own rows.
            string ucs = SiteHelper.getUCS("uss", 1);

            // Administrators and resellers both pass this check; everyone else gets the
            // unauthorized message.
            if (!SiteHelper.isAdmin() && !SiteHelper.isReseller())
            {
                Common.ShowMessage("Unauthorized access!", "back", "", true);
            }
            string action = query["at"];
            StringBuilder builder = null;
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            // A POST saves one kind of setting, chosen by rctype, and answers "0". A GET either
            // returns payment parameters as script or renders the settings page.
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                // A non-numeric rctype falls back to "0". A numeric one goes through int.Parse, so
                // "05" becomes "5" and matches the branches below.
                string configType = !Common.IsNum(form["rctype"]) ? "0" : int.Parse(form["rctype"]).ToString();
                msSQL.OpenConnection(SiteHelper.connString());
                string sql = "";
                if (configType == "0")
                {
                    string domain = Common.ConvertString(form["domain"]).ToLower().Replace("http://", "").Replace("/", "");
                    // The whole posted form becomes the base_config JSON; &quot; entities in the
                    // serialized text are turned back into plain double quotes.
                    string baseConfig = Common.ConvertString(JSON.Serialize(form)).Replace("&quot;", "\"");
                    // A domain is refused when it is the host this request came to, or when
                    // another reseller's rctype 1 row already holds it.
                    if ((domain == HttpContext.Current.Request.Url.Host.ToLower()) || (msSQL.SingleColValue("select rcid from [reseller_config] where uid<>" + ucs + " and rctype=1 and rcname='" + EscapeSql(domain) + "'") != null))
                    {
                        msSQL.CloseConnection();
                        Common.responseMsg("-1|Domain already exists");
                    }
                    // By default both rows are updated in one batch: base_config gets the new JSON
                    // and the reseller's rctype 1 row gets the new domain name.
                    sql = "update [reseller_config] set rcvalue='" + EscapeSql(baseConfig) + "' where uid=" + ucs + " and rctype=0 and rcname='base_config';update [reseller_config] set rcname='" + EscapeSql(domain) + "' where uid=" + ucs + " and rctype=1;";
                    // When no base_config row exists yet, the update batch is replaced by two
                    // inserts, so the first save creates the base_config row and the domain row
                    // together.
                    if (msSQL.SingleColValue("select rcid from [reseller_config] where uid=" + ucs + " and rctype=0 and rcname='base_config'") == null)
                    {
                        sql = "insert into [reseller_config] (uid,rctype,rcname,rcvalue) values (" + ucs + ",0,'base_config','" + EscapeSql(baseConfig) + "');insert into [reseller_config] (uid,rctype,rcname,rcvalue) values (" + ucs + ",1,'" + EscapeSql(domain) + "','');";
                    }
                }
                else if (configType == "2" || int.Parse(configType) == 3)
                {
                    string name = Common.ConvertString(form["rcname"]);
                    string value = Common.ConvertString(form["rcvalue"]);
                    // Names longer than 100 characters and, below, values longer than 4000 are cut
                    // to those lengths before storing.
                    if (name.Length > 100)
                    {
                        name = name.Substring(0, 100);
                    }
                    if (value.Length > 4000)
                    {
                        value = value.Substring(0, 4000);
                    }
                    // Only the reseller and the rctype identify the row. An existing row therefore
                    // just has its value replaced, and the posted name is used only when a row is
                    // inserted.
                    string existingId = msSQL.SingleColValue("select rcid from [reseller_config] where uid=" + ucs + " and rctype=" + configType);
                    if (existingId != null)
                    {
                        sql = "update [reseller_config] set rcvalue='" + EscapeSql(value) + "' where uid=" + ucs + " and rctype=" + configType + ";";
                        // The cached entries are keyed by the rcid of the reseller's rctype 0 row.
                        // Removing them makes the next read load the new value instead of the
                        // cached one.
                        string baseId = msSQL.SingleColValue("select rcid from [reseller_config] where uid=" + ucs + " and rctype=0");
                        SiteHelper.WebCache.Remove("is_css_backend_" + baseId);
                        SiteHelper.WebCache.Remove("is_js_plugin_" + baseId);
                    }
                    else
                    {
                        sql = "insert into [reseller_config] (uid,rctype,rcname,rcvalue) values (" + ucs + "," + configType + ",'" + EscapeSql(name) + "','" + EscapeSql(value) + "');";
                    }
                }
                else if (configType == "5")
                {
                    string suffix = string.Empty;
                    // rctype 5 stores one row per payment method, named pmid plus the method's id.
                    // A missing or non-numeric pmid leaves sql empty, and nothing is written.
                    string paymentName = !Common.IsNum(form["pmid"]) ? "0" : form["pmid"];
                    if (paymentName != "0")
                    {
                        paymentName = "pmid" + paymentName;
                        // Only an explicit "0" disables the method; any other value, including
                        // none, stores status 1.
                        string status = form["rcstatus"] == "0" ? "0" : "1";
                        NameValueCollection parameters = new NameValueCollection();
                        // Form fields come in pairs, cname_N and cvalue_N. For cname_3 the suffix
                        // is "_3", so cvalue_3 is read and stored under the name given in cname_3.
                        // Pairs with an empty name are skipped, and a repeated name keeps the last
                        // value.
                        foreach (string key in form.AllKeys)
                        {
                            if (key.StartsWith("cname_"))
                            {
                                suffix = key.Substring(key.LastIndexOf("_"));
                                if (form[key] != "")
                                {
                                    suffix = form["cvalue" + suffix];
                                    parameters[Common.ConvertString(form[key])] = Common.ConvertString(suffix);
                                }
                            }
                        }
                        // paymentName is built from a numeric id. An existing row for that method
                        // gets the new parameters and status; otherwise a new row is inserted.
                        if (msSQL.SingleColValue("select rcid from [reseller_config] where uid=" + ucs + " and rctype=" + configType + " and rcname='" + paymentName + "'") != null)
                        {
                            sql = "update [reseller_config] set rcvalue='" + EscapeSql(JSON.Serialize(parameters)) + "',rcstatus=" + status + " where uid=" + ucs + " and rctype=" + configType + " and rcname='" + paymentName + "';";
                        }
                        else
                        {
                            sql = "insert into [reseller_config] (uid,rctype,rcname,rcvalue,rcstatus) values (" + ucs + "," + configType + ",'" + paymentName + "','" + EscapeSql(JSON.Serialize(parameters)) + "'," + status + ");";
                        }
                    }
                }
                // sql stays empty for an unknown rctype or a zero pmid, and the reply is still
                // "0".
                if (sql != string.Empty)
                {
                    msSQL.ExecuteSql(sql);
                }
                msSQL.CloseConnection();
                Common.responseMsg("0");
            }
            else
            {
                string gatewayJson;
                SqlDataReader reader;
                // reseller_payment_config answers with script rather than a page: the payment
                // module's load_param response is passed back unchanged.
                if (action == "reseller_payment_config")
                {
                    string pmid = !Common.IsNum(query["pmid"]) ? "0" : query["pmid"];
                    NameValueCollection paymentParams = new NameValueCollection();
                    paymentParams["action"] = action;
                    paymentParams["subaction"] = "load_param";
                    paymentParams["pmid"] = pmid;
                    string response = xModules.Action("getPaymentResponse", paymentParams);
                    // A "-1|" failure is wrapped in script that writes the message in red into
                    // #paymentDescription. Single quotes become backticks so that the message does
                    // not close the single-quoted script string early.
                    if (response.StartsWith("-1|"))
                    {
                        response = "$('#paymentDescription').html('<strong style=\"color:#ff0000;\">" + response.Substring(3).Replace("'", "`") + "</strong>');";
                    }
                    Common.responseMsg(response);
                }
                else
                {
                    builder = new StringBuilder(SiteHelper.readTP("reseller", pageCode));

                    msSQL.OpenConnection(SiteHelper.connString());
                    // The gateways offered to resellers are the sys_config rows with ctype 1 and
                    // cstatus 1 or 3, sent as JSON with their cid and sname.
                    reader = msSQL.ExecuteSqlRs("select cid,sname from [sys_config] where ctype=1 and cstatus in (1,3)");
                    gatewayJson = JSON.SqlDataReaderToJson(reader);
                    reader.Close();
                    msSQL.CloseConnection();
                    // An empty result is replaced with a one-element array flagged isEmpty, so the
                    // template always receives a JSON array.
                    if (gatewayJson == "")
                    {
                        gatewayJson = "[{\"isEmpty\":\"true\"}]";
                    }
                    builder.Replace("{$eldadex_payment_gateway}", gatewayJson);
                }
            }
            // builder is set only on the page-rendering path. The POST and payment-config paths
            // leave it null, so they must not reach this line.
            return builder.ToString();
        }

        /// <summary>
        /// Saves user groups and sub-users (POST), handles deposits and group deletion, or renders the reseller's user list.
        /// </summary>
        /// <param name="pageCode">The page template code.</param>
        /// <param name="query">The query string values.</param>
        /// <param name="form">The posted form values.</param>
        /// <returns>System.String.</returns>
        private static string UserManagePage(string pageCode, NameValueCollection query, NameValueCollection form)
        {
            string ucs = SiteHelper.getUCS("uss", 1);

            if (!SiteHelper.isAdmin() && !SiteHelper.isReseller())
            {
                Common.ShowMessage("Unauthorized access!", "back", "", true);
            }
            string action = query["at"];
            string userType = "0";
            // uid and gid from the query default to "0", which means no filter. gid is re-parsed
            // so that only its integer form reaches SQL.
            string uid = !Common.IsNum(query["uid"]) ? "0" : query["uid"];
            string groupId = Common.IsNum(query["gid"]) ? Common.ConvertString(int.Parse(query["gid"])) : "0";
            StringBuilder builder = null;
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                // "sug" saves a discount group; any other POST updates one of the reseller's
                // sub-users.
                if (action == "sug")
                {
                    groupId = Common.IsNum(form["gid"]) ? Common.ConvertString(int.Parse(form["gid"])) : "0";
                    string groupName = Common.ConvertString(form["gname"]);
                    // Group names must be 1 to 50 characters long.
                    if ((groupName.Length < 1) || (groupName.Length > 50))
                    {
                        Common.responseMsg("-1|The group name must be a length of 1 to 50");
                    }
                    msSQL.OpenConnection(SiteHelper.connString());
                    // utconfig is the JSON for the reseller's own user type. Its utprice_<ptid>
                    // values are the lowest rate that a group may be given.
                    string typeConfig = msSQL.SingleColValue("select utconfig from [utype_list] where utype=(select utype from [user_list] where uid=" + ucs + ")");
                    Hashtable groupConfig = new Hashtable();
                    string minRate = string.Empty;
                    string rate = string.Empty;
                    string limit = string.Empty;
                    string description = string.Empty;

                    // Each product type adds three group settings: the rate gp_, the limit gu_ and
                    // the description gd_. A missing minimum counts as 1 and a missing rate counts
                    // as 1, so an empty form passes. With utprice_2 at 0.8 and gp_2 at 0.7, the
                    // save stops with "-1|Invalid discount rate|" followed by that type's name.
                    SqlDataReader reader = msSQL.ExecuteSqlRs("select ptid,ptname from [product_type] order by ptorder asc");
                    while (reader.Read())
                    {
                        string ptid = reader.GetInt32(0).ToString();
                        minRate = JSON.GetValue(typeConfig, "utprice_" + ptid);
                        if (!Common.IsNum(minRate))
                        {
                            minRate = "1";
                        }
                        rate = Common.IsNum(form["gp_" + ptid]) ? double.Parse(form["gp_" + ptid]).ToString() : "1";
                        if (double.Parse(rate) < double.Parse(minRate))
                        {
                            rate = "-1|Invalid discount rate|" + reader.GetString(1);
                            reader.Close();
                            msSQL.CloseConnection();
                            Common.responseMsg(rate);
                        }
                        // A missing or non-numeric limit is stored as -1.
                        limit = Common.IsNum(form["gu_" + ptid]) ? double.Parse(form["gu_" + ptid]).ToString() : "-1";
                        description = Common.ConvertString(form["gd_" + ptid]);
                        groupConfig["gp_" + ptid] = rate;
                        groupConfig["gu_" + ptid] = limit;
                        groupConfig["gd_" + ptid] = description;
                    }
                    reader.Close();
                    groupConfig["gname"] = groupName;
                    // gid 0 adds a new rctype 4 group. Otherwise the update must match both rcid
                    // and uid=ucs, so the id of another reseller's group changes nothing.
                    if (groupId == "0")
                    {
                        msSQL.ExecuteSql("insert into [reseller_config] (uid,rctype,rcname,rcvalue) values (" + ucs + ",4,'usergroup','" + EscapeSql(JSON.Serialize(groupConfig)) + "');");
                    }
                    else
                    {
                        msSQL.ExecuteSql("update [reseller_config] set rcvalue='" + EscapeSql(JSON.Serialize(groupConfig)) + "' where rcid=" + groupId + " and uid=" + ucs + " and rctype=4;");
                    }
                    msSQL.CloseConnection();
                }
                else
                {
                    groupId = Common.IsNum(form["gid"]) ? Common.ConvertString(int.Parse(form["gid"])) : "0";
                    uid = Common.IsNum(form["uid"]) ? Common.ConvertString(int.Parse(form["uid"])) : "0";
                    string displayName = Common.ConvertString(form["name"]);
                    // Display names are cut to 10 characters.
                    if (displayName.Length > 10)
                    {
                        displayName = displayName.Substring(0, 10);
                    }
                    // The password is lower-cased before hashing. An empty password leaves the
                    // fragment empty, so upass is not changed. A password shorter than 6
                    // characters is refused.
                    string password = Common.ConvertString(form["password"]).ToLower();
                    string qq = !Common.IsNum(form["qq"]) ? "0" : form["qq"];
                    if (password != "")
                    {
                        if (password.Length < 6)
                        {
                            Common.responseMsg("-1|Invalid password");
                        }
                        password = "upass='" + encryptor.MD5(password, passwordSalt) + "',";
                    }
                    msSQL.OpenConnection(SiteHelper.connString());
                    // reseller=ucs limits the update to the caller's own sub-users; the group id
                    // is written into sutype.
                    msSQL.ExecuteSql("update [user_list] set " + password + "name='" + EscapeSql(displayName) + "',qq=" + qq + ",sutype=" + groupId + " where uid=" + uid + " and reseller=" + ucs);
                    msSQL.CloseConnection();
                }
                Common.responseMsg("0");
            }
            else
            {
                if (action == "deposit")
                {
                    if (uid != "0")
                    {
                        // A missing or non-numeric amount becomes 0, which TransferFunds rejects.
                        double amount = !Common.IsNum(query["amount"]) ? 0.0 : double.Parse(query["amount"]);
                        NameValueCollection transfer = new NameValueCollection();
                        transfer["amount"] = amount.ToString();
                        // uid is the paying reseller and suid is the receiver. Setting isadmin to
                        // false makes TransferFunds debit the reseller and check that the receiver
                        // belongs to it.
                        transfer["uid"] = ucs;
                        transfer["suid"] = uid;
                        transfer["log_transfer"] = "Deposit to user [#" + uid + "]";
                        transfer["log_deposit"] = "Deposit funds. [Reseller #" + ucs + "]";
                        transfer["isadmin"] = "false";
                        Common.responseMsg(TransferFunds(transfer));
                    }
                }
                else if (action == "delug")
                {
                    // Deleting a group moves its members to the reseller's remaining group with
                    // the lowest rcid, or to 0 when no group is left, so no user points at a
                    // deleted group.
                    if (groupId != "0")
                    {
                        msSQL.OpenConnection(SiteHelper.connString());
                        msSQL.ExecuteSql("delete from [reseller_config] where rcid=" + groupId + " and uid=" + ucs + " and rctype=4;");
                        string firstGroup = msSQL.SingleColValue("select top 1 rcid from [reseller_config] where uid=" + ucs + " and rctype=4 order by rcid asc");
                        if (firstGroup == null)
                        {
                            firstGroup = "0";
                        }
                        msSQL.ExecuteSql("update [user_list] set sutype=" + firstGroup + " where reseller=" + ucs + " and sutype=" + groupId + ";");
                        msSQL.CloseConnection();
                    }
                    Common.responseMsg("0");
                }
                builder = new StringBuilder(SiteHelper.readTP("reseller", pageCode));
                // The WHERE text always keeps reseller=ucs. Each filter is put in front of it, and
                // the group filter is appended at the end. For example, uname "ab" with gid 7
                // gives: uname like '%ab%' and reseller=<ucs> and sutype=7.
                string condition = "reseller=" + ucs;
                string uname = Common.ConvertString(query["uname"]);
                string name = Common.ConvertString(query["name"]);
                string umail = Common.ConvertString(query["umail"]);
                string tel = !Common.IsNum(query["tel"]) ? "0" : query["tel"];
                string qqFilter = !Common.IsNum(query["qq"]) ? "0" : query["qq"];
                string order = Common.ConvertString(query["order"]);
                // The sort column must pass CheckChar, or it becomes uid. The direction is asc
                // only for an exact "asc".
                if (!Common.CheckChar(order))
                {
                    order = "uid";
                }
                string direction = query["oda"] == "asc" ? "asc" : "desc";
                if (uid != "0")
                {
                    condition = "uid=" + uid + " and " + condition;
                }
                if (uname != "")
                {
                    condition = "uname like '%" + EscapeSql(uname) + "%' and " + condition;
                }
                if (name != "")
                {
                    condition = "name like '%" + EscapeSql(name) + "%' and " + condition;
                }
                if (umail != "")
                {
                    condition = "umail like '%" + EscapeSql(umail) + "%' and " + condition;
                }
                if (tel != "0")
                {
                    condition = "tel=" + tel + " and " + condition;
                }
                if (qqFilter != "0")
                {
                    condition = "qq=" + qqFilter + " and " + condition;
                }
                if (groupId != "0")
                {
                    condition = condition + " and sutype=" + groupId;
                }
                StringBuilder rows = new StringBuilder();
                int pageIndex = !Common.IsNum(query["page"]) ? 1 : int.Parse(query["page"]);
                int pageCount = 1;
                msSQL.OpenConnection(SiteHelper.connString());
                // The caller's balance is placed into the page. userType stays "0" if the row is
                // missing.
                IDataReader reader = msSQL.ExecuteSqlRs("select utype,balance from [user_list] where uid=" + ucs);
                if (reader.Read())
                {
                    userType = reader.GetInt32(0).ToString();
                    builder.Replace("{$eldadex_mybalance}", reader.GetDouble(1).ToString());
                }
                reader.Close();

                // Every product type gets the caller's utprice rate, with 1 as the default, and
                // the resulting map goes into the page as JSON.
                string myTypeConfig = msSQL.SingleColValue("select utconfig from [utype_list] where utype=" + userType);
                Hashtable prices = new Hashtable();
                String price;
                reader = msSQL.ExecuteSqlRs("select ptid from [product_type] order by ptorder asc");
                while (reader.Read())
                {
                    int ptid = reader.GetInt32(0);
                    String typeId = ptid.ToString();
                    price = JSON.GetValue(myTypeConfig, "utprice_" + typeId);
                    if (!Common.IsNum(price))
                    {
                        price = "1";
                    }
                    prices["utprice_" + typeId] = price;
                }
                reader.Close();
                price = JSON.Serialize(prices);
                builder.Replace("{$eldadex_mytprice}", price);

                int total = int.Parse(msSQL.SingleColValue("select count(uid) from [user_list] where " + condition));
                if (total > 0)
                {
                    // Ten rows fit on a page. A total of 25 gives pageCount (25+9)/10 = 3; a
                    // requested page 5 then becomes 3, and page 0 becomes 1. Up to ten users
                    // leaves pageCount at 1.
                    int pageSize = 10;
                    if (total > pageSize)
                    {
                        pageCount = (total + pageSize - 1) / pageSize;
                    }
                    if (pageIndex < 1)
                    {
                        pageIndex = 1;
                    }
                    else if (pageIndex > pageCount)
                    {
                        pageIndex = pageCount;
                    }
                    // This is a paged query over user_list with the built condition, uid as the
                    // key column, and the chosen sort column and direction.
                    reader = msSQL.ExecuteSqlRs(pageSize, pageIndex, "uid,uname,name,vcount,balance,total", "user_list", condition, "uid", order, direction);
                    while (reader.Read())
                    {
                        int id = reader.GetInt32(0);
                        string idText = id.ToString();
                        // User name and name are HTML-encoded, balance and total are shown with
                        // two decimals, and the last cell is left empty.
                        rows.Append("<tr id=\"tr" + idText + "\"><td>" + idText + "</td><td>" + HttpUtility.HtmlEncode(reader.GetString(1)) + "</td><td>" + HttpUtility.HtmlEncode(reader.GetString(2)) + "</td><td class=\"ct\" name=\"vcount\">" + reader.GetInt32(3).ToString() + "</td><td>" + reader.GetDouble(4).ToString("0.00") + "</td><td>" + reader.GetDouble(5).ToString("0.00") + "</td>"
                            + "<td class=\"ct\" name=\"mbtn\"></td></tr>");
                    }
                    reader.Close();
                }
                msSQL.CloseConnection();
                builder.Replace("{$eldadex_list}", rows.ToString()).Replace("{$eldadex_tc}", total.ToString()).Replace("{$eldadex_pc}", pageCount.ToString());
                // Pager links repeat the filters and the sort, so every page keeps them; $page
                // stands in place of the page number for getPageString.
                builder.Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + pageCode + "&uid=" + uid + "&uname=" + uname + "&umail=" + umail + "&name=" + name + "&tel=" + tel + "&qq=" + qqFilter + "&order=" + order + "&oda=" + direction + "&page=$page", pageIndex, pageCount));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Moves funds to a user, debiting the reseller's balance unless an administrator makes the transfer.
        /// </summary>
        /// <param name="args">The transfer values.</param>
        /// <returns>System.String.</returns>
        private static string TransferFunds(NameValueCollection args)
        {
            // amount must parse as a number; the caller in this class passes a double's
            // ToString().
            double amount = double.Parse(args["amount"]);
            string sourceUid = args["uid"];
            string targetUid = args["suid"];
            bool isAdmin = args["isadmin"] == "true";
            // Zero and negative amounts are refused before any database work.
            if (amount <= 0.0)
            {
                return "-1|Error amount";
            }
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            msSQL.OpenConnection(SiteHelper.connString());
            string sql = string.Empty;
            // A non-admin transfer comes from a reseller. The debit batch is built first, and then
            // the reseller's balance and its ownership of the target are checked.
            if (!isAdmin)
            {
                double balance = double.Parse(msSQL.SingleColValue("select balance from [user_list] where uid=" + sourceUid));
                // the debit takes the amount only while the balance still covers it; the rest of the batch runs only then
                sql = string.Concat(new object[] { sql, "update [user_list] set balance=balance-", amount, " where uid=", sourceUid, " and balance>=", amount, ";if @@ROWCOUNT=1 begin insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values (" + SiteHelper.getPayLogID(sourceUid) + "," + sourceUid + ",-", amount, ",'", EscapeSql(args["log_transfer"]), "',1,-4,(select balance from [user_list] where uid=", sourceUid, "));" });
                // This early check uses the balance read above. The conditional debit inside the
                // batch still refuses a balance that has dropped since then.
                if (balance < amount)
                {
                    msSQL.CloseConnection();
                    return "-1|Amount can not exceed your balance";
                }
                // The target must be a sub-user whose reseller is the source.
                if (msSQL.SingleColValue("select uid from [user_list] where uid=" + targetUid + " and reseller=" + sourceUid) == null)
                {
                    msSQL.CloseConnection();
                    return "-1|No permission to control current user";
                }
            }
            // The target's balance is read before crediting so that the log row can record the new
            // balance: a balance of 50 plus a 20 deposit logs 70.
            double targetBalance = double.Parse(msSQL.SingleColValue("select balance from [user_list] where uid=" + targetUid));
            // The credit and its log row (ptype 4) follow the debit and its log row (ptype -4).
            // For a non-admin they sit inside the begin block opened after @@ROWCOUNT, so they run
            // only when the debit ran.
            sql = string.Concat(new object[] { sql, "update [user_list] set balance=balance+", amount, " where uid=", targetUid, ";insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values (" + SiteHelper.getPayLogID(targetUid) + "," + targetUid + ",", amount, ",'", EscapeSql(args["log_deposit"]), "',1,4,", targetBalance + amount, ");" });
            // The batch ends with select 1, which also closes the begin block for non-admins. When
            // the debit matched no row, nothing is selected, and the null result becomes the
            // balance error.
            string done = msSQL.SingleColValue(sql + (isAdmin ? "select 1;" : "select 1 end;"));
            msSQL.CloseConnection();
            return (done == null) ? "-1|Amount can not exceed your balance" : "0";
        }
    }
}
