/*
 * Serves the signed-in user's referral page, settles and withdraws referral commission, and relays
 * module actions and plugin calls. Each method reads the caller's id from SiteHelper.getUCS and
 * opens its own MsSQL connection. It builds SQL text from ids made numeric or from values quoted
 * through EscapeSql, and closes the connection before replying. Commission state lives in two
 * user_field rows, commision_total and commision_withdrew. The referral page's update action
 * raises the total and marks each settled consumer record, and RequestWithdrawal moves part of the
 * difference into the withdrawn row. ExecuteModuleAction collects user, service and product JSON
 * plus a discount for xModules and routes its reply. RunPlugin posts the request to a plugin's
 * callback with an MD5 sign.
 */
using System;
using System.Web;
using System.Text;
using System.Collections;
using System.Data.SqlClient;
using System.Collections.Specialized;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xUser
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a T-SQL quoted literal, e.g. it's
        /// becomes it''s; null passes through unchanged.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return (value == null) ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Renders the referral template with counts, commission figures and a paged list of
        /// referred users; with at=update it settles pending commission and replies "0|&lt;new
        /// total&gt;" through Common.responseMsg instead.
        /// </summary>
        private static string BuildReferralPage(string command, NameValueCollection query)
        {
            string uid = SiteHelper.getUCS("uss", 1);
            string action = query["at"];
            StringBuilder htmlSrc = new StringBuilder(SiteHelper.readTP("user", "referral"));
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            msSQL.OpenConnection(SiteHelper.connString());
            string rconfig = msSQL.SingleColValue("select cconfig from [sys_config] where cname='referral'");
            // A missing config row and an empty value both reach the disabled branch, and the
            // later template Replace gets a non-null string.
            if (rconfig == null)
            {
                rconfig = "";
            }
            if (rconfig == string.Empty)
            {
                msSQL.CloseConnection();
                Common.ShowMessage("This feature is temporarily disabled!", "back", "", true);
            }
            // The group config is found through the caller's utype; only an allow_referral value
            // of exactly "1" lets the page continue.
            string utconfig = msSQL.SingleColValue("select utconfig from [utype_list] where utype=(select utype from [user_list] where uid=" + uid + ")");
            if (JSON.GetValue(utconfig, "allow_referral") != "1")
            {
                msSQL.CloseConnection();
                Common.ShowMessage("Your current user group are not allowed to access this feature!", "back", "", true);
            }
            // freeze is the number of days a consumer record must age before it earns commission;
            // int.Parse throws if the config lacks a numeric freeze.
            int freeze = int.Parse(JSON.GetValue(rconfig, "freeze"));
            // A missing or non-numeric page becomes 1; it is clamped to the real page range
            // further down.
            int page = (!Common.IsNum(query["page"])) ? 1 : int.Parse(query["page"]);
            string reseller = msSQL.SingleColValue("select reseller from [user_list] where uid=" + uid);
            // iCount counts users whose referral column holds this uid; zero skips both the
            // statistics and the settlement branch.
            int iCount = int.Parse(msSQL.SingleColValue("select count(uid) from [user_list] where referral=" + uid));
            // These "0" defaults are what the template shows when there are no referrals or no
            // referred spending.
            string total_consumer = "0";
            string commissionWithdrew = "0";
            string commissionTotal = "0";
            StringBuilder list = new StringBuilder();
            string pages = string.Empty;
            if (iCount > 0)
            {
                total_consumer = msSQL.SingleColValue("select sum(total) from [user_list] where referral=" + uid);
                // The commission block is skipped only when the summed total reads exactly "0" as
                // text.
                if (total_consumer != "0")
                {
                    commissionWithdrew = msSQL.SingleColValue("select fvalue from [user_field] where uid=" + uid + " and ftype=0 and fname='commision_withdrew'");
                    commissionTotal = msSQL.SingleColValue("select fvalue from [user_field] where uid=" + uid + " and ftype=0 and fname='commision_total'");
                    // A missing withdrawn row marks first use. Withdrawn is rebuilt from the sum
                    // of referral_pay amounts, the total restarts at 0, and both rows are inserted
                    // so later reads and RequestWithdrawal's guarded update can find them.
                    if (commissionWithdrew == null)
                    {
                        commissionWithdrew = msSQL.SingleColValue("select sum(amount) from [referral_pay] where uid=" + uid);
                        // A sum over no referral_pay rows is not numeric, so it falls back to 0.
                        if (!Common.IsNum(commissionWithdrew))
                        {
                            commissionWithdrew = "0";
                        }
                        commissionTotal = "0";
                        msSQL.ExecuteSql("insert into [user_field] (uid,ftype,fname,fvalue) values (" + uid + ",0,'commision_withdrew','" + commissionWithdrew + "');insert into [user_field] (uid,ftype,fname,fvalue) values (" + uid + ",0,'commision_total','0');");
                    }
                    if (action == "update")
                    {
                        string defaultRate = string.Empty;
                        string productRate = string.Empty;
                        string consumerConfig = string.Empty;
                        // Settlement starts from the stored total and adds each newly settled
                        // record to it.
                        double totalCommission = double.Parse(commissionTotal);
                        // The id list starts with a placeholder "0" so the loop below can start at
                        // index 1. For example, types 3 and 5 give "0,3,5", and the loop visits
                        // i=1 and i=2.
                        string typeIds = "0";
                        SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select ptid from [product_type]");
                        while (sqlDataReader.Read())
                        {
                            typeIds = typeIds + "," + sqlDataReader.GetInt32(0).ToString();
                        }
                        sqlDataReader.Close();
                        string[] productTypes = typeIds.Split(',');
                        // A second connection is opened because msSQL stays busy with the consumer
                        // reader while each row needs a product lookup and an update.
                        MsSQL innerSQL = new MsSQL(SiteHelper.mCode());
                        innerSQL.OpenConnection(SiteHelper.connString());
                        for (int i = 1; i < productTypes.Length; i++)
                        {
                            // Each product type's default rate comes from the referral config key
                            // commission_<type>; a non-numeric value counts as 0.
                            defaultRate = JSON.GetValue(rconfig, "commission_" + productTypes[i]);
                            if (!Common.IsNum(defaultRate))
                            {
                                defaultRate = "0";
                            }
                            // Selects consumer records of this type that belong to users referred
                            // by the caller and whose stime is older than now minus freeze days,
                            // in the integer time format.
                            sqlDataReader = msSQL.ExecuteSqlRs("select cid,amount,cconfig,pid from [consumer_list] where stime<" + Common.convertTime2Int(DateTime.Now.AddDays(-freeze)) + " and uid in (select uid from [user_list] where referral=" + uid + ") and stype=" + productTypes[i] + ";");
                            while (sqlDataReader.Read())
                            {
                                Hashtable consumerSettings = new Hashtable();
                                string consumerID = sqlDataReader.GetInt32(0).ToString();
                                double revenue = sqlDataReader.GetDouble(1);
                                consumerConfig = sqlDataReader.GetString(2);
                                int productID = sqlDataReader.GetInt32(3);
                                // A product's own referralrate wins unless it is 0 or non-numeric,
                                // in which case the type default applies. A negative product rate
                                // skips the record, leaving it unpaid and unmarked.
                                productRate = JSON.GetValue(innerSQL.SingleColValue("select psconfig from [product_list] where pid=" + productID.ToString()), "referralrate");
                                if (!Common.IsNum(productRate))
                                {
                                    productRate = "0";
                                }
                                if (productRate == "0")
                                {
                                    productRate = defaultRate;
                                }
                                else if (double.Parse(productRate) < 0.0)
                                {
                                    continue;
                                }
                                // The rate is a percentage, so an amount of 200 at rate 5 yields
                                // 10.
                                revenue = revenue * double.Parse(productRate) / 100.0;
                                if (consumerConfig != "")
                                {
                                    string paidRevenue = JSON.GetValue(consumerConfig, "referral_revenue");
                                    if (!Common.IsNum(paidRevenue))
                                    {
                                        paidRevenue = "0";
                                    }
                                    // A record that already holds a positive referral_revenue was
                                    // settled earlier and is skipped, so repeated updates do not
                                    // count it twice.
                                    if (double.Parse(paidRevenue) > 0.0)
                                    {
                                        continue;
                                    }
                                    // Existing cconfig keys are kept, and only referral_revenue is
                                    // added or overwritten.
                                    consumerSettings = (Hashtable)JSON.Deserialize(consumerConfig);
                                }
                                consumerSettings["referral_revenue"] = revenue.ToString();
                                consumerConfig = JSON.Serialize(consumerSettings);
                                totalCommission += revenue;
                                // The record's mark and the running total are written in one batch
                                // per record, so after each row the stored total covers every
                                // record settled so far.
                                innerSQL.ExecuteSql("update [consumer_list] set cconfig='" + EscapeSql(consumerConfig) + "' where cid=" + consumerID + ";update [user_field] set fvalue='" + totalCommission.ToString() + "' where uid=" + uid + " and ftype=0 and fname='commision_total'");
                            }
                            sqlDataReader.Close();
                        }
                        innerSQL.CloseConnection();
                        msSQL.CloseConnection();
                        Common.responseMsg("0|" + totalCommission.ToString());
                    }
                }
                // The page count is a ceiling division: 25 referrals at 10 per page give (25+9)/10
                // = 3 pages.
                int pageCount = 1;
                int pageSize = 10;
                if (iCount > pageSize)
                {
                    pageCount = (iCount + pageSize - 1) / pageSize;
                }
                // Clamps page into 1..pageCount; for example, page 7 with 3 pages shows page 3.
                if (page < 1)
                {
                    page = 1;
                }
                else if (page > pageCount)
                {
                    page = pageCount;
                }
                // Fetches one page of uid, total and regtime for users referred by this uid, using
                // uid and desc as the ordering arguments.
                SqlDataReader listReader = msSQL.ExecuteSqlRs(pageSize, page, "uid,total,regtime", "user_list", "referral=" + uid, "uid", "desc");
                while (listReader.Read())
                {
                    // Each row shows the referred uid, their total to two decimals and their
                    // registration time.
                    list.Append("<tr><td>" + listReader.GetInt32(0).ToString() + "</td><td>" + listReader.GetDouble(1).ToString("0.00") + "</td><td>" + listReader.GetDateTime(2).ToString("yyyy-MM-dd HH:mm") + "</td></tr>");
                }
                listReader.Close();
                msSQL.CloseConnection();
                // The pager fills $page in the link pattern for each page link.
                pages = SiteHelper.getPageString("?c=" + command + "&page=$page", page, pageCount);
            }
            else if (action == "update")
            {
                msSQL.CloseConnection();
                Common.responseMsg("0|0");
            }
            // Fills the template placeholders. The commission figures stay "0" unless the
            // commission block ran, and the list and pages stay empty when there are no referrals.
            htmlSrc.Replace("{$eldadex_rconfig}", rconfig).Replace("{$eldadex_rtc}", total_consumer).Replace("{$eldadex_rpc}", commissionWithdrew)
                .Replace("{$eldadex_rcc}", commissionTotal)
                .Replace("{$eldadex_rc}", iCount.ToString())
                .Replace("{$eldadex_list}", list.ToString())
                .Replace("{$eldadex_uid}", uid)
                .Replace("{$eldadex_reseller}", reseller)
                .Replace("{$eldadex_pages}", pages);
            return htmlSrc.ToString();

        }

        /// <summary>
        /// Handles a withdrawal of whole amount m to target p. The target "balance" credits the
        /// account at once and is recorded as completed, and any other target is stored as a
        /// pending request with status 0.
        /// </summary>
        private static void RequestWithdrawal(NameValueCollection query)
        {
            string uid = SiteHelper.getUCS("uss", 1);

            // amount
            int amount = (Common.IsNum(query["m"])) ? int.Parse(query["m"]) : 0;

            string target = Common.ConvertString(query["p"]);

            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            msSQL.OpenConnection(SiteHelper.connString());
            string rconfig = msSQL.SingleColValue("select cconfig from [sys_config] where cname='referral'");
            if (string.IsNullOrEmpty(rconfig))
            {
                msSQL.CloseConnection();
                Common.responseMsg("-1|Feature is temporarily disabled");
            }

            // The config must contain min_pay and min_trans; a missing key makes the ToString call
            // throw.
            Hashtable row_rconfig = (Hashtable)JSON.Deserialize(rconfig);
            // External payouts must meet min_pay, and only one pending (rstatus=0) request per
            // user may exist at a time.
            if (target != "balance")
            {
                // check amount
                if (amount < int.Parse(row_rconfig["min_pay"].ToString()))
                {
                    msSQL.CloseConnection();
                    Common.responseMsg("-1|Not less than the minimum amount");
                }

                // check wait
                string _check = msSQL.SingleColValue("select rid from [referral_pay] where uid=" + uid + " and rstatus=0");
                if (_check != null)
                {
                    msSQL.CloseConnection();
                    Common.responseMsg("-1|A request is being processed");
                }

            }
            else
            {
                // check amount
                if (amount < int.Parse(row_rconfig["min_trans"].ToString()))
                {
                    msSQL.CloseConnection();
                    Common.responseMsg("-1|Not less than the minimum amount");
                }

            }
            // Negative amounts are refused even when a configured minimum would let them through.
            if (amount < 0)
            {
                msSQL.CloseConnection();
                Common.responseMsg("-1|Not less than the minimum amount");
            }

            // check balance
            string withdrew = msSQL.SingleColValue("select fvalue from [user_field] where uid=" + uid + " and ftype=0 and fname='commision_withdrew'");
            string total = msSQL.SingleColValue("select fvalue from [user_field] where uid=" + uid + " and ftype=0 and fname='commision_total'");
            // Keeps the raw withdrawn value, possibly null, for the compare-and-set in the update
            // below.
            string storedWithdrew = withdrew;
            if (!Common.IsNum(withdrew))
            {
                withdrew = "0";
            }
            if (!Common.IsNum(total))
            {
                total = "0";
            }
            // The available amount is total minus withdrawn. For example, total 150.5 and
            // withdrawn 100 leave 50.5, so m=50 passes and m=51 is refused.
            double max_amount = double.Parse(total) - double.Parse(withdrew);
            if (amount > max_amount)
            {
                msSQL.CloseConnection();
                Common.responseMsg("-1|Not more than the available amount");
            }

            // exec money
            withdrew = (double.Parse(withdrew) + amount).ToString();
            // When a withdrawn row was read, the update only matches while fvalue still equals
            // that value, so two requests built from the same starting value cannot both apply.
            string sqlStr = "update [user_field] set fvalue='" + withdrew + "' where uid=" + uid + " and ftype=0 and fname='commision_withdrew'" +
                ((storedWithdrew != null) ? " and fvalue='" + EscapeSql(storedWithdrew) + "'" : "") + ";";
            string ledgerSql = string.Empty;
            if (target == "balance")
            {
                // turn to user account balance
                double totalBalance = double.Parse(msSQL.SingleColValue("select balance from [user_list] where uid=" + uid));
                // A transfer to balance writes three statements in one batch: a completed
                // referral_pay row (status 1), a pay_list entry with type 3 and the new balance,
                // and the balance increase itself.
                ledgerSql = 
                    "insert into [referral_pay] (uid,amount,payto,rstatus,rdes) values (" + uid + "," + 
                    amount.ToString() + ",'" + EscapeSql(target) + 
                    "',1,'');insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values (" + 
                    SiteHelper.getPayLogID(uid) + "," + uid + "," + 
                    amount.ToString() + ",'Turn money to account',1,3," + (totalBalance + amount).ToString() + 
                    ");update [user_list] set balance=balance+" + amount.ToString() + " where uid=" + uid + ";";
            }
            else
            {
                //turn to alipay
                ledgerSql = "insert into [referral_pay] (uid,amount,payto,rstatus,rdes) values (" + 
                    uid + "," + amount.ToString() + ",'" + EscapeSql(target) + 
                    "',0,'Withdraw [" + amount.ToString() + "] to Alipay [" + EscapeSql(target) + "]');";
            }
            // @@ROWCOUNT right after the guarded update is 1 only if the stored value was
            // unchanged, so the ledger statements run only then and in the same batch.
            if (storedWithdrew != null)
            {
                // only record the withdrawal when the withdrawn total was still the value read above
                sqlStr = sqlStr + "if @@ROWCOUNT=1 begin " + ledgerSql + " end;";
            }
            else
            {
                // Without a stored row there is no guard to test, so the ledger statements follow
                // the update unconditionally.
                sqlStr += ledgerSql;
            }
            msSQL.ExecuteSql(sqlStr);
            msSQL.CloseConnection();
            Common.responseMsg("0");
        }

        /// <summary>
        /// Builds the context for a module call from request ids, service, product, discount and
        /// user data, sends it to xModules, then routes a successful reply by action. Errors are
        /// returned as text, or also written out when show=text.
        /// </summary>
        private static string ExecuteModuleAction(NameValueCollection parameters, NameValueCollection rform)
        {

            string uid = SiteHelper.getUCS("uss", 1);
            string output = parameters["show"];
            string serviceID;
            // Ids are parsed and reprinted so only a normalized number, or "0" when absent or
            // non-numeric, is placed into SQL.
            if (Common.IsNum(parameters["serviceid"]))
            {
                serviceID = int.Parse(parameters["serviceid"]).ToString();
            }
            else
            {
                serviceID = "0";
            }
            string productID;
            if (Common.IsNum(parameters["productid"]))
            {
                productID = int.Parse(parameters["productid"]).ToString();
            }
            else
            {
                productID = "0";
            }
            string moduleID;
            if (Common.IsNum(parameters["moduleid"]))
            {
                moduleID = int.Parse(parameters["moduleid"]).ToString();
            }
            else
            {
                moduleID = "0";
            }
            string couponCode = Common.ConvertString(parameters["couponcode"]);
            // A missing or empty action becomes custom_action.
            string action = (parameters["action"] == null) ? "" : parameters["action"];
            if (action == "")
            {
                action = "custom_action";
            }
            string serviceData = string.Empty;
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            msSQL.OpenConnection(SiteHelper.connString());
            string userID = uid;
            int bracketIndex = -1;
            bool isAdmin = SiteHelper.isAdmin();
            bool isReseller = SiteHelper.isReseller();
            // When a service is given, its owner becomes userID. An admin without the mservice
            // permission, or a reseller who is not the owner's reseller, gets userID "0". Any
            // other caller is set to their own uid before the service data is loaded.
            if (serviceID != "0")
            {
                userID = msSQL.SingleColValue("select uid from [service_list] where sid=" + serviceID);
                if (userID != null)
                {
                    if (isAdmin && uid != userID)
                    {
                        if (!xAdmin.checkAdmin(msSQL, false, "mservice", uid))
                        {
                            userID = "0";
                        }
                    }
                    else if (isReseller && uid != userID)
                    {
                        if (uid != msSQL.SingleColValue("select reseller from [user_list] where uid=" + userID))
                        {
                            userID = "0";
                        }
                    }
                    else
                    {
                        userID = uid;
                    }
                    serviceData = Ajax.getAjax("service", userID, false, false, false, serviceID, "", "", msSQL);
                }
                // An empty serviceData, for example an unknown sid, has no "]" and ends as "not
                // found". Otherwise the index marks where extra fields are inserted later.
                bracketIndex = serviceData.LastIndexOf("]");
                if (bracketIndex < 0)
                {
                    msSQL.CloseConnection();
                    if (output != "text")
                    {
                        return "Error:Service not found";
                    }
                    // With show=text the error is written out through responseMsg; otherwise it is
                    // returned as "Error:…".
                    Common.responseMsg("-1|Service not found");
                }
                productID = JSON.GetValue(serviceData, "pid");
                if (!Common.IsNum(productID))
                {
                    productID = "0";
                }
            }
            // User data is loaded for the resolved userID, which may be "0" after a denied access
            // check.
            string userData = Ajax.getAjax("user", userID, false, false, false, "", "", "module", msSQL);
            string productData = string.Empty;
            string productType = "0";
            if (productID != "0")
            {
                string productConfig = msSQL.SingleColValue("select psconfig from [product_list] where pid=" + productID);
                string timeCycle = JSON.GetValue(productConfig, "time_cycle");
                if (!Common.IsNum(timeCycle))
                {
                    timeCycle = "0";
                }
                // time_cycle 1 counts remaining time in days, 2 in hours, and anything else in
                // months.
                string timeUnit = (timeCycle == "1") ? "day" : ((timeCycle == "2") ? "hour" : "month");
                if (serviceID != "0")
                {
                    // etime must be numeric or int.Parse throws. Inserting at bracketIndex-1
                    // assumes the text ends in "}]": for "...1}]" the insert lands before "}", so
                    // the new field joins the last object.
                    string remainingTime = SiteHelper.remainTime(Common.convertInt2Time(int.Parse(JSON.GetValue(serviceData, "etime"))), timeUnit, 0, 3);
                    serviceData = serviceData.Insert(bracketIndex - 1, ",\"remainingTime\":\"" + remainingTime + "\"");
                }
                productData = Ajax.getAjax("product", userID, false, false, false, productID, "ncstock", "", msSQL);
                bracketIndex = productData.LastIndexOf("]");
                if (bracketIndex < 0)
                {
                    msSQL.CloseConnection();
                    if (output != "text")
                    {
                        return "Error:Product not found";
                    }
                    Common.responseMsg("-1|Product not found");
                }
                // The product type comes from the product's group and chooses the group-price keys
                // below.
                productType = msSQL.SingleColValue("select pgtype from [product_group] where pgid=" + JSON.GetValue(productData, "pgid"));
                string discount = "1";
                string userType = JSON.GetValue(userData, "utype");
                string resellerID = JSON.GetValue(userData, "reseller");
                string resellerUserType = JSON.GetValue(userData, "sutype");
                // Discount sources are tried in order: a coupon code, then the reseller's group
                // price, then the user-type price, with "1" used when none applies.
                if (couponCode != "")
                {
                    string payMethod = JSON.GetValue(serviceData, "spmothod");
                    string payCycle = JSON.GetValue(serviceData, "spcycle");
                    // Without a service this is a new purchase, so the pay method comes from the
                    // product and the cycle from the request, defaulting to 1.
                    if (serviceID == "0")
                    {
                        payMethod = JSON.GetValue(productData, "pmothod");
                        if (Common.IsNum(parameters["cycle"]))
                        {
                            payCycle = int.Parse(parameters["cycle"]).ToString();
                        }
                        else
                        {
                            payCycle = "1";
                        }
                    }
                    if (!Common.IsNum(payMethod))
                    {
                        payMethod = "1";
                    }
                    if (!Common.IsNum(payCycle))
                    {
                        payCycle = "1";
                    }
                    string couponType = (action == "upgrade_service") ? "upgrade" : string.Empty;
                    // The coupon query string is "<type>_<pid>_<method>_<cycle>_<utype>_0". For
                    // example, an upgrade of product 12 gives "upgrade_12_1_3_2_0", and any other
                    // action starts with "_".
                    string couponResult = Ajax.getAjax("couponcode", userID, false, false, false, "0", couponCode, couponType + "_" + productID + "_" + payMethod + "_" + payCycle + "_" + userType + "_0", msSQL);
                    if (couponResult.StartsWith("0|"))
                    {
                        discount = JSON.GetValue(couponResult, "discount");
                        // Coupon values of 1 or more are negated, e.g. 5 becomes "-5", which keeps
                        // them apart from multipliers below 1 such as 0.9.
                        if (double.Parse(discount) >= 1.0)
                        {
                            discount = "-" + discount;
                        }
                    }
                }
                else if (resellerID != "0" && resellerUserType != "0")
                {
                    // The reseller's config row with rctype=4 for the user's reseller group holds
                    // prices under keys gp_<productType>.
                    discount = msSQL.SingleColValue("select rcvalue from [reseller_config] where rcid=" + resellerUserType + " and uid=" + resellerID + " and rctype=4");
                    discount = JSON.GetValue(discount, "gp_" + productType);
                }
                else
                {
                    discount = msSQL.SingleColValue("select utconfig from [utype_list] where utype=" + userType);
                    discount = JSON.GetValue(discount, "utprice_" + productType);
                }
                // No database work follows, so the connection closes before the discount is
                // cleaned up.
                msSQL.CloseConnection();
                // A non-numeric result, such as a missing config key, falls back to "1". A product
                // flagged nodiscount always gets "1", whatever the source.
                if (!Common.IsNum(discount))
                {
                    discount = "1";
                }
                if (JSON.GetValue(productConfig, "nodiscount") == "1")
                {
                    discount = "1";
                }
                // discount and productType are spliced into the product JSON, using the same
                // last-object insertion as serviceData.
                productData = productData.Insert(bracketIndex - 1, ",\"discount\":\"" + discount + "\",\"productType\":\"" + productType + "\"");
            }
            else
            {
                msSQL.CloseConnection();
            }
            // Query values are copied first and form values overwrite any equal keys. The
            // server-computed keys written next overwrite both, so request input cannot replace
            // userID, userData or the like.
            NameValueCollection moduleParams = new NameValueCollection();
            foreach (string key in parameters.AllKeys)
            {
                moduleParams[key] = Common.ConvertString(parameters[key]);
            }
            foreach (string key in rform.AllKeys)
            {
                moduleParams[key] = Common.ConvertString(rform[key]);
            }
            moduleParams["action"] = action;
            moduleParams["operatorID"] = uid;
            moduleParams["userID"] = userID;
            moduleParams["userData"] = userData;
            moduleParams["productID"] = productID;
            // A moduleid from the request is honoured only for admins; everyone else sends "0".
            if (!isAdmin)
            {
                moduleID = "0";
            }
            moduleParams["moduleID"] = moduleID;
            moduleParams["productType"] = productType;
            moduleParams["productData"] = productData;
            moduleParams["serviceData"] = serviceData;
            moduleParams["isAdmin"] = isAdmin.ToString();
            moduleParams["isReseller"] = isReseller.ToString();
            string response = string.Empty;
            // The module is called only when the system time matches NTP; otherwise the reply is a
            // -1 error.
            if (!SiteHelper.ntpIsMatch())
            {
                response = "-1|The system time does not match NTP";
            }
            else
            {
                response = xModules.Action("getModuleResponse", moduleParams);
            }
            // Follow-up handlers run only on a reply that does not start with "-1|", and each
            // handler's result replaces the reply.
            if (!response.StartsWith("-1|"))
            {
                if (action == "send_sms")
                {
                    response = SendSmsMessage(response, userID, serviceID, userData);
                }
                else if (action == "send_email")
                {
                    response = SendEmailMessage(response, userID, serviceID, userData);
                }
                else if (action == "update_service_data")
                {
                    response = SaveServiceData(response, serviceID);
                }
                else if (action == "upgrade_service")
                {
                    NameValueCollection upgradeParams = new NameValueCollection();
                    upgradeParams["serviceID"] = serviceID;
                    upgradeParams["userID"] = userID;
                    upgradeParams["operatorID"] = uid;
                    upgradeParams["couponCode"] = couponCode;
                    upgradeParams["productData"] = productData;
                    upgradeParams["serviceData"] = serviceData;
                    upgradeParams["serviceConfig"] = response;
                    response = xService.Action("upgrade", upgradeParams);
                }
            }
            // With show=text the reply is also written out, but both paths return the same string.
            if (output == "text")
            {
                Common.responseMsg(response);
                return response;
            }
            return response;
        }

        /// <summary>
        /// Applies serviceName and serviceConfig from a module reply to the service row. It returns
        /// "0" even when neither field is present and nothing is written.
        /// </summary>
        private static string SaveServiceData(string respData, string serviceID)
        {
            if (respData.StartsWith("-1|"))
            {
                return respData;
            }
            string updateFields = string.Empty;
            string serviceName = Common.ConvertString(JSON.GetValue(respData, "serviceName"));
            if (serviceName != "")
            {
                // Names longer than 255 characters are cut to the first 255.
                if (serviceName.Length > 255)
                {
                    serviceName = serviceName.Substring(0, 255);
                }
                updateFields = "sname='" + EscapeSql(serviceName) + "',";
            }
            string configValue = JSON.GetValue(respData, "serviceConfig");
            if (configValue != "")
            {
                // Parsing and re-serializing the config means only text that deserializes to a
                // Hashtable is stored; a failed parse or cast becomes a -1 error and nothing is
                // written.
                try
                {
                    Hashtable serviceConfig = (Hashtable)JSON.Deserialize(configValue);
                    updateFields = updateFields + "sconfig='" + EscapeSql(JSON.Serialize(serviceConfig)) + "'";
                }
                catch (Exception ex)
                {
                    return "-1|serviceConfig Error:" + ex.Message;
                }
            }
            if (updateFields != string.Empty)
            {
                MsSQL msSQL = new MsSQL(SiteHelper.mCode());
                msSQL.OpenConnection(SiteHelper.connString());
                // TrimEnd drops the trailing comma left when only the name is set, so "sname='x',"
                // becomes "sname='x'".
                updateFields = "update [service_list] set " + updateFields.TrimEnd(',') + " where sid=" + serviceID + ";";
                msSQL.ExecuteSql(updateFields);
                msSQL.CloseConnection();
            }
            return "0";
        }

        /// <summary>
        /// Sends the module reply's content as an SMS to the user's tel. Empty content and an
        /// unverified mobile are refused, in that order.
        /// </summary>
        private static string SendSmsMessage(string respData, string userID, string serviceID, string userData)
        {
            string content = Common.ConvertString(JSON.GetValue(respData, "content"));
            string result;
            if (content == "")
            {
                result = "-1|SMS content is empty";
            }
            else if (JSON.GetValue(userData, "mobile_verified") != "1")
            {
                result = "-1|Tel is not verified";
            }
            else
            {
                string tel = JSON.GetValue(userData, "tel");
                result = SiteHelper.sendMessages(
                    false, 
                    userID, 
                    serviceID, 
                    "SMS Sender", 
                    content, 
                    tel, 
                    "105", 
                    "", 
                    false );
            }
            return result;
        }

        /// <summary>
        /// Sends an email built from the reply's subject, body and sendername to the user's umail.
        /// Checks run in order, so a missing subject is reported before a missing body or an
        /// unverified address.
        /// </summary>
        private static string SendEmailMessage(string respData, string userID, string serviceID, string userData)
        {
            string subject = Common.ConvertString(JSON.GetValue(respData, "subject"));
            string result;
            if (subject == "")
            {
                result = "-1|EMail subject is empty";
            }
            else
            {
                string body = Common.ConvertString(JSON.GetValue(respData, "body"));
                if (body == "")
                {
                    result = "-1|EMail body is empty";
                }
                else if (JSON.GetValue(userData, "mail_verified") != "1")
                {
                    result = "-1|Email is not verified";
                }
                else
                {
                    string mailAddress = JSON.GetValue(userData, "umail");
                    result = SiteHelper.sendMessages(
                        false, 
                        userID, 
                        serviceID, 
                        subject, 
                        body, 
                        mailAddress, 
                        "7", 
                        Common.ConvertString(JSON.GetValue(respData, "sendername")), 
                        true );
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up an enabled ctype=2 config entry by the given name and builds its callback URL.
        /// It then posts the request, the user's data and a sign to that URL and returns the reply,
        /// writing it out when show=text.
        /// </summary>
        private static string RunPlugin(NameValueCollection parameters, NameValueCollection rform)
        {
            string uid = SiteHelper.getUCS("uss", 1);
            string item = Common.ConvertString(parameters["name"]);
            string output = Common.ConvertString(parameters["show"]);
            string response = string.Empty;
            if (item != "")
            {
                MsSQL msSQL = new MsSQL(SiteHelper.mCode());
                msSQL.OpenConnection(SiteHelper.connString());
                // Only the lowest-corder entry with this name is used; with no match, pluginID
                // stays "0" and status stays 1.
                SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select top 1 cid,cvalue,cconfig,cstatus from [sys_config] where cname='" + EscapeSql(item) + "' and ctype=2 order by corder asc");
                string pluginID = "0";
                string pluginValue = string.Empty;
                string pluginConfig = string.Empty;
                int status = 1;
                if (sqlDataReader.Read())
                {
                    pluginID = sqlDataReader.GetInt32(0).ToString();
                    pluginValue = sqlDataReader.GetString(1);
                    pluginConfig = sqlDataReader.GetString(2);
                    status = sqlDataReader.GetInt32(3);
                }
                sqlDataReader.Close();
                string userData = Ajax.getAjax("user", uid, false, false, false, "", "", "module", msSQL);
                msSQL.CloseConnection();
                // Status is checked before the id. A name with no entry keeps status 1 and so
                // reaches the "Invalid plugin name" branch.
                if (status != 1)
                {
                    Common.ShowMessage("Plugin is disabled!", "back", "_top", true);
                }
                if (pluginID == "0")
                {
                    Common.ShowMessage("Invalid plugin name!", "back", "_top", true);
                }
                else
                {
                    string callbackUrl = JSON.GetValue(pluginValue, "jspath");
                    if (!callbackUrl.StartsWith("http"))
                    {
                        if (!callbackUrl.StartsWith("/"))
                        {
                            callbackUrl = "/" + callbackUrl;
                        }
                        Uri url = HttpContext.Current.Request.Url;
                        callbackUrl = url.Scheme + "://" + url.Authority + callbackUrl;
                    }
                    if (!callbackUrl.EndsWith("/"))
                    {
                        callbackUrl += "/";
                    }
                    callbackUrl += "callback.ashx";
                    string encryptionKey = JSON.GetValue(pluginValue, "encryption_key");
                    // Plugins without their own encryption_key are signed with the class's
                    // passwordSalt.
                    if (encryptionKey == "")
                    {
                        encryptionKey = passwordSalt;
                    }
                    // Query values are copied before form values, and the fixed keys set
                    // afterwards override any request keys with the same names.
                    NameValueCollection pluginParams = new NameValueCollection();
                    foreach (string key in parameters.AllKeys)
                    {
                        pluginParams[key] = Common.ConvertString(parameters[key]);
                    }
                    foreach (string key in rform.AllKeys)
                    {
                        pluginParams[key] = Common.ConvertString(rform[key]);
                    }
                    pluginParams["userID"] = uid;
                    pluginParams["userIP"] = HttpContext.Current.Request.UserHostAddress;
                    pluginParams["pluginID"] = pluginID;
                    pluginParams["userData"] = userData;
                    pluginParams["pluginConfig"] = pluginConfig;
                    pluginParams["isAdmin"] = SiteHelper.isAdmin().ToString();
                    // The sign is the MD5 of pluginID, key, uid and name joined in that order, so
                    // a callback holding the same key can recompute and compare it.
                    pluginParams["sign"] = encryptor.MD5(pluginID + encryptionKey + uid + item, "");
                    Networks networks = new Networks(SiteHelper.mCode());
                    response = networks.PostData(callbackUrl, pluginParams, "utf-8");
                    pluginParams.Clear();
                    // Network failures returned as "Error:…" are given the "-1|" prefix used by
                    // the other error replies.
                    if (response.StartsWith("Error:"))
                    {
                        response = "-1|" + response;
                    }
                }
            }
            // An empty plugin name skips all work and yields an empty response.
            if (output == "text")
            {
                Common.responseMsg(response);
            }
            return response;
        }
    }
}
