/*
 * Checks the site's public entry points: the login and register pages, the reseller portal,
 * process.aspx's script, CSS and redirect actions, jsapi.aspx, the server API in api.aspx, the
 * login picture code and referral links. Most tests drive the running site over HTTP through
 * Browser. The picture code test also runs the page handler and the login action in this process
 * against a session it builds, so it can read the generated code. SaveSystem posts the whole
 * settings form, and the API tests call it first so that ApiKey is the valid key. The picture code
 * test calls it again in a finally block to switch the code back off.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using Xunit;

// J3, J29, J30, J31, picture code and referral link: page.aspx, process.aspx, jsapi.aspx, api.aspx, reseller.aspx.
[Collection("site")]
public class PagesTests
{
    /// <summary>
    /// Key that SaveSystem writes into the settings and Api sends by default; any other key must
    /// fail authentication.
    /// </summary>
    const string ApiKey = "pages-api-key";
    readonly Site site;
    public PagesTests(Site site) { this.site = site; }

    /// <summary>
    /// Appends the time of day to the millisecond: Unique("apimember") at 14:03:07.123 gives
    /// apimember140307123.
    /// </summary>
    static string Unique(string prefix) { return prefix + DateTime.Now.ToString("HHmmssfff"); }

    /// <summary>
    /// Pulls a string-valued JSON field by regex; a value holding a quote, or a number without
    /// quotes, gives an empty string.
    /// </summary>
    static string Json(string json, string key) { return Regex.Match(json, "\"" + key + "\":\"([^\"]*)\"").Groups[1].Value; }

    /// <summary>
    /// Posts as identity system with the site's host key as user name and the given key, followed
    /// by the action's own fields.
    /// </summary>
    static string Api(string form, string key = ApiKey)
    {
        return new Browser().Post("/api.aspx", "identity=system&api_username=" + Site.HostKey + "&api_key=" + key + "&" + form);
    }

    // The admin's system settings form (it writes every field), with the values install wrote, the test API key
    // and the login picture code switch.
    static void SaveSystem(Browser admin, bool loginCode)
    {
        // The only difference between calls is vcode_login_graph. Leaving it out turns the login
        // picture code off, as the login without a code at the end of the picture code test shows.
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mconfig&at=system", "clientid=1&hostkey=" + Site.HostKey + "&idcname=Example+Hosting"
            + "&idcmail=service%40example.com&homepage=http%3A%2F%2Fwww.example.com&apikey=" + ApiKey + "&site_status_status=0"
            + "&site_status_msg=The+site+is+under+maintenance%2C+please+come+back+later.&ntp_setting_server=pool.ntp.org&ntp_setting_enabled=0"
            + "&vcode_resetps_email=1&vcode_length=4&vcode_fontsize=12&vcode_font=Arial&vcode_color0=%23000000&vcode_color1=%231f4e79"
            + "&vcode_color2=%237f1f1f&vcode_color3=%231f5f2f&username_blacklist=admin%0Aadministrator%0Aroot%0Asystem%0Awebmaster%0Axsadmin"
            + (loginCode ? "&vcode_login_graph=1" : "")));
    }

    [Fact]
    public void J3_LoginAndRegisterPagesPostToThePortal()
    {
        Browser b = new Browser();
        string login = b.Get("/page.aspx?c=login");
        Assert.Contains("<title>Example Hosting</title>", login);
        Assert.Contains("<form method=\"post\" action=\"/eldaDex.aspx?c=login\">", login);
        Assert.Contains("<form method=\"post\" action=\"/eldaDex.aspx?c=reg\" id=\"regForm\">", b.Get("/page.aspx?c=reg"));
        string name = Unique("pagereg");
        // With from=post the portal answers with a page that alerts the text of msg_0 before its
        // %7C separator, rather than a bare reply code.
        Assert.Contains("alert('Registration successful')", b.Post("/eldaDex.aspx?c=reg", "from=post&rurl=&reseller=0&msg_0=Registration+successful%7C&uname="
            + name + "&name=Page&ps=secret1&ps1=secret1&email=" + name + "%40example.com&tel=&qq=&referral=&vcode_graph="));
        Browser c = new Browser();
        Assert.Contains("alert('Welcome')", c.Post("/eldaDex.aspx?c=login", "from=post&rurl=&msg_0=Welcome%7C&uname=" + name + "&ps=secret1&vcode_graph="));
        // The second browser's login cookies are enough for the portal home to show the member's
        // name.
        Assert.Contains("<b>" + name + "</b>", c.Get("/eldaDex.aspx"));
    }

    [Fact]
    public void ResellerPortalRoutesLikeThePortal()
    {
        string name;
        Browser member = site.Member(out name);
        // reseller.aspx serves a logged-in member's home from its templates, and its referral page
        // carries the goReferralUrl link.
        string home = member.Get("/reseller.aspx");
        Assert.Contains("<b>" + name + "</b>", home);
        Assert.DoesNotContain("Template file not found!", home);
        Assert.Contains("/process.aspx?c=goReferralUrl", member.Get("/reseller.aspx?c=referral"));
    }

    [Fact]
    public void J31_PluginScriptThemeCssScriptLoaderAndGo()
    {
        Browser admin = site.Admin();
        // The folder is made under files/js_plugin in the directory named by EDX_SITE; if that
        // variable is unset, Path.Combine throws on the null.
        string dir = Unique("pagesjs"), folder = Path.Combine(Environment.GetEnvironmentVariable("EDX_SITE"), "files", "js_plugin", dir);
        Directory.CreateDirectory(folder);
        // The script holds both placeholders, so the served copy proves they are replaced with the
        // entry's cid and its jspath.
        File.WriteAllText(Path.Combine(folder, "plugin.js"), "var pagesPlugin={id:'$pluginid$',path:'{$eldadex_pluginpath}'};");
        // Registers the folder as a ct=2 config entry; the reply's text after "0|" is the new cid.
        string cid = admin.Post("/eldaDex.aspx?c=mconfig&at=other", "ct=2&cid=0&sname=Pages&cname=" + dir + "&cstatus=1&configvalue_jspath=/files/js_plugin/" + dir + "/").Substring(2);
        // The default backend theme's full form ending in an empty cconfig. With escaped CSS
        // appended it sets the theme's CSS, and posted alone in the finally block it empties it
        // again.
        string theme = "ct=4&cid=" + Db.Text("select cid from [sys_config] where ctype=4 and cname='default'") + "&sname=Default+backend+theme&cname=default&cstatus=1&corder=1"
            + "&configvalue_path=%2Ffiles%2Fbtheme%2Fdefault%2F&configvalue_lkey=&configvalue_files=&configvalue_version=1.0&configvalue_mtag=default&cdes=Built-in+backend+theme&cconfig=";
        try
        {
            Assert.Contains("var pagesPlugin={id:'" + cid + "',path:'/files/js_plugin/" + dir + "/'};", new Browser().Get("/process.aspx?c=js_plugin"));
            Assert.StartsWith("0|", admin.Post("/eldaDex.aspx?c=mconfig&at=other", theme + Uri.EscapeDataString("#top{background:url({$themePath}images/top.png)}")));
            // {$themePath} in the theme CSS is served as the theme's path.
            Assert.Contains("#top{background:url(/files/btheme/default/images/top.png)}", new Browser().Get("/process.aspx?c=css_module"));
        }
        finally
        {
            // The plugin entry is deleted and the theme reposted even if an assertion fails; after
            // that the plugin script is no longer served.
            admin.Get("/eldaDex.aspx?c=mconfig&at=del&ct=2&cid=" + cid);
            admin.Post("/eldaDex.aspx?c=mconfig&at=other", theme);
        }
        Assert.DoesNotContain("pagesPlugin", new Browser().Get("/process.aspx?c=js_plugin"));

        // loadscript returns only the named functions of the eldadex script set. A name without a
        // start tag yields a comment line, and the rest still load.
        string js = new Browser().Get("/process.aspx?c=loadscript&sn=eldadex&sf=ED_esc,ED_q,ED_none");
        Assert.Contains("function ED_esc(s){", js);
        Assert.Contains("function ED_q(k){", js);
        Assert.DoesNotContain("function ED_get(", js);
        Assert.Contains("//Script function ED_none start tag not found!", js);

        Browser v = new Browser();
        // go resolves a url that is only a query against /eldaDex.aspx and answers 302.
        v.Get("/process.aspx?c=go&url=" + Uri.EscapeDataString("?c=viewtk&id=5"));
        Assert.Equal(302, v.Status);
        Assert.Equal("/eldaDex.aspx?c=viewtk&id=5", v.Location);
    }

    // getreferral is checked with the referral link below.
    [Fact]
    public void J29_ScriptApiSingleSignOnProductsAndNewsClicks()
    {
        string name;
        site.Member(out name);
        // Puts ApiKey back in the settings so Api authenticates.
        SaveSystem(site.Admin(), false);
        // user_login answers with JSON that holds cookies and key. jsapi's login takes
        // cookies|key|name and sets the uss cookie only when the key matches.
        string token = Api("action=user_login&username=" + name + "&password=secret1");
        Browser sso = new Browser();
        Assert.Equal("var result=-1;", sso.Get("/jsapi.aspx?action=login&u=" + Uri.EscapeDataString(Json(token, "cookies") + "|" + new string('0', 32) + "|" + name)));
        Assert.True(string.IsNullOrEmpty(sso.Cookie("uss")));
        Assert.Equal("var result=0;", sso.Get("/jsapi.aspx?action=login&u=" + Uri.EscapeDataString(Json(token, "cookies") + "|" + Json(token, "key") + "|" + name)));
        Assert.Contains("<b>" + name + "</b>", sso.Get("/eldaDex.aspx"));

        Browser v = new Browser();
        // Product group type 2 includes Cloud Servers and excludes Shared Hosting. groupid 1 lists
        // both hosting products but not the cloud one, which id 3 returns on its own.
        string groups = v.Get("/jsapi.aspx?action=productgroup&type=2");
        Assert.Contains("\"pgname\":\"Cloud Servers\"", groups);
        Assert.DoesNotContain("Shared Hosting", groups);
        string products = v.Get("/jsapi.aspx?action=product&groupid=1");
        Assert.Contains("\"pname\":\"Hosting Basic\"", products);
        Assert.Contains("\"pname\":\"Hosting Pro\"", products);
        Assert.DoesNotContain("Cloud Server S1", products);
        Assert.Contains("\"pname\":\"Cloud Server S1\"", v.Get("/jsapi.aspx?action=product&id=3"));
        // Each update call adds a click, so the second reply is one more than the first.
        int clicks = int.Parse(v.Get("/jsapi.aspx?action=update&dt=news&id=1"));
        Assert.Equal((clicks + 1).ToString(), v.Get("/jsapi.aspx?action=update&dt=news&id=1"));
    }

    [Fact]
    public void J30_ServerApiManagesMembersWithTheSystemKey()
    {
        SaveSystem(site.Admin(), false);
        // A wrong key is refused, and the right one returns the config value as plain text.
        Assert.Equal("-1|Authentication failed", Api("action=get_system_config&name=idcname", "wrong-key"));
        Assert.Equal("Example Hosting", Api("action=get_system_config&name=idcname"));
        string name = Unique("apimember");
        // user_add answers with JSON holding the new username and userid.
        string added = Api("action=user_add&username=" + name + "&name=Api&password=secret1&email=" + name + "%40example.com");
        Assert.Contains("\"username\":\"" + name + "\"", added);
        string uid = Json(added, "userid");
        Assert.Equal("0", Api("action=set_user_info&suid=" + uid + "&name=Renamed&email=" + name + "%40example.org"));
        string info = Api("action=get_user_info&suid=" + uid);
        Assert.Contains("\"name\":\"Renamed\",\"umail\":\"" + name + "@example.org\"", info);
        Assert.Contains("\"userid\":\"" + uid + "\"", Api("action=user_login&username=" + name + "&password=secret1"));
        Assert.Equal("-1|Invalid password", Api("action=user_login&username=" + name + "&password=wrong12"));
        // A deposit of 50 shows in the balance and as 50.00 in the pay log.
        Assert.Equal("0", Api("action=deposit&suid=" + uid + "&amount=50"));
        Assert.Contains("\"balance\":\"50\"", Api("action=get_user_info&suid=" + uid));
        Assert.Contains("<td class=\"ct\" name=\"amount\">50.00</td>", Api("action=get_pay_log&suid=" + uid));
        Assert.Equal("0", Api("action=user_field&subaction=add&userid=" + uid + "&fname=note&fvalue=hello"));
        // Adding a field that exists is refused; set changes it and get returns the bare value.
        Assert.Equal("-1|User field exists", Api("action=user_field&subaction=add&userid=" + uid + "&fname=note&fvalue=again"));
        Assert.Equal("0", Api("action=user_field&subaction=set&userid=" + uid + "&fname=note&fvalue=bye"));
        Assert.Equal("bye", Api("action=user_field&subaction=get&userid=" + uid + "&fname=note"));
        // uid 1 cannot be deleted. Deleting the new member removes its user row and its pay_list
        // rows, and a second delete reports it gone.
        Assert.Equal("-1|Can not delete administrator", Api("action=del_user&suid=1"));
        Assert.Equal("0", Api("action=del_user&suid=" + uid));
        Assert.Null(Db.Text("select uname from [user_list] where uid=@p0", int.Parse(uid)));
        Assert.Null(Db.Text("select uid from [pay_list] where uid=@p0", int.Parse(uid)));
        Assert.Equal("-1|User does not exist", Api("action=del_user&suid=" + uid));
    }

    [Fact]
    public void J30_ServerApiUpgradesGroupAndListsServices()
    {
        Browser admin = site.Admin();
        SaveSystem(admin, false);
        string name = Unique("apigroup"), group = Unique("Silver"), config = "";
        string uid = Json(Api("action=user_add&username=" + name + "&password=secret1&email=" + name + "%40example.com"), "userid");
        // Adds a config_utupgrade field of 0 for every product type the admin's ajax list returns,
        // so the new group sets 0 for each type.
        foreach (Match ptid in Regex.Matches(admin.Get("/eldaDex.aspx?c=ajax&dt=ptlist&a=true"), "\"ptid\":\"(\\d+)\""))
        {
            config += "&config_utupgrade_" + ptid.Groups[1].Value + "=0";
        }
        // Group 1 refuses the upgrade, while the new group accepts it, and get_user_info then
        // shows its utype.
        Assert.Equal("-1|Not allowed to upgrade", Api("action=upgrade_user_group&suid=" + uid + "&groupid=1"));
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mut&at=save", "utype=-2&tname=" + group + "&uttype=0" + config));
        string gid = Db.Text("select utype from [utype_list] where tname=@p0", group);
        try
        {
            Assert.Equal("0", Api("action=upgrade_user_group&suid=" + uid + "&groupid=" + gid));
            Assert.Contains("\"utype\":\"" + gid + "\"", Api("action=get_user_info&suid=" + uid));
            // the member's own API call: its new group's settings say nothing of the API, its key is not set
            Assert.Equal("-1|API disabled", new Browser().Post("/api.aspx", "userid=" + uid + "&api_username=" + name + "&api_key=&action=get_user_info"));
        }
        finally
        {
            // The group is deleted even if an assertion fails.
            admin.Post("/eldaDex.aspx?c=mut&at=del&utype=" + gid, "");
        }

        string sname = Unique("pages-svc");
        // A service row is inserted directly so service_list and get_service have something to
        // find; serviceid 0 is reported missing.
        Db.Text("insert into [service_list] (uid,pid,stype,ssid,sname) values (@p0,1,1,0,@p1)", int.Parse(uid), sname);
        string sid = Db.Text("select sid from [service_list] where sname=@p0", sname);
        Assert.Contains("\"sname\":\"" + sname + "\"", Api("action=service_list&suid=" + uid));
        Assert.Contains("\"sid\":\"" + sid + "\"", Api("action=get_service&serviceid=" + sid));
        Assert.Equal("-1|Service does not exist", Api("action=get_service&serviceid=0"));

        // a service ordered through the product module stand-in, upgraded for its owner and not for another member
        Assert.Equal("0", Api("action=deposit&suid=" + uid + "&amount=30"));
        // add_service orders product 1 for the member from the 30 just deposited; the text after
        // "0|" is the new service id.
        string ordered = Api("action=add_service&suid=" + uid + "&productid=1&cycle=1").Substring(2);
        // As userid 1 the upgrade does not find another member's service. As the owner it writes
        // disk 2048 and a price of 12, and leaves the balance below 20.
        Assert.Equal("-1|Service not found", Api("userid=1&action=upgrade_service&serviceid=" + ordered + "&disk=2048"));
        Assert.Equal("0", Api("userid=" + uid + "&action=upgrade_service&serviceid=" + ordered + "&disk=2048"));
        Assert.Contains("\"disk\":\"2048\"", Db.Text("select sconfig from [service_list] where sid=@p0", int.Parse(ordered)));
        Assert.Equal("12", Db.Text("select sprice from [service_list] where sid=@p0", int.Parse(ordered)));
        // Parsed with the invariant culture so a '.' decimal reads the same on any machine.
        Assert.True(double.Parse(Json(Api("action=get_user_info&suid=" + uid), "balance"), CultureInfo.InvariantCulture) < 20);
        // A disk far beyond what the balance can pay for is refused.
        Assert.Equal("-1|Lack of balance", Api("userid=" + uid + "&action=upgrade_service&serviceid=" + ordered + "&disk=40000000"));
        // A member who still owns services cannot be deleted.
        Assert.Equal("-1|Services exist", Api("action=del_user&suid=" + uid));
    }

    [Fact]
    public void PictureCodeIsAnImageAndLoginRefusesAWrongCodeWhenSwitchedOn()
    {
        string name;
        site.Member(out name);
        Browser admin = site.Admin(), v = new Browser();
        // Switches the login picture code on; the finally block switches it off even if an
        // assertion fails.
        SaveSystem(admin, true);
        try
        {
            // GIF8 is how every GIF file begins, so the reply is an image.
            Assert.StartsWith("GIF8", v.Get("/process.aspx?c=checkcode&type=login"));
            Assert.Equal("Invalid_checkCode", v.Post("/eldaDex.aspx?c=login", "uname=" + name + "&ps=secret1&vcode_graph=WRONG"));
            // A wrong code and a missing one are refused alike.
            Assert.Equal("Invalid_checkCode", new Browser().Post("/eldaDex.aspx?c=login", "uname=" + name + "&ps=secret1"));

            // The same two requests in this process, where the session can be read: the right code passes.
            SessionStateItemCollection items = new SessionStateItemCollection();
            // A session whose item collection the test holds. Both local requests share it, so the
            // code the image handler stores is the one the login checks.
            HttpSessionStateContainer session = new HttpSessionStateContainer("pages", items, new HttpStaticObjectsCollection(),
                20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
            LocalRequest image = new LocalRequest("/process.aspx", "c=checkcode&type=login", null, session);
            EldaDex.Net.Web.SiteHelper.readConfig("update");
            ((IHttpHandler)new process()).ProcessRequest(image.Context);
            Assert.StartsWith("GIF8", image.Body());
            // The code is read from the session key the image handler wrote and sent lower-cased;
            // the login passing shows the comparison accepts that.
            string code = (string)items["is_vcode_graph_login_exKey"];
            LocalRequest login = new LocalRequest("/eldaDex.aspx", "c=login", "uname=" + name + "&ps=secret1&vcode_graph=" + code.ToLower(), session);
            EldaDex.Net.Web.xUser.Action("login");
            Assert.StartsWith("0|/eldaDex.aspx?", login.Body());
        }
        finally
        {
            // Clears the thread's HttpContext, which the local requests used, before the settings
            // are reposted over HTTP.
            HttpContext.Current = null;
            SaveSystem(admin, false);
        }
        // With the switch off again, a login without any code succeeds.
        Assert.StartsWith("0|", v.Post("/eldaDex.aspx?c=login", "uname=" + name + "&ps=secret1"));
        // every digit and letter can appear in a picture code
        string many = (string)typeof(EldaDex.Net.Web.xUser).GetMethod("GenerateRandomCode", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 2000 });
        Assert.Matches("[13579]", many);
        Assert.Matches("[ACEGIKMOQSUWY]", many);
    }

    [Fact]
    public void ReferralLinkSetsCookiesAndTheNextRegistrationKeepsTheReferrer()
    {
        string name;
        Browser member = site.Member(out name);
        // The link is taken from the referral page's href with &amp; turned back into &.
        string link = Regex.Match(member.Get("/eldaDex.aspx?c=referral"), "href=\"(/process.aspx\\?c=goReferralUrl[^\"]*)\"").Groups[1].Value.Replace("&amp;", "&");
        string uid = Db.Text("select uid from [user_list] where uname=@p0", name);
        // u is the member's uid and r is 0.
        Assert.Equal("/process.aspx?c=goReferralUrl&u=" + uid + "&r=0", link);
        Browser v = new Browser();
        // Without a url value, following the link answers 302 to /.
        v.Get(link);
        Assert.Equal(302, v.Status);
        Assert.Equal("/", v.Location);
        // its url value leads only to this site's own pages
        v.Get(link + "&url=" + Uri.EscapeDataString("http://elsewhere.example/offer"));
        Assert.Equal("/offer", v.Location);
        v.Get(link + "&url=" + Uri.EscapeDataString("//elsewhere.example/offer"));
        Assert.Equal("/", v.Location);
        // getreferral reads back the cookies the link set: referral is the uid and reseller is 0.
        Assert.Equal("var Referral='" + uid + "';\r\nvar Reseller='0';", v.Get("/jsapi.aspx?action=getreferral"));
        // page.aspx?c=reg copies the two cookies into the form, as here.
        string referred = Unique("referred");
        // Posting those cookie values stores the referrer's uid in the new member's referral
        // column.
        Assert.StartsWith("0|", v.Post("/eldaDex.aspx?c=reg", "uname=" + referred + "&name=R&ps=secret1&ps1=secret1&email=" + referred + "%40example.com&referral="
            + v.Cookie("referral") + "&reseller=" + v.Cookie("reseller")));
        Assert.Equal(uid, Db.Text("select referral from [user_list] where uname=@p0", referred));
    }
}
