/*
 * Tests reach the running site through Browser objects, each with its own cookie jar so separate
 * logins stay apart. Site hands these out logged in, having installed the site once when xUnit
 * created it as the shared fixture of the "site" collection. Where HTTP shows nothing, tests read
 * or change rows through Db, which opens one connection per call to the EDX_SQL database, or run a
 * request inside the test process through LocalRequest. Every test in the collection therefore
 * works on the same installed site and data.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

// A browser with its own cookies, talking to the site that scripts/test.sh started.
public class Browser
{
    public static readonly string Base = Environment.GetEnvironmentVariable("EDX_URL") ?? "http://127.0.0.1:18080";
    public readonly CookieContainer Cookies = new CookieContainer();
    public string Location;
    public int Status;

    public string Get(string path) { return Send(path, null); }

    public string Post(string path, string form) { return Send(path, form); }

    /// <summary>
    /// Redirects are not followed, so a 302 is seen with its Location, and error statuses are read
    /// like any other reply; only a failure with no response at all throws. A POST is made when
    /// form or body is given, with body taking precedence, and header must be one "Name: value"
    /// string. Each request waits up to 120 seconds.
    /// </summary>
    public string Send(string path, string form, string contentType = "application/x-www-form-urlencoded", byte[] body = null, string header = null)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base + path);
        req.CookieContainer = Cookies;
        req.AllowAutoRedirect = false;
        req.Timeout = 120000;
        if (header != null) { req.Headers.Add(header); }
        if (form != null || body != null)
        {
            req.Method = "POST";
            req.ContentType = contentType;
            body = body ?? Encoding.UTF8.GetBytes(form);
            using (Stream s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }
        }
        HttpWebResponse res;
        try { res = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
        using (res)
        {
            Status = (int)res.StatusCode;
            Location = res.Headers["Location"];
            // The reply is read as UTF-8 whatever charset the response declares.
            using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) { return r.ReadToEnd(); }
        }
    }

    public string Cookie(string name)
    {
        // Looks the cookie up for the site's base address and returns null when none of that name
        // is held.
        Cookie c = Cookies.GetCookies(new Uri(Base))[name];
        return c == null ? null : c.Value;
    }
}

// Installs the site once (with example data) for every HTTP test; J1 reads what it saw.
public class Site
{
    public const string HostKey = "ABCD-EFGH-IJKL-MNOP";
    public readonly string CheckBefore, ShortKeyReply, InstallReply, CheckAfter;

    /// <summary>
    /// The four install requests run once, in this order, and their replies are kept for J1: a
    /// check before, a refused too-short host key, the real install with example data, and a check
    /// after.
    /// </summary>
    public Site()
    {
        Browser b = new Browser();
        CheckBefore = b.Get("/install.aspx");
        ShortKeyReply = b.Get("/install.aspx?c=install&clientid=1&hostkey=ABCD-EFGH");
        InstallReply = b.Get("/install.aspx?c=install&clientid=1&hostkey=" + HostKey + "&exampledata=1");
        CheckAfter = b.Get("/install.aspx");
    }

    public Browser Login(string user, string password)
    {
        Browser b = new Browser();
        // A failed login stops the calling test here, since every success reply starts with "0|".
        Assert.StartsWith("0|", b.Post("/eldaDex.aspx?c=login", "uname=" + user + "&ps=" + password));
        return b;
    }

    public Browser Admin()
    {
        Browser b = Login("xsadmin", "xsadmin");
        // The administrator needs a second step on the same cookies: the ordinary login, then the
        // separate admin password post.
        Assert.StartsWith("0|", b.Post("/eldaDex.aspx?c=adminlogin", "aps=xsadmin&adminurl="));
        return b;
    }

    static int members;

    // Registers a new member and returns a browser logged in as it.
    public Browser Member(out string name)
    {
        // Time plus counter keeps names distinct even within one second: the third call at
        // 14:03:05 gives "member1403053".
        name = "member" + DateTime.Now.ToString("HHmmss") + (++members);
        Browser b = new Browser();
        Assert.StartsWith("0|", b.Post("/eldaDex.aspx?c=reg", "uname=" + name + "&name=Test&ps=secret1&ps1=secret1&email=" + name + "@example.com"));
        return Login(name, "secret1");
    }
}

/// <summary>
/// Ties the Site fixture to the "site" collection; xUnit creates it once for every class in that
/// collection and does not run their tests in parallel.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }

// Rows of the test database (EDX_SQL), for what the site offers no way to make or show.
public static class Db
{
    public static object Value(string sql, params object[] args)
    {
        using (SqlConnection c = new SqlConnection(Environment.GetEnvironmentVariable("EDX_SQL")))
        using (SqlCommand cmd = new SqlCommand(sql, c))
        {
            // Arguments bind in order as @p0, @p1 and so on, the names the SQL must use.
            for (int i = 0; i < args.Length; i++) { cmd.Parameters.AddWithValue("@p" + i, args[i]); }
            c.Open();
            object v = cmd.ExecuteScalar();
            // ExecuteScalar gives null for no row and NULL is mapped to null too, so the two read
            // the same; statements with no result set, such as inserts and updates, also return
            // null.
            return v == DBNull.Value ? null : v;
        }
    }

    public static string Text(string sql, params object[] args)
    {
        object v = Value(sql, args);
        // Invariant culture keeps numbers and dates in one format whatever the machine's locale.
        return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}

// A request served inside the test process, for what HTTP can't show (the picture code kept in the session) and
// for code behind the licence check; with cookies, it is the request of the browser that made them.
class LocalRequest : HttpWorkerRequest
{
    static readonly string SiteDir = Environment.GetEnvironmentVariable("EDX_SITE");
    readonly string path, query, cookies;
    readonly byte[] body;
    readonly MemoryStream output = new MemoryStream();
    public readonly HttpContext Context;

    static LocalRequest()
    {
        // Sets the app-domain values ASP.NET reads for the application's virtual and physical
        // root, before any HttpContext is built.
        AppDomain.CurrentDomain.SetData(".appVPath", "/");
        AppDomain.CurrentDomain.SetData(".appPath", SiteDir + "/");
    }

    public LocalRequest(string path, string query, string form, HttpSessionStateContainer session, string cookies = null)
    {
        this.path = path;
        this.query = query;
        this.cookies = cookies;
        body = form == null ? null : Encoding.UTF8.GetBytes(form);
        // The context reads the request through this object's overrides, so path, query, cookies
        // and body are set before it is created.
        Context = new HttpContext(this);
        if (session != null) { SessionStateUtility.AddHttpSessionStateToContext(Context, session); }
        HttpContext.Current = Context;
        // Outside a web host Mono does not read the site's web.config, so its connection string is put in by hand.
        NameValueCollection app = ConfigurationManager.AppSettings;
        // IsReadOnly is non-public, so reflection clears it before the setting can be written; the
        // change holds for the whole app domain and repeats on each construction.
        typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, false);
        app["connectionStrings"] = Environment.GetEnvironmentVariable("EDX_SQL");
    }

    /// <summary>
    /// Flushing pushes buffered output through SendResponseFromMemory into output, so call it only
    /// after the handler has run.
    /// </summary>
    public string Body() { Context.Response.Flush(); return Encoding.UTF8.GetString(output.ToArray()); }

    public override string GetUriPath() { return path; }
    public override string GetFilePath() { return path; }
    /// <summary>
    /// For example "/install.aspx" maps to SiteDir/install.aspx.
    /// </summary>
    public override string MapPath(string v) { return Path.Combine(SiteDir, v.TrimStart('/')); }
    public override string GetAppPath() { return "/"; }
    public override string GetAppPathTranslated() { return SiteDir + "/"; }
    public override string GetFilePathTranslated() { return MapPath(path); }
    public override string GetQueryString() { return query; }
    public override string GetRawUrl() { return path + "?" + query; }
    public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
    public override string GetHttpVersion() { return "HTTP/1.0"; }
    public override string GetRemoteAddress() { return "127.0.0.1"; }
    public override int GetRemotePort() { return 1; }
    public override string GetLocalAddress() { return "127.0.0.1"; }
    public override int GetLocalPort() { return 80; }
    /// <summary>
    /// The Cookie header is given for GET and POST alike; content type and length only when there
    /// is a body, so form "a=1" gives length "3".
    /// </summary>
    public override string GetKnownRequestHeader(int i)
    {
        if (i == HeaderCookie) { return cookies; }
        return body == null ? null : i == HeaderContentType ? "application/x-www-form-urlencoded" : i == HeaderContentLength ? body.Length.ToString() : null;
    }
    public override byte[] GetPreloadedEntityBody() { return body; }
    public override bool IsEntireEntityBodyIsPreloaded() { return true; }
    /// <summary>
    /// Status and headers are dropped: only the body written through SendResponseFromMemory reaches
    /// output.
    /// </summary>
    public override void SendStatus(int status, string description) { }
    public override void SendKnownResponseHeader(int index, string value) { }
    public override void SendUnknownResponseHeader(string name, string value) { }
    public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }
    public override void SendResponseFromFile(string filename, long offset, long length) { }
    public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
    public override void FlushResponse(bool finalFlush) { }
    public override void EndOfRequest() { }
}
