/*
 * Handles sign-up, referral entry links, captcha images and order-page requests for xUser.
 * Register reads the form and checks each enabled graph, email or SMS code against a session
 * entry. It then hands a normalized collection to CreateAccount, which validates the input,
 * inserts the user_list row and answers with a pipe-delimited string. Register turns that string
 * into login cookies and a reply through ShowResponse. WriteCaptchaImage stores the code it draws
 * under a caller-given session name, and Register's graph check reads that entry back.
 * BuildOrderPage dispatches on the "at" query value to product data with a discount, module order
 * config, checkout, or a filled page template.
 */
#region Allow Libs

using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Collections.Specialized;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using EldaDex.Net.Lib;
using ICSharpCode.SharpZipLib.Zip;

#endregion

namespace EldaDex.Net.Web
{
    public partial class xUser
    {
        /// <summary>
        /// Collects and checks the registration form, passes the result to CreateAccount, then sets
        /// cookies and replies. The "from" field picks the reply style in ShowResponse: "post"
        /// shows a message page, and any other value returns the raw string, such as
        /// "0|name|password|email|url" on success.
        /// </summary>
        private static void Register(NameValueCollection form)
        {
            //param check andget device info
            string action = Common.ConvertString(form["from"]);
            string uname = Common.ConvertString(form["uname"]);
            string name = Common.ConvertString(form["name"]);
            // Both password fields are lowercased before CreateAccount compares and hashes them.
            // Passwords that differ only in letter case are therefore treated as equal and store
            // the same hash.
            string ps1 = Common.ConvertString(form["ps"]).ToLower();
            string ps2 = Common.ConvertString(form["ps1"]).ToLower();
            string email = Common.ConvertString(form["email"]);
            string referral = Common.ConvertString(form["referral"]);
            // The int.Parse round trip normalizes the digits, so "007" becomes "7". A non-numeric
            // value becomes "0", which CreateAccount reads as no reseller.
            string reseller = (Common.IsNum(form["reseller"]))?int.Parse(form["reseller"]).ToString():"0";
            string tel = form["tel"];
            // An empty tel becomes "0" so it passes the numeric check and can be inserted unquoted
            // later. CreateAccount also skips its phone uniqueness query when tel is "0".
            if (tel == null || tel == "") { tel = "0"; }
            if (!Common.IsNum(tel)) { ShowResponse(action, "-1|Invalid tel number", form); }
            string qq = form["qq"];
            // qq follows the same rule as tel: empty becomes "0", and any other non-numeric value
            // is rejected.
            if (qq == null || qq == "") { qq = "0"; }
            if (!Common.IsNum(qq)) { ShowResponse(action, "-1|Invalid QQ number", form); }
            string rurl = (form["rurl"] == null) ? "" : HttpContext.Current.Server.UrlDecode(form["rurl"]);
            // Any rurl containing "javascript:" in any letter case is dropped, which sends it to
            // the default-path branch below.
            if (rurl.ToLower().IndexOf("javascript:") > -1) { rurl = ""; }
            if (rurl.ToLower().StartsWith("http"))
            {
                // Keeps only the path of an absolute URL. When "://" sits at index 4, the search
                // for "/" starts at index 8, past the host's first character, so the host is cut
                // off and the path and query from the next "/" on remain. With no later "/", the
                // result is "/".
                int pathStart = rurl.IndexOf("/", Math.Min(rurl.IndexOf("://") + 4, rurl.Length));
                rurl = pathStart < 0 ? "/" : rurl.Substring(pathStart);
            }
            else if(rurl == "")
            {
                // The default return path depends on the reseller: getFilePath(1) when one was
                // given, getFilePath(0) otherwise, each followed by "?" and one random character.
                rurl = (reseller != "0") ? SiteHelper.getFilePath(1) + "?" + Common.RandomString(1) : SiteHelper.getFilePath(0) + "?" + Common.RandomString(1);
            }
            string reg_ip = (HttpContext.Current.Request.UserHostAddress == null)?"":HttpContext.Current.Request.UserHostAddress;
            //check vCode
            string accessControl = SiteHelper.readConfig("access_control");
            // "$vtype" is replaced by graph, email or sms. For email and sms, "exKey" is replaced
            // by a hash of the address. The graph key keeps the literal "exKey", so a
            // WriteCaptchaImage code matches only if its sessionName equals
            // "is_vcode_graph_reg_exKey".
            string vedKeyTp = "is_vcode_$vtype_reg_exKey";
            string vKey = string.Empty;
            string vCode = string.Empty;
            string vCodeSession = string.Empty;
            string tsKey = vedKeyTp.Replace("$vtype", "graph");
            // Each access_control flag turns one check on. Any value other than "1" skips that
            // check entirely.
            if (JSON.GetValue(accessControl, "vcode_reg_graph") == "1")
            {
                // The input is uppercased here, and WriteCaptchaImage stores its code uppercased,
                // so the user may type either case. An empty input or a missing session entry
                // always fails.
                vCode = Common.ConvertString(form["vcode_graph"]).ToUpper();
                vCodeSession = (HttpContext.Current.Session[tsKey] == null) ? "" : HttpContext.Current.Session[tsKey].ToString();
                if (vCode == "" || vCodeSession == "" || vCode != vCodeSession)
                {
                    ShowResponse(action, "Invalid_graph_vCode", form);
                }
            }

            string mail_verified = "0";
            if (JSON.GetValue(accessControl, "vcode_reg_email") == "1")
            {
                vCode = Common.ConvertString(form["vcode_email"]).ToUpper();
                // The session key embeds 16 characters of the keyed MD5 of the submitted email. A
                // code is accepted only for the same address it was stored under, so changing the
                // email after requesting a code makes the lookup miss.
                vKey = vedKeyTp.Replace("$vtype", "email").Replace("exKey", encryptor.MD5(email, SiteHelper.enkey).Substring(8, 16));
                vCodeSession = (HttpContext.Current.Session[vKey] == null) ? "" : HttpContext.Current.Session[vKey].ToString();
                if (vCode == "" || vCodeSession == "" || vCode != vCodeSession)
                {
                    ShowResponse(action, "Invalid_email_vCode", form);
                }
                // Reached only after the email code matches. The "1" flag ends up in the user's
                // uconfig JSON in CreateAccount.
                mail_verified = "1";
            }

            string mobile_verified = "0";
            if (JSON.GetValue(accessControl, "vcode_reg_sms") == "1")
            {
                vCode = Common.ConvertString(form["vcode_sms"]).ToUpper();
                // Works like the email check but is keyed by tel. If the form left tel empty, the
                // key is built from the hash of "0".
                vKey = vedKeyTp.Replace("$vtype", "sms").Replace("exKey", encryptor.MD5(tel, SiteHelper.enkey).Substring(8, 16));
                vCodeSession = (HttpContext.Current.Session[vKey] == null) ? "" : HttpContext.Current.Session[vKey].ToString();
                if (vCode == "" || vCodeSession == "" || vCode != vCodeSession)
                {
                    ShowResponse(action, "Invalid_sms_vCode", form);
                }
                mobile_verified = "1";
            }

            //call add user function
            NameValueCollection nValue = new NameValueCollection();
            nValue["username"] = uname;
            nValue["name"] = name;
            nValue["ps1"] = ps1;
            nValue["ps2"] = ps2;
            nValue["email"] = email;
            nValue["mail_verified"] = mail_verified;
            nValue["tel"] = tel;
            nValue["mobile_verified"] = mobile_verified;
            nValue["qq"] = qq;
            nValue["referral"] = referral;
            nValue["reseller"] = reseller;
            nValue["reg_ip"] = reg_ip;
            // Copies extfield1 up to one less than SiteHelper.userExtFieldsCount, because the
            // upper bound is exclusive. CreateAccount checks the same range.
            for (int i = 1; i < SiteHelper.userExtFieldsCount; i++)
            {
                string extkey = "extfield" + i.ToString();
                nValue[extkey] = form[extkey];
            }
            // CreateAccount answers "-1|reason" on any failure, or "0|uid|manualFlag|loginFlag" on
            // success.
            string returnValue = CreateAccount(nValue);

            //return add user
            string[] returnAry = returnValue.Split(new char[] { '|' });
            // On failure, the second element is a reason key such as "Username_exists", which
            // ShowResponse can map to form text.
            if (returnAry[0] == "-1") { ShowResponse(action, returnAry[1], form); }

            //login: skipped only when both verifications are required
            if (returnAry[2] != "1" || returnAry[3] != "1")
            {
                //login：set cookie
                HttpContext.Current.Response.Cookies["uname"].Value = uname;
                // returnAry[2] and returnAry[3] are CreateAccount's verification_manual and
                // verification_login values, always "0" or "1". The token carries the new uid from
                // returnAry[1], a fixed user type of "0" and the registration IP.
                nValue = new NameValueCollection();
                nValue["cookieType"] = "user";
                nValue["userid"] = returnAry[1];
                nValue["username"] = uname;
                nValue["usertype"] = "0";
                nValue["userip"] = reg_ip;
                // The "uss" cookie holds the BuildAuthToken output, while the user name is stored
                // as plain text in the separate "uname" cookie.
                HttpContext.Current.Response.Cookies["uss"].Value = BuildAuthToken(nValue);
            }
            nValue.Clear();
            // Removing the graph code means the same captcha answer cannot pass a second
            // registration in this session, so a new image must be requested.
            HttpContext.Current.Session.Remove(tsKey);

            //show response
            ShowResponse(action, "0|"+ uname + "|" + ps2 + "|" + email + "|" + rurl, form);
        }

