// Stand-in for the domain registrar's XML API server that RalbeNo (APIPost/InitFactory/PostHttp)
// posts to, and for the domain check API that xAPI.SearchDomain posts its form to (path /domain).
// The real servers are outside and can't be had. This one keeps its registrations in memory.
//
// Usage: dotnet stubs/Registrar/bin/Debug/net10.0/Registrar.dll <port> [<port>...]
//   Listens on 127.0.0.1 on every port given (all ports share one state) and prints
//   "listening on ..." when ready. Any path but /domain takes the XML API.
// Agents: REGISTRAR_AGENTS="user:password[,user:password...]", default "ralbe:ralbe-pass".
// At start example.com and example.net are registered (to agent "registry"), so a taken name exists.
//
// XML API: the body is the XML InitFactory builds: /boot/command, /boot/owner, /boot/request/..., /boot/checksum.
// The checksum is md5(command + owner + param + md5(password)) in lowercase hex, param being, as APIPost builds it:
//   POST_CHECK: domainname;  POST_NEW, POST_UPDATE, POST_RENEW: product + quantity + domainname + period;
//   POST_GET_STATUS, POST_GET_CONTACT, POST_SET_CONTACT: product + quantity + domainname.
// Reply: <boot><message value="0000">OK</message><result>...</result></boot>, or the message with an error code:
//   5000 bad XML, 5001 unknown agent, 5002 checksum error, 5003 invalid domain name, 5004 domain already registered,
//   5005 unknown command, 5006 bad parameter, 5007 domain not registered, 5008 domain of another agent,
//   5009 product or quantity do not match.
// Domain check form (POST /domain: userid, apikey, action=check, domain): replies
//   {"domain":"...","status":"available"} or "registered", or {"domain":"...","status":"error","message":"..."}.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

static class Program
{
	static readonly object s_oLock = new();
	static readonly Dictionary<string, string> s_dAgents = new();
	static readonly Dictionary<string, Registration> s_dDomains = new();
	static readonly string[] s_aContactFields = { "organization", "street", "city", "province", "country", "postcode", "name", "phone", "fax", "email" };
	const string DateFormat = "yyyy-MM-dd HH:mm:ss";

	sealed class Registration
	{
		public string m_sOwner, m_sProduct, m_sGroup, m_sCipher;
		public int m_iQuantity;
		public DateTime m_dCreated, m_dExpires;
		public Dictionary<string, string> m_dContact = new();
	}

	static int Main(string[] args)
	{
		if (args.Length == 0) { Console.Error.WriteLine("usage: Registrar <port> [<port>...]"); return 2; }
		string sAgents = Environment.GetEnvironmentVariable("REGISTRAR_AGENTS");
		if (string.IsNullOrEmpty(sAgents)) sAgents = "ralbe:ralbe-pass";
		foreach (string sPair in sAgents.Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			int i = sPair.IndexOf(':');
			if (i > 0) s_dAgents[sPair.Substring(0, i)] = sPair.Substring(i + 1);
		}
		foreach (string sSeed in new[] { "example.com", "example.net" })
		{
			s_dDomains[sSeed] = new Registration { m_sOwner = "registry", m_sProduct = "SEED", m_iQuantity = 1, m_sGroup = "", m_sCipher = NewCipher(), m_dCreated = DateTime.Now, m_dExpires = DateTime.Now.AddYears(1) };
		}
		var lListeners = new List<TcpListener>();
		foreach (string sPort in args)
		{
			var oListener = new TcpListener(IPAddress.Loopback, int.Parse(sPort));
			oListener.Start();
			lListeners.Add(oListener);
		}
		foreach (var oListener in lListeners)
		{
			new Thread(() => Accept(oListener)) { IsBackground = true }.Start();
		}
		Console.WriteLine("listening on " + string.Join(", ", args.Select(p => "127.0.0.1:" + p)));
		Thread.Sleep(Timeout.Infinite);
		return 0;
	}

	static void Accept(TcpListener oListener)
	{
		while (true)
		{
			TcpClient oClient = oListener.AcceptTcpClient();
			new Thread(() => Serve(oClient)) { IsBackground = true }.Start();
		}
	}

	// Keeps the connection for further requests (HTTP/1.1 keep-alive) until the client closes it,
	// asks for "Connection: close", or stays idle for 30 s.
	static void Serve(TcpClient oClient)
	{
		using (oClient)
		{
			try
			{
				NetworkStream oStream = oClient.GetStream();
				oStream.ReadTimeout = 30000;
				while (ServeOne(oStream)) { }
			}
			catch (IOException) { }
			catch (Exception e)
			{
				Console.WriteLine("connection error: " + e.Message);
			}
		}
	}

