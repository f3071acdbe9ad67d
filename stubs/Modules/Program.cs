// Stand-in for the outside product module and payment module (gateway) that the module rows of sys_config name
// (example data: ctype 3 "http://127.0.0.1:8091/module" and ctype 1 "http://127.0.0.1:8091/payment", key "examplekey").
// xModules.GetModuleResponse and GetPaymentResponse post their forms here through Networks.PostData; the real
// modules are outside programs that provision services and take payments. One process serves both, for every site
// on this machine: it keeps the accounts it provisioned in memory and learns a site's address only from the request
// that needs it (the pay form). It never pays by itself.
//
// Usage: dotnet stubs/Modules/bin/Debug/net10.0/Modules.dll [port]   (default 8091; key: MODULES_KEY, default "examplekey")
//   Prints "listening on ..." when ready.
//
// POST /module: the product module. sign = md5(moduleID + key + userID + action), userID "0" when not a number,
//   else "-1|Invalid sign". Unknown accounts give "-1|Account not found". Actions and replies:
//   order_config, view_service, admin_service_config, admin_product_config, admin_module_config (subaction load_param,
//     custom_param): a script that fills the page's #OrderConfig, #ViewService, #ServiceConfig, #ProductConfig,
//     #moduleDescription or #suwin.
//   order_service: opens a pending account (plan and disk from productConfig, name from the form's hostname) and answers
//     {"price":basePrice,"serviceName","account","username","plan","disk"}; renew_service: {"price":basePrice,...}.
//   activate_service: the account becomes active, answers its config with "ssid" (= account number).
//   update_service: takes serviceStatus (0 active, 3 and 4 suspended), answers "0"; remove_service: drops it, "0".
//   upgrade_service: form "disk" (MB, larger than now): {"price": extra GB * disk_price (product upgrade setting,
//     default 2) per month, "serviceName", account config, "description"}.
//   custom_action: subaction status | reset_password, answers "0|<text>". update_service_data, send_sms, send_email:
//     the JSON the site reads. verification_code: "0|<6 digits>". js_plugin: a small script ("Cache:" prefixed).
// POST /payment: the payment module. get_url (sign md5(pid + amount + key + pmid)) answers "0|<pay page URL>";
//   admin_payment_config and reseller_payment_config (sign md5(action + subaction + key + pmid)) a script for
//   #paymentDescription.
// GET /payment/pay?...: the pay page of one order (the URL that get_url gave): its amount and a form asking for the
//   site's address (filled from the Referer). POST /payment/pay (same fields plus site): completes the payment by
//   posting type=payment, action=complete, pmid, pid, resellerID, resellerMode, description and
//   sign = md5(pid + pmid + key + "http://<this host>/") to <site>/process.aspx?c=payment; answers the site's reply
//   ("0|1" when the order is paid; a second call changes nothing on the site).
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

static class Program
{
	static readonly object s_oLock = new();
	static readonly Dictionary<int, Account> s_dAccounts = new();
	static readonly HttpClient s_oHttp = new() { Timeout = TimeSpan.FromSeconds(60) };
	static string s_sKey;
	static int s_iNext;

	sealed class Account
	{
		public int m_iId, m_iDisk;
		public string m_sUid, m_sPid, m_sSid = "0", m_sName, m_sUser, m_sPassword, m_sPlan, m_sStatus = "pending";
	}

	static int Main(string[] args)
	{
		string sPort = args.Length > 0 ? args[0] : "8091";
		s_sKey = Environment.GetEnvironmentVariable("MODULES_KEY");
		if (string.IsNullOrEmpty(s_sKey)) s_sKey = "examplekey";
		var oListener = new HttpListener();
		oListener.Prefixes.Add("http://127.0.0.1:" + sPort + "/");
		oListener.Start();
		Console.WriteLine("listening on 127.0.0.1:" + sPort);
		while (true)
		{
			HttpListenerContext oContext = oListener.GetContext();
			Task.Run(() => Serve(oContext));
		}
	}

