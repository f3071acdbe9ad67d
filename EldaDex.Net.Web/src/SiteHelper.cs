/*
 * Static helpers for the web site: settings and templates read from the database and disk and kept
 * in the ASP.NET runtime cache, login state decoded from encrypted cookies bound to client and
 * server addresses, queued mail and SMS rows, license checks against a UDP host, and per-IP
 * request throttling. Most reads go through queryValue and readConfig, which caches each
 * sys_config value under an "is_config_" key until readConfig("update") or "reload" drops every
 * key with that prefix, getRCID's entries included. getUCS decodes the "uss" cookie, and isAdmin,
 * isReseller and UName build on it. acsyn stores a fresh license row, then clears the config cache
 * so CIXL reads it. Methods using HttpContext.Current need a live request.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Caching;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    /// <summary>
    /// 站点公共方法：配置、模板、登录状态、消息队列、授权检查
    /// </summary>
    public class SiteHelper
    {
        /// <summary>
        /// Process-wide counter shared by all requests, advanced atomically by getPayLogID, which
        /// keeps only its last three digits.
        /// </summary>
        static int payLogSeq = 0;

        #region 基础
        /// <summary>
        /// Passed to the Encryption constructor in getUCS and isAdmin.
        /// </summary>
        public static string mCode()
        {
            return "EldaDex.Net.Web";
        }

        /// <summary>
        /// Reads the appSettings key "connectionStrings", not the connectionStrings section;
        /// queryValue opens every connection with it.
        /// </summary>
        public static string connString()
        {
            return ConfigurationManager.AppSettings["connectionStrings"];
        }

        /// <summary>
        /// 密码、Cookie 与签名的全局密钥
        /// </summary>
        public static string enkey
        {
            get { return "eldadex_k7Qz2w"; }
        }

        public static string isVersion
        {
            get { return "3.1.3"; }
        }

        /// <summary>
        /// Last write time of the assembly file, so it changes whenever the DLL is replaced.
        /// </summary>
        public static DateTime CoreVersion
        {
            get { return File.GetLastWriteTime(typeof(SiteHelper).Assembly.Location); }
        }

        /// <summary>
        /// One cache for the whole process, shared across requests; the keys used here all start
        /// with "is_".
        /// </summary>
        public static Cache WebCache
        {
            get { return HttpRuntime.Cache; }
        }

        /// <summary>
        /// 输出信息并结束请求，isError 时加 "-1|" 前缀
        /// </summary>
        public static void responseMsg(string msg, bool isError, MsSQL db = null)
        {
            // The caller's connection is closed before the message is written.
            if (db != null) { db.CloseConnection(); }
            // The prefix is added once: "x" becomes "-1|x", while "-1|x" stays as it is.
            if (isError && !msg.StartsWith("-1|")) { msg = "-1|" + msg; }
            Common.responseMsg(msg);
        }

        /// <summary>
        /// 1 gives the reseller page; any other value gives the main page.
        /// </summary>
        public static string getFilePath(int n)
        {
            return n == 1 ? "/reseller.aspx" : "/eldaDex.aspx";
        }

        public static int userExtFieldsCount
        {
            get { return 11; }
        }
        #endregion

        #region 配置与模板
        /// <summary>
        /// Opens and disposes a new connection on each call and returns the first column of the
        /// first row as a string, or null for no rows or DBNull. Inserts and updates also go
        /// through it, with the result ignored.
        /// </summary>
        internal static string queryValue(string sql, params SqlParameter[] args)
        {
            using (SqlConnection conn = new SqlConnection(connString()))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(args);
                object o = cmd.ExecuteScalar();
                return (o == null || o is DBNull) ? null : o.ToString();
            }
        }

        /// <summary>
        /// 读取 sys_config (ctype=0) 配置；"update"/"reload" 清除配置缓存
        /// </summary>
        public static string readConfig(string name)
        {
            // Reserved names: they clear all cached config entries and return "" instead of
            // reading a row.
            if (name == "update" || name == "reload")
            {
                removeCache("is_config_");
                return "";
            }
            string key = "is_config_" + name;
            // A missing row is cached as "", so it is not queried again until the cache is
            // cleared.
            object cached = WebCache[key];
            if (cached != null) { return cached.ToString(); }
            string value = queryValue("select cvalue from [sys_config] where cname=@name and ctype=0", new SqlParameter("@name", name)) ?? "";
            // Set without expiry, so the value stays until removeCache drops it or the runtime
            // evicts it.
            WebCache[key] = value;
            return value;
        }

        static void removeCache(string prefix)
        {
            // Matching keys are collected first and removed afterwards, so the cache is not
            // changed while it is being enumerated.
            IDictionaryEnumerator ie = WebCache.GetEnumerator();
            ArrayList keys = new ArrayList();
            while (ie.MoveNext())
            {
                if (ie.Key.ToString().StartsWith(prefix)) { keys.Add(ie.Key.ToString()); }
            }
            foreach (string k in keys) { WebCache.Remove(k); }
        }

        /// <summary>
        /// 读取后台模板片段 &lt;!--s#tag--&gt;...&lt;!--e#tag--&gt;
        /// </summary>
        public static string readTP(string file, string tag)
        {
            // Backslashes are stripped before the JSON is read, so a value stored as \/files\/
            // reads as /files/.
            string tpPath = readConfig("tp_path").Replace("\\", "");
            string path = JSON.GetValue(tpPath, "backend");
            bool useCache = JSON.GetValue(tpPath, "backend_cache") == "1";
            string cacheKey = "is_tp_backend_" + file + "_" + tag;
            // The cache is consulted only when backend_cache is "1"; each file and tag pair has
            // its own key.
            if (useCache && WebCache[cacheKey] != null) { return WebCache[cacheKey].ToString(); }
            // The fallback is per file: the default theme is used when no backend path is set or
            // this particular file is missing there.
            if (path == "" || !File.Exists(HttpContext.Current.Server.MapPath(path.TrimEnd('/') + "/" + file + ".html")))
            {
                path = defaultTpPath;
            }
            path = path.TrimEnd('/');
            string templateFile = HttpContext.Current.Server.MapPath(path + "/" + file + ".html");
            // Failures come back as text in place of the template and are not cached.
            if (!File.Exists(templateFile)) { return "Template file not found!"; }
            string template = File.ReadAllText(templateFile, Encoding.UTF8);
            int start = template.IndexOf("<!--s#" + tag + "-->");
            if (start < 0) { return "TP start tag not found!"; }
            // 9 is the length of "<!--s#" (6) plus "-->" (3); for tag "list" this skips 13
            // characters past the match, landing right after the start marker.
            template = template.Substring(start + tag.Length + 9);
            // The end marker is searched only after the start marker.
            int end = template.IndexOf("<!--e#" + tag + "-->");
            if (end < 0) { return "TP end tag not found!"; }
            // {$eldadex_themePath} becomes the folder actually used, without a trailing slash,
            // which may be the default one.
            template = template.Substring(0, end).Trim().Replace("{$eldadex_defaultThemePath}", defaultTpPath).Replace("{$eldadex_themePath}", path);
            if (useCache) { WebCache[cacheKey] = template; }
            return template;
        }

        /// <summary>
        /// 上传目录(prefix)与允许的扩展名(exts)
        /// </summary>
        public static string getUploadConfig(string kind, string key)
        {
            // An unknown kind yields "" for both; get_temp_dir has a prefix but no extensions.
            string prefix = "", exts = "";
            switch (kind)
            {
                case "attachment":
                    prefix = "/files/attachment/";
                    exts = "jpg,jpeg,png,gif,txt,pdf,zip,rar,doc,docx,xls,xlsx";
                    break;
                case "js_plugin":
                case "btheme":
                case "ftheme":
                    prefix = "/files/" + kind + "/";
                    // 上传的压缩包 + 解压时保留的文件类型
                    exts = "zip,html,htm,css,js,jpg,jpeg,png,gif,txt" + (kind == "js_plugin" ? ",ashx" : "");
                    break;
                case "get_temp_dir":
                    prefix = "/files/temp/";
                    break;
            }
            // Any key other than "exts" returns the prefix.
            return key == "exts" ? exts : prefix;
        }
        #endregion

        #region 登录状态
        static string clientKey()
        {
            string ip = HttpContext.Current.Request.UserHostAddress ?? "";
            for (int i = 0; i < 2; i++)
            {
                if (ip.IndexOf('.') > 0) { ip = ip.Substring(ip.IndexOf('.') + 1); }
            }
            return ip.Replace(".", "");
        }

        static string serverKey()
        {
            string ip = HttpContext.Current.Request.ServerVariables["Local_Addr"] ?? "";
            if (ip.IndexOf('.') > 0) { ip = ip.Substring(ip.LastIndexOf('.') + 1); }
            return ip;
        }

        /// <summary>
        /// 解析登录 Cookie：1 用户ID，2 用户名，3 用户组类型，0 与 -1 "uid.name.uttype"（0 供 ugs 绑定，"登录为用户"返回后重发的 uss 仍相同）
        /// </summary>
        public static string getUCS(string cookie, int part)
        {
            HttpCookie hc = HttpContext.Current.Request.Cookies[cookie];
            string raw = hc == null ? "" : (hc.Value ?? "");
            // Part 0 is handled like -1 and returns the whole decoded "uid.name.uttype" string.
            if (part == 0) { part = -1; }
            // The decoding key joins both address keys with enkey, so a cookie decodes to the
            // stored value only for the same client address tail and the same server.
            string decoded = raw == "" ? "" : new Encryption(mCode()).Decode(raw, clientKey() + serverKey() + enkey);
            string[] parts = decoded.Split('.');
            // 被停用或删除的会员(is_banneduid_)按未登录处理
            if (parts.Length != 3 || !Common.IsNum(parts[0]) || WebCache["is_banneduid_" + parts[0]] != null)
            {
                // Any invalid cookie yields "0" for part 1 and "" otherwise, so checks for "10" or
                // "1" treat the visitor as not logged in.
                return part == 1 ? "0" : "";
            }
            if (part == -1) { return decoded; }
            // Part numbers outside 1..3, other than 0 and -1, return "".
            return (part >= 1 && part <= 3) ? parts[part - 1] : "";
        }

        public static bool isAdmin()
        {
            // Admin needs user group type "10" and also a matching "ugs" cookie.
            if (getUCS("uss", 3) != "10") { return false; }
            HttpCookie hc = HttpContext.Current.Request.Cookies["ugs"];
            if (hc == null || string.IsNullOrEmpty(hc.Value)) { return false; }
            Encryption ec = new Encryption(mCode());
            // The expected value is characters 8..23 of the keyed MD5 of the whole decoded uss
            // string, then "." and serverKey. This ties ugs to that exact uss content and to this
            // server.
            string expected = ec.MD5(getUCS("uss", 0), enkey).Substring(8, 16) + "." + serverKey();
            return ec.Decode(hc.Value, clientKey() + serverKey() + enkey) == expected;
        }

        public static bool isReseller()
        {
            return getUCS("uss", 3) == "1";
        }

        public static string UName()
        {
            return getUCS("uss", 2);
        }

        /// <summary>
        /// 当前域名所属代理商的 base_config rcid，主站返回 "0"
        /// </summary>
        public static string getRCID()
        {
            // Cached per host under an "is_config_" key, so readConfig("update") clears it too.
            string host = HttpContext.Current.Request.Url.Host.ToLower();
            string key = "is_config_rcid_" + host;
            if (WebCache[key] != null) { return WebCache[key].ToString(); }
            // Finds the uid that owns a rctype=1 row named after the host, then that uid's
            // base_config row; no match gives "0".
            string rcid = queryValue("select rcid from [reseller_config] where rctype=0 and rcname='base_config' and uid=(select top 1 uid from [reseller_config] where rctype=1 and rcname=@host)", new SqlParameter("@host", host)) ?? "0";
            WebCache[key] = rcid;
            return rcid;
        }
        #endregion

        #region 工具
        /// <summary>
        /// 新的付款记录编号（数字，唯一）
        /// </summary>
        public static string getPayLogID(string uid)
        {
            // seq runs 0..999 and wraps; the ID is a 12-digit local timestamp plus three digits,
            // such as 250101120000 followed by 007.
            int seq = Interlocked.Increment(ref payLogSeq) % 1000;
            return DateTime.Now.ToString("yyMMddHHmmss") + seq.ToString("000");
        }

        public static string getPageString(string url, int page, int pageCount)
        {
            StringBuilder sb = new StringBuilder("<div class=\"pages\">");
            // Shows the current page ±5, clipped to 1..pageCount: page 3 of 20 lists 1..8. The
            // current page is plain text, the others are links with $page replaced, and pageCount
            // 0 leaves an empty div.
            for (int i = Math.Max(1, page - 5); i <= Math.Min(pageCount, page + 5); i++)
            {
                if (i == page) { sb.Append("<span>" + i + "</span> "); }
                else { sb.Append("<a href=\"" + url.Replace("$page", i.ToString()) + "\">" + i + "</a> "); }
            }
            return sb.Append("</div>").ToString();
        }

        public static string setMsgTags(string template, NameValueCollection tags)
        {
            StringBuilder sb = new StringBuilder(template ?? "");
            foreach (string key in tags.AllKeys)
            {
                // Placeholders use the full-width ＄, as in {＄name}; a null template is treated as
                // "".
                sb.Replace("{＄" + key + "}", tags[key]);
            }
            return sb.ToString();
        }

        public static bool isMPNumber(string s)
        {
            // Eleven digits, starting with 1 and then 3–9; 13800000000 matches.
            return s != null && Regex.IsMatch(s, @"^1[3-9]\d{9}$");
        }

        /// <summary>
        /// IP 未在黑名单中时返回 true；名单以 | 分隔，可用 * 结尾作前缀匹配
        /// </summary>
        public static bool isIpAllowed(string ip, string blacklist)
        {
            foreach (string item in (blacklist ?? "").Split('|'))
            {
                string entry = item.Trim();
                if (entry == "") { continue; }
                if (entry == ip || (entry.EndsWith("*") && ip.StartsWith(entry.TrimEnd('*')))) { return false; }
            }
            return true;
        }

        /// <summary>
        /// 计划任务等入口的来源 IP 限制，名单取自 web.config appSettings "&lt;scope&gt;IPs"
        /// </summary>
        public static void checkIPs(string scope)
        {
            string allowed = ConfigurationManager.AppSettings[scope + "IPs"] ?? "127.0.0.1,::1";
            string ip = HttpContext.Current.Request.UserHostAddress;
            if (("," + allowed.Replace(" ", "") + ",").IndexOf("," + ip + ",") < 0)
            {
                responseMsg("Access denied: " + ip, true);
            }
        }

        public static string remainTime(DateTime due, string unit, int min, int decimals)
        {
            TimeSpan left = due - DateTime.Now;
            // "hour" uses hours, "month" uses days/30, and anything else uses days. A value below
            // min is raised to min before rounding: 45 days left, "month", 1 decimal gives 1.5.
            double value = unit == "hour" ? left.TotalHours : (unit == "month" ? left.TotalDays / 30 : left.TotalDays);
            return Math.Round(Math.Max(min, value), decimals).ToString();
        }

        /// <summary>
        /// 工单内容转换为显示用 HTML
        /// </summary>
        public static string formatTkContent(string view, string content)
        {
            // \r\n is replaced first so that each CRLF becomes one <br />.
            content = content.Replace("\r\n", "<br />").Replace("\n", "<br />").Replace("％", "%");
            return view == "mviewtk" ? content.Replace("c=viewtk", "c=mviewtk") : content;
        }

        /// <summary>
        /// 加入邮件/短信队列 [mail_list]；returnSql 时返回 SQL 由调用方执行
        /// </summary>
        public static string sendMessages(bool returnSql, string uid, string vid, string subject, string body, string to, string mtype, string sender, bool isHtml, MsSQL db = null, NameValueCollection ext = null)
        {
            // For type 107 with no recipient, the arguments shift: body becomes the recipient and
            // subject becomes the body.
            if (mtype == "107" && to == "")
            {
                to = body;
                body = subject;
            }
            Hashtable config = new Hashtable();
            config["sendername"] = sender;
            config["ishtml"] = isHtml ? "true" : "false";
            if (ext != null)
            {
                // ext is merged after sendername and ishtml, so it can override them.
                foreach (string key in ext.AllKeys) { config[key] = ext[key]; }
            }
            body = Common.ConvertString(body);
            string mconfig = JSON.Serialize(config);
            int mtime = Common.convertTime2Int(DateTime.Now);
            if (returnSql)
            {
                // Builds a literal statement with quotes doubled and non-numeric ids written as 0,
                // for the caller to run.
                return "insert into [mail_list] (uid,vid,subject,body,mtype,[to],mconfig,mstatus,mtime) values (" + (Common.IsNum(uid) ? uid : "0") + "," + (Common.IsNum(vid) ? vid : "0") + ",'" + subject.Replace("'", "''") + "','" + body.Replace("'", "''") + "'," + (Common.IsNum(mtype) ? mtype : "0") + ",'" + to.Replace("'", "''") + "','" + mconfig.Replace("'", "''") + "',0," + mtime + ");";
            }
            try
            {
                // The row is inserted with mstatus 0.
                queryValue("insert into [mail_list] (uid,vid,subject,body,mtype,[to],mconfig,mstatus,mtime) values (@uid,@vid,@subject,@body,@mtype,@to,@mconfig,0,@mtime)",
                    new SqlParameter("@uid", Common.IsNum(uid) ? int.Parse(uid) : 0), new SqlParameter("@vid", Common.IsNum(vid) ? int.Parse(vid) : 0),
                    new SqlParameter("@subject", subject), new SqlParameter("@body", body), new SqlParameter("@mtype", Common.IsNum(mtype) ? int.Parse(mtype) : 0),
                    new SqlParameter("@to", to), new SqlParameter("@mconfig", mconfig), new SqlParameter("@mtime", mtime));
                return "0";
            }
            catch (Exception ex)
            {
                return "-1|" + ex.Message;
            }
        }
        #endregion

        #region 授权与时间检查
        /// <summary>
        /// 向授权主机发送 UDP 请求，地址取自 web.config appSettings "licenseHost"（host:port）
        /// </summary>
        public static string hostOnlineCheck(NameValueCollection p)
        {
            // The setting is host:port; when it is missing, a loopback address is used.
            string[] host = (ConfigurationManager.AppSettings["licenseHost"] ?? "127.0.0.1:9").Split(':');
            StringBuilder query = new StringBuilder();
            foreach (string key in p.AllKeys)
            {
                query.Append(key + "=" + HttpUtility.UrlEncode(p[key] ?? "") + "&");
            }
            // The current host is appended last, after every "key=value&" pair from p.
            query.Append("domain=" + HttpUtility.UrlEncode(HttpContext.Current.Request.Url.Host));
            try
            {
                using (UdpClient udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = 3000;
                    udp.Connect(host[0], int.Parse(host[1]));
                    byte[] data = Encoding.UTF8.GetBytes(query.ToString());
                    udp.Send(data, data.Length);
                    IPEndPoint remote = null;
                    // One datagram reply is returned as UTF-8; after the 3 s receive timeout the
                    // SocketException becomes the timeout message.
                    return Encoding.UTF8.GetString(udp.Receive(ref remote));
                }
            }
            catch (SocketException)
            {
                return "-1|UDP Request Timeout Error";
            }
        }

        static string checkLicense(string license, string mode)
        {
            string host = HttpContext.Current.Request.Url.Host.ToLower();
            // The comma list is lowercased and stripped of spaces, and the host must equal one
            // whole entry.
            string domains = "," + JSON.GetValue(license, "domain").ToLower().Replace(" ", "") + ",";
            if (domains.IndexOf("," + host + ",") < 0) { return "-1|Invalid License Domain"; }
            string etime = JSON.GetValue(license, "etime");
            if (!Common.IsNum(etime)) { return "-1|Invalid License"; }
            // etime 0 means no expiry; otherwise it is compared with the current time in
            // Common.convertTime2Int units.
            if (etime != "0" && long.Parse(etime) < Common.convertTime2Int(DateTime.Now)) { return "-1|License Expired"; }
            return mode == "version" ? JSON.GetValue(license, "version") : "0";
        }

        /// <summary>
        /// 授权检查："0" 通过；mode="version" 返回授权版本；否则 "-1|原因"
        /// </summary>
        public static string CIXL(string mode)
        {
            // Reads the license through the config cache.
            return checkLicense(readConfig("license"), mode);
        }

        public static string GetLicenseCheckResult(MsSQL db)
        {
            // Reads the license row through the caller's connection and bypasses the cache.
            string license = db.SingleColValue("select cvalue from [sys_config] where cname='license' and ctype=0") ?? "";
            return "License check: " + checkLicense(license, "");
        }

        /// <summary>
        /// 从授权主机同步授权信息；无应答时保留原授权并输出原因
        /// </summary>
        public static void acsyn()
        {
            NameValueCollection p = new NameValueCollection();
            p["action"] = "license";
            p["hostKey"] = readConfig("hostkey");
            p["clientID"] = readConfig("clientid");
            string result = hostOnlineCheck(p);
            // Only a reply starting "0|" counts; the text after it is stored as the license.
            if (result.StartsWith("0|"))
            {
                string license = result.Substring(2);
                // Inserts the row when none exists, otherwise updates it.
                if (queryValue("select cid from [sys_config] where cname='license' and ctype=0") == null)
                {
                    queryValue("insert into [sys_config] (cname,ctype,cvalue) values ('license',0,@v)", new SqlParameter("@v", license));
                }
                else
                {
                    queryValue("update [sys_config] set cvalue=@v where cname='license' and ctype=0", new SqlParameter("@v", license));
                }
                // Clears cached config so the next CIXL sees the new license.
                readConfig("update");
                result = "0";
            }
            // Any other reply, such as the timeout message, is written out unchanged and the
            // stored license is kept.
            Common.responseMsg(result);
        }

        /// <summary>
        /// 系统时间是否与最后一次 NTP 同步时间相符（时钟不早于同步时间）
        /// </summary>
        public static bool ntpIsMatch()
        {
            string ntp = readConfig("ntp_setting");
            DateTime synced;
            // A disabled setting or an unreadable sync time passes the check.
            if (JSON.GetValue(ntp, "enabled") != "1" || !DateTime.TryParse(JSON.GetValue(ntp, "time"), out synced)) { return true; }
            // Allows 10 minutes of slack: with sync at 12:00, a clock at 11:55 matches and one at
            // 11:45 does not.
            return DateTime.Now > synced.AddMinutes(-10);
        }
        #endregion

        #region 页面入口
        public static string defaultTpPath
        {
            get { return "/files/btheme/default"; }
        }

        /// <summary>
        /// 页面输出编码
        /// </summary>
        public static void setResponseEncoding()
        {
            HttpContext.Current.Response.ContentEncoding = Encoding.UTF8;
            HttpContext.Current.Response.Charset = "utf-8";
        }

        /// <summary>
        /// A reference type, so the cached object's field can be incremented in place with
        /// Interlocked.
        /// </summary>
        class Counter { public int n; }

        /// <summary>
        /// CC 防护：同一 IP 每分钟请求数超过限制时拒绝
        /// </summary>
        public static void ccProtection_page()
        {
            string key = "is_cc_" + HttpContext.Current.Request.UserHostAddress;
            Counter c = WebCache[key] as Counter;
            if (c == null)
            {
                c = new Counter();
                // Absolute expiry one minute after the first request, so the window is fixed, not
                // sliding.
                WebCache.Insert(key, c, null, DateTime.Now.AddMinutes(1), Cache.NoSlidingExpiration);
            }
            // The 1201st request in a window is refused, along with any later ones in it.
            if (Interlocked.Increment(ref c.n) > 1200)
            {
                responseMsg("Too many requests", true);
            }
        }
        #endregion
    }
}