	// Reads the head and the Content-Length body of one request and answers it.
	static bool ServeOne(NetworkStream oStream)
	{
		var oHead = new MemoryStream();
		while (true)
		{
			int b = oStream.ReadByte();
			if (b < 0) return false;
			oHead.WriteByte((byte)b);
			byte[] a = oHead.GetBuffer();
			long n = oHead.Length;
			if (n >= 4 && a[n - 4] == '\r' && a[n - 3] == '\n' && a[n - 2] == '\r' && a[n - 1] == '\n') break;
			if (n > 65536) return false;
		}
		string[] aLines = Encoding.ASCII.GetString(oHead.ToArray()).Split("\r\n");
		string[] aStart = aLines[0].Split(' ');
		string sMethod = aStart[0], sPath = aStart.Length > 1 ? aStart[1] : "/";
		int iLength = 0;
		bool bContinue = false, bKeep = aStart.Length > 2 && aStart[2] == "HTTP/1.1";
		foreach (string sLine in aLines.Skip(1))
		{
			int i = sLine.IndexOf(':');
			if (i < 0) continue;
			string sName = sLine.Substring(0, i).Trim().ToLowerInvariant(), sValue = sLine.Substring(i + 1).Trim();
			if (sName == "content-length") iLength = int.Parse(sValue);
			if (sName == "connection") bKeep = !sValue.Equals("close", StringComparison.OrdinalIgnoreCase);
			if (sName == "expect" && sValue.Equals("100-continue", StringComparison.OrdinalIgnoreCase)) bContinue = true;
		}
		if (bContinue)
		{
			byte[] aContinue = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
			oStream.Write(aContinue, 0, aContinue.Length);
		}
		byte[] aBody = new byte[iLength];
		int iRead = 0;
		while (iRead < iLength)
		{
			int r = oStream.Read(aBody, iRead, iLength - iRead);
			if (r <= 0) return false;
			iRead += r;
		}
		string sBody = Encoding.UTF8.GetString(aBody);
		string sReply, sType;
		int iPathEnd = sPath.IndexOf('?');
		if (iPathEnd >= 0) sPath = sPath.Substring(0, iPathEnd);
		if (sMethod != "POST")
		{
			sReply = "Registrar stand-in: POST the XML API to / and the domain check form to /domain\n";
			sType = "text/plain";
		}
		else if (sPath.TrimEnd('/') == "/domain")
		{
			sReply = CheckForm(sBody);
			sType = "application/json";
		}
		else
		{
			sReply = XmlApi(sBody);
			sType = "text/xml";
		}
		byte[] aReply = Encoding.UTF8.GetBytes(sReply);
		byte[] aHeadOut = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: " + sType + "; charset=utf-8\r\nContent-Length: " + aReply.Length + "\r\nConnection: " + (bKeep ? "keep-alive" : "close") + "\r\n\r\n");
		oStream.Write(aHeadOut, 0, aHeadOut.Length);
		oStream.Write(aReply, 0, aReply.Length);
		return bKeep;
	}