	static void Serve(HttpListenerContext oContext)
	{
		HttpListenerRequest oReq = oContext.Request;
		string sType = "text/plain", sReply;
		try
		{
			string sBody = new StreamReader(oReq.InputStream, Encoding.UTF8).ReadToEnd();
			NameValueCollection oForm = HttpUtility.ParseQueryString(oReq.HttpMethod == "POST" ? sBody : oReq.Url.Query.TrimStart('?'));
			string sPath = oReq.Url.AbsolutePath.TrimEnd('/');
			string sBase = "http://" + oReq.Headers["Host"] + "/";
			if (sPath == "/module" && oReq.HttpMethod == "POST") sReply = Product(oForm);
			else if (sPath == "/payment" && oReq.HttpMethod == "POST") sReply = Payment(oForm, sBase);
			else if (sPath == "/payment/pay" && oReq.HttpMethod == "POST") sReply = Pay(oForm, sBase);
			else if (sPath == "/payment/pay")
			{
				sReply = PayPage(oForm, oReq.UrlReferrer);
				sType = "text/html";
			}
			else sReply = "Module stand-in: POST /module (product module), POST /payment (payment module), /payment/pay (pay page)\n";
			Console.WriteLine(oReq.HttpMethod + " " + sPath + " " + oForm["action"] + " -> " + (sReply.Length > 80 ? sReply.Substring(0, 80) : sReply));
		}
		catch (Exception e)
		{
			sReply = "-1|" + e.Message;
			Console.WriteLine("error: " + e);
		}
		byte[] aReply = Encoding.UTF8.GetBytes(sReply);
		oContext.Response.ContentType = sType + "; charset=utf-8";
		oContext.Response.ContentLength64 = aReply.Length;
		oContext.Response.OutputStream.Write(aReply, 0, aReply.Length);
		oContext.Response.Close();
	}

