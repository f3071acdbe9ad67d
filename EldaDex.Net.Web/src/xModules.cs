/*
 * Routes named actions from the web front end to module and payment-method records held in the
 * sys_config table, and returns or writes what those records produce. The two string-returning
 * paths, module and payment responses, read a record, build an absolute module URL, sign the
 * request with MD5 and POST the collection to that URL. Their results are cached only when the
 * remote reply starts with "Cache:". The payment callback path checks a signature and then credits
 * user balances. The CSS, JS plugin and loadscript paths build text from the database or from
 * disk, cache it in SiteHelper.WebCache and write it straight to the response.
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Text;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public class xModules
    {
        /// <summary>
        /// Fallback signing key, used whenever a module or payment record's JSON has an empty
        /// encryption_key. It is read once when the type is initialized.
        /// </summary>
        static string defaultKey = SiteHelper.enkey;
        /// <summary>
        /// One shared instance, built from SiteHelper.mCode(), that computes every MD5 signature in
        /// this class, both outgoing and incoming.
        /// </summary>
        static Encryption encryption = new Encryption(SiteHelper.mCode());

        /// <summary>
        /// 模块调用统一入口
        /// </summary>
        /// <param name="action">操作类型</param>
        /// <param name="param">参数数组</param>
        /// <returns></returns>
        public static string Action(string action, NameValueCollection param)
        {
            return RunAction(action, param);
        }

        /// <summary>
        /// Only getModuleResponse and getPaymentResponse produce the returned string. The other
        /// actions write their own output through Common.responseMsg and leave the result at "0". A
        /// null or unknown action also returns "0".
        /// </summary>
        private static string RunAction(string action, NameValueCollection param)
        {
            NameValueCollection queryString = HttpContext.Current.Request.QueryString;
            NameValueCollection form = HttpContext.Current.Request.Form;
            string resultStr = "0";
            if (action != null)
            {
                if (!(action == "js_plugin"))
                {
                    if (!(action == "module_js_plugin"))
                    {
                        if (!(action == "css_module"))
                        {
                            if (!(action == "getModuleResponse"))
                            {
                                if (!(action == "getPaymentResponse"))
                                {
                                    if (action == "loadscript")
                                    {
                                        BuildLoadScriptResponse(queryString);
                                    }
                                }
                                else
                                {
                                    resultStr = GetPaymentResponse(param);
                                }
                            }
                            else
                            {
                                resultStr = GetModuleResponse(param);
                            }
                        }
                        else
                        {
                            BuildCssModuleResponse();
                        }
                    }
                    else
                    {
                        BuildModuleJSPluginResponse(queryString);
                    }
                }
                else
                {
                    BuildJSPluginResponse();
                }
            }
            return resultStr;
        }

        /// <summary>
        /// Loads the module record for the request, adds reseller, operator, admin and license
        /// fields plus a signature to the caller's collection, and POSTs it to the module URL. It
        /// returns a "-1|" error, a cached reply or the remote reply.
        /// </summary>
        private static string GetModuleResponse(NameValueCollection datas)
        {
            // A missing "action" entry makes ToString throw here, before any license or database
            // work.
            string modAction = datas["action"].ToString();
            string checkModAction = "";
            string licStat = SiteHelper.CIXL("version");
            string resultStr;
            // When the license status reports an invalid domain, these listed actions are still
            // allowed. Wrapping each name in commas makes only whole names match, so "send_sms"
            // matches but "sms" does not.
            if (licStat.IndexOf("Invalid License Domain") > -1)
            {
                checkModAction = ",view_service,order_config,custom_action,send_sms,send_email,update_service_data,upgrade_service,update_service,order_service,renew_service,js_plugin,";
            }
            // With the whitelist empty, IndexOf is always negative, so any status beginning "-1|"
            // blocks every action. With the whitelist set, only actions outside it return the
            // status.
            if (licStat.StartsWith("-1|") && checkModAction.IndexOf("," + modAction + ",") < 0)
            {
                resultStr = licStat;
            }
            else
            {
                // Non-numeric or missing ids become "0", so later checks and SQL see a number.
                string curPid = !Common.IsNum(datas["productID"]) ? "0" : datas["productID"];
                string curMid = !Common.IsNum(datas["moduleID"]) ? "0" : datas["moduleID"];
                string curUid = !Common.IsNum(datas["userID"]) ? "0" : datas["userID"];
                string curPageType = (datas["subaction"] == null) ? "" : datas["subaction"];
                MsSQL sql = new MsSQL(SiteHelper.mCode());
                sql.OpenConnection(SiteHelper.connString());

                // When only a product id is given, the module id comes from that product.
                // SingleColValue can give null when no row matches, and that null skips the lookup
                // below.
                if (curMid == "0" && curPid != "0")
                {
                    curMid = sql.SingleColValue("select [module] from [product_list] where pid=" + curPid);
                }

                string curMcfg = null;
                string curMcConfig = string.Empty;
                int curMcSts = 0;
                if (curMid != null)
                {
                    // Module records are the sys_config rows with ctype 3. cvalue holds JSON with
                    // the module URL and key, cconfig holds the module's settings, and cstatus 0
                    // means disabled.
                    SqlDataReader moduleSrc = sql.ExecuteSqlRs("select [cvalue],[cconfig],[cstatus] from [sys_config] where [cid]=" + curMid + " and [ctype]=3");
                    if (moduleSrc.Read())
                    {
                        curMcfg = moduleSrc.GetString(0);
                        curMcConfig = moduleSrc.GetString(1);
                        curMcSts = moduleSrc.GetInt32(2);
                    }
                    moduleSrc.Close();
                }

                // Maps the reseller config id from SiteHelper.getRCID to the reseller's user id.
                // An unknown rcid falls back to "0", which means non-reseller mode.
                string curRcid = ((!Common.IsNum(SiteHelper.getRCID())) ? "0" : SiteHelper.getRCID());
                if (curRcid != "0")
                {
                    curRcid = sql.SingleColValue("select [uid] from [reseller_config] where rcid=" + curRcid);
                    if (curRcid == null)
                    {
                        curRcid = "0";
                    }
                }
                // The connection is closed before the HTTP POST, so no database connection stays
                // open during the remote call.
                sql.CloseConnection();
                if (curMcfg == null)
                {
                    resultStr = "-1|Invalid Module ID";
                }
                else if (curMcSts == 0 && modAction != "admin_module_config")
                {
                    resultStr = "-1|The Module is disabled";
                }
                else
                {
                    string moduleUrl = JSON.GetValue(curMcfg, "module").Replace("\\","");
                    if (!moduleUrl.StartsWith("http"))
                    {
                        if (!moduleUrl.StartsWith("/"))
                        {
                            moduleUrl = "/" + moduleUrl;
                        }
                        if ((moduleUrl.LastIndexOf(".") < 0) && !moduleUrl.EndsWith("/"))
                        {
                            moduleUrl = moduleUrl + "/";
                        }
                        Uri requestUrl = HttpContext.Current.Request.Url;
                        moduleUrl = requestUrl.Scheme + "://" + requestUrl.Authority + moduleUrl;
                    }
                    // The cache key combines module id, action and subaction, for example
                    // "is_module_5_view_service_detail". It is checked before any network call.
                    string requestCacheVal = "is_module_" + curMid + "_" + modAction + "_" + curPageType;
                    resultStr = ((SiteHelper.WebCache[requestCacheVal] == null) ? "" : SiteHelper.WebCache[requestCacheVal].ToString());
                    if (resultStr == "")
                    {
                        string encryptionKey = JSON.GetValue(curMcfg, "encryption_key");
                        if (encryptionKey == "")
                        {
                            encryptionKey = defaultKey;
                        }
                        string isResellerMode = "0";
                        if (curRcid != "0")
                        {
                            isResellerMode = "1";
                        }
                        // These entries are written into the caller's own collection, which is
                        // cleared after the POST. The caller must not reuse it afterwards.
                        datas["resellerMode"] = isResellerMode;
                        datas["resellerID"] = curRcid;
                        datas["operatorIP"] = HttpContext.Current.Request.UserHostAddress;
                        datas["isAdmin"] = SiteHelper.isAdmin().ToString();
                        datas["moduleID"] = curMid;
                        datas["moduleConfig"] = curMcConfig;
                        datas["licenseVersion"] = licStat;
                        // The receiving module must recompute MD5 over module id, key, user id and
                        // action in this order. For example, module 5, user 12 and view_service
                        // hash "5" + key + "12view_service".
                        datas["sign"] = encryption.MD5(curMid + encryptionKey + curUid + modAction, "");
                        resultStr = (new Networks(SiteHelper.mCode())).PostData(moduleUrl, datas, "utf-8");
                        datas.Clear();
                        // A reply starting "Error:" is turned into the "-1|" error form. A reply
                        // starting "Cache:" has its six-character prefix removed and is stored
                        // under the key, and any other reply is returned uncached.
                        if (resultStr.StartsWith("Error:"))
                        {
                            resultStr = "-1|" + resultStr;
                        }
                        else if (resultStr.StartsWith("Cache:"))
                        {
                            resultStr = resultStr.Substring(6);
                            SiteHelper.WebCache[requestCacheVal] = resultStr;
                        }
                    }
                }
            }
            return resultStr;
        }

        /// <summary>
        /// Entry for payment gateway callbacks. Only a form post whose "type" field is "payment"
        /// produces output, and every other request writes nothing.
        /// </summary>
        public static void Action()
        {
            GetPaymentCallback();
        }

        private static void GetPaymentCallback()
        {
            NameValueCollection queryString = HttpContext.Current.Request.QueryString;
            NameValueCollection form = HttpContext.Current.Request.Form;
            string type = form["type"];
            if (type != null)
            {
                if (type == "payment")
                {
                    BuildPaymentCallbackResponse(form);
                }
            }
        }

        /// <summary>
        /// Serves the two calls a payment plugin makes back to the site. get_parameter returns the
        /// method's parameters, and complete marks a payment record paid and moves balances.
        /// </summary>
        private static void BuildPaymentCallbackResponse(NameValueCollection datas)
        {
            string modAction = datas["action"];
            // Round-tripping through int.Parse normalizes numbers, so "007" becomes "7". That way
            // the SQL text and the signature input match the stored id.
            string pmid = (Common.IsNum(datas["pmid"])) ? int.Parse(datas["pmid"]).ToString() : "0";
            string uid = (Common.IsNum(datas["resellerID"])) ? int.Parse(datas["resellerID"]).ToString() : "0";
            string resellerMode = (Common.IsNum(datas["resellerMode"])) ? int.Parse(datas["resellerMode"]).ToString() : "0";
            string sign = datas["sign"];
            string pmCfg = string.Empty;
            string pmParameter = null;
            MsSQL sql = new MsSQL(SiteHelper.mCode());
            sql.OpenConnection(SiteHelper.connString());
            if (modAction == "complete")
            {
                //签名只含付款记录编号：代理模式(ptype 4)与代理商取自该记录及其会员，不取回调中未签名的字段
                string payID = (!Common.IsNum(datas["pid"])) ? "0" : long.Parse(datas["pid"]).ToString();
                // ptype 4 marks a reseller-mode payment, and a payer with no reseller gives uid
                // "0".
                resellerMode = sql.SingleColValue("select [ptype] from [pay_list] where id=" + payID) == "4" ? "1" : "0";
                uid = (resellerMode == "1") ? (sql.SingleColValue("select [reseller] from [user_list] where uid=(select [uid] from [pay_list] where id=" + payID + ")") ?? "0") : "0";
            }
            // Payment methods are ctype 1 rows. Status 1 serves both modes, 2 serves only direct
            // users and 3 serves only resellers.
            string pmSqlStr = "select cvalue,cconfig from [sys_config] where cid=" + pmid + " and ctype=1 and ";
            if (resellerMode == "1")
            {
                pmSqlStr = pmSqlStr + "cstatus in (1,3)";
            }
            else
            {
                pmSqlStr = pmSqlStr + "cstatus in (1,2)";
            }
            SqlDataReader pmSrc = sql.ExecuteSqlRs(pmSqlStr);
            if (pmSrc.Read())
            {
                pmCfg = pmSrc.GetString(0);
                pmParameter = pmSrc.GetString(1);
            }
            pmSrc.Close();
            // In reseller mode the parameters come from the reseller's own rctype 5 row named
            // after the method, for example 'pmid3'. This replaces the sys_config cconfig value.
            if (resellerMode == "1")
            {
                pmParameter = sql.SingleColValue("select rcvalue from [reseller_config] where uid=" + uid + " and rctype=5 and rcname='pmid" + pmid + "';");
            }
            sql.CloseConnection();
            if (pmParameter == null)
            {
                Common.responseMsg("-1|Module not found");
            }
            string curPluginUrl = JSON.GetValue(pmCfg, "module").Replace("\\","");
            string encryptionKey = JSON.GetValue(pmCfg, "encryption_key");
            if (encryptionKey == "")
            {
                encryptionKey = defaultKey;
            }
            if (!curPluginUrl.StartsWith("http"))
            {
                if (!curPluginUrl.StartsWith("/"))
                {
                    curPluginUrl = "/" + curPluginUrl;
                }
                if ((curPluginUrl.LastIndexOf(".") < 0) && !curPluginUrl.EndsWith("/"))
                {
                    curPluginUrl = curPluginUrl + "/";
                }
                Uri urls = HttpContext.Current.Request.Url;
                curPluginUrl = urls.Scheme + "://" + urls.Authority + curPluginUrl;
            }
            curPluginUrl = curPluginUrl.Substring(0, curPluginUrl.LastIndexOf("/") + 1);

            if (modAction == "get_parameter")
            {
                // The signature for get_parameter is MD5 of the method id, key and plugin
                // directory URL.
                if (sign != encryption.MD5(pmid + encryptionKey + curPluginUrl, ""))
                {
                    Common.responseMsg("-1|Invalid sign|S1");
                }
                Common.responseMsg(pmParameter);
            }
            else if (modAction == "complete")
            {
                string orderID = (!Common.IsNum(datas["pid"])) ? "0" : long.Parse(datas["pid"]).ToString();
                // The signature for complete also starts with the normalized payment record id, so
                // it binds one record to one method.
                if (sign != encryption.MD5(orderID + pmid + encryptionKey + curPluginUrl, ""))
                {
                    Common.responseMsg("-1|Invalid sign|S1");
                }
                // The description is cut to 255 characters before it is written into pdes.
                string pmDesc = Common.ConvertString(datas["description"]);
                if (pmDesc.Length > 255)
                {
                    pmDesc = pmDesc.Substring(0, 255);
                }
                sql.OpenConnection(SiteHelper.connString());
                string curUid = "0";
                string curAmount = "0";
                string pmRes = "-1";
                // pstatus 0 means unpaid. A missing record leaves pmRes at "-1", so nothing is
                // credited.
                SqlDataReader paySrc = sql.ExecuteSqlRs("select [uid],[amount],[pstatus] from [pay_list] where id=" + orderID);
                if (paySrc.Read())
                {
                    curUid = paySrc.GetInt32(0).ToString();
                    curAmount = paySrc.GetDouble(1).ToString();
                    pmRes = paySrc.GetInt32(2).ToString();
                }
                paySrc.Close();
                if (pmRes == "0")
                {
                    string curBalance = "0";
                    // The reseller's balance must cover the deposit. For example, an amount of 100
                    // against a balance of 80 marks the record failed with pstatus 1 and stops the
                    // credit.
                    if (resellerMode == "1")
                    {
                        curBalance = sql.SingleColValue("select balance from [user_list] where uid=" + uid);
                        if (curBalance == null)
                        {
                            curBalance = "0";
                        }
                        if (double.Parse(curAmount) > double.Parse(curBalance))
                        {
                            pmRes = "-1";
                            sql.ExecuteSql("update [pay_list] set pdes='充值失败，错误原因：上级帐户余额限制！',pstatus=1 where id=" + orderID);
                        }
                    }
                    if (pmRes == "0")
                    {
                        // The stored pbalance is the payer's balance plus the amount, read before
                        // the credit below.
                        double sourceUidBalance = double.Parse(sql.SingleColValue("select balance from [user_list] where uid=" + curUid));
                        //只有把记录从未付(0)改为已付的那次回调才入账，同时到达的重复回调不再入账
                        pmRes = sql.SingleColValue("update [pay_list] set pdes='" + pmDesc.Replace("'", "''") + "',pstatus=pstatus+1,pbalance=" + (sourceUidBalance + double.Parse(curAmount)) + " where id=" + orderID + " and pstatus=0;if @@ROWCOUNT=1 begin select [pstatus] from [pay_list] where id=" + orderID + " end") ?? "2";
                        // When the conditional update matched no row, the ?? gives "2", so only
                        // the callback that actually moved pstatus from 0 to 1 reaches the balance
                        // changes.
                        if (pmRes == "1")
                        {
                            if (resellerMode == "1")
                            {
                                pmDesc = "Deposit to user [" + curUid + "]" + pmDesc;
                                // Reseller mode debits the reseller and logs a ptype -4 record
                                // with a negative amount. Its pbalance is the earlier reseller
                                // balance minus the amount.
                                sql.ExecuteSql("update [user_list] set balance=balance-" + curAmount + " where uid=" + uid + ";insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values (" + SiteHelper.getPayLogID(uid) + "," + uid + ",-" + curAmount + ",'" + pmDesc.Replace("'", "''") + "',1,-4," + (double.Parse(curBalance) - double.Parse(curAmount)) + ");");
                            }
                            sql.ExecuteSql("update [user_list] set balance=balance+" + curAmount + " where uid=" + curUid + ";");
                        }
                    }
                }
                sql.CloseConnection();
                // "0|1" means the record is paid, "0|2" means another callback got there first,
                // and "0|-1" means a missing record or a failed reseller check. Any other non-zero
                // pstatus read earlier is echoed back unchanged.
                Common.responseMsg("0|" + pmRes);
            }
        }

        /// <summary>
        /// Signs and forwards payment-method requests such as get_url and the admin or reseller
        /// config screens, with the same URL building, POST and caching as module responses.
        /// </summary>
        private static string GetPaymentResponse(NameValueCollection datas)
        {
            string pmid = (datas["pmid"] == null) ? "" : datas["pmid"];
            if (!Common.IsNum(pmid))
            {
                Common.responseMsg("-1|Invalid payment method");
            }
            string modAction = datas["action"];
            string callbackUrl = (datas["subaction"] == null) ? "" : datas["subaction"];
            MsSQL sql = new MsSQL(SiteHelper.mCode());
            sql.OpenConnection(SiteHelper.connString());
            string pmSts = "0";
        // cstatus is kept as text so the switch below can check mode-specific status values. A
        // missing row leaves pmCfg empty.
        SqlDataReader payConfig = sql.ExecuteSqlRs("select cvalue,cstatus from [sys_config] where cid=" + pmid + " and ctype=1");
        string pmCfg = string.Empty;
        if (payConfig.Read())
        {
            pmCfg = payConfig.GetString(0);
            pmSts = payConfig.GetInt32(1).ToString();
        }
        payConfig.Close();
        string isResellerMode = "0";
        // Reseller mode applies only when the reseller id resolves to a user and that reseller's
        // rcvalue JSON has "payment" set to "2".
        string uRcid = (!Common.IsNum(SiteHelper.getRCID())) ? "0" : SiteHelper.getRCID();
        if (uRcid != "0")
        {
            string rcValue = string.Empty;
            payConfig = sql.ExecuteSqlRs("select uid,rcvalue from [reseller_config] where rcid=" + uRcid);
            if (payConfig.Read())
            {
                uRcid = payConfig.GetInt32(0).ToString();
                rcValue = payConfig.GetString(1);
            }
            else
            {
                uRcid = "0";
            }
            payConfig.Close();
            if (uRcid != "0")
            {
                if (JSON.GetValue(rcValue, "payment") == "2")
                {
                    isResellerMode = "1";
                }
            }
        }
        sql.CloseConnection();
        if (pmCfg == string.Empty)
        {
            Common.responseMsg("-1|Invalid payment method");
        }
        string cacheVar = "is_module_" + pmid + "_" + modAction + "_" + callbackUrl;
        string resultStr = ((SiteHelper.WebCache[cacheVar] == null) ? "" : SiteHelper.WebCache[cacheVar].ToString());
        if (resultStr == "")
        {
            string module = JSON.GetValue(pmCfg, "module").Replace("\\","");
            if (!module.StartsWith("http"))
            {
                if (!module.StartsWith("/"))
                {
                    module = "/" + module;
                }
                if ((module.LastIndexOf(".") < 0) && !module.EndsWith("/"))
                {
                    module = module + "/";
                }
                Uri urls = HttpContext.Current.Request.Url;
                module = urls.Scheme + "://" + urls.Authority + module;
            }
            string encryptionKey = JSON.GetValue(pmCfg, "encryption_key");
            if (encryptionKey == "")
            {
                encryptionKey = defaultKey;
            }
            string paySign = string.Empty;
            // get_url signs pid, amount, key and method id in that order, and a missing pid or
            // amount throws at ToString. The config actions sign action, callback URL, key and
            // method id. Any other action is sent with an empty sign.
            switch (modAction)
            {
                case "get_url":
                    if (isResellerMode=="1")
                    {
                        if (pmSts != "1" && pmSts != "3")
                        {
                            Common.responseMsg("-1|Invalid payment method");
                        }
                    }
                    else if (pmSts != "1" && pmSts != "2") 
                    {
                        Common.responseMsg("-1|Invalid payment method");
                    }
                    paySign = encryption.MD5(datas["pid"].ToString() + datas["amount"].ToString() + encryptionKey + pmid, "");
                    break;
                case "admin_payment_config":
                case "reseller_payment_config":
                   paySign = encryption.MD5(modAction + callbackUrl + encryptionKey + pmid, "");
                    break;
            }
            datas["resellerMode"] = isResellerMode;
            datas["resellerID"] = uRcid;
            datas["sign"] = paySign;
            resultStr = (new Networks(SiteHelper.mCode())).PostData(module, datas, "utf-8");
            datas.Clear();
            if (resultStr.StartsWith("Error:"))
            {
                resultStr = "-1|" + resultStr;
            }
            else if (resultStr.StartsWith("Cache:"))
            {
                resultStr = resultStr.Substring(6);
                SiteHelper.WebCache[cacheVar] = resultStr;
            }
        }
        return resultStr;
    }

        /// <summary>
        /// Serves CSS as text/css. A reseller gets its rctype 2 stylesheet, and everyone else gets
        /// the active theme records joined together.
        /// </summary>
        private static void BuildCssModuleResponse()
        {
            MsSQL sql = new MsSQL(SiteHelper.mCode());
            string resultStr = string.Empty;
            bool isResellerCache = false;
            string curRcid = SiteHelper.getRCID();
            if (Common.IsNum(curRcid) && (int.Parse(curRcid) > 0))
            {
                // The literal "null" marks a cache miss, so a reseller with no CSS is cached as ""
                // and does not query again. Only cache hits get the banner comment line added in
                // front.
                string rCss = ((SiteHelper.WebCache["is_css_backend_" + curRcid]) == null) ? "null" : SiteHelper.WebCache["is_css_backend_" + curRcid].ToString();
                if (rCss == "null")
                {
                    sql.OpenConnection(SiteHelper.connString());
                    // The inner select maps the reseller config id to its owner uid, and the outer
                    // select fetches that owner's rctype 2 row.
                    rCss = sql.SingleColValue("select rcvalue from [reseller_config] where uid=(select uid from [reseller_config] where rcid=" + curRcid + ") and rctype=2");
                    sql.CloseConnection();
                    if (rCss == null)
                    {
                        rCss = "";
                    }
                    else
                    {
                        rCss = Common.UnConvertString(rCss);
                    }
                    SiteHelper.WebCache["is_css_backend_" + curRcid] = rCss;
                }
                else
                {
                    rCss = "/* RenbeNix CSS Module Cached. */\r\n" + rCss;
                }
                resultStr = rCss;
                isResellerCache = true;
            }
            if (!isResellerCache)
            {
                string themePath = string.Empty;
                resultStr = ((SiteHelper.WebCache["is_css_backend_system"]) == null) ? "null" : SiteHelper.WebCache["is_css_backend_system"].ToString();
                if (resultStr == "null")
                {
                    resultStr = "";
                    sql.OpenConnection(SiteHelper.connString());
                    // Theme records are active ctype 4 rows in corder order. Each cconfig has
                    // {$themePath} replaced with the cvalue path, so "themes\/blue" becomes
                    // "themes/blue/".
                    SqlDataReader sysCfgSrc = sql.ExecuteSqlRs("select [cvalue],[cconfig] from [sys_config] where [ctype]=4 and [cstatus]=1 order by corder asc");
                    while (sysCfgSrc.Read())
                    {
                        themePath = JSON.GetValue(sysCfgSrc.GetString(0), "path").Replace("\\","");
                        if (!themePath.EndsWith("/"))
                        {
                            themePath = themePath + "/";
                        }
                        resultStr = resultStr + Common.UnConvertString(sysCfgSrc.GetString(1)).Replace("{$themePath}", themePath) + "\r\n";
                    }
                    sysCfgSrc.Close();
                    SiteHelper.WebCache["is_css_backend_system"] = resultStr;
                    sql.CloseConnection();
                }
                else
                {
                    resultStr = "/* RenbeNix CSS Module Cached. */\r\n" + resultStr;
                }
            }
            HttpContext.Current.Response.ContentType = "text/css";
            Common.responseMsg(resultStr);
        }

        /// <summary>
        /// Builds one JavaScript response. It is either the reseller's rctype 3 script, or the
        /// active plugins' plugin.js files plus loaders for module scripts.
        /// </summary>
        private static void BuildJSPluginResponse()
        {
            MsSQL sql = new MsSQL(SiteHelper.mCode());
            string resultStr = string.Empty;
            bool isResellerCache = false;
            string curRcid = SiteHelper.getRCID();
            string curAc = SiteHelper.CIXL("version");
            if (Common.IsNum(curRcid) && (int.Parse(curRcid) > 0))
            {
                string resellerJs = ((SiteHelper.WebCache["is_js_plugin_" + curRcid]) == null) ? "null" : SiteHelper.WebCache["is_js_plugin_" + curRcid].ToString();
                if (resellerJs == "null")
                {
                    sql.OpenConnection(SiteHelper.connString());
                    resellerJs = sql.SingleColValue("select rcvalue from [reseller_config] where uid=(select uid from [reseller_config] where rcid=" + curRcid + ") and rctype=3");
                    sql.CloseConnection();
                    if (resellerJs == null)
                    {
                        resellerJs = "";
                    }
                    else
                    {
                        resellerJs = Common.UnConvertString(resellerJs);
                    }
                    SiteHelper.WebCache["is_js_plugin_" + curRcid] = resellerJs;
                }
                else
                {
                    resellerJs = "/* RenbeNix JS Plugins Cached. */\r\n" + resellerJs;
                }
                resultStr = resellerJs;
                isResellerCache = true;
            }
            if (!isResellerCache)
            {
                string pluginPath;
                string pluginFile = string.Empty;
                string pluginName = string.Empty;
                resultStr = ((SiteHelper.WebCache["is_js_plugin_system"]) == null) ? "null" : SiteHelper.WebCache["is_js_plugin_system"].ToString();
                if (resultStr == "null")
                {
                    resultStr = "";
                    pluginPath = string.Empty;
                    pluginName = string.Empty;
                    sql.OpenConnection(SiteHelper.connString());
                    SqlDataReader sysCfgSrc = sql.ExecuteSqlRs("select [cid],[cname],[cvalue],[cconfig] from [sys_config] where [ctype]=2 and [cstatus]=1 order by corder asc");
                    while (sysCfgSrc.Read())
                    {
                        string pluginId = sysCfgSrc.GetInt32(0).ToString();
                        pluginName = sysCfgSrc.GetString(1);
                        pluginPath = JSON.GetValue(sysCfgSrc.GetString(2), "jspath").Replace("\\","");
                        // Only plugins whose jspath starts with the configured js_plugin upload
                        // prefix are inlined. A missing plugin.js is skipped without any marker.
                        if (pluginPath.StartsWith(SiteHelper.getUploadConfig("js_plugin", "prefix")))
                        {
                            if (!pluginPath.EndsWith("/"))
                            {
                                pluginPath = pluginPath + "/";
                            }
                            pluginFile = HttpContext.Current.Server.MapPath(pluginPath + "plugin.js");
                            if (File.Exists(pluginFile))
                            {
                                pluginFile = File.ReadAllText(pluginFile, Encoding.UTF8);
                                // Both placeholder styles are replaced, so a plugin file can refer
                                // to its own id, name and folder.
                                pluginFile = pluginFile.Replace("$pluginid$", pluginId).Replace("$pluginpath$", pluginPath);
                                pluginFile = pluginFile.Replace("{$eldadex_pluginid}", pluginId).Replace("{$eldadex_pluginname}", pluginName).Replace("{$eldadex_pluginpath}", pluginPath);
                                resultStr = resultStr + pluginFile + "\r\n";
                            }
                        }
                    }
                    sysCfgSrc.Close();
                    // Active modules with extfield1 set to 1 get a $.getScript loader. Its
                    // module_js_plugin URL is routed by RunAction to BuildModuleJSPluginResponse.
                    sysCfgSrc = sql.ExecuteSqlRs("select [cid] from [sys_config] where [ctype]=3 and [cstatus]=1 and [extfield1]=1");
                    while (sysCfgSrc.Read())
                    {
                        resultStr = resultStr + "$.getScript('process.aspx?c=module_js_plugin&id=" + sysCfgSrc.GetInt32(0).ToString() + "', function () {});\r\n";
                    }
                    sysCfgSrc.Close();
                    SiteHelper.WebCache["is_js_plugin_system"] = resultStr;
                    sql.CloseConnection();
                }
                else
                {
                    resultStr = "/* RenbeNix Plugin Cached. */\r\n" + resultStr;
                }
            }
            // When CIXL("version") returns "1", a script is added that appends to the page title
            // and adds a credit footer unless the footer text already holds it. This happens after
            // caching, so it is never cached.
            if (curAc == "1")
            {
                resultStr = resultStr + "\r\ndocument.title += ' - Powered by EldaDex';var copyRightStr = $('.footer').text().toLowerCase();if (copyRightStr.indexOf('powered by eldadex') < 0) {$('body').append('<div class=\"footer cl\"><p>Powered By <a href=\"http://www.renbenix.example/products/eldadex/\" target=\"_blank\">EldaDex</a> Platform&nbsp;&nbsp;&nbsp;Copyright ©&nbsp;<a href=\"http://www.renbenix.example/\" target=\"_blank\">RenbeNix Inc.</a> All Rights Reserved.</p></div>');}";
            }
            HttpContext.Current.Response.ContentType = "text/javascript";
            Common.responseMsg(resultStr);
        }

        /// <summary>
        /// A fresh collection is built because GetModuleResponse writes into and clears whatever it
        /// is given. User id -1 goes into the signature in place of a real user.
        /// </summary>
        private static void BuildModuleJSPluginResponse(NameValueCollection datas)
        {
            NameValueCollection inputParams = new NameValueCollection();
            inputParams["action"] = "js_plugin";
            inputParams["userID"] = "-1";
            inputParams["moduleID"] = datas["id"];
            string resultStr = GetModuleResponse(inputParams);
            inputParams.Clear();
            Common.responseMsg(resultStr);
        }

        /// <summary>
        /// sn names a file under /files/js and sf is a comma list of function names. For example,
        /// sn=common and sf=a,b read common.js, return blocks a then b, and cache them under
        /// "is_loadscript_common_ab".
        /// </summary>
        private static void BuildLoadScriptResponse(NameValueCollection datas)
        {
            string resultStr = string.Empty;
            string scriptFile = Common.ConvertString(datas["sn"]);
            string scriptFunctions = Common.ConvertString(datas["sf"]);
            // Values that fail CheckChar become empty, and either one empty gives an empty script.
            if (!Common.CheckChar(scriptFile))
            {
                scriptFile = "";
            }
            if (!Common.CheckChar(scriptFunctions.Replace(",", "")))
            {
                scriptFunctions = "";
            }
            if ((scriptFile != "") && (scriptFunctions != ""))
            {
                string loadScriptCache = "is_loadscript_" + scriptFile + "_" + scriptFunctions.Replace(",", "");
                resultStr = ((SiteHelper.WebCache[loadScriptCache]) == null) ? "" : SiteHelper.WebCache[loadScriptCache].ToString();
                if (resultStr == "")
                {
                    // The result is cached only when the file exists, so a missing file returns
                    // empty text on every request.
                    scriptFile = HttpContext.Current.Server.MapPath("/files/js/" + scriptFile + ".js");
                    if (File.Exists(scriptFile))
                    {
                        string jsSource = File.ReadAllText(scriptFile, Encoding.UTF8);
                        string[] jsFunction = scriptFunctions.Split(',');
                        for (int ii = 0; ii < jsFunction.Length; ii++)
                        {
                            resultStr += GetScriptFunction(jsSource, jsFunction[ii]);
                        }
                        SiteHelper.WebCache[loadScriptCache] = resultStr;
                    }
                }
                else
                {
                    resultStr = "/* RenbeNix loadScript Module Cached. */\r\n" + resultStr;
                }
            }
            HttpContext.Current.Response.ContentType = "text/javascript";
            Common.responseMsg(resultStr);
        }
        /// <summary>
        /// Returns the text between the first "//s#name" and the following "//e#name". The start
        /// offset skips the four marker characters plus the name. In "//s#foo\nX\n//e#foo" this
        /// returns "\nX\n". A missing tag gives a JavaScript comment line instead, so the output
        /// stays valid script.
        /// </summary>
        private static string GetScriptFunction(string source, string functionName)
        {
            string functionStr;
            if (source.IndexOf("//s#" + functionName) < 0)
            {
                functionStr = "//Script function " + functionName + " start tag not found!";
            }
            else
            {
                string sourceData = source.Substring(source.IndexOf("//s#" + functionName) + functionName.Length + 4);
                if (sourceData.IndexOf("//e#" + functionName) < 0)
                {
                    functionStr = "//Script function " + functionName + " end tag not found!";
                }
                else
                {
                    sourceData = sourceData.Substring(0, sourceData.IndexOf("//e#" + functionName));
                    functionStr = sourceData;
                }
            }
            return functionStr;
        }
        
        /// <summary>
        /// Looks a plugin up by name. The id "0" passed on tells the private overload to filter by
        /// name.
        /// </summary>
        public static string getPluginConfig(string pluginName)
        {
            return getPluginConfig(Common.ConvertString(pluginName), "0");
        }

        /// <summary>
        /// Looks a plugin up by id. An id of 0 falls through to a name lookup with an empty name.
        /// </summary>
        public static string getPluginConfig(int pluginID)
        {
            return getPluginConfig("", pluginID.ToString());
        }
        private static string getPluginConfig(string pluginName, string pluginID)
        {
            string resultStr = string.Empty;
            string filterSqlStr = string.Empty;
            if (pluginID != "0")
            {
                filterSqlStr = "cid=" + pluginID;
            }
            else
            {
                // Single quotes are doubled so the name stays inside the SQL string literal.
                filterSqlStr = "cname='" + (pluginName ?? "").Replace("'", "''") + "'";
            }
            MsSQL sql = new MsSQL(SiteHelper.mCode());
            sql.OpenConnection(SiteHelper.connString());
            // Returns only the first plugin (ctype 2) row in corder order, turned into JSON by
            // SqlDataReaderToJson.
            SqlDataReader sysCfgSrc = sql.ExecuteSqlRs("select top 1 [cid],[sname],[cname],[cvalue],[cconfig],[cstatus] from [sys_config] where " + filterSqlStr + " and ctype=2 order by corder asc");
            resultStr = JSON.SqlDataReaderToJson(sysCfgSrc);
            sysCfgSrc.Close();
            sql.CloseConnection();
            return resultStr;
        }
    }
}