	static string Md5(string sText)
	{
		return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(sText))).ToLowerInvariant();
	}

	static string NewCipher()
	{
		return Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
	}

	static bool ValidDomain(string sDomain)
	{
		return Regex.IsMatch(sDomain ?? "", @"^([a-z0-9]([a-z0-9-]*[a-z0-9])?\.)+[a-z]{2,}$") && sDomain.Length <= 253;
	}

	static string Text(XmlNode oNode, string sPath)
	{
		XmlNode oChild = oNode?.SelectSingleNode(sPath);
		return oChild == null ? "" : oChild.InnerText.Trim();
	}

	// ---- the domain check form of xAPI.SearchDomain ----

	static string CheckForm(string sBody)
	{
		var dForm = new Dictionary<string, string>();
		foreach (string sPair in sBody.Split('&', StringSplitOptions.RemoveEmptyEntries))
		{
			int i = sPair.IndexOf('=');
			string sKey = WebUtility.UrlDecode(i < 0 ? sPair : sPair.Substring(0, i));
			dForm[sKey] = WebUtility.UrlDecode(i < 0 ? "" : sPair.Substring(i + 1));
		}
		string sDomain = (dForm.GetValueOrDefault("domain") ?? "").Trim().ToLowerInvariant();
		string sResult;
		if (dForm.GetValueOrDefault("action") != "check")
		{
			sResult = Json(sDomain, "error", "unknown action");
		}
		else if (!ValidDomain(sDomain))
		{
			sResult = Json(sDomain, "error", "invalid domain name");
		}
		else
		{
			lock (s_oLock) sResult = Json(sDomain, s_dDomains.ContainsKey(sDomain) ? "registered" : "available", null);
		}
		Console.WriteLine("domain check " + sDomain + " -> " + sResult);
		return sResult;
	}

	static string Json(string sDomain, string sStatus, string sMessage)
	{
		string Esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("<", "\\u003c");
		string sJson = "{\"domain\":\"" + Esc(sDomain) + "\",\"status\":\"" + sStatus + "\"";
		if (sMessage != null) sJson += ",\"message\":\"" + Esc(sMessage) + "\"";
		return sJson + "}";
	}

	// ---- the XML API of APIPost ----

	static string XmlApi(string sBody)
	{
		var oDoc = new XmlDocument();
		try { oDoc.LoadXml(sBody); }
		catch (XmlException) { return Reply("5000", "bad XML", null); }
		string sCommand = Text(oDoc, "/boot/command"), sOwner = Text(oDoc, "/boot/owner"), sChecksum = Text(oDoc, "/boot/checksum");
		XmlNode oRequest = oDoc.SelectSingleNode("/boot/request");
		string sDomain = Text(oRequest, "domainname"), sProduct = Text(oRequest, "product");
		string sQuantity = Text(oRequest, "quantity"), sPeriod = Text(oRequest, "period");
		string sReply = Command(sCommand, sOwner, sChecksum, oRequest, sDomain, sProduct, sQuantity, sPeriod);
		Console.WriteLine(sCommand + " " + sOwner + " " + sDomain + " -> " + Regex.Match(sReply, "value=\"(\\d+)\"").Groups[1].Value);
		return sReply;
	}

	static string Command(string sCommand, string sOwner, string sChecksum, XmlNode oRequest, string sDomain, string sProduct, string sQuantity, string sPeriod)
	{
		if (!s_dAgents.TryGetValue(sOwner, out string sPassword)) return Reply("5001", "unknown agent " + sOwner, null);
		string sParam;
		switch (sCommand)
		{
			case "POST_CHECK": sParam = sDomain; break;
			case "POST_NEW":
			case "POST_UPDATE":
			case "POST_RENEW": sParam = sProduct + sQuantity + sDomain + sPeriod; break;
			case "POST_GET_STATUS":
			case "POST_GET_CONTACT":
			case "POST_SET_CONTACT": sParam = sProduct + sQuantity + sDomain; break;
			default: return Reply("5005", "unknown command " + sCommand, null);
		}
		if (!string.Equals(Md5(sCommand + sOwner + sParam + Md5(sPassword)), sChecksum, StringComparison.OrdinalIgnoreCase))
		{
			return Reply("5002", "checksum error: wrong agent password or altered request", null);
		}
		if (!ValidDomain(sDomain)) return Reply("5003", "invalid domain name " + sDomain, null);

		lock (s_oLock)
		{
			s_dDomains.TryGetValue(sDomain, out Registration oReg);
			if (sCommand == "POST_CHECK")
			{
				return Reply("0000", "OK", new[] { ("domainname", sDomain), ("status", oReg == null ? "available" : "registered") });
			}
			int iQuantity, iPeriod = 0;
			if (sProduct == "" || !int.TryParse(sQuantity, out iQuantity) || iQuantity < 1) return Reply("5006", "bad product or quantity", null);
			if ((sCommand == "POST_NEW" || sCommand == "POST_RENEW") && (!int.TryParse(sPeriod, out iPeriod) || iPeriod < 1 || iPeriod > 10))
			{
				return Reply("5006", "bad period " + sPeriod + " (1-10 years)", null);
			}
			if (sCommand == "POST_NEW")
			{
				if (oReg != null) return Reply("5004", "domain already registered " + sDomain, null);
				XmlNode oContact = oRequest.SelectSingleNode("contact");
				if (oContact == null || Text(oContact, "name") == "" || Text(oContact, "email") == "") return Reply("5006", "contact with name and email needed", null);
				oReg = new Registration { m_sOwner = sOwner, m_sProduct = sProduct, m_iQuantity = iQuantity, m_sGroup = Text(oRequest, "group"), m_sCipher = NewCipher() };
				oReg.m_dCreated = DateTime.Now;
				oReg.m_dExpires = oReg.m_dCreated.AddYears(iPeriod);
				ReadContact(oReg, oContact);
				s_dDomains[sDomain] = oReg;
				return Reply("0000", "OK", Service(sDomain, oReg, false));
			}
			if (oReg == null) return Reply("5007", "domain not registered " + sDomain, null);
			if (oReg.m_sOwner != sOwner) return Reply("5008", "domain of another agent " + sDomain, null);
			if (sCommand == "POST_UPDATE")
			{
				XmlElement oProduct = (XmlElement)oRequest.SelectSingleNode("product");
				if (oProduct.GetAttribute("exist") != oReg.m_sProduct || oProduct.GetAttribute("quantity") != oReg.m_iQuantity.ToString())
				{
					return Reply("5009", "product or quantity do not match " + sDomain, null);
				}
				oReg.m_sProduct = sProduct;
				oReg.m_iQuantity = iQuantity;
				return Reply("0000", "OK", Service(sDomain, oReg, false));
			}
			if (sProduct != oReg.m_sProduct || iQuantity != oReg.m_iQuantity) return Reply("5009", "product or quantity do not match " + sDomain, null);
			switch (sCommand)
			{
				case "POST_RENEW":
					oReg.m_dExpires = (oReg.m_dExpires < DateTime.Now ? DateTime.Now : oReg.m_dExpires).AddYears(iPeriod);
					return Reply("0000", "OK", new[] { ("product", oReg.m_sProduct), ("quantity", oReg.m_iQuantity.ToString()), ("domainname", sDomain), ("expirationdate", oReg.m_dExpires.ToString(DateFormat)) });
				case "POST_GET_STATUS":
					return Reply("0000", "OK", Service(sDomain, oReg, true));
				case "POST_GET_CONTACT":
					return Reply("0000", "OK", new[] { ("domainname", sDomain) }.Concat(s_aContactFields.Select(f => ("contact/" + f, oReg.m_dContact.GetValueOrDefault(f) ?? ""))));
				default: // POST_SET_CONTACT
					XmlNode oNewContact = oRequest.SelectSingleNode("contact");
					if (oNewContact == null || Text(oNewContact, "name") == "" || Text(oNewContact, "email") == "") return Reply("5006", "contact with name and email needed", null);
					ReadContact(oReg, oNewContact);
					return Reply("0000", "OK", new[] { ("domainname", sDomain) });
			}
		}
	}

	static void ReadContact(Registration oReg, XmlNode oContact)
	{
		oReg.m_dContact.Clear();
		foreach (string sField in s_aContactFields) oReg.m_dContact[sField] = Text(oContact, sField);
	}

	static IEnumerable<(string, string)> Service(string sDomain, Registration oReg, bool bStatus)
	{
		var lFields = new List<(string, string)> { ("product", oReg.m_sProduct), ("quantity", oReg.m_iQuantity.ToString()), ("group", oReg.m_sGroup), ("cipher", oReg.m_sCipher) };
		if (bStatus) lFields.Add(("status", oReg.m_dExpires < DateTime.Now ? "expired" : "active"));
		lFields.Add(("domainname", sDomain));
		lFields.Add(("creationdate", oReg.m_dCreated.ToString(DateFormat)));
		lFields.Add(("expirationdate", oReg.m_dExpires.ToString(DateFormat)));
		return lFields;
	}

	// Writes <boot><message value="code">text</message><result>...</result></boot>; a name "a/b" nests b in a.
	static string Reply(string sCode, string sMessage, IEnumerable<(string, string)> oFields)
	{
		var oDoc = new XmlDocument();
		oDoc.AppendChild(oDoc.CreateXmlDeclaration("1.0", "UTF-8", null));
		XmlElement oBoot = oDoc.CreateElement("boot");
		oDoc.AppendChild(oBoot);
		XmlElement oMessage = oDoc.CreateElement("message");
		oMessage.SetAttribute("value", sCode);
		oMessage.InnerText = sMessage;
		oBoot.AppendChild(oMessage);
		if (oFields != null)
		{
			XmlElement oResult = oDoc.CreateElement("result");
			oBoot.AppendChild(oResult);
			foreach (var (sName, sValue) in oFields)
			{
				XmlElement oParent = oResult;
				string[] aParts = sName.Split('/');
				for (int i = 0; i < aParts.Length - 1; i++)
				{
					oParent = (XmlElement)oParent.SelectSingleNode(aParts[i]) ?? (XmlElement)oParent.AppendChild(oDoc.CreateElement(aParts[i]));
				}
				XmlElement oField = oDoc.CreateElement(aParts[^1]);
				oField.InnerText = sValue ?? "";
				oParent.AppendChild(oField);
			}
		}
		return oDoc.OuterXml;
	}
}