	static string Md5(string sText)
	{
		return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(sText))).ToLowerInvariant();
	}

	static bool IsNum(string s)
	{
		return !string.IsNullOrEmpty(s) && System.Text.RegularExpressions.Regex.IsMatch(s, @"^-?[0-9]+(\.[0-9]+)?$");
	}

	static string Html(string s)
	{
		return WebUtility.HtmlEncode(s ?? "");
	}

	// A script that puts the HTML into the page element, the way the site's own error replies do.
	static string Fill(string sElement, string sHtml)
	{
		return "$('#" + sElement + "').html('" + sHtml.Replace("\\", "\\\\").Replace("'", "\\'") + "');";
	}

	// The member of a JSON object, or of the first object of a JSON array; strings that hold JSON are read as JSON.
	static string Member(string sJson, string sName)
	{
		try
		{
			using JsonDocument oDoc = JsonDocument.Parse(sJson);
			JsonElement oRoot = oDoc.RootElement;
			if (oRoot.ValueKind == JsonValueKind.Array) oRoot = oRoot.GetArrayLength() > 0 ? oRoot[0] : default;
			if (oRoot.ValueKind != JsonValueKind.Object || !oRoot.TryGetProperty(sName, out JsonElement oValue)) return "";
			return oValue.ValueKind == JsonValueKind.String ? oValue.GetString() : oValue.GetRawText();
		}
		catch (Exception) { return ""; }
	}

	static string Json(params (string, string)[] aPairs)
	{
		return "{" + string.Join(",", aPairs.Select(p => JsonSerializer.Serialize(p.Item1) + ":" + JsonSerializer.Serialize(p.Item2 ?? ""))) + "}";
	}

	static string Config(Account a, params (string, string)[] aMore)
	{
		return Json(new[] { ("serviceName", a.m_sName), ("account", a.m_iId.ToString()), ("username", a.m_sUser), ("plan", a.m_sPlan), ("disk", a.m_iDisk.ToString()) }.Concat(aMore).ToArray());
	}

	// The account a request is about: from serviceConfig, the sconfig of serviceData, or the form's account or ssid.
	static Account Find(NameValueCollection f)
	{
		string sId = Member(f["serviceConfig"] ?? "", "account");
		if (sId == "") sId = Member(Member(f["serviceData"] ?? "", "sconfig"), "account");
		if (sId == "") sId = f["account"] ?? "";
		if (sId == "") sId = f["ssid"] ?? "";
		lock (s_oLock) return int.TryParse(sId, out int i) && s_dAccounts.TryGetValue(i, out Account a) ? a : null;
	}

	// ---- the product module ----

	static string Product(NameValueCollection f)
	{
		string sAction = f["action"] ?? "", sUid = IsNum(f["userID"]) ? f["userID"] : "0";
		if (f["sign"] != Md5(f["moduleID"] + s_sKey + sUid + sAction)) return "-1|Invalid sign";
		Account a;
		switch (sAction)
		{
			case "order_config":
				return Fill("OrderConfig", "<p>Host name: <input type=\"text\" name=\"hostname\" size=\"30\"> (optional, letters, digits, dots and dashes)</p>");
			case "order_service":
				if (!IsNum(f["basePrice"])) return "-1|No price given";
				string sHost = f["hostname"] ?? "";
				if (!System.Text.RegularExpressions.Regex.IsMatch(sHost, "^[A-Za-z0-9.-]{0,60}$")) return "-1|Invalid host name";
				lock (s_oLock)
				{
					a = new Account { m_iId = ++s_iNext, m_sUid = sUid, m_sPid = f["productID"], m_sPassword = Md5(Guid.NewGuid().ToString()).Substring(0, 10) };
					a.m_sPlan = Member(f["productConfig"] ?? "", "plan");
					if (a.m_sPlan == "") a.m_sPlan = "p" + f["productID"];
					a.m_iDisk = int.TryParse(Member(f["productConfig"] ?? "", "disk"), out int iDisk) ? iDisk : 1024;
					a.m_sUser = "u" + a.m_iId;
					a.m_sName = sHost != "" ? sHost : a.m_sPlan + "-" + Member(f["userData"] ?? "", "uname") + "-" + a.m_iId;
					s_dAccounts[a.m_iId] = a;
				}
				return Config(a, ("price", f["basePrice"]));
			case "view_service":
				a = Find(f);
				if (a == null) return "-1|Account not found";
				return Fill("ViewService", "<table><tr><th>Account</th><td>" + a.m_iId + "</td></tr><tr><th>User name</th><td>" + Html(a.m_sUser) + "</td></tr><tr><th>Plan</th><td>"
					+ Html(a.m_sPlan) + "</td></tr><tr><th>Disk</th><td>" + a.m_iDisk + " MB</td></tr><tr><th>Status</th><td>" + a.m_sStatus + "</td></tr></table>");
			case "admin_service_config":
				return Fill("ServiceConfig", "<p>Account <input type=\"text\" name=\"account\"> User name <input type=\"text\" name=\"username\"> Plan <input type=\"text\" name=\"plan\"> Disk (MB) <input type=\"text\" name=\"disk\"></p>");
			case "admin_product_config":
				return Fill("ProductConfig", "<p>Plan <input type=\"text\" name=\"config_plan\"> Disk (MB) <input type=\"text\" name=\"config_disk\"> Upgrade price per GB and month <input type=\"text\" name=\"upgrade_disk_price\" value=\"2\"></p>");
			case "admin_module_config":
				if (f["subaction"] == "load_param") return Fill("moduleDescription", "Example product module: opens hosting accounts (plan, disk) and upgrades their disk. Module config: server.");
				if (f["subaction"] == "custom_param") lock (s_oLock) return Fill("suwin", "<p>Accounts open: " + s_dAccounts.Count + "</p>");
				return "-1|Unknown sub-action";
			case "activate_service":
				a = Find(f);
				if (a == null) return "-1|Account not found";
				lock (s_oLock) { a.m_sStatus = "active"; a.m_sSid = f["serviceID"]; }
				return Config(a, ("ssid", a.m_iId.ToString()));
			case "renew_service":
				if (Find(f) == null) return "-1|Account not found";
				return Json(("price", f["basePrice"]), ("billingCycle", f["billingCycle"]));
			case "update_service":
				a = Find(f);
				if (a == null) return "-1|Account not found";
				string sStatus = f["serviceStatus"];
				lock (s_oLock) a.m_sStatus = sStatus == "0" ? "active" : (sStatus == "3" || sStatus == "4" ? "suspended" : a.m_sStatus);
				return "0";
			case "remove_service":
				a = Find(f);
				if (a != null) lock (s_oLock) s_dAccounts.Remove(a.m_iId);
				return "0";
			case "upgrade_service":
				a = Find(f);
				if (a == null) return "-1|Account not found";
				if (!int.TryParse(f["disk"], out int iNew) || iNew <= a.m_iDisk) return "-1|Choose a disk larger than " + a.m_iDisk + " MB";
				string sRate = Member(Member(f["productData"] ?? "", "pupgrade"), "disk_price");
				double dPrice = (iNew - a.m_iDisk) / 1024.0 * (IsNum(sRate) ? double.Parse(sRate) : 2);
				string sDescription = "Disk " + a.m_iDisk + " MB to " + iNew + " MB";
				lock (s_oLock) a.m_iDisk = iNew;
				return Config(a, ("price", dPrice.ToString("0.00")), ("description", sDescription));
			case "custom_action":
				a = Find(f);
				if (a == null) return "-1|Account not found";
				if (f["subaction"] == "status") return "0|Account " + a.m_sUser + ": " + a.m_sStatus + ", plan " + a.m_sPlan + ", disk " + a.m_iDisk + " MB";
				if (f["subaction"] == "reset_password")
				{
					lock (s_oLock) a.m_sPassword = Md5(Guid.NewGuid().ToString()).Substring(0, 10);
					return "0|New password of " + a.m_sUser + ": " + a.m_sPassword;
				}
				return "-1|Unknown sub-action";
			case "update_service_data":
				a = Find(f);
				if (a == null) return "-1|Account not found";
				if (!string.IsNullOrEmpty(f["servicename"])) lock (s_oLock) a.m_sName = f["servicename"];
				return "{\"serviceName\":" + JsonSerializer.Serialize(a.m_sName) + ",\"serviceConfig\":" + Config(a) + "}";
			case "send_sms":
			case "send_email":
				a = Find(f);
				if (a == null) return "-1|Account not found";
				string sText = "Your account " + a.m_sUser + " (" + a.m_sPlan + ") is " + a.m_sStatus + ".";
				return sAction == "send_sms" ? Json(("content", sText)) : Json(("subject", "Account " + a.m_sUser), ("body", sText), ("sendername", "Example module"));
			case "verification_code":
				return "0|" + RandomNumberGenerator.GetInt32(100000, 1000000);
			case "js_plugin":
				return "Cache:/* example product module */ window.exampleModule = { id: '" + f["moduleID"] + "' };";
		}
		return "-1|Unknown action";
	}

	// ---- the payment module ----

	static string Payment(NameValueCollection f, string sBase)
	{
		string sAction = f["action"] ?? "", sPmid = f["pmid"] ?? "";
		if (sAction == "get_url")
		{
			if (f["sign"] != Md5(f["pid"] + f["amount"] + s_sKey + sPmid)) return "-1|Invalid sign";
			return "0|" + sBase + "payment/pay?" + string.Join("&", new[] { "pid", "pmid", "amount", "title", "resellerID", "resellerMode", "sign" }
				.Select(k => k + "=" + Uri.EscapeDataString(f[k] ?? "")));
		}
		if (sAction == "admin_payment_config" || sAction == "reseller_payment_config")
		{
			if (f["sign"] != Md5(sAction + f["subaction"] + s_sKey + sPmid)) return "-1|Invalid sign";
			if (f["subaction"] != "load_param") return "-1|Unknown sub-action";
			return Fill("paymentDescription", "Example payment gateway: the member pays on its page, which then calls the site back. Parameter: account (the merchant account, e.g. demo@example.com).");
		}
		return "-1|Unknown action";
	}

	static string PayPage(NameValueCollection f, Uri oReferrer)
	{
		if (f["sign"] != Md5(f["pid"] + f["amount"] + s_sKey + f["pmid"])) return "<p>Invalid payment link</p>";
		string sSite = oReferrer == null ? "" : oReferrer.GetLeftPart(UriPartial.Authority);
		var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Example payment</title></head><body>");
		sb.Append("<h1>" + Html(f["title"]) + "</h1><p>Order " + Html(f["pid"]) + ": pay " + Html(f["amount"]) + "</p><form method=\"post\">");
		foreach (string k in new[] { "pid", "pmid", "amount", "title", "resellerID", "resellerMode", "sign" })
		{
			sb.Append("<input type=\"hidden\" name=\"" + k + "\" value=\"" + Html(f[k]) + "\">");
		}
		sb.Append("<p>Site address: <input type=\"text\" name=\"site\" size=\"40\" value=\"" + Html(sSite) + "\"></p><button>Pay</button></form></body></html>");
		return sb.ToString();
	}

	static string Pay(NameValueCollection f, string sBase)
	{
		if (f["sign"] != Md5(f["pid"] + f["amount"] + s_sKey + f["pmid"])) return "-1|Invalid payment link";
		string sSite = (f["site"] ?? "").Trim().TrimEnd('/');
		if (!sSite.StartsWith("http://") && !sSite.StartsWith("https://")) return "-1|Give the site address (http://host:port)";
		var dCallback = new Dictionary<string, string>
		{
			["type"] = "payment", ["action"] = "complete", ["pmid"] = f["pmid"], ["pid"] = f["pid"],
			["resellerID"] = f["resellerID"] ?? "0", ["resellerMode"] = f["resellerMode"] ?? "0",
			["description"] = "Example payment of " + f["amount"] + ", order " + f["pid"],
			["sign"] = Md5(f["pid"] + f["pmid"] + s_sKey + sBase)
		};
		HttpResponseMessage oRes = s_oHttp.PostAsync(sSite + "/process.aspx?c=payment", new FormUrlEncodedContent(dCallback)).Result;
		return oRes.Content.ReadAsStringAsync().Result;
	}
}
