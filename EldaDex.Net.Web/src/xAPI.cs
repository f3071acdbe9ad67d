/*
 * Serves two HTTP entry points: a query-string endpoint whose result is written out through
 * Common.responseMsg, and a form-posted API whose string result is returned to its caller. The API
 * first authenticates the caller, either from configuration or from the user_list and utype_list
 * rows. It then gives the caller an identity of system, user or reseller and dispatches the action
 * to a handler. Handlers share conventions: numeric inputs are normalized with IsNum and int.Parse
 * to a default, non-system callers are narrowed to their own id or to users whose reseller column
 * equals theirs, and errors come back as "-1|message". Most handlers open their own MsSQL
 * connection and close it before returning or before handing work to xService, xUser or xModules.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web {
	public class xAPI {
		/// <summary>
		/// Static key passed as the second argument to every Enc.MD5 call here: the single sign-on
		/// token check, password hashing in userLogin and the signature on issued cookies. Changing
		/// it invalidates all three at once.
		/// </summary>
		private static string key = SiteHelper.enkey;
		/// <summary>
		/// One Encryption instance shared by all requests in the application domain, built once
		/// from SiteHelper.mCode().
		/// </summary>
		private static Encryption Enc = new Encryption(SiteHelper.mCode());

		/// <summary>
		/// Public entry for the query-string endpoint; the handler writes the response itself and
		/// returns nothing.
		/// </summary>
		public static void jsapi() {
			Action();
		}
		/// <summary>
		/// Chooses the handler from the "action" query parameter only. A missing or unknown action
		/// leaves iRet empty, and that empty string is still sent through Common.responseMsg.
		/// </summary>
		private static void Action() {
			NameValueCollection get = HttpContext.Current.Request.QueryString;
			NameValueCollection post = HttpContext.Current.Request.Form;
			string action = get["action"];
			string iRet = string.Empty;
			switch (action) {
				case "getreferral":
					iRet = getReferral();
					break;
				case "login":
					iRet = ssoLogin(get);
					break;
				case "productgroup":
					iRet = getProductGroup(get);
					break;
				case "product":
					iRet = getProduct(get);
					break;
				case "domain":
					iRet = SearchDomain(get);
					break;
				case "update":
					iRet = getArticle(get);
					break;
			}
			Common.responseMsg(iRet);
		}

		#region JS调用API方法
		/// <summary>
		/// Forwards a domain availability check to the external host service, authenticating with
		/// the clientid and hostkey config values. The raw response body is returned unchanged, so
		/// its format is whatever that service sends.
		/// </summary>
		private static string SearchDomain(NameValueCollection get) {
			string iRet = string.Empty;
			string url = "http://api.domainhost.example/domain";
			Networks nets = new Networks(SiteHelper.mCode());
			NameValueCollection postData = new NameValueCollection();
			postData["userid"] = SiteHelper.readConfig("clientid");
			postData["apikey"] = SiteHelper.readConfig("hostkey");
			postData["action"] = "check";
			postData["domain"] = get["domain"];
			iRet = nets.PostData(url, postData, "utf-8");
			postData.Clear();
			return iRet;
		}
		private static string getReferral() {
			// Emits two JavaScript variable declarations from the referral and reseller cookies,
			// for example "var Referral='';\r\nvar Reseller='';" when neither cookie exists.
			// JavaScriptStringEncode escapes quotes so a cookie value cannot close the
			// single-quoted literal.
			string iRet = "var Referral='" + HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.Cookies["referral"] == null ? "" : HttpContext.Current.Request.Cookies["referral"].Value) + "';\r\n";
			iRet += "var Reseller='" + HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.Cookies["reseller"] == null ? "" : HttpContext.Current.Request.Cookies["reseller"].Value) + "';";
			return iRet;
		}
		/// <summary>
		/// Expects u as "token|signature" with an optional "|name". Returns the script "var
		/// result=0;" on success and "var result=-1;" otherwise.
		/// </summary>
		private static string ssoLogin(NameValueCollection get) {
			string iRet = "-1";
			// Split always yields at least one element, so arr[0] exists even when u is missing;
			// the Length check below covers the missing signature.
			string[] arr = (get["u"] != null ? get["u"] : "").Split('|');
			// A '+' in a query string decodes to a space, so this restores '+' characters in the
			// token before it is hashed and stored.
			arr[0] = arr[0].Replace(" ", "+");
			// The signature must equal Enc.MD5(token, key) with the shared static key; only then
			// are the cookies set.
			if (arr.Length > 1 && Enc.MD5(arr[0], key) == arr[1]) {
				// The P3P compact policy header lets older Internet Explorer accept these cookies
				// when the page is loaded in a third-party frame.
				HttpContext.Current.Response.AddHeader("P3P", "CP=CAO PSA OUR");
				HttpContext.Current.Response.Cookies["uss"].Value = arr[0];
				if (arr.Length > 2) {
					HttpContext.Current.Response.Cookies["uname"].Value = arr[2];
				}
				iRet = "0";
			}
			return "var result=" + iRet + ";";
		}
		private static string getProductGroup(NameValueCollection get) {
			// int.Parse round-trips the value, so "007" becomes "7". With both id and type absent
			// or non-numeric, an empty string is returned and no connection is opened.
			string ssid = Common.IsNum(get["id"]) ? int.Parse(get["id"]).ToString() : "0";
			string stype = Common.IsNum(get["type"]) ? int.Parse(get["type"]).ToString() : "0";
			string iRet;
			if (ssid == "0" && stype == "0") {
				iRet = "";
			} else {
				string rs = string.Empty;
				MsSQL DB = new MsSQL(SiteHelper.mCode());
				DB.OpenConnection(SiteHelper.connString());
				rs = Ajax.getAjax("pglist", "0", false, false, false, ssid, stype, "", DB);
				DB.CloseConnection();
				iRet = rs;
			}
			return iRet;
		}
		private static string getProduct(NameValueCollection get) {
			// The id defaults to -1, unlike groupid's 0, so the "nothing requested" test below
			// needs both defaults at once.
			string ssid = Common.IsNum(get["id"]) ? int.Parse(get["id"]).ToString() : "-1";
			string pgid = Common.IsNum(get["groupid"]) ? int.Parse(get["groupid"]).ToString() : "0";
			string number = get["number"] == null ? "all" : Common.ConvertString(get["number"]);
			string iRet;
			if (ssid == "-1" && pgid == "0") {
				iRet = "";
			} else {
				string rs = string.Empty;
				MsSQL DB = new MsSQL(SiteHelper.mCode());
				DB.OpenConnection(SiteHelper.connString());

				// Asking for a single product overrides any caller-supplied number with "ncstock".
				if (ssid != "-1") {
					number = "ncstock";
				}
				rs = Ajax.getAjax("product", "0", false, false, false, ssid, pgid, number, DB);
				DB.CloseConnection();
				iRet = rs;
			}
			return iRet;
		}
		private static string getArticle(NameValueCollection get) {
			// Only dt=news does anything: it increments nclick and returns the new count. Any
			// other dt opens and closes a connection and returns an empty string.
			string dtNid = Common.IsNum(get["id"]) ? int.Parse(get["id"]).ToString() : "0";
			string iRet;
			if (dtNid == "0") {
				iRet = "";
			} else {
				string dtType = Common.ConvertString(get["dt"]);
				string rs = string.Empty;
				MsSQL DB = new MsSQL(SiteHelper.mCode());
				DB.OpenConnection(SiteHelper.connString());
				if (dtType == "news") {
					DB.ExecuteSql("update [news_list] set nclick=nclick+1 where nid=" + dtNid);
					rs = DB.SingleColValue("select nclick from [news_list] where nid=" + dtNid);
				}
				DB.CloseConnection();
				iRet = rs;
			}
			return iRet;
		}
		#endregion

		#region 接口调用
		/// <summary>
		/// Public entry for the form API; unlike jsapi it returns the result string for the caller
		/// to write.
		/// </summary>
		public static string HandleApi() {
			return callAPI();
		}
		/// <summary>
		/// Authenticates the caller, then dispatches. Authentication compares api_username against
		/// the config hostkey (system) or the user's uname, and api_key against the config apikey
		/// or the user's stored apikey.
		/// </summary>
		private static string callAPI() {
			NameValueCollection post = HttpContext.Current.Request.Form;
			string actionResult = "0";

			string identity = post["identity"] == null ? "" : post["identity"];
			string api_username = Common.ConvertString(post["api_username"]);
			// Normalized to "0" when not numeric; handlers use this caller id for ownership
			// checks.
			string userID = Common.IsNum(post["userid"]) ? int.Parse(post["userid"]).ToString() : "0";
			string api_key = Common.ConvertString(post["api_key"]);
			string apiAction = Common.ConvertString(post["action"]).ToLower();

			string hostkey = string.Empty;
			string userkey = string.Empty;
			string utype = "0";
			string reseller = "0";
			Hashtable groupConfig = new Hashtable();

			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());
			// Only the literal identity "system" takes this branch; groupConfig["api"] is set to
			// "0" so the permission check below passes.
			if (identity == "system") {
				hostkey = SiteHelper.readConfig("hostkey");
				userkey = SiteHelper.readConfig("apikey");
				groupConfig["api"] = "0";
			} else {
				// Any other identity value, including a posted "reseller", is reset to "user";
				// reseller status is granted only by the group type below.
				identity = "user";
				SqlDataReader rs = DB.ExecuteSqlRs("select uname,utype,apikey from [user_list] where uid=" + userID);
				if (rs.Read()) {
					hostkey = rs.GetString(0);
					utype = rs.GetInt32(1).ToString();
					userkey = rs.GetString(2);
				}
				rs.Close();
				// The group row is read only when the user was found, because hostkey holds the
				// uname and stays empty for an unknown uid.
				if (hostkey != string.Empty) {
					rs = DB.ExecuteSqlRs("select uttype,utconfig from [utype_list] where utype=" + utype);
					if (rs.Read()) {
						reseller = rs.GetInt32(0).ToString();
						// utconfig holds the group settings as JSON; its "api" entry of "-1"
						// revokes API access for the whole group.
						groupConfig = (Hashtable)JSON.Deserialize(rs.GetString(1));
					}
					rs.Close();
					// A group type (uttype) of 1 promotes the caller to reseller, which widens
					// what the handlers allow on the caller's own clients.
					if (reseller == "1") {
						identity = "reseller";
					}
				}
			}
			DB.CloseConnection();

			string iRet;
			// Checks run in a fixed order so the first failing reason is reported: unknown user,
			// group lacks API rights, empty apikey, then credential mismatch.
			if (hostkey == string.Empty) {
				iRet = "-1|Identity name is empty";
			} else if (Convert.ToString(groupConfig["api"]) == "-1") {
				iRet = "-1|No permission to use the API";
			} else if (userkey == "") {
				iRet = "-1|API disabled";
			} else if (api_username != hostkey || api_key != userkey) {
				iRet = "-1|Authentication failed";
			} else {
				// Membership test on a pipe-delimited list; wrapping the action in pipes stops
				// partial matches such as "service" matching inside "add_service". An action found
				// in no list leaves actionResult at "0".
				if ("|add_service|upgrade_service|renew_service|del_service|service_list|get_service|".IndexOf("|" + apiAction + "|") > -1) {
					//开通服务--升级服务--续费服务--退款服务--服务列表--获取服务信息
					switch (apiAction) {
						case "add_service":
							actionResult = createService(identity, userID, post);
							break;
						case "upgrade_service":
							actionResult = upgrade(identity, userID, post);
							break;
						case "renew_service":
							actionResult = renew(identity, userID, post);
							break;
						case "del_service":
							actionResult = cancelService(identity, userID, post);
							break;
						case "service_list":
							actionResult = getService(identity, userID, post);
							break;
						case "get_service":
							actionResult = getAServiceInfo(identity, userID, post);
							break;
					}
				} else if ("|user_add|get_user_info|set_user_info|del_user|user_login|user_field|deposit|upgrade_user_group|get_pay_log|".IndexOf("|" + apiAction + "|") > -1) {
					//添加会员-获取会员信息-修改会员信息-删除会员-会员登陆-会员扩展信息-充值-会员升级-充值记录
					switch (apiAction) {
						case "user_add":
							actionResult = addUser(identity, userID, post);
							break;
						case "set_user_info":
							actionResult = changeUser(identity, userID, post);
							break;
						case "del_user":
							actionResult = delUser(identity, userID, post);
							break;
						case "get_user_info":
							actionResult = getUser(identity, userID, post);
							break;
						case "user_login":
							actionResult = userLogin(identity, userID, hostkey, post);
							break;
						case "deposit":
							actionResult = userDeposit(identity, userID, post);
							break;
						case "upgrade_user_group":
							actionResult = changeUserGroup(identity, userID, post);
							break;
						case "user_field":
							actionResult = manageUserField(identity, userID, post);
							break;
						case "get_pay_log":
							actionResult = getPayLog(identity, userID, post);
							break;
					}
				} else if ("|sms|send_verification_code|get_system_config|".IndexOf("|" + apiAction + "|") > -1) {
					//发送短信-获取系统参数
					checkAPIAuth(identity);
					switch (apiAction) {
						case "sms":
							actionResult = sendSMS(post);
							break;
						case "send_verification_code":
							actionResult = sendVerificationCode(userID, post);
							break;
						case "get_system_config":
							actionResult = getSysConfig(post);
							break;
					}
				}
				iRet = actionResult;
			}
			return iRet;
		}
		//获取服务信息
		private static string getService(string identity, string userID, NameValueCollection post) {
			// Lists services by one of three keys: serviceid beats ssid, which beats the owner
			// uid. For non-system callers the key is later forced back to a uid.
			string iRet = string.Empty;
			string suid = Common.IsNum(post["suid"]) ? int.Parse(post["suid"]).ToString() : "0";
			if (identity == "user") {
				suid = userID;
			}
			string stype = Common.IsNum(post["type"]) ? int.Parse(post["type"]).ToString() : "1";
			string serviceid = Common.IsNum(post["serviceid"]) ? int.Parse(post["serviceid"]).ToString() : "0";
			string ssid = Common.IsNum(post["ssid"]) ? int.Parse(post["ssid"]).ToString() : "0";
			string ssValue = suid;
			string ssType = "uid";
			if (serviceid != "0") {
				ssValue = serviceid;
				ssType = "serviceid";
			} else if (ssid != "0") {
				ssValue = ssid;
				ssType = "ssid";
			}

			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());

			string rs_resell = DB.SingleColValue("select reseller from [user_list] where uid=" + suid);
			// A missing user is an error only when a suid was given; a system caller with suid "0"
			// continues.
			if (rs_resell==null && suid!="0") {
				DB.CloseConnection();
				iRet = "-1|User does not exist";
				return iRet;
			}
			if (identity != "system") {
				// A reseller acting on another user must be that user's reseller. Example:
				// reseller 12 with suid 40 passes only when user 40 has reseller=12. All other
				// non-system callers are pinned to their own uid.
				if (identity == "reseller" && suid != userID) {
					if (userID != rs_resell) {
						DB.CloseConnection();
						iRet = "-1|No permission to control current user";
						return iRet;
					}
				} else {
					suid = userID;
				}
				ssValue = suid;
				ssType = "uid";
			}
			string rs = Ajax.getAjax("service", userID, false, true, false, ssValue, stype, ssType, DB);
			DB.CloseConnection();

			iRet = rs;
			return iRet;
		}
		//获取服务
		private static string getAServiceInfo(string identity, string userID, NameValueCollection post) {
			// Returns one service by sid. System may read any service, a reseller may read its own
			// or its clients' services, and a user may read only their own.
			string iRet = string.Empty;
			string serviceid = Common.IsNum(post["serviceid"]) ? int.Parse(post["serviceid"]).ToString() : "0";
			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());

			string suid = "0";
			string stype = "0";
			string ssid = "0";
			SqlDataReader rs_ = DB.ExecuteSqlRs("select uid,stype,ssid from [service_list] where sid=" + serviceid);
			if (rs_.Read()) {
				suid = rs_.GetInt32(0).ToString();
				stype = rs_.GetInt32(1).ToString();
				ssid = rs_.GetInt32(2).ToString();
			}
			rs_.Close();
			// Read failure leaves suid at "0", which doubles as the "service not found" signal.
			if (suid == "0") {
				DB.CloseConnection();
				iRet = "-1|Service does not exist";
				return iRet;
			}
			string rs_resell = DB.SingleColValue("select reseller from [user_list] where uid=" + suid);
			if (rs_resell == null) {
				DB.CloseConnection();
				iRet = "-1|User does not exist";
				return iRet;
			}
			if (identity != "system") {
				if (identity == "reseller" && suid != userID) {
					if (userID != rs_resell) {
						DB.CloseConnection();
						iRet = "-1|No permission to control current user";
						return iRet;
					}
				} else {
					if (suid != userID) {
						DB.CloseConnection();
						iRet = "-1|No permission to control current service";
						return iRet;
					}
				}
			}
			string rs = Ajax.getAjax("service", userID, false, true, false, serviceid, stype, "serviceid", DB);
			DB.CloseConnection();
			iRet = rs;
			return iRet;
		}
		//取消预付费服务
		private static string cancelService(string identity, string userID, NameValueCollection post) {
			// Locates the service by sid, or by the stype and ssid pair when serviceid is absent,
			// then deletes it through xService.
			string iRet;
			string serviceid = Common.IsNum(post["serviceid"]) ? int.Parse(post["serviceid"]).ToString() : "0";
			string ssid = Common.IsNum(post["ssid"]) ? int.Parse(post["ssid"]).ToString() : "0";
			string stype = Common.IsNum(post["type"]) ? int.Parse(post["type"]).ToString() : "1";

			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());
			string uid = string.Empty;
			string pid = "0";
			string status = "0";
			// With no serviceid the lookup falls back to type plus ssid, defaulting to type 1 and
			// ssid 0.
			SqlDataReader rs_ = DB.ExecuteSqlRs("select sid,uid,pid,stype,ssid,sstatus from [service_list] where " + (serviceid == "0" ? "stype=" + stype + " and ssid=" + ssid : "sid=" + serviceid));
			if (rs_.Read()) {
				serviceid = rs_.GetInt32(0).ToString();
				uid = rs_.GetInt32(1).ToString();
				pid= rs_.GetInt32(2).ToString();
				stype = rs_.GetInt32(3).ToString();
				ssid = rs_.GetInt32(4).ToString();
				status = rs_.GetInt32(5).ToString();
			}
			rs_.Close();
			if (uid == string.Empty) {
				DB.CloseConnection();
				iRet = "-1|ServiceID not found";
				return iRet;
			}
			// For a reseller acting on a client's service, uid is swapped for that client's
			// reseller so the comparison below checks the reseller instead of the owner.
			if (identity == "reseller" && userID!=uid) {
				uid = DB.SingleColValue("select reseller from [user_list] where uid=" + uid);
			}
			if (identity != "system") {
				// Non-system callers are also refused when sstatus is 1 or 2, whatever the
				// ownership.
				if (userID != uid||status=="1"||status=="2") {
					DB.CloseConnection();
					iRet = "-1|No permission to access current service";
					return iRet;
				}
			}

			NameValueCollection postData = new NameValueCollection();
			// returnBalance asks the delete action to include the balance in its result.
			postData["returnBalance"] = "1";//执行后返回余额
			postData["logDes"] = "API Remove service["+ serviceid + "]";
			postData["serviceid"] = serviceid;
			DB.CloseConnection();
			string rs = xService.Action("del", postData);
			// xService reports some errors with "-3|"; they are rewritten to the API's single
			// "-1|" error code.
			if (rs.StartsWith("-3|")) {
				rs = "-1|" + rs.Substring(3);
			}
			iRet = rs;
			return iRet;
		}
		//创建服务
		private static string createService(string identity, string suid, NameValueCollection post) {
			// Here suid is the caller's id and uid is the target owner, defaulting to the caller
			// when no suid is posted.
			string iRet;

			string pid = Common.IsNum(post["productid"]) ? int.Parse(post["productid"]).ToString() : "0";
			string uid = Common.IsNum(post["suid"]) ? int.Parse(post["suid"]).ToString() : "0";
			if (uid == "0") {
				uid = suid;
			}
			// Negative cycles become 1; zero is kept as posted.
			int cycle = Common.IsNum(post["cycle"]) ? int.Parse(post["cycle"]) : 1;
			if (cycle < 0) {
				cycle = 1;
			}
			string couponcode = Common.ConvertString(post["couponcode"]);
			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());
			if (identity != "system") {
				// For a reseller targeting another user, uid becomes that user's reseller, so the
				// check below passes only when the caller is the target's reseller. Any other
				// non-system caller is pinned to itself.
				if (identity == "reseller" && suid != uid) {
					uid = DB.SingleColValue("select reseller from [user_list] where uid=" + uid);
				} else {
					uid = suid;
				}
			}
			DB.CloseConnection();
			if (suid != uid && identity!="system") {
				iRet = "-1|No permission to control current user";
				return iRet;
			}

			NameValueCollection postData = new NameValueCollection();
			postData["uid"] = uid;
			postData["pid"]= pid;
			postData["cycle"] = cycle.ToString();
			postData["couponcode"] = couponcode;
			string rs = xService.Action("add", postData);
			// Failures from the add action lose their three-character prefix and gain "-1|".
			if (rs.StartsWith("-1")) {
				rs = "-1|" + rs.Substring(3);
			}
			iRet = rs;
			return iRet;
		}
		//续费服务
		private static string renew(string identity, string suid, NameValueCollection post) {
			// No owner lookup is made here; the caller id and reseller flag go to xService as uid
			// and isReseller, with isAdmin always "False".
			string serviceid = Common.IsNum(post["serviceid"]) ? int.Parse(post["serviceid"]).ToString() : "0";
			string cycle = Common.IsNum(post["cycle"]) ? int.Parse(post["cycle"]).ToString() : "1";
			string couponcode = Common.ConvertString(post["couponcode"]);
			NameValueCollection postData = new NameValueCollection();
			postData["uid"] = suid;
			postData["serviceid"] = serviceid;
			postData["cycle"] = cycle;
			postData["isAdmin"] = "False";
			postData["isReseller"] = identity == "reseller" ? "True" : "False";
			postData["couponcode"] = couponcode;

			string rs = xService.Action("renew", postData);
			if (rs.StartsWith("-1|")) {
				rs = "-1|" + rs.Substring(3);
			}
			return rs;
		}
		//升级服务
		private static string upgrade(string identity, string suid, NameValueCollection post) {
			// Runs the upgrade in two stages: the product's module builds the new service
			// configuration, then xService applies it.
			string serviceid = Common.IsNum(post["serviceid"]) ? int.Parse(post["serviceid"]).ToString() : "0";
			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());
			string uid = DB.SingleColValue("select uid from [service_list] where sid=" + serviceid);
			//服务所有者 或 代理商自己的会员
			if (uid == null || (uid != suid && (identity != "reseller" || suid != DB.SingleColValue("select reseller from [user_list] where uid=" + uid)))) {
				DB.CloseConnection();
				return "-1|Service not found";
			}
			string serviceData = Ajax.getAjax("service", uid, false, false, false, serviceid, "", "", DB);
			// The product id comes from the stored service JSON, not from the request.
			string pid = JSON.GetValue(serviceData, "pid");
			string productData = Ajax.getAjax("product", uid, false, false, false, pid, "ncstock", "", DB);
			//询问服务的产品模块 upgrade_service，参数同会员自己的升级
			NameValueCollection postData = new NameValueCollection();
			// Every posted field is copied first and the fixed keys are assigned after, so the
			// posted values cannot override action, operatorID or the loaded data. Inside this
			// loop the variable key hides the static key field.
			foreach (string key in post.AllKeys) {
				postData[key] = Common.ConvertString(post[key]);
			}
			postData["action"] = "upgrade_service";
			postData["operatorID"] = suid;
			postData["userID"] = uid;
			postData["userData"] = Ajax.getAjax("user", uid, false, false, false, "", "", "module", DB);
			postData["productID"] = pid;
			postData["moduleID"] = "0";
			postData["productType"] = DB.SingleColValue("select pgtype from [product_group] where pgid=" + JSON.GetValue(productData, "pgid"));
			postData["productData"] = productData;
			postData["serviceData"] = serviceData;
			postData["isAdmin"] = "False";
			postData["isReseller"] = identity == "reseller" ? "True" : "False";
			// The connection is closed before the module call, which does not use it.
			DB.CloseConnection();
			// The module is called only when SiteHelper.ntpIsMatch() reports the clock as
			// matching; otherwise a "-1|" message takes its place.
			string rs = SiteHelper.ntpIsMatch() ? xModules.Action("getModuleResponse", postData) : "-1|The system time does not match NTP";
			// A module reply without "-1|" is treated as the new service configuration and passed
			// on as serviceConfig.
			if (!rs.StartsWith("-1|")) {
				NameValueCollection upgradeData = new NameValueCollection();
				upgradeData["serviceID"] = serviceid;
				upgradeData["userID"] = uid;
				upgradeData["operatorID"] = suid;
				upgradeData["couponCode"] = Common.ConvertString(post["couponcode"]);
				upgradeData["productData"] = productData;
				upgradeData["serviceData"] = serviceData;
				upgradeData["serviceConfig"] = rs;
				rs = xService.Action("upgrade", upgradeData);
			}
			if (rs.StartsWith("-3|")) {
				rs = "-1|" + rs.Substring(3);
			}
			return rs;
		}
		//修改会员信息
		private static string changeUser(string identity, string userID, NameValueCollection post) {
			// A user may change only themselves, a reseller may change its clients, and system may
			// change anyone. Passwords are lowercased before forwarding.
			string suid = Common.IsNum(post["suid"]) ? int.Parse(post["suid"]).ToString() : "0";
			if (identity=="user") {
				suid = userID;
			}
			string ps = Common.ConvertString(post["ps"]).ToLower();
			string ps1 = Common.ConvertString(post["ps1"]).ToLower();
			string ps2 = Common.ConvertString(post["ps2"]).ToLower();
			string name = Common.ConvertString(post["name"]);
			string email = Common.ConvertString(post["email"]);
			// Phone and qq are parsed as long, so a non-numeric value becomes "0" rather than
			// being kept as text.
			string tel = Common.IsNum(post["tel"]) ? long.Parse(post["tel"]).ToString() : "0";
			string qq = Common.IsNum(post["qq"]) ? long.Parse(post["qq"]).ToString() : "0";
			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());
			// The reseller lookup doubles as the existence check: null means no such user.
			string rs_ = DB.SingleColValue("select reseller from [user_list] where uid=" + suid);

			DB.CloseConnection();
			if (rs_==null) {
				return "-1|User does not exist";
			}
			if (identity != "system") {
				if (identity == "reseller" && suid != userID) {
					if (userID != rs_) {
						return "-1|No permission to control current user";
					}
				} else {
					suid = userID;
				}
			}

			NameValueCollection postData = new NameValueCollection();
			postData["uid"] = suid;
			postData["ps"] = ps;
			postData["ps1"] = ps1;
			postData["ps2"] = ps2;
			postData["name"] = name;
			postData["email"] = email;
			postData["tel"] = tel;
			postData["qq"] = qq;
			// isadmin is always "true" here, because the caller's rights were already checked
			// above.
			postData["isadmin"] = "true";
			return xUser.Action("setuserinfo", postData);
		}
		//删除会员
		private static string delUser(string identity, string userID, NameValueCollection post) {
			// Uses parameterized queries through SiteHelper.queryValue; int.Parse cannot fail
			// because suid was already normalized to digits.
			string suid = Common.IsNum(post["suid"]) ? int.Parse(post["suid"]).ToString() : "0";
			if (identity=="user") {
				suid = userID;
			}
			string rs_ = SiteHelper.queryValue("select reseller from [user_list] where uid=@uid", new SqlParameter("@uid", int.Parse(suid)));
			if (rs_==null) {
				return "-1|User does not exist";
			}
			if (identity != "system") {
				if (identity == "reseller" && suid != userID) {
					if (userID != rs_) {
						return "-1|No permission to control current user";
					}
				} else {
					suid = userID;
				}
			}
			// A user who still owns any service is refused, as is one whose group type is 10.
			if (SiteHelper.queryValue("select sid from [service_list] where uid=@uid", new SqlParameter("@uid", int.Parse(suid))) != null) {
				return "-1|Services exist";
			}
			if (SiteHelper.queryValue("select uttype from [utype_list] where utype=(select utype from [user_list] where uid=@uid)", new SqlParameter("@uid", int.Parse(suid))) == "10") {
				return "-1|Can not delete administrator";
			}
			// One batch removes the user's logs, referral payments, payments, tickets, the user
			// row and custom fields together.
			SiteHelper.queryValue("delete from [log_list] where uid=@uid;delete from [referral_pay] where uid=@uid;delete from [pay_list] where uid=@uid;delete from [ticket_list] where uid=@uid;delete from [user_list] where uid=@uid;delete from [user_field] where uid=@uid;", new SqlParameter("@uid", int.Parse(suid)));
			// Marks the deleted uid in the WebCache under an is_banneduid_ key.
			SiteHelper.WebCache["is_banneduid_" + suid] = "yes";
			return "0";
		}
		//添加会员
		private static string addUser(string identity, string userID, NameValueCollection post) {
			// System only. The password is lowercased and sent as both ps1 and ps2. Unlike
			// changeUser, tel and qq keep their posted text.
			checkAPIAuth(identity);
			string username = Common.ConvertString(post["username"]);
			string name = Common.ConvertString(post["name"]);
			string password = Common.ConvertString(post["password"]).ToLower();
			string email = Common.ConvertString(post["email"]);
			string tel = Common.IsNum(post["tel"]) ? post["tel"] : "0";
			string qq = Common.IsNum(post["qq"]) ? post["qq"] : "0";
			string referral = Common.ConvertString(post["referral"]);
			// The registration IP defaults to the address of the API caller when reg_ip is not
			// posted.
			string regip = post["reg_ip"] == null ? HttpContext.Current.Request.UserHostAddress : Common.ConvertString(post["reg_ip"]);
			string reseller = Common.IsNum(post["reseller"]) ? Common.ConvertString(post["reseller"]) : "0";
			NameValueCollection postData = new NameValueCollection();
			postData["username"] = username;
			postData["name"] = name;
			postData["ps1"] = password;
			postData["ps2"] = password;
			postData["email"] = email;
			postData["tel"] = tel;
			postData["qq"] = qq;
			postData["referral"] = referral;
			postData["reseller"] = reseller;
			postData["reg_ip"]= regip;
			// Copies extfield1 through extfield(count-1); with userExtFieldsCount 5 that is
			// extfield1 to extfield4.
			for (int i = 1; i < SiteHelper.userExtFieldsCount; i++) {
				string strExtFields = "extfield" + i.ToString();
				postData[strExtFields] = post[strExtFields];
			}
			string rs = xUser.Action("adduser", postData);
			// On success the action returns "0|userid|userVerification|loginVerification", which
			// is rebuilt here as JSON; any other result is returned as is.
			if (rs.StartsWith("0|")) {
				postData = new NameValueCollection();
				string[] rsParts = rs.Split('|');
				postData["userid"] = rsParts[1];
				postData["username"] = username;
				postData["user_verification"] = rsParts[2];
				postData["login_verification"] = rsParts[3];
				rs = JSON.Serialize(postData);
			}
			postData.Clear();
			return rs;
		}
		//获取会员信息
		private static string getUser(string identity, string userID, NameValueCollection post) {
			// Reads user details. A missing suid means the caller; a reseller may read only users
			// whose reseller column equals its own id.
			string iRet = string.Empty;
			string suid = Common.IsNum(post["suid"]) ? int.Parse(post["suid"]).ToString() : "0";
			if (suid=="0") {
				suid = userID;
			}
			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());
			bool isSystem = true;
			string wtype = "";
			if (identity != "system") {
				isSystem = false;
				if (identity == "reseller" && suid != userID) {
					if (DB.SingleColValue("select uid from [user_list] where uid="+ suid +" and reseller=" + userID + ";") == null) {
						DB.CloseConnection();
						iRet = "-1|No permission to control current user";
						return iRet;
					}
					wtype = "reseller";
				} else {
					suid = userID;
				}
			}
			// isSystem and wtype tell getAjax whether it is serving a system caller or a reseller
			// viewing a client.
			string rs = Ajax.getAjax("user",userID, false, isSystem, false, suid, "", wtype, DB);
			DB.CloseConnection();
			iRet = rs;
			return iRet;
		}
		//会员充值
		private static string userDeposit(string identity, string userID, NameValueCollection post) {
			// Only system and reseller identities may deposit. uid is the payer and suid the
			// recipient, and a non-numeric amount becomes 0.
			string suid = Common.IsNum(post["suid"]) ? int.Parse(post["suid"]).ToString() : "0";
			double amount = Common.IsNum(post["amount"]) ? double.Parse(post["amount"]) : 0d;
			NameValueCollection postData = new NameValueCollection();
			postData["amount"] = amount.ToString();
			postData["uid"] = userID;
			postData["suid"] = suid;
			postData["log_transfer"] = "Deposit to user [" + suid + "]";
			postData["log_deposit"] = "Reseller[" + userID + "] Deposit funds";
			postData["isadmin"] = "false";
			if (identity == "system") {
				postData["log_deposit"] = "Admin Deposit funds";
				postData["isadmin"] = "true";
			} else if (identity != "reseller") {
				return "-1|No permission to use current features";
			}
			string rs = xUser.Action("deposit", postData);
			if (rs.StartsWith("-1|")) {
				rs = "-1|" + rs.Substring(3);
			}
			return rs;
		}
		//会员扩展信息
		private static string manageUserField(string identity, string userID, NameValueCollection post) {
			// System only. Subactions add, list, get, set and del act on custom user fields
			// matched by uid, type, name and optionally id.
			checkAPIAuth(identity);
			string subaction = post["subaction"] == null ? "" : post["subaction"].ToLower();
			string fid = Common.IsNum(post["id"]) ? int.Parse(post["id"]).ToString() : "0";
			string ftype = Common.IsNum(post["type"]) ? int.Parse(post["type"]).ToString() : "100";
			string fname = Common.ConvertString(post["fname"]);
			string wherestr = string.Empty;
			// For every subaction except get and list, types 0, 101 and 102 are replaced by 100.
			// Example: set with type 101 writes to type 100.
			if (",get,list,".IndexOf("," + subaction + ",") < 0 && ",0,101,102,".IndexOf("," + ftype + ",") > -1) {
				ftype = "100";
			}
			// The entity &quot; is turned back into a double quote, then the value is cut to 255
			// characters.
			string fvalue = post["fvalue"] == null ? "" : Common.ConvertString(post["fvalue"]).Replace("&quot;", "\"");
			if (fvalue.Length > 255) {
				fvalue = fvalue.Substring(0, 255);
			}
			string iRet = "";
			// The uid filter is added only for a nonzero caller id, so with userid 0 the match
			// spans all users.
			if (userID != "0") {
				wherestr = "uid=" + userID + " and ";
			}
			wherestr = wherestr + "ftype=" + ftype;
			if (fname != "") {
				wherestr = wherestr + " and fname='" + fname.Replace("'", "''") + "'";
			}
			if (fid != "0") {
				wherestr = "fid=" + fid + " and " + wherestr;
			}
			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());
			// fid is reused to hold the first matching field id, or null when nothing matches.
			fid = DB.SingleColValue("select fid from [user_field] where " + wherestr);
			// add requires that no field matches; every other subaction requires a match. An
			// unrecognized subaction returns an empty string.
			if (subaction == "add") {
				if (fid != null) {
					DB.CloseConnection();
					return "-1|User field exists";
				}
				DB.ExecuteSql("insert into [user_field] (uid,ftype,fname,fvalue) values (" + userID + "," + ftype + ",'" + fname.Replace("'", "''") + "','" + fvalue.Replace("'", "''") + "')");
				iRet = "0";
			} else {
				if (fid == null) {
					DB.CloseConnection();
					return "-1|User field does not exist";
				}
				switch (subaction) {
					case "list":
						iRet = Ajax.getAjax("user_field", userID, false, false, false, "0", ftype, fname, DB);
						break;
					case "get":
						iRet = DB.SingleColValue("select fvalue from [user_field] where fid=" + fid);
						break;
					case "set":
						DB.ExecuteSql("update [user_field] set fvalue='" + fvalue.Replace("'", "''") + "' where fid=" + fid);
						iRet = "0";
						break;
					case "del":
						DB.ExecuteSql("delete from [user_field] where fid=" + fid);
						iRet = "0";
						break;
				}
			}
			DB.CloseConnection();
			return iRet;
		}
		//变更会员组
		private static string changeUserGroup(string identity, string userID, NameValueCollection post) {
			// A reseller must be the target's reseller, checked with a single query. Users may
			// change only their own group, and system may change any user.
			string suid = Common.IsNum(post["suid"]) ? int.Parse(post["suid"]).ToString() : "0";
			string groupid = Common.IsNum(post["groupid"]) ? int.Parse(post["groupid"]).ToString() : "0";
			if (identity!="system") {
				if (identity == "reseller") {
					MsSQL DB = new MsSQL(SiteHelper.mCode());
					DB.OpenConnection(SiteHelper.connString());
					suid = DB.SingleColValue("select uid from [user_list] where uid=" + suid + " and reseller=" + userID);
					DB.CloseConnection();
					if (suid==null) {
						return "-1|No permission to control current user";
					}
				} else {
					suid = userID;
				}
			}
			NameValueCollection postData = new NameValueCollection();
			postData["utype"] = groupid;
			postData["uid"] = suid;
			string rs = xUser.Action("upgradeusergroup", postData);
			if (rs.StartsWith("-1|")) {
				rs = "-1|" + rs.Substring(3);
			}
			return rs;
		}
		//查看充值记录
		private static string getPayLog(string identity, string userID, NameValueCollection post) {
			// Page defaults to 1 and suid to the caller. A reseller may view a client's payments
			// only when that client's reseller column equals the reseller's id.
			string suid = Common.IsNum(post["suid"]) ? int.Parse(post["suid"]).ToString() : "0";
			int page = Common.IsNum(post["page"]) ? Convert.ToInt32(post["page"]) : 1;
			if (suid == "0") {
				suid = userID;
			}
			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());
			if (identity != "system") {
				if (identity == "reseller" && suid != userID) {
					if (DB.SingleColValue("select uid from [user_list] where uid=" + suid + " and reseller=" + userID) == null) {
						DB.CloseConnection();
						return "-1|No permission to control current user";
					}
				} else {
					suid = userID;
				}
			}
			DB.CloseConnection();
			NameValueCollection postData = new NameValueCollection();
			postData["uid"] = suid;
			postData["page"] = page.ToString();
			return xUser.Action("getpaylog", postData);
		}
		//发送短信
		private static string sendSMS(NameValueCollection post) {
			// Content is cut to 67 characters. Each comma-separated entry may be a phone number or
			// a numeric uid, which is replaced by that user's tel.
			string mobiles = Common.ConvertString(post["mobiles"]);
			string content = Common.ConvertString(post["content"]);
			if (content == "") return "-1|SMS content is empty";
			if (content.Length > 67) {
				content = content.Substring(0, 67);
			}
			if (mobiles == "") return "-1|Userid or Mobile number is empty";
			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());
			string reg_sms = SiteHelper.readConfig("sms");
			// A config value of "0" for sms is treated as having no SMS balance.
			if (reg_sms == "0") {
				DB.CloseConnection();
				return "-1|Inadequate SMS balance";
			}
			string[] mobileArr = mobiles.Split(',');
			int mobileCount = mobileArr.Length;
			int batchCount = 0;
			string sqls = string.Empty;
			mobiles = "";
			for (int i = 0; i < mobileCount; i++) {
				if (Common.IsNum(mobileArr[i]) && !SiteHelper.isMPNumber(mobileArr[i])) {
					mobileArr[i] = DB.SingleColValue("select tel from [user_list] where uid=" + mobileArr[i]);
				}
				// Entries that are not valid mobile numbers after lookup are skipped without an
				// error.
				if (SiteHelper.isMPNumber(mobileArr[i])) {
					//检查电话是否有效
					mobiles = mobiles + "," + mobileArr[i];
					batchCount += 1;
				}
				// A batch is flushed once it passes 360 numbers or at the last entry. Example: 400
				// valid numbers send one batch of 361, then one of 39.
				if (batchCount > 360 || (i >= mobileCount - 1)) {
					if (mobiles != "") {
						// Drops the leading comma added by the concatenation above.
						mobiles = mobiles.Substring(1);
						sqls += SiteHelper.sendMessages(true, "0", "0", content, mobiles, string.Empty, "107",string.Empty, false, null,null);
					}
					mobiles = "";
					batchCount = 0;
				}
			}
			// sendMessages returns SQL text; all batches are executed together in one call.
			if (sqls != string.Empty) {
				DB.ExecuteSql(sqls);
			}
			DB.CloseConnection();
			return "0";
		}
		//发送短信验证码
		private static string sendVerificationCode(string userID, NameValueCollection post) {
			// A vtype of "email" validates the email address; any other value validates the mobile
			// number instead.
			string vType = Common.ConvertString(post["vtype"]);
			string vCode = Common.ConvertString(post["vcode"]);
			string email = Common.ConvertString(post["email"]);
			string mobile = Common.ConvertString(post["mobile"]);
			if (vType == "email") {
				if (!Common.IsEmail(email)) {
					return "-1|Invalid email";
				}
			} else {
				if (!SiteHelper.isMPNumber(mobile)) {
					return "-1|Invalid mobile";
				}
			}
			NameValueCollection postData = new NameValueCollection();
			postData["vType"] = vType;
			postData["vCode"] = vCode;
			postData["userID"] = userID;
			postData["mobile"] = mobile;
			postData["email"] = email;
			return xUser.Action("send_verification_code", postData);
		}
		//用户登陆
		private static string userLogin(string identity, string userID, string hostkey, NameValueCollection post) {
			// System only. Looks up the user by the posted userid, or by username when userid is
			// 0, and returns signed login cookies as JSON.
			checkAPIAuth(identity);
			string username = Common.ConvertString(post["username"]).ToLower();
			string password = Common.ConvertString(post["password"]).ToLower();
			string loginIP = post["login_ip"] == null ? HttpContext.Current.Request.UserHostAddress : Common.ConvertString(post["login_ip"]);
			string wherestr = "uid=" + userID;
			if (userID == "0" && username != "") {
				wherestr = "uname='" + username.Replace("'", "''") + "'";
			}
			// Hashed with the same static key used at registration, so the stored upass can be
			// compared directly. An empty password skips the comparison altogether.
			if (password != "") {
				password = Enc.MD5(password, key);
			}
			MsSQL DB = new MsSQL(SiteHelper.mCode());
			DB.OpenConnection(SiteHelper.connString());
			string pass = string.Empty;
			string utype = "0";
			int ustatus = 0;
			// Verification flags come from the access_control config value, while the IP blacklist
			// comes from the sys_config row of the same name.
			string access_control = SiteHelper.readConfig("access_control");
			string access_control_json = DB.SingleColValue("select cconfig from [sys_config] where cname='access_control'");
			if (!SiteHelper.isIpAllowed(loginIP, JSON.GetValue(access_control_json, "ip_blacklist"))) {
				SiteHelper.responseMsg("IP blocked", true, DB);
			}
			SqlDataReader rs = DB.ExecuteSqlRs("select uid,uname,upass,utype,ustatus from [user_list] where " + wherestr);
			if (rs.Read()) {
				userID = rs.GetInt32(0).ToString();
				username = rs.GetString(1);
				pass = rs.GetString(2);
				utype = rs.GetInt32(3).ToString();
				ustatus = rs.GetInt32(4);
			}
			rs.Close();
			// An empty upass means no row was read, which is reported as an invalid username.
			if (pass == string.Empty) {
				SiteHelper.responseMsg("Invalid username", true, DB);
			}
			if (password != string.Empty) {
				if (password != pass) {
					SiteHelper.responseMsg("Invalid password", true, DB);
				}
			}
			// Status 1 blocks login only when both user and login verification are enabled; status
			// 2 always blocks.
			if (JSON.GetValue(access_control, "verification_user") == "1" && JSON.GetValue(access_control, "verification_login") == "1" && (ustatus == 1)) {
				SiteHelper.responseMsg("Account pending verification", true, DB);
			}
			if (ustatus == 2) {
				SiteHelper.responseMsg("Account suspended", true, DB);
			}
			DB.ExecuteSql("update [user_list] set logintime=getdate(),login_ip='" + loginIP.Replace("'", "''") + "' where uid=" + userID);
			// Replaces the group id with its group type (uttype) before it goes into the cookies.
			utype =DB.SingleColValue("select uttype from [utype_list] where utype=" + utype);
			DB.CloseConnection();
			NameValueCollection postData = new NameValueCollection();
			postData["cookieType"] = "user";
			postData["userid"] = userID;
			postData["username"] = username;
			postData["usertype"] = utype;
			postData["userip"]= loginIP;
			string cookies = xUser.Action("getcookies", postData);
			postData = new NameValueCollection();
			postData["cookies"] = cookies;
			// The cookie string is signed with Enc.MD5 using the shared key, returned beside it as
			// "key".
			postData["key"] = Enc.MD5(cookies, key);
			postData["userid"] = userID;
			postData["username"] = username;
			// Backslashes are removed from the serialized JSON.
			cookies = JSON.Serialize(postData).Replace("\\","");
			postData.Clear();
			return cookies;
		}
		//系统参数
		private static string getSysConfig(NameValueCollection post) {
			// Returns any configuration value by name; the system-only check in callAPI gates this
			// action.
			string ckey = Common.ConvertString(post["name"]);
			return SiteHelper.readConfig(ckey);
		}
		/// <summary>
		/// Sends the refusal through Common.responseMsg for every identity other than system,
		/// including reseller.
		/// </summary>
		private static void checkAPIAuth(string auth) {
			if (auth != "system") {
				Common.responseMsg("-1|No authorization to use current API command");
			}
		}
		#endregion
	}
}
