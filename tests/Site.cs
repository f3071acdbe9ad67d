using System;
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
            using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) { return r.ReadToEnd(); }
        }
    }

    public string Cookie(string name)
    {
        Cookie c = Cookies.GetCookies(new Uri(Base))[name];
        return c == null ? null : c.Value;
    }
}

// Installs the site once (with example data) for every HTTP test; J1 reads what it saw.
public class Site
{
    public const string HostKey = "ABCD-EFGH-IJKL-MNOP";
    public readonly string CheckBefore, ShortKeyReply, InstallReply, CheckAfter;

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
        Assert.StartsWith("0|", b.Post("/eldaDex.aspx?c=login", "uname=" + user + "&ps=" + password));
        return b;
    }

    public Browser Admin()
    {
        Browser b = Login("xsadmin", "xsadmin");
        Assert.StartsWith("0|", b.Post("/eldaDex.aspx?c=adminlogin", "aps=xsadmin&adminurl="));
        return b;
    }

    static int members;

    // Registers a new member and returns a browser logged in as it.
    public Browser Member(out string name)
    {
        name = "member" + DateTime.Now.ToString("HHmmss") + (++members);
        Browser b = new Browser();
        Assert.StartsWith("0|", b.Post("/eldaDex.aspx?c=reg", "uname=" + name + "&name=Test&ps=secret1&ps1=secret1&email=" + name + "@example.com"));
        return Login(name, "secret1");
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }
