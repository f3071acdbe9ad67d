/*
 * Checks the site's first paths over HTTP on the shared installed site: the install replies the
 * fixture recorded, the front page, logins and logouts for members and the administrator, and the
 * member and admin home pages. Tests that change stored settings read them first and put them back
 * in finally blocks, so other tests in the collection see the original state.
 */
using System;
using System.IO;
using Xunit;

// J1, J2, J5, J6, J15: install, front end, log in and out, member home, admin home.
[Collection("site")]
public class SiteStartTests
{
    readonly Site site;
    public SiteStartTests(Site site) { this.site = site; }

    [Fact]
    public void J1_InstallChecksThenCreatesSchemaAndAdministrator()
    {
        Assert.Contains("{\"sqlconnect\":\"o\",\"sqlpermissions\":\"o\",\"path\":\"o\",\"installed\":\"o\"}", site.CheckBefore);
        Assert.Equal("-1|Invalid host key", site.ShortKeyReply);
        Assert.Equal("0", site.InstallReply);
        Assert.Contains("\"installed\":\"x\"", site.CheckAfter);
        // With the site installed, a second install with the right key no longer replies "0".
        Assert.NotEqual("0", new Browser().Get("/install.aspx?c=install&clientid=1&hostkey=" + Site.HostKey));
    }

    [Fact]
    public void J2_FrontEndRendersThroughTpEngineOrRedirectsToPortal()
    {
        Browser visitor = new Browser();
        string home = visitor.Get("/");
        Assert.Contains("<title>Example Hosting</title>", home);
        Assert.DoesNotContain("eldadex_template", home);
        // a database tag's attributes lose the statements tpEngine strips in any letter case
        string page = "j2db" + DateTime.Now.Ticks + ".html";
        // Db.Text only runs the insert here; the news row is titled with the page's file name so
        // its nid can be read back.
        Db.Text("insert into [news_list] (ntitle) values (@p0)", page);
        string nid = Db.Text("select nid from [news_list] where ntitle=@p0", page);
        // The query attribute appends a second statement that would set nclick to 5; after
        // rendering, the row must still read 0, showing tpEngine dropped it.
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("EDX_SITE"), "files", "ftheme", "default", "html", page), "<!--eldadex_template type=\"database\" name=\"news_list\" fields=\"nclick\" query=\"nid="
            + nid + ";UPDATE [news_list] SET nclick=5 WHERE nid=" + nid + "\"-->{$field_nclick_value}<!--/eldadex_template-->");
        visitor.Get("/index.aspx?eldadex_tp=" + page);
        Assert.Equal("0", Db.Text("select nclick from [news_list] where nid=" + nid));
        Browser admin = site.Admin();
        try
        {
            // homepage_url_mode=1 makes / answer 302 to /eldaDex.aspx; the finally sets it back to
            // 0 so later front-end requests render normally.
            Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mftheme&at=setting&homepage_url_mode=1"));
            visitor.Get("/");
            Assert.Equal(302, visitor.Status);
            Assert.Equal("/eldaDex.aspx", visitor.Location);
        }
        finally
        {
            admin.Get("/eldaDex.aspx?c=mftheme&at=setting&homepage_url_mode=0");
        }
    }

    [Fact]
    public void J5_LoginAdminLoginAndLogout()
    {
        Assert.Equal("Invalid_password", new Browser().Post("/eldaDex.aspx?c=login", "uname=xsadmin&ps=wrongpass"));
        Browser admin = site.Login("xsadmin", "xsadmin");
        // Logged in but without the admin password step, the admin page returns only a script
        // sending the top frame to the admin login.
        Assert.Contains("top.location.href='/eldaDex.aspx?adminurl=", admin.Get("/eldaDex.aspx?c=admin"));
        Assert.Equal("-1|Invalid password", admin.Post("/eldaDex.aspx?c=adminlogin", "aps=wrongpass"));
        Assert.StartsWith("0|?c=admin&", admin.Post("/eldaDex.aspx?c=adminlogin", "aps=xsadmin&adminurl="));
        Assert.Contains("Administrator", admin.Get("/eldaDex.aspx?c=admin"));
        // a return address with no path after the host goes to this site's root
        Assert.Equal("0|/", new Browser().Post("/eldaDex.aspx?c=login", "uname=xsadmin&ps=xsadmin&rurl=http%3A%2F%2Fexample.com"));
        Assert.StartsWith("0|/&", admin.Post("/eldaDex.aspx?c=adminlogin", "aps=xsadmin&adminurl=http%3A%2F%2Fexample.com"));
        // the admin login notice template is logged as it is, apostrophe included
        string notice = Db.Text("select cconfig from [sys_config] where cname='mail_admin_login' and ctype=9");
        // Appends a paragraph with an apostrophe to the notice template and checks that the next
        // admin login writes a log row holding it; the finally restores the template.
        Db.Value("update [sys_config] set cconfig=@p0 where cname='mail_admin_login' and ctype=9", notice + "<p>Don't share it.</p>");
        try
        {
            Assert.StartsWith("0|", admin.Post("/eldaDex.aspx?c=adminlogin", "aps=xsadmin&adminurl="));
            Assert.NotNull(Db.Text("select lid from [log_list] where ldes like @p0", "%Don't share it.%"));
        }
        finally
        {
            Db.Value("update [sys_config] set cconfig=@p0 where cname='mail_admin_login' and ctype=9", notice);
        }
        // Logout follows rurl: a host-only return address sends the browser to "/", while no rurl
        // sends it to the login page, and the uss cookie ends up empty.
        admin.Get("/eldaDex.aspx?c=logout&rurl=http%3A%2F%2Fexample.com");
        Assert.Equal("/", admin.Location);
        admin.Get("/eldaDex.aspx?c=logout");
        Assert.Equal("/page.aspx?c=login", admin.Location);
        Assert.True(string.IsNullOrEmpty(admin.Cookie("uss")));
        // an anonymous visitor of a framed member page is sent to the login page, which returns to it
        string anonymous = admin.Get("/eldaDex.aspx?c=finance");
        Assert.Contains("username:''", anonymous);
        Assert.Contains("if(!eldadex.username)location.replace('/page.aspx?c=login&rurl='", anonymous);
        Assert.Contains("top.location.href='/eldaDex.aspx?adminurl=", admin.Get("/eldaDex.aspx?c=admin"));
    }

    [Fact]
    public void J6_MemberHomeShowsMenusFromConfig()
    {
        string name;
        Browser member = site.Member(out name);
        string home = member.Get("/eldaDex.aspx");
        // The member's bold name and the finance link come from the menus built from config; the
        // admin link must be absent for a member.
        Assert.Contains("<b>" + name + "</b>", home);
        Assert.Contains("href=\"?c=finance\"", home);
        Assert.DoesNotContain("Template file not found!", home);
        Assert.DoesNotContain("?c=admin\" target", home);
    }

    [Fact]
    public void J15_AdminHomeAndCacheClear()
    {
        string name;
        Assert.Contains("top.location.href='/eldaDex.aspx?adminurl=", site.Member(out name).Get("/eldaDex.aspx?c=admin"));
        Browser admin = site.Admin();
        string home = admin.Get("/eldaDex.aspx?c=admin");
        Assert.Contains("xsadmin", home);
        Assert.DoesNotContain("Template file not found!", home);
        // ctc clears the site's cache and answers with a success message.
        Assert.Contains("Cache refresh success!", admin.Get("/eldaDex.aspx?c=ctc"));
    }
}
