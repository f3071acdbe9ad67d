/*
 * Sends and checks one-time codes for email and SMS, and updates a member's own profile.
 * SendVerificationCode decides, per action, whom to send to and under which session key. It
 * enforces a one-minute gap per key through WebCache, sends through SendEmailVerificationCode or
 * SendSmsVerificationCode, and stores the code in the session only after a send returns "0".
 * ProcessUserAccountPage later rebuilds the same keys, using the same salted MD5 slice of the
 * address, to confirm a new email or mobile number. Profile saves go through UpdateUserProfile,
 * which gathers column assignments and runs a single update. The same page also issues, clears or
 * mails the API key and renders the user info template.
 */
using System;
using System.Collections;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;

using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xUser
    {
        /// <summary>
        /// Reads vt and va from the query string. Each action branch below fills in the recipient,
        /// the verified flags, the session key suffix and whether each channel is allowed.
        /// </summary>
        private static void SendVerificationCode()
        {
            NameValueCollection query = HttpContext.Current.Request.QueryString;
            string vtype = Common.ConvertString(query["vt"]);
            string vaction = Common.ConvertString(query["va"]);
            // Wrapping both sides in commas makes only whole entries match: "sms" is found, but
            // "ms" is not, and an empty vt becomes ",," and is rejected too.
            if (",sms,email,".IndexOf("," + vtype + ",") < 0) {
                SiteHelper.responseMsg("Invalid vtype", true);
            }
            if (vaction == "")
            {
                SiteHelper.responseMsg("Invalid action", true);
            }

            // The key takes the shape is_vcode_<vt>_<va>_ followed by a per-action suffix: a uid,
            // a module id or a hashed address.
            string sessionKey = "is_vcode_" + vtype + "_" + vaction + "_";

            MsSQL mCnn = new MsSQL(SiteHelper.mCode());
            mCnn.OpenConnection(SiteHelper.connString());
            // getRCID gives a reseller_config rcid, which is mapped to the uid of the owning
            // reseller. An unknown or non-numeric rcid falls back to "0".
            string resellerId = (!Common.IsNum(SiteHelper.getRCID()) ? "0" : SiteHelper.getRCID());
            if (resellerId != "0")
            {
                resellerId = mCnn.SingleColValue("select uid from [reseller_config] where rcid=" + resellerId);
                if(resellerId == null){ resellerId = "0";}
            }
            // A sys_config sms value of "0" turns off SMS codes for every action.
            string enableMSG = mCnn.SingleColValue("select cvalue from [sys_config] where cname='sms'");
            if (vtype == "sms" && enableMSG == "0")
            {
                SiteHelper.responseMsg("SMS vCode disabled", true, mCnn);
            }

            string uid = "0", tel = "0", umail = String.Empty, mobile_verified = "0", mail_verified = "0";
            // isValidate marks actions that may only send to a contact that is already verified.
            // It is checked after the action branch.
            bool isValidate = false;
            string accessControl = SiteHelper.readConfig("access_control");
            bool canSendMail = false, canSendSMS = false;
            string code = String.Empty, sent = "0";
                // A password reset sends the code to the stored contact of the account named by
                // username.
                if (vaction == "resetps") 
                {
                    isValidate = true;
                    string username = Common.ConvertString(query["username"]);
                    if (username == "")
                    {
                        SiteHelper.responseMsg("Invalid username or email", true, mCnn);
                    }
                    // An '@' after the first character selects lookup by email, and anything else
                    // looks up by user name: "a@b" searches umail, while "@b" searches uname.
                    SqlDataReader drReader = mCnn.ExecuteSqlRs("select uid,tel,umail,uconfig,ustatus from [user_list] where " + (username.IndexOf('@') > 0 ? "umail='" + EscapeSql(username) + "'" : "uname='" + EscapeSql(username) + "'"));
                    // Verified flags missing from uconfig count as "0".
                    if (drReader.Read()){uid = drReader.GetInt32(0).ToString(); tel = drReader.GetInt64(1).ToString(); umail = drReader.GetString(2); mobile_verified = JSON.GetValue(drReader.GetString(3), "mobile_verified"); mail_verified = JSON.GetValue(drReader.GetString(3), "mail_verified"); if(mobile_verified == ""){mobile_verified = "0";} if(mail_verified == ""){mail_verified = "0";} int ustatus = drReader.GetInt32(4);}
                    drReader.Close();
                    // uid is still "0" when no account matched.
                    if (uid == "0")
                    {
                        SiteHelper.responseMsg("Invalid username or email", true, mCnn);
                    }
                    sessionKey += uid;
                    // The access_control settings decide whether reset codes may go by email or by
                    // SMS.
                    canSendMail = JSON.GetValue(accessControl, "vcode_resetps_email") == "1";
                    canSendSMS = JSON.GetValue(accessControl, "vcode_resetps_sms") == "1";
                }
                else if (vaction == "reg") 
                {
                    // Registration needs an address or number that no account uses. With no uid
                    // available, the key ends with 16 characters taken from position 8 of the
                    // salted MD5 of the address or number.
                    if (vtype == "email")
                    {
                        umail = Common.ConvertString(query["email"]);
                        if (!Common.IsEmail(umail))
                        {
                            SiteHelper.responseMsg("Invalid email", true, mCnn);
                        }
                        if (mCnn.SingleColValue("select uid from [user_list] where umail='" + EscapeSql(umail) + "'") != null)
                        {
                            SiteHelper.responseMsg("Email exists", true, mCnn);
                        }
                        sessionKey += encryptor.MD5(umail, SiteHelper.enkey).Substring(8, 16);
                    }
                    else
                    {
                        tel = Common.ConvertString(query["mobile"]);
                        if (!SiteHelper.isMPNumber(tel))
                        {
                            SiteHelper.responseMsg("Invalid mobile", true, mCnn);
                        }
                        if (mCnn.SingleColValue("select uid from [user_list] where tel=" + tel) != null)
                        {
                            SiteHelper.responseMsg("Mobile exists", true, mCnn);
                        }
                        sessionKey += encryptor.MD5(tel, SiteHelper.enkey).Substring(8, 16);
                    }
                    canSendMail = JSON.GetValue(accessControl, "vcode_reg_email") == "1";
                    canSendSMS = JSON.GetValue(accessControl, "vcode_reg_sms") == "1";
                }
                else if (vaction == "verifycontact" || vaction == "editcontact") 
                {
                    // verifycontact and editcontact act for the signed-in user and load that
                    // user's stored contact details and verified flags.
                    uid = SiteHelper.getUCS("uss", 1);
                    string current_mobile = "0",current_email = string.Empty;
                    SqlDataReader drReader = mCnn.ExecuteSqlRs("select tel,umail,uconfig from [user_list] where uid=" + uid);
                    if(drReader.Read()){current_mobile = drReader.GetInt64(0).ToString();current_email = drReader.GetString(1); mobile_verified = JSON.GetValue(drReader.GetString(2), "mobile_verified"); mail_verified = JSON.GetValue(drReader.GetString(2), "mail_verified"); if(mobile_verified == ""){mobile_verified = "0";} if(mail_verified == ""){mail_verified = "0";}}
                    drReader.Close();
                    if (vtype == "email") 
                    {
                        umail = Common.ConvertString(query["email"]);
                        // With a verified email, "current" resends to the stored address, which is
                        // the code ProcessUserAccountPage requires for the old address. Any other
                        // address must be unused across all accounts, including this one.
                        if (mail_verified == "1")
                        {
                            if (umail == "current")
                            {
                                umail = current_email;
                            }
                            else
                            {
                                if (!Common.IsEmail(umail))
                                {
                                    SiteHelper.responseMsg("Invalid email", true, mCnn);
                                }
                                if (mCnn.SingleColValue("select uid from [user_list] where umail='" + EscapeSql(umail) + "'") != null)
                                {
                                    SiteHelper.responseMsg("Email exists", true, mCnn);
                                }
                            }
                        }
                        else
                        {
                            // An unverified email may still be the user's own stored address,
                            // because only other accounts are checked.
                            if (!Common.IsEmail(umail))
                            {
                                SiteHelper.responseMsg("Invalid email", true, mCnn);
                            }
                            if (mCnn.SingleColValue("select uid from [user_list] where uid<>" + uid + " and umail='" + EscapeSql(umail) + "'") != null)
                            {
                                SiteHelper.responseMsg("Email exists", true, mCnn);
                            }
                        }
                        // This is the same salted MD5 slice that ProcessUserAccountPage builds, so
                        // the code can be found there by address.
                        sessionKey += encryptor.MD5(umail, SiteHelper.enkey).Substring(8, 16);
                    }
                    else
                    {
                        tel = Common.ConvertString(query["mobile"]);
                        // The mobile number follows the same rules as the email address.
                        if (mobile_verified == "1")
                        {
                            if (tel == "current")
                            {
                                tel = current_mobile;
                            }
                            else
                            {
                                if (!SiteHelper.isMPNumber(tel))
                                {
                                    SiteHelper.responseMsg("Invalid mobile", true, mCnn);
                                }
                                if (mCnn.SingleColValue("select uid from [user_list] where tel=" + tel) != null)
                                {
                                    SiteHelper.responseMsg("Mobile exists", true, mCnn);
                                }
                            }
                        }
                        else
                        {
                            if (!SiteHelper.isMPNumber(tel))
                            {
                                SiteHelper.responseMsg("Invalid mobile", true, mCnn);
                            }
                            if (mCnn.SingleColValue("select uid from [user_list] where uid<>" + uid + " and tel=" + tel) != null)
                            {
                                SiteHelper.responseMsg("Mobile exists", true, mCnn);
                            }
                        }
                        sessionKey += encryptor.MD5(tel, SiteHelper.enkey).Substring(8, 16);
                    }
                    // These actions ignore access_control and allow both channels.
                    canSendMail = canSendSMS = true;
                }
                else if (vaction == "module") 
                {
                    uid = SiteHelper.getUCS("uss", 1);
                    // "module" asks the module with the given id to produce the code. The
                    // signed-in user's contact must already be verified.
                    string moduleid = (Common.IsNum(query["moduleid"]) ? int.Parse(query["moduleid"]).ToString() : "0");
                    isValidate = true;
                    SqlDataReader drReader = mCnn.ExecuteSqlRs("select tel,umail,uconfig from [user_list] where uid=" + uid);
                    if (drReader.Read()) { tel = drReader.GetInt64(0).ToString(); umail = drReader.GetString(1); mobile_verified = JSON.GetValue(drReader.GetString(2), "mobile_verified"); mail_verified = JSON.GetValue(drReader.GetString(2), "mail_verified"); if (mobile_verified == "") { mobile_verified = "0"; } if (mail_verified == "") { mail_verified = "0"; } }
                    drReader.Close();
                    sessionKey += moduleid;
                    NameValueCollection extData = new NameValueCollection();
                    // Every query value goes to the module except vt and va. action,
                    // verificationType, userID and moduleID are set here and override query values
                    // of the same name.
                    foreach (string key in query.AllKeys)
                    {
                        extData[key] = Common.ConvertString(query[key]);
                    }
                    extData["action"] = "verification_code";
                    extData["verificationType"] = vtype;
                    extData["userID"] = uid;
                    extData["moduleID"] = moduleid;
                    extData.Remove("vt");
                    extData.Remove("va");
                    code = xModules.Action("getModuleResponse", extData);
                    extData.Clear();
                    // A reply that starts with "0|" yields the code from its fourth character on;
                    // any other reply is returned as the error.
                    if (code.StartsWith("0|")) { code = code.Substring(3); }
                    else { SiteHelper.responseMsg(code, true, mCnn); }
                    canSendMail = canSendSMS = true;
                }
                else if (vaction == "common") 
                {
                    // "common" sends to the signed-in user's verified contact and keys the code by
                    // uid.
                    uid = SiteHelper.getUCS("uss", 1);
                    isValidate = true;
                    SqlDataReader drReader = mCnn.ExecuteSqlRs("select tel,umail,uconfig from [user_list] where uid=" + uid);
                    if (drReader.Read()) { tel = drReader.GetInt64(0).ToString(); umail = drReader.GetString(1); mobile_verified = JSON.GetValue(drReader.GetString(2), "mobile_verified"); mail_verified = JSON.GetValue(drReader.GetString(2), "mail_verified"); if (mobile_verified == "") { mobile_verified = "0"; } if (mail_verified == "") { mail_verified = "0"; } }
                    drReader.Close();
                    sessionKey += uid;
                    canSendMail = canSendSMS = true;
                }
                else
                {
                    // Any other va is refused.
                    SiteHelper.responseMsg("Invalid action", true, mCnn);
                }
            // one code a minute to the same address, number or member, kept on the server
            string lastKey = sessionKey + "_" + uid + "_lastsend";
            // A missing cache entry counts as 0, so the first request for a key always passes.
            int last = SiteHelper.WebCache[lastKey] == null ? 0 : (int)SiteHelper.WebCache[lastKey];
            if (last > Common.convertTime2Int(DateTime.Now.AddMinutes(-1))) {
                SiteHelper.responseMsg("Time limited", true, mCnn);
            }
            if (vtype == "email")
            {
                if (!canSendMail)
                {
                    SiteHelper.responseMsg("Email vCode disabled", true, mCnn);
                }
                // For resetps, module and common, the stored email must already be verified.
                if (isValidate && mail_verified == "0")
                {
                    SiteHelper.responseMsg("Email is not verified", true, mCnn);
                }
                // A code produced by a module is kept; otherwise a random one is drawn.
                if (code == string.Empty)
                {
                    code = Common.RandomString(2);
                }
                sent = SendEmailVerificationCode(code, mCnn, uid, umail, resellerId);
            }
            else if (vtype == "sms") 
            {
                if (!canSendSMS)
                {
                    SiteHelper.responseMsg("SMS vCode disabled", true, mCnn);
                }
                if (isValidate && mobile_verified == "0")
                {
                    SiteHelper.responseMsg("Mobile is not verified", true, mCnn);
                }
                if (code == string.Empty)
                {
                    // SMS codes are the last eight characters of the random string; Substring
                    // throws if the string is shorter than eight characters.
                    code = Common.RandomString(2);
                    code = code.Substring(code.Length - 8);
                }
                sent = SendSmsVerificationCode(code, mCnn, uid, tel, resellerId);
            }
            // Any reply other than "0" from the sender is returned as the error. This happens
            // before the code is stored or the send time is cached, so a failed send does not
            // start the one-minute wait.
            if (sent != "0")
            {
                SiteHelper.responseMsg(sent, true, mCnn);
            }

            // The code is kept in the session under the action key, and the send time is cached
            // for one minute to match the gap checked above.
            HttpContext.Current.Session[sessionKey] = code;
            mCnn.CloseConnection();
            SiteHelper.WebCache.Insert(lastKey, Common.convertTime2Int(DateTime.Now), null, DateTime.Now.AddMinutes(1), System.Web.Caching.Cache.NoSlidingExpiration);
            Common.responseMsg("0");
        }

        /// <summary>
        /// Sends a code chosen by the caller, with reseller "0", to the mobile number or email in
        /// data. vType must be exactly sms or email; otherwise the result is "-1|Invalid vtype".
        /// </summary>
        private static string SendSuppliedVerificationCode(NameValueCollection data)
        {
            string result = "-1|Invalid vtype";
            MsSQL mCnn = new MsSQL(SiteHelper.mCode());
            mCnn.OpenConnection(SiteHelper.connString());
            if (data["vType"] == "sms")
            {
                result = SendSmsVerificationCode(data["vCode"], mCnn, data["userID"], data["mobile"], "0");
            }
            else if (data["vType"] == "email")
            {
                result = SendEmailVerificationCode(data["vCode"], mCnn, data["userID"], data["email"], "0");
            }
            mCnn.CloseConnection();
            return result;
        }

        private static string SendSmsVerificationCode(string code, MsSQL db, string userId, string mobile, string resellerId)
        {
            // When a user id is given without a number, the number is read from that user's tel
            // column.
            if (userId != "0" && mobile == "")
            {
                mobile = db.SingleColValue("select tel from [user_list] where uid=" + userId);
            }
            // The SMS text is the sms_verify template (ctype 9) with the code placeholder filled
            // in. resellerID is passed in extData, and the send result is returned unchanged.
            string cconfig = db.SingleColValue("select cconfig from [sys_config] where cname='sms_verify' and ctype=9");
            cconfig = cconfig.Replace("{＄verification_code}", code);
            NameValueCollection extData = new NameValueCollection();
            extData["resellerID"] = resellerId;
            return SiteHelper.sendMessages(false, userId, "0", "SMS Sender", cconfig, mobile, "104", "", false, db, extData);
        }

        private static string SendEmailVerificationCode(string code, MsSQL db, string userId, string email, string resellerId)
        {
            string sname = String.Empty;
            string cconfig = String.Empty;
            string cvalue = String.Empty;
            // The subject, body, sender name and HTML flag come from the mail_verify row; if that
            // row is missing, all of them stay empty.
            SqlDataReader drReader = db.ExecuteSqlRs("select sname,cvalue,cconfig from [sys_config] where cname='mail_verify' and ctype=9");
            if (drReader.Read()) { sname = drReader.GetString(0); cvalue = drReader.GetString(1); cconfig = drReader.GetString(2).Replace("{＄verification_code}", code); }
            drReader.Close();
            // The user_mail placeholder is filled in both the subject and the body, while the code
            // is filled in only in the body.
            sname = sname.Replace("{＄user_mail}", email);
            cconfig = cconfig.Replace("{＄user_mail}", email);
            NameValueCollection extData = new NameValueCollection();
            extData["resellerID"] = resellerId;
            return SiteHelper.sendMessages(false, userId, "0", sname, cconfig, email, "5", JSON.GetValue(cvalue, "sendername"), JSON.GetValue(cvalue, "ishtml") == "1", db, extData);
        }

        /// <summary>
        /// Collects a comma-led list of column assignments and runs one update on uid; non-admin
        /// callers must also supply the current password. Returns "0" or "-1|message".
        /// </summary>
        private static string UpdateUserProfile(NameValueCollection data)
        {
            bool isAdmin = data["isadmin"] == "true";
            string uid = (!Common.IsNum(data["uid"]) ? "0" : data["uid"]),
                   ps = Common.ConvertString(data["ps"]), ps1 = Common.ConvertString(data["ps1"]), ps2 = Common.ConvertString(data["ps2"]),
                   name = Common.ConvertString(data["name"]), email = Common.ConvertString(data["email"]), tel = (!Common.IsNum(data["tel"]) ? "0" : data["tel"]), qq = (!Common.IsNum(data["qq"]) ? "0" : data["qq"]);
            // Names are cut to 50 characters, and a blank name leaves the column unchanged.
            if (name.Length > 50) { name = name.Substring(0, 50); }
            string otherQuery = string.Empty;
            if (name != string.Empty) { otherQuery += ",name='" + EscapeSql(name) + "'"; }
            // A password change starts when either new field is filled in. Both entries need at
            // least 6 characters and must match.
            if (ps1 !="" || ps2 !="")
            {
                if (ps1.Length < 6 || ps2.Length < 6)
                {
                    return "-1|Invalid password length";
                }
                if (ps1 != ps2)
                {
                    return "-1|Password does not match";
                }
                otherQuery += ",upass='" + encryptor.MD5(ps1, passwordSalt) + "'";
            }
            // A non-empty email must be valid. It is cut to 255 characters and checked below
            // against other accounts.
            if (email != string.Empty)
            {
                if (!Common.IsEmail(email))
                {
                    return "-1|Invalid email";
                }
                if (email.Length > 255)
                {
                    email = email.Substring(0, 255);
                }
                otherQuery += ",umail='" + EscapeSql(email) + "'";
            }
            // tel and qq are numeric by construction, so they are written unquoted; a value of "0"
            // leaves the column unchanged.
            if (tel != "0")
            {
                if (!SiteHelper.isMPNumber(tel))
                {
                    return "-1|Invalid phone number";
                }
                otherQuery += ",tel=" + tel;
            }
            if (qq != "0")
            {
                otherQuery += ",qq=" + qq;
            }

            string uExtSetting = SiteHelper.readConfig("user_extfield_setting");
            // Extra fields run from extfield1 to extfield(count-1): with a count of 4, extfield1
            // to extfield3 are considered. Read-only fields and fields absent from data are
            // skipped. A required field left empty stops a non-admin save, and values are cut to
            // 255 characters.
            for (int i = 1; i < SiteHelper.userExtFieldsCount; i++)
            {
                string tname = "extfield" + i.ToString();
                if (JSON.GetValue(uExtSetting, "readonly_" + i.ToString()) == "1" || data[tname] == null)
                {
                    continue;
                }
                data[tname] = Common.ConvertString(data[tname]);
                if (JSON.GetValue(uExtSetting, "required_" + i.ToString()) == "1" && data[tname] == "" && !isAdmin)
                {
                    return "-1|" + i.ToString() + ".Can not be empty";
                }
                if (data[tname].Length > 255) { data[tname] = data[tname].Substring(0, 255); }
                otherQuery += "," + tname + "='" + EscapeSql(data[tname]) + "'";
            }
            // The original password is hashed the same way as new ones, and for non-admins it is
            // compared with upass.
            ps = encryptor.MD5(ps, passwordSalt);
            MsSQL mCnn = new MsSQL(SiteHelper.mCode());
            mCnn.OpenConnection(SiteHelper.connString());
            if (!isAdmin)
            {
                string storedPassword = mCnn.SingleColValue("select upass from [user_list] where uid=" + uid);
                if (storedPassword != ps || ps.Length < 6)
                {
                    mCnn.CloseConnection();
                    return "-1|Invalid original password";
                }
            }
            // An email already held by another account is refused before anything is written.
            if (email != string.Empty && mCnn.SingleColValue("select uid from [user_list] where uid<>" + uid + " and umail='" + EscapeSql(email) + "'") != null)
            {
                mCnn.CloseConnection();
                return "-1|Email exists";
            }
            // The leading comma is dropped, so ",name='abc',qq=123" becomes "update [user_list]
            // set name='abc',qq=123 where uid=<uid>". When nothing changed, no update runs.
            if (otherQuery != string.Empty)
            {
                otherQuery = otherQuery.Substring(1);
                otherQuery = "update [user_list] set " + otherQuery + " where uid=" + uid;
                mCnn.ExecuteSql(otherQuery);
            }
            mCnn.CloseConnection();
            return "0";
        }

        private static string ProcessUserAccountPage(string command, NameValueCollection query, NameValueCollection form)
        {
            // All work in this method applies to the signed-in user.
            string uid = SiteHelper.getUCS("uss", 1);
            StringBuilder myinfoTemplate = null;
            string action = query["at"];
            MsSQL mCnn = new MsSQL(SiteHelper.mCode());
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                // Passwords are lower-cased before hashing, as in the sub-user editor, so saved
                // and checked hashes are built from the same case.
                string ps = Common.ConvertString(form["ps"]).ToLower(),
                        ps1 = Common.ConvertString(form["ps1"]).ToLower(),
                        ps2 = Common.ConvertString(form["ps2"]).ToLower(),
                        name = Common.ConvertString(form["name"]),
                        qq = (Common.IsNum(form["qq"]) ? long.Parse(form["qq"]).ToString() : "0");
                NameValueCollection otherData = new NameValueCollection();
                otherData["uid"] = uid;
                otherData["ps"] = ps;
                otherData["ps1"] = ps1;
                otherData["ps2"] = ps2;
                otherData["name"] = name;
                otherData["qq"] = qq;
                otherData["isadmin"] = "false";
                // Extra fields are passed on as posted. A field absent from the form arrives as
                // null, and UpdateUserProfile skips it.
                for (int j = 1; j < SiteHelper.userExtFieldsCount; j++)
                {
                    string tname = "extfield" + j.ToString();
                    otherData[tname] = form[tname];
                }
                Common.responseMsg(UpdateUserProfile(otherData));
            }
            else
            {
                // Confirming a new email needs the code that was sent to it under verifycontact.
                // Only the typed codes are upper-cased before the comparison.
                if (action == "mailverify")
                {
                    string nemail = Common.ConvertString(query["email"]), ovcode = Common.ConvertString(query["ovcode"]).ToUpper(), nvcode = Common.ConvertString(query["nvcode"]).ToUpper();
                    if (!Common.IsEmail(nemail)) { SiteHelper.responseMsg("Invalid email", true); }
                    string keyTemplate = "is_vcode_email_$vAction_", sessionKey = keyTemplate.Replace("$vAction", "verifycontact") + encryptor.MD5(nemail, SiteHelper.enkey).Substring(8, 16), vCode = HttpContext.Current.Session[sessionKey] == null ? "" : HttpContext.Current.Session[sessionKey].ToString();
                    if (nvcode == "" || vCode == "" || nvcode != vCode) { SiteHelper.responseMsg("Invalid new email vCode", true); }
                    mCnn.OpenConnection(SiteHelper.connString());
                    string cemail = string.Empty, cuconfig = string.Empty;
                    SqlDataReader drReader = mCnn.ExecuteSqlRs("select umail,uconfig from [user_list] where uid=" + uid);
                    if (drReader.Read()) { cemail = drReader.GetString(0); cuconfig = drReader.GetString(1); }
                    drReader.Close();
                    string mailverified = JSON.GetValue(cuconfig, "mail_verified");
                    if (mailverified == "") { mailverified = "0"; }
                    // If the current email was verified, the code sent to that address under
                    // editcontact is also required.
                    if (mailverified == "1")
                    {
                        sessionKey = keyTemplate.Replace("$vAction", "editcontact") + encryptor.MD5(cemail, SiteHelper.enkey).Substring(8, 16);
                        vCode = HttpContext.Current.Session[sessionKey] == null ? "" : HttpContext.Current.Session[sessionKey].ToString();
                        if (ovcode == "" || vCode == "" || ovcode != vCode) { SiteHelper.responseMsg("Invalid original email vCode", true, mCnn); }
                    }
                    // Other uconfig keys are kept; only mail_verified is set, and umail becomes
                    // the new address.
                    Hashtable htCfg = new Hashtable();
                    if (cuconfig != string.Empty) { htCfg = (Hashtable)JSON.Deserialize(cuconfig); }
                    htCfg["mail_verified"] = "1";
                    mCnn.ExecuteSql("update [user_list] set umail='" + EscapeSql(nemail) + "',uconfig='" + JSON.Serialize(htCfg) + "' where uid=" + uid);
                    mCnn.CloseConnection();
                    Common.responseMsg("0");
                }
                else if (action == "mobileverify")
                {
                    // Mobile confirmation follows the email steps, with tel read as a number and
                    // the key built from its digits.
                    string nmobile = Common.ConvertString(query["mobile"]), ovcode = Common.ConvertString(query["ovcode"]).ToUpper(), nvcode = Common.ConvertString(query["nvcode"]).ToUpper();
                    if (!SiteHelper.isMPNumber(nmobile)) { SiteHelper.responseMsg("Invalid mobile", true); }
                    string keyTemplate = "is_vcode_sms_$vAction_", sessionKey = keyTemplate.Replace("$vAction", "verifycontact") + encryptor.MD5(nmobile, SiteHelper.enkey).Substring(8, 16), vCode = HttpContext.Current.Session[sessionKey] == null ? "" : HttpContext.Current.Session[sessionKey].ToString();
                    if (nvcode == "" || vCode == "" || nvcode != vCode) { SiteHelper.responseMsg("Invalid new mobile vCode", true); }
                    mCnn.OpenConnection(SiteHelper.connString());
                    string ctel = string.Empty, cuconfig = string.Empty;
                    SqlDataReader drReader = mCnn.ExecuteSqlRs("select tel,uconfig from [user_list] where uid=" + uid);
                    if (drReader.Read()) { ctel = drReader.GetInt64(0).ToString(); cuconfig = drReader.GetString(1); }
                    drReader.Close();
                    string mobileverified = JSON.GetValue(cuconfig, "mobile_verified");
                    if (mobileverified == "") { mobileverified = "0"; }
                    if (mobileverified == "1")
                    {
                        sessionKey = keyTemplate.Replace("$vAction", "editcontact") + encryptor.MD5(ctel, SiteHelper.enkey).Substring(8, 16);
                        vCode = HttpContext.Current.Session[sessionKey] == null ? "" : HttpContext.Current.Session[sessionKey].ToString();
                        if (ovcode == "" || vCode == "" || ovcode != vCode) { SiteHelper.responseMsg("Invalid original mobile vCode", true, mCnn); }
                    }
                    Hashtable htCfg = new Hashtable();
                    if (cuconfig != string.Empty) { htCfg = (Hashtable)JSON.Deserialize(cuconfig); }
                    htCfg["mobile_verified"] = "1";
                    mCnn.ExecuteSql("update [user_list] set tel=" + nmobile + ",uconfig='" + JSON.Serialize(htCfg) + "' where uid=" + uid);
                    mCnn.CloseConnection();
                    Common.responseMsg("0");
                }
                else if (action == "mapi")
                {
                    // mapi manages the API key: enable and generate make a new key, disable clears
                    // it, send keeps the current key so it can be mailed again, and anything else
                    // does nothing.
                    string ac = query["ac"];
                    string apikey = string.Empty, sql = string.Empty;
                    mCnn.OpenConnection(SiteHelper.connString());
                    SqlDataReader drReader = mCnn.ExecuteSqlRs("select apikey,uconfig from [user_list] where uid=" + uid);
                    drReader.Read();
                    apikey = drReader.GetString(0);
                    string uconfig = drReader.GetString(1);
                    drReader.Close();
                    switch (ac)
                    {
                        case "enable":
                        case "generate":
                            // Sixteen random bytes give a 32-character lower-case hex key.
                            byte[] keyBytes = new byte[16];
                            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) { rng.GetBytes(keyBytes); }
                            apikey = BitConverter.ToString(keyBytes).Replace("-", "").ToLower();
                            sql = "update [user_list] set apikey='" + apikey + "' where uid=" + uid + ";";
                            break;
                        case "disable":
                            apikey = "";
                            sql = "update [user_list] set apikey='' where uid=" + uid;
                            break;
                        case "send":
                            break;
                        default:
                            apikey = "";
                            break;
                    }
                    string responseMsg = "0|0";
                    // A non-empty key is mailed and the reply is "0|1"; otherwise the reply is
                    // "0|0". Mailing requires a verified email.
                    if (apikey != "")
                    {
                        string mailVerified = JSON.GetValue(uconfig, "mail_verified");
                        if (mailVerified != "1")
                        {
                            mCnn.CloseConnection();
                            Common.responseMsg("-1|Email is not verified");
                        }
                        string mailSubject = string.Empty, mailBody = string.Empty, mailOptions = string.Empty;
                        drReader = mCnn.ExecuteSqlRs("select sname,cvalue,cconfig from [sys_config] where cname='mail_apikey' and ctype=9");
                        if (drReader.Read()) { mailSubject = drReader.GetString(0); mailOptions = drReader.GetString(1); mailBody = drReader.GetString(2); }
                        drReader.Close();
                        // With its first argument set to true, the return value of sendMessages is
                        // appended to the batch and runs together with the key update.
                        sql += SiteHelper.sendMessages(true, uid, "0", mailSubject, mailBody.Replace("{＄apikey}", apikey), "", "3", JSON.GetValue(mailOptions, "sendername"), JSON.GetValue(mailOptions, "ishtml") == "1");
                        responseMsg = "0|1";
                    }
                    if (sql != string.Empty)
                    {
                        mCnn.ExecuteSql(sql);
                    }
                    mCnn.CloseConnection();
                    Common.responseMsg(responseMsg);
                }
                // Renders the profile page.
                myinfoTemplate = new StringBuilder(SiteHelper.readTP("user", "userinfo"));
                mCnn.OpenConnection(SiteHelper.connString());
                string utype = string.Empty, rcid = "0", suid = "0", apiconfig = string.Empty;
                SqlDataReader userReader = mCnn.ExecuteSqlRs("select utype,apikey,reseller,sutype from [user_list] where uid=" + uid);
                if (userReader.Read()) { utype = userReader.GetInt32(0).ToString(); apiconfig = userReader.GetString(1); rcid = userReader.GetInt32(2).ToString(); suid = userReader.GetInt32(3).ToString(); }
                userReader.Close();
                // Only whether a key exists reaches the page, as 1 or 0.
                if (apiconfig != "") { apiconfig = "1"; } else { apiconfig = "0"; }
                string gname;
                // A sub-user with a group shows the group name from the reseller's rctype 4 JSON;
                // everyone else shows their user type's tname.
                if (rcid != "0" && suid != "0")
                {
                    suid = mCnn.SingleColValue("select rcvalue from [reseller_config] where rcid=" + suid + " and uid=" + rcid + " and rctype=4");
                    gname = JSON.GetValue(suid, "gname");
                }
                else
                {
                    gname = mCnn.SingleColValue("select tname from [utype_list] where utype=" + utype);
                }
                utype = Ajax.getAjax("user", uid, false, false, false, "", "", "", mCnn);
                // Slashes are escaped so that the user data can sit inside a script block without
                // a "</" ending it.
                utype = utype.Replace("/", "\\/");
                string accessControl = SiteHelper.readConfig("access_control");
                // The extra-field settings, the user data, the group name, the API flag and the
                // three verification switches from access_control fill the template.
                myinfoTemplate.Replace("{$eldadex_ufsetting}", SiteHelper.readConfig("user_extfield_setting")).Replace("{$eldadex_ufcount}", SiteHelper.userExtFieldsCount.ToString()).Replace("{$eldadex_userinfo}", utype).Replace("{$eldadex_tname}", gname).Replace("{$eldadex_apiEnabled}", apiconfig).Replace("{$eldadex_verification_sms}", JSON.GetValue(accessControl, "verification_sms")).Replace("{$eldadex_verification_email}", JSON.GetValue(accessControl, "verification_email")).Replace("{$eldadex_verification_manual}", JSON.GetValue(accessControl, "verification_manual"));
                mCnn.CloseConnection();
            }
            // myinfoTemplate is set only on the GET rendering path.
            return myinfoTemplate.ToString();
        }
    }
}