        /// <summary>
        /// Checks rules in a fixed order (site status, username, password, email, IP blacklist,
        /// banned words, extra fields, then uniqueness), so the first failing rule supplies the
        /// reason. Every exit after the connection opens closes it first.
        /// </summary>
        private static string CreateAccount(NameValueCollection data)
        {
            string returnValue;
            string siteStatus = SiteHelper.readConfig("site_status");
            // A site_status of "1" blocks all registration and returns the configured msg as the
            // reason.
            if (JSON.GetValue(siteStatus, "status") == "1")
            {
                returnValue = "-1|"+ JSON.GetValue(siteStatus, "msg");
            }
            else
            {
                // Lowercasing happens before every check and the insert, so "Alice" and "alice"
                // count as the same user name.
                string username = data["username"].ToLower();
                string name = (data["name"] == null) ? "" : data["name"];
                string ps1 = data["ps1"];
                string ps2 = data["ps2"];
                string email = data["email"];
                // Each numeric field falls back to "0" when it is not numeric, because these
                // values are concatenated unquoted into the insert.
                string tel = (!Common.IsNum(data["tel"])) ? "0" : data["tel"];
                string mail_verified = (!Common.IsNum(data["mail_verified"])) ? "0" : data["mail_verified"];
                string mobile_verified = (!Common.IsNum(data["mobile_verified"])) ? "0" : data["mobile_verified"];
                string qq = (!Common.IsNum(data["qq"])) ? "0" : data["qq"];
                string referral = Common.ConvertString(data["referral"]);
                string reseller = (!Common.IsNum(data["reseller"])) ? "0" : data["reseller"];
                // If the caller supplied no reg_ip, the current request address is used instead.
                string reg_ip = (data["reg_ip"] == null) ? HttpContext.Current.Request.UserHostAddress : data["reg_ip"];
                reg_ip = Common.ConvertString(reg_ip);
                //check param format
                if (username.Length < 5 || username.Length > 30 || !Common.CheckChar(username))
                { returnValue = "-1|Invalid_username"; }
                else
                {
                    // Long names are cut to 50 characters rather than rejected.
                    if (name.Length > 50)
                    { name = name.Substring(0, 50); }
                    // Both lengths are checked before equality, so a short mismatched pair reports
                    // the length error first.
                    if (ps1.Length < 6 || ps2.Length < 6)
                    { returnValue = "-1|Invalid_password_length"; }
                    else if (ps1 != ps2)
                    { returnValue = "-1|Password_does_not_match"; }
                    else
                    {
                        // Only ps1 is hashed, with passwordSalt, and only ps1 is inserted. The
                        // plain ps2 is never stored.
                        ps1 = encryptor.MD5(ps1, passwordSalt);
                        if (!Common.IsEmail(email)) { returnValue = "-1|Invalid_email"; }
                        else
                        {
                            // Truncation to 255 characters happens only after the format check has
                            // passed.
                            if (email.Length > 255)
                            { email = email.Substring(0, 255); }
                            MsSQL doConn = new MsSQL(SiteHelper.mCode());
                            doConn.OpenConnection(SiteHelper.connString());
                            // access_control is read directly from sys_config over the open
                            // connection here, not through SiteHelper.readConfig.
                            string userRules = doConn.SingleColValue("select cconfig from [sys_config] where cname='access_control'");
                            //check ip_blacklist
                            if (!SiteHelper.isIpAllowed(reg_ip, JSON.GetValue(userRules, "ip_blacklist")))
                            {
                                doConn.CloseConnection();
                                returnValue = "-1|IP_blocked";
                                return returnValue;
                            }
                            //check username_blacklist
                            string usernameBlacklist = doConn.SingleColValue("select cconfig from [sys_config] where cname='username_blacklist'");
                            // The blacklist is comma-separated and matched as substrings, and
                            // empty entries are skipped. With "admin,,root", the user name
                            // "superadmin" is rejected on "admin". An entry containing uppercase
                            // letters can never match the lowercased user name.
                            string[] userFilters = usernameBlacklist.Split(new char[] { ',' });
                            for (int i = 0; i < userFilters.Length; i++)
                            {
                                if (userFilters[i] != "" && username.IndexOf(userFilters[i]) > -1)
                                {
                                    doConn.CloseConnection();
                                    returnValue = "-1|Username_containing_banned_words";
                                    return returnValue;
                                }
                            }

                            // The settings JSON holds a "required_<i>" flag for each extra field.
                            string extField = SiteHelper.readConfig("user_extfield_setting");
                            //check extFields
                            for (int i = 1; i < SiteHelper.userExtFieldsCount; i++)
                            {
                                string fieldName = "extfield" + i.ToString();
                                // The value is normalized through ConvertString and written back,
                                // so the insert later reads the checked value.
                                data[fieldName] = Common.ConvertString(data[fieldName]);
                                // A required empty field yields a reason such as "-1|3.Can not be
                                // empty" for field 3.
                                if (JSON.GetValue(extField, "required_" + i.ToString()) == "1" && data[fieldName] == "")
                                {
                                    doConn.CloseConnection();
                                    returnValue = "-1|" + i.ToString() + ".Can not be empty";
                                    return returnValue;
                                }
                                // Over-long extra fields are cut to 255 characters rather than
                                // rejected.
                                if (data[fieldName].Length > 255)
                                { data[fieldName] = data[fieldName].Substring(0, 255); }
                            }

                            //check uname or umail
                            if (doConn.SingleColValue("select uid from [user_list] where uname='" + username + "'") != null)
                            {
                                // Uniqueness is tested for user name, then email, then phone (only
                                // when tel is not "0"). The first match ends the call with its
                                // reason.
                                doConn.CloseConnection();
                                returnValue = "-1|Username_exists";
                            }
                            else if (doConn.SingleColValue("select uid from [user_list] where umail='" + email + "'") != null)
                            {
                                doConn.CloseConnection();
                                returnValue = "-1|Email_exists";
                            }
                            else if (tel != "0" && doConn.SingleColValue("select uid from [user_list] where tel=" + tel) != null)
                            {
                                doConn.CloseConnection();
                                returnValue = "-1|Phone_number_exists";
                            }
                            else
                            {
                                //follow the upper user
                                if (referral == "") { referral = "0"; }
                                // A referral can be a user name or a numeric uid. Both are
                                // resolved to a uid that exists, and an unknown referrer becomes
                                // null and then "0".
                                referral = (!Common.IsNum(referral)) ? doConn.SingleColValue("select uid from [user_list] where uname='" + referral + "'") : doConn.SingleColValue("select uid from [user_list] where uid=" + referral);
                                if (referral == null) { referral = "0"; }
                                if (referral != "0")
                                {
                                    // The referrer's user type must have allow_referral set to
                                    // "1"; otherwise the referral is dropped.
                                    string utConfig = doConn.SingleColValue("select utconfig from [utype_list] where utype=(select utype from [user_list] where uid=" + referral + ")");
                                    if (JSON.GetValue(utConfig, "allow_referral") != "1")
                                    { referral = "0"; }
                                }

                                //"受邀请用户身份ID"不使用用户输入的值
                                string subUtype = "0";
                                if (reseller != "0")
                                {
                                    // Confirms that the reseller's user type row exists. If not,
                                    // both the sub-type and the reseller are reset to "0".
                                    subUtype = doConn.SingleColValue("select uttype from [utype_list] where utype=(select utype from [user_list] where uid=" + reseller + ")");
                                    if (subUtype == null) { subUtype = "0"; reseller = "0"; }
                                    else
                                    {
                                        // The reseller's lowest rcid with rctype 4 becomes the new
                                        // user's sutype, and it falls back to "0" when there is
                                        // none.
                                        subUtype = doConn.SingleColValue("select top 1 rcid from [reseller_config] where uid=" + reseller + " and rctype=4 order by rcid asc");
                                        if (subUtype == null) { subUtype = "0"; }
                                    }
                                    // A reseller takes precedence, so a referral sent along with a
                                    // reseller is always cleared.
                                    referral = "0";
                                }
         
                                // get registration mail settings
                                string default_sendername = string.Empty;
                                string default_subject = string.Empty;
                                string default_msgtpid = string.Empty;
                                // Column mapping: sname is the sender name, cvalue is kept as a
                                // JSON string for later lookups, and cconfig is the subject. With
                                // no matching row, all three stay empty.
                                SqlDataReader rs = doConn.ExecuteSqlRs("select sname,cvalue,cconfig from [sys_config] where cname='mail_reg' and ctype=9");
                                if (rs.Read())
                                {
                                    default_sendername = rs.GetString(0);
                                    default_msgtpid = rs.GetString(1);
                                    default_subject = rs.GetString(2);
                                }
                                rs.Close();

                                //get user status
                                string acConfig = SiteHelper.readConfig("access_control");
                                // Both flags are normalized to "0" or "1", because they go
                                // unquoted into the insert and into the result string.
                                string rManual = JSON.GetValue(acConfig, "verification_manual");
                                if (rManual != "1") { rManual = "0"; }
                                string rLogin = JSON.GetValue(acConfig, "verification_login");
                                if (rLogin != "1") { rLogin = "0"; }

                                //insert the new user
                                NameValueCollection uValue = new NameValueCollection();
                                // Only the two verification flags are serialized into uconfig.
                                uValue["mail_verified"] = mail_verified;
                                uValue["mobile_verified"] = mobile_verified;
                                // ustatus receives the verification_manual flag, currency is
                                // always 'RMB', and login_ip starts equal to reg_ip.
                                doConn.ExecuteSql("insert into [user_list] (uname,name,upass,umail,currency,tel,qq,referral,reseller,uconfig,sutype,reg_ip,login_ip,ustatus,extfield1,extfield2,extfield3,extfield4,extfield5,extfield6,extfield7,extfield8,extfield9,extfield10) values ('"
                                    + username + "','" + name + "','" + ps1 + "','" + email + "','RMB'," + tel + "," + qq + "," + referral + "," + reseller + ",'" + JSON.Serialize(uValue) + "',"+ subUtype + ",'" + reg_ip + "','" + reg_ip + "'," + rManual + ",'" + 
                                    data["extfield1"] + "','" + data["extfield2"] + "','" + data["extfield3"] + "','" + data["extfield4"] + "','"
                                    + data["extfield5"] + "','" + data["extfield6"] + "','" + data["extfield7"] + "','" + data["extfield8"] + "','"
                                    + data["extfield9"] + "','" + data["extfield10"] + "');");
                                // The new uid is looked up by user name, which is unique because
                                // of the existence check above.
                                string newUserID = doConn.SingleColValue("select uid from [user_list] where uname='" + username + "'");
                                //send a greeting Email 
                                SiteHelper.sendMessages(false, newUserID, "0", default_sendername, default_subject, email, "6", JSON.GetValue(default_msgtpid, "sendername"), JSON.GetValue(default_msgtpid, "ishtml") == "1", doConn, null);
                                doConn.CloseConnection();
                                // Success result: "0|uid|manualFlag|loginFlag". Register reads the
                                // last two flags to decide whether to log the user in.
                                returnValue = "0|" + newUserID + "|" + rManual + "|" + rLogin;
                            }
                        }
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// For "post", the message is turned into a localized text and a jump link supplied by the
        /// form. For any other value, the full message string is returned unchanged.
        /// </summary>
        private static void ShowResponse(string jumpType, string message, NameValueCollection form)
        {
            if (jumpType != null && jumpType == "post")
            {
                
                // Only the part before the first pipe is used as the lookup key. "-1|Invalid tel
                // number" becomes "-1" and "0|alice|…" becomes "0". A leading pipe (index 0) is
                // left as is.
                if (message.IndexOf("|") > 0)
                {
                    message = message.Substring(0, message.IndexOf("|"));
                }
                //get language Text
                string[] languageMsg;
                // The form can carry "msg_<key>" as "text|jump". For example, "msg_0" set to
                // "Welcome|?home" shows "Welcome" and jumps to getFilePath(0) + "?home".
                if (form["msg_" + message] != null)
                {
                    string msgText = Common.ConvertString(form["msg_" + message]);
                    languageMsg = msgText.Split(new char[] { '|' });
                }
                else
                {
                    string msgText = "";
                    languageMsg = msgText.Split(new char[] { '|' });
                }

                // With no text given, the key itself is shown. A text of exactly "0" shows an
                // empty message.
                if (languageMsg[0] == "")
                {
                    languageMsg[0] = message;
                }
                if (languageMsg[0] == "0") { languageMsg[0] = ""; }
                //set jump link
                string jumpUrl_post = "back";
                if (languageMsg.Length > 1)
                {
                    jumpUrl_post = languageMsg[1];
                    if (jumpUrl_post.StartsWith("http"))
                    {
                        // Removes the host from an absolute jump link in the same way as in
                        // Register, leaving only the path or "/".
                        int pathStart = jumpUrl_post.IndexOf("/", Math.Min(jumpUrl_post.IndexOf("://") + 4, jumpUrl_post.Length));
                        jumpUrl_post = pathStart < 0 ? "/" : jumpUrl_post.Substring(pathStart);
                    }
                    else if(jumpUrl_post.StartsWith("?"))
                    {
                        jumpUrl_post = SiteHelper.getFilePath(0) + jumpUrl_post;
                    }
                    else if (jumpUrl_post == "")
                    {
                        jumpUrl_post = SiteHelper.getFilePath(0) + "?" + Common.RandomString(1);
                    }
                }
                //show response
                Common.ShowMessage(languageMsg[0], jumpUrl_post, "_top", true);
            }
            else
            {
                // Non-post callers receive the complete pipe-delimited string, including success
                // data or the failure detail.
                Common.responseMsg(message);
            }
        }

        /// <summary>
        /// 进入注册页的入口
        /// </summary>
        private static void ReferralRedirect(NameValueCollection query)
        {
            // The "u" value is stored as given. CreateAccount resolves a referral given either as
            // a user name or as a uid.
            string referral = Common.ConvertString(query["u"]);
            string reseller = (!Common.IsNum(query["r"])) ? "0" : query["r"];
            string rurl = (query["url"] == null) ? "" : query["url"];
            if (rurl.ToLower().StartsWith("http"))
            {
                // An absolute url is reduced to its path, so the redirect target keeps only the
                // path and query.
                int pathStart = rurl.IndexOf("/", Math.Min(rurl.IndexOf("://") + 4, rurl.Length));
                rurl = pathStart < 0 ? "/" : rurl.Substring(pathStart);
            }
            // A path starting with "//" or "/\" would be read by browsers as a host name, so such
            // values are replaced with "/".
            if (rurl.StartsWith("//") || rurl.StartsWith("/\\")) { rurl = "/"; }
            if( referral != "")
            {
                // The referral and reseller cookies are written only when a referral was given. A
                // reseller alone sets nothing.
                HttpContext.Current.Response.Cookies["referral"].Value = referral;
                HttpContext.Current.Response.Cookies["reseller"].Value = reseller;
                if (rurl == "")
                {
                    MsSQL conn = new MsSQL(SiteHelper.mCode());
                    conn.OpenConnection(SiteHelper.connString());
                    // With no url given, the configured referral page is read from sys_config.
                    // Backslashes are removed from the JSON value, such as escaped slashes.
                    rurl = conn.SingleColValue("select cconfig from [sys_config] where cname='referral'");
                    if (rurl == null) { rurl = ""; }
                    if (rurl != "")
                    {
                        rurl = JSON.GetValue(rurl, "url").Replace("\\", "");
                    }
                    conn.CloseConnection();
                }

            }
            // Any path left empty falls back to the site root.
            if (rurl == "") { rurl = "/"; }
            HttpContext.Current.Response.Redirect(rurl);
        }


        /// <summary>
        /// 图片验证码
        /// </summary>
        private static void WriteCaptchaImage(NameValueCollection settings)
        {
            // Missing settings become empty strings. The checks below replace each empty or
            // malformed value with a built-in default.
            string codeLength = settings["length"] == null ? "" : settings["length"];
            string fontSize = settings["fontsize"] == null ? "" : settings["fontsize"];
            string fontName = settings["font"] == null ? "" : settings["font"];
            string backColor = settings["color0"] == null ? "" : settings["color0"];
            string lineColor = settings["color1"] == null ? "" : settings["color1"];
            string textColorStart = settings["color2"] == null ? "" : settings["color2"];
            string textColorEnd = settings["color3"] == null ? "" : settings["color3"];
            if (!Common.IsNum(codeLength))
            {
                codeLength = "5";
            }
            if (!Common.IsNum(fontSize))
            {
                fontSize = "12";
            }
            if (fontName == "")
            {
                fontName = "Verdana";
            }
            // Colors must be HTML "#" forms because ColorTranslator.FromHtml parses them. Anything
            // else is replaced with the default color.
            if (!backColor.StartsWith("#"))
            {
                backColor = "#ffffff";
            }
            if (!lineColor.StartsWith("#"))
            {
                lineColor = "#b3d7ff";
            }
            if (!textColorStart.StartsWith("#"))
            {
                textColorStart = "#0060ca";
            }
            if (!textColorEnd.StartsWith("#"))
            {
                textColorEnd = "#d22000";
            }
            // The code is uppercased and stored under settings["sessionName"] before drawing.
            // Register compares the uppercased user input against this stored value.
            string code = GenerateRandomCode(int.Parse(codeLength)).ToUpper();
            HttpContext.Current.Session[settings["sessionName"]] = code;
            // The width is 13 pixels per character and the height is fixed at 30, so a 5-character
            // code gives a 65×30 image.
            Bitmap cBitmap = new Bitmap(Convert.ToInt32(Math.Ceiling((double)code.Length * 13)), 30);
            Graphics cGraphics = Graphics.FromImage(cBitmap);
            try
            {
                Random random = new Random();
                cGraphics.Clear(ColorTranslator.FromHtml(backColor));
                // Draws 25 random noise lines behind the text.
                for (int index = 0; index < 25; ++index)
                {
                    int x1 = random.Next(cBitmap.Width);
                    int x2 = random.Next(cBitmap.Width);
                    int y1 = random.Next(cBitmap.Height);
                    int y2 = random.Next(cBitmap.Height);
                    using (Pen pen = new Pen(ColorTranslator.FromHtml(lineColor)))
                    {
                        cGraphics.DrawLine(pen, x1, y1, x2, y2);
                    }
                }
                // The bold italic font is drawn at (2,5) with a gradient brush between the start
                // and end colors at a 1.2-degree angle.
                using (Font font = new Font(fontName, float.Parse(fontSize), FontStyle.Bold | FontStyle.Italic))
                using (LinearGradientBrush linearGradientBrush = new LinearGradientBrush(new Rectangle(0, 0, cBitmap.Width, cBitmap.Height), ColorTranslator.FromHtml(textColorStart), ColorTranslator.FromHtml(textColorEnd), 1.2f, true))
                {
                    cGraphics.DrawString(code, font, linearGradientBrush, 2f, 5f);
                }
                // Scatters 80 random-colored pixels over the drawn text.
                for (int index = 0; index < 80; ++index)
                {
                    int x = random.Next(cBitmap.Width);
                    int y = random.Next(cBitmap.Height);
                    cBitmap.SetPixel(x, y, Color.FromArgb(random.Next()));
                }
                MemoryStream stream = new MemoryStream();
                // The GIF is encoded into memory and then written as the whole response body.
                cBitmap.Save(stream, ImageFormat.Gif);
                HttpContext.Current.Response.ClearContent();
                HttpContext.Current.Response.ContentType = "image/Gif";
                HttpContext.Current.Response.BinaryWrite(stream.ToArray());
            }
            finally
            {
                // The graphics and bitmap are disposed even when drawing or encoding throws.
                cGraphics.Dispose();
                cBitmap.Dispose();
            }
            // Ends the response after the image, so nothing else is appended.
            HttpContext.Current.Response.End();
        }
        /// <summary>
        /// Builds a string of the given length from digits and uppercase letters, using a
        /// cryptographic generator for each character. A length of 0 or less returns an empty
        /// string.
        /// </summary>
        private static string GenerateRandomCode(int length)
        {
            string code = String.Empty;
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator cRandom = RandomNumberGenerator.Create())
            {
                for (int index = 0; index < length; index++)
                {
                    cRandom.GetBytes(buffer);
                    // Masking with int.MaxValue makes the value non-negative. Its parity picks a
                    // digit or a letter: 46 is even, 46/2=23, 23%10=3, giving '3'; 55 is odd,
                    // 55/2=27, 27%26=1, giving 'B'.
                    int rnd = BitConverter.ToInt32(buffer, 0) & int.MaxValue;
                    char chVal;
                    if (rnd % 2 == 0)
                    {
                        chVal = (char)(48 + rnd / 2 % 10);
                    }
                    else
                    {
                        chVal = (char)(65 + rnd / 2 % 26);
                    }
                    code += chVal.ToString();
                }
            }
            return code;
        }
        /// <summary>
        /// Dispatches on query "at": product_data, order_config and checkout write their result
        /// directly with Common.responseMsg, and any other value builds the services template for
        /// the given action.
        /// </summary>
        private static string BuildOrderPage(string action, NameValueCollection query)
        {
            //get public value
            string userID = SiteHelper.getUCS("uss", 1);
            
            string getType = query["at"];
            // A non-numeric pid becomes "0", and ptype defaults to "1".
            string productID = (Common.IsNum(query["pid"]))? int.Parse(query["pid"]).ToString() : "0";
            string productType = (Common.IsNum(query["ptype"]))? int.Parse(query["ptype"]).ToString():"1";
            string utype = "0";
            string reseller = "0";
            string sutype = "0";
            StringBuilder template = null;

            MsSQL doConn = new MsSQL(SiteHelper.mCode());
            if (getType == "product_data")
            {
                doConn.OpenConnection(SiteHelper.connString());
                //取产品信息
                string productInfo = Ajax.getAjax("product", userID, false, false, false, productID, "", "", doConn);
                string pgid = JSON.GetValue(productInfo, "pgid");
                if (pgid != "")
                {
                    // The discount fields are inserted just before the last "]". For
                    // [{"pid":"3"}], "]" is at index 12, so the text goes in at index 11 before
                    // "}", giving [{"pid":"3","discount":…,"productType":…}].
                    int endIndex = productInfo.LastIndexOf("]");
                    // productType is replaced by the product group's pgtype, so the query's ptype
                    // does not affect the discount here.
                    productType = doConn.SingleColValue("select pgtype from [product_group] where pgid=" + pgid);
                    string pConfig = doConn.SingleColValue("select psconfig from [product_list] where pid=" + productID);
                    SqlDataReader rs = doConn.ExecuteSqlRs("select utype,reseller,sutype from [user_list] where uid="+userID);
                    if (rs.Read())
                    {
                        utype = rs.GetInt32(0).ToString();
                        reseller = rs.GetInt32(1).ToString();
                        sutype = rs.GetInt32(2).ToString();
                    }
                    rs.Close();
                    //取用户级价格折扣
                    string paymentDis;
                    // A reseller customer with a sub-type gets the reseller's "gp_<type>" rate.
                    // Everyone else gets their user type's "utprice_<type>" rate. For example,
                    // utconfig {"utprice_1":"0.9"} with type 1 gives "0.9".
                    if (reseller != "0" && sutype != "0")
                    {
                        paymentDis = doConn.SingleColValue("select rcvalue from [reseller_config] where rcid=" + sutype + " and uid=" + reseller + " and rctype=4");
                        paymentDis = JSON.GetValue(paymentDis, "gp_" + productType);
                    }
                    else
                    {
                        paymentDis = doConn.SingleColValue("select utconfig from [utype_list] where utype=" + utype);
                        paymentDis = JSON.GetValue(paymentDis, "utprice_" + productType);
                    }
                    // A missing or non-numeric rate becomes "1", meaning the price is unchanged.
                    if (!Common.IsNum(paymentDis)) { paymentDis = "1"; }
                    //可设置产品不享受折扣优惠
                    if (JSON.GetValue(pConfig,"nodiscount") == "1")
                    {
                        // A product flagged nodiscount always reports a rate of "1".
                        paymentDis = "1";
                    }
                    productInfo = productInfo.Insert(endIndex - 1, ",\"discount\":\"" + paymentDis + "\",\"productType\":\"" + productType + "\"");
                }
                doConn.CloseConnection();
                Common.responseMsg(productInfo);
            }
            else if (getType == "order_config")
            {
                NameValueCollection moduleParams = new NameValueCollection();
                moduleParams["action"] = getType;
                moduleParams["productID"] = productID;
                moduleParams["userID"] = userID;
                string moduleResponse = xModules.Action("getModuleResponse", moduleParams);
                if (moduleResponse.StartsWith("-1|"))
                {
                    // Module errors become a script that writes the message in red into
                    // #OrderConfig. Single quotes are replaced with backticks so they cannot close
                    // the script's string literal.
                    moduleResponse = "$('#OrderConfig').html('<p style=\"color:#ff0000;padding-top:20px;\">" + moduleResponse.Substring(3).Replace("'", "`") + "</p>');";
                }
                Common.responseMsg(moduleResponse);
            }
            else if (getType == "checkout")
            {
                NameValueCollection orderParams = new NameValueCollection();
                // A non-numeric cycle becomes 1, and negative values are also reset to 1. Zero is
                // kept as is.
                int cycle = (!Common.IsNum(query["cycle"]))?1:int.Parse(query["cycle"]);
                string uid = (!Common.IsNum(query["userid"])) ? "0" : int.Parse(query["userid"]).ToString();
                // With no target user given, the order is placed for the current user.
                if (uid == "0") { uid = userID; }
                if (cycle < 0)
                {
                    cycle = 1;
                }
                string couponcode = Common.ConvertString(query["couponcode"]);
                doConn.OpenConnection(SiteHelper.connString());
                // Admins may order for any existing uid.
                if (SiteHelper.isAdmin() && uid != userID)
                {
                    if (doConn.SingleColValue("select uid from [user_list] where uid=" + uid) == null)
                    {
                        doConn.CloseConnection();
                        Common.responseMsg("-1|The specified user ID does not exist");
                    }
                }
                else if (SiteHelper.isReseller() && uid != userID)
                {
                    // Resellers may order only for users whose reseller column equals their own
                    // uid.
                    if (doConn.SingleColValue("select reseller from [user_list] where uid=" + uid) != userID)
                    {
                        doConn.CloseConnection();
                        Common.responseMsg("-1|The specified user ID does not exist");
                    }
                }
                else
                {
                    // All other users always order for themselves, whatever userid was sent.
                    uid = userID;
                }
                doConn.CloseConnection();
                orderParams["uid"] = uid;
                orderParams["pid"] = productID;
                orderParams["cycle"] = cycle.ToString();
                orderParams["couponcode"] = couponcode;
                // operatorID records who placed the order, which can differ from the uid that owns
                // it.
                orderParams["operatorID"] = userID;
                // Only the exact value "yes" marks the order as a trial.
                orderParams["trial"] = ((query["trial"] == "yes") ? "true" : "false");
                Common.responseMsg(xService.Action("add", orderParams));
            }
            else
            {
                //模板语言化
                template = new StringBuilder(SiteHelper.readTP("services", action));
                doConn.OpenConnection(SiteHelper.connString());
                //取用户信息
                string userData = Ajax.getAjax("user", userID, false, false, false, "", "", "module", doConn);
                // Reseller, utype and sutype come from the user JSON here rather than from a
                // direct user_list query.
                reseller = JSON.GetValue(userData, "reseller");
                utype = JSON.GetValue(userData, "utype");
                sutype = JSON.GetValue(userData, "sutype");
                //取用户级价格折扣
                string paymentDis;
                // Uses the same discount rules as product_data, except that there is no
                // per-product nodiscount check.
                if (reseller != "0" && sutype != "0")
                {
                    paymentDis = doConn.SingleColValue("select rcvalue from [reseller_config] where rcid=" + sutype + " and uid=" + reseller + " and rctype=4");
                    paymentDis = JSON.GetValue(paymentDis, "gp_" + productType);
                }
                else
                {
                    paymentDis = doConn.SingleColValue("select utconfig from [utype_list] where utype=" + utype);
                    paymentDis = JSON.GetValue(paymentDis, "utprice_" + productType);
                }
                if (!Common.IsNum(paymentDis)) { paymentDis = "1"; }
                //取产品类型信息
                string typeData = Ajax.getAjax("ptlist", "", true, true, false, productType, "", "", doConn);
                NameValueCollection typeParams = new NameValueCollection();
                typeParams["ptname"] = JSON.GetValue(typeData, "ptname");
                typeParams["ptshow"] = JSON.GetValue(typeData, "ptshow");
                doConn.CloseConnection();

                // Replaces each placeholder in the template with its value, so the order page
                // receives the user data, the discount rate and the product type settings.
                template.Replace("{$eldadex_userData}", userData).Replace("{$eldadex_discount}", paymentDis).Replace("{$eldadex_cPTData}", JSON.Serialize(typeParams));
            }
            return template.ToString();
        }
    }
}
