/*
 * Drives the portal's admin sections over HTTP, as the administrator and as members of groups made
 * for the test, checking replies, rendered pages and, through Db, the stored rows. Requests go to
 * the portal page, with c naming the section and at the action; replies such as 0 or 0|id mark
 * success and -1|text a refusal. Most names carry a Stamp so repeated runs don't collide, and
 * tests that change shared settings read them first and post them back in finally blocks.
 * InProcess instead calls private xAdmin methods directly on a one-connection pool, checking dates
 * under another culture and that each connection is given back.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using EldaDex.Net.Lib;
using EldaDex.Net.Web;
using Xunit;

// Rights, J16-J20, J26, J27: the admin sections, used through the portal page as the administrator does.
[Collection("site")]
public class AdminAreaTests
{
    /// <summary>
    /// Every admin URL is built as P plus a section name, then '&amp;' and further query
    /// parameters.
    /// </summary>
    const string P = "/eldaDex.aspx?c=";
    readonly Site site;
    public AdminAreaTests(Site site) { this.site = site; }

    /// <summary>
    /// Time of day down to milliseconds as nine digits, for example 104512037. Some tests take its
    /// first two (the hour) or four digits as short numbers.
    /// </summary>
    static string Stamp() { return DateTime.Now.ToString("HHmmssfff"); }

    /// <summary>
    /// Asserts a success reply of the form 0|&lt;id&gt; and returns the part after it, so "0|42"
    /// gives "42".
    /// </summary>
    static string Id(string reply) { Assert.StartsWith("0|", reply); return reply.Substring(2); }

    static string Row(string page, string text)
    {
        // Returns the number in id="trNNN" of the first row whose text on the same line, before
        // any </tr>, contains text. When no row matches, this is the empty string, which the tests
        // use to check that a row is absent. For example, <tr id="tr17"><td>Printer Bob gives "17"
        // when searching for "Printer".
        return Regex.Match(page, "<tr id=\"tr(\\d+)\"((?!</tr>).)*?" + Regex.Escape(text)).Groups[1].Value;
    }

    // One sys_config row as the admin pages read it (Ajax dt=config), and a key of its cconfig/cvalue JSON.
    static string Config(Browser admin, string query) { return admin.Get(P + "ajax&dt=config&a=true&" + query); }
    /// <summary>
    /// Parses the Ajax reply as a JSON array and reads one column of its first row. A reply with no
    /// rows makes the index throw, so tests compare such replies as raw text instead.
    /// </summary>
    static string Value(string rows, string column) { return ((Hashtable)((ArrayList)JSON.Deserialize(rows))[0])[column].ToString(); }
    /// <summary>
    /// The column holds JSON text of its own, and this reads one key out of it.
    /// </summary>
    static string Inner(string rows, string column, string key) { return JSON.GetValue(Value(rows, column), key); }

    static string Form(NameValueCollection f)
    {
        // Values are URL-encoded but keys are not. At least one key is needed, because
        // Substring(1) drops the leading '&'.
        string s = "";
        foreach (string k in f.AllKeys) { s += "&" + k + "=" + HttpUtility.UrlEncode(f[k]); }
        return s.Substring(1);
    }

    // The list's link to page 2, followed.
    static string PageTwo(Browser admin, string list)
    {
        // Follows the link labelled 2 inside the list's "pages" element. The href is HTML-decoded,
        // so &amp; becomes & before it is appended to /eldaDex.aspx. With no such link the match
        // is empty and the bare page is fetched.
        return admin.Get("/eldaDex.aspx" + HttpUtility.HtmlDecode(Regex.Match(admin.Get(list), "\"pages\">.*?<a href=\"([^\"]*)\">2</a>").Groups[1].Value));
    }

    /// <summary>
    /// The member's own uid, read from the user Ajax reply of that member's session.
    /// </summary>
    static string Uid(Browser member) { return JSON.GetValue(member.Get(P + "ajax&dt=user"), "uid"); }

    // A member group made through ?c=mut, found again through the group list the admin pages load.
    static string NewGroup(Browser admin, string uttype, string config)
    {
        string tname = "G" + Stamp();
        // The reply is a bare 0 with no id, so the group is found again below by its unique
        // stamped name.
        Assert.Equal("0", admin.Post(P + "mut", "utype=-2&uttype=" + uttype + "&tname=" + tname + "&" + config));
        foreach (Hashtable g in (ArrayList)JSON.Deserialize(admin.Get(P + "ajax&dt=utype&a=true&id=-1")))
        {
            if (g["tname"].ToString() == tname) { return g["utype"].ToString(); }
        }
        throw new Exception("group not listed");
    }

    // A new member moved into a group by the member edit form; with an admin password it also enters the admin area.
    Browser MemberInGroup(Browser admin, string utype, string adminps, out string uid)
    {
        string name;
        uid = Uid(site.Member(out name));
        // The member edit form sets the group and the admin password in one post and answers
        // "0|0".
        Assert.Equal("0|0", admin.Post(P + "muser", "uid=" + uid + "&uname=" + name + "&name=Test&umail=" + name + "@example.com&utype=" + utype + "&adminps=" + adminps));
        // A fresh session is logged in after the group change, and the next request runs under it.
        Browser b = site.Login(name, "secret1");
        if (adminps != "") { Assert.StartsWith("0|", b.Post(P + "adminlogin", "aps=" + adminps + "&adminurl=")); }
        return b;
    }

    [Fact]
    public void Rights_MemberIsSentToLoginAndGroupWithoutTheRightIsRefused()
    {
        string name, uid;
        // A member without admin rights gets a script that sends the top window to the login page,
        // with the requested admin URL encoded in adminurl.
        Assert.Contains("top.location.href='/eldaDex.aspx?adminurl=%2feldaDex.aspx%3fc%3dmnews'", site.Member(out name).Get(P + "mnews"));
        Browser admin = site.Admin();
        // The group's only right is config_mticket=1, and the member gets admin password staff1.
        Browser staff = MemberInGroup(admin, NewGroup(admin, "10", "config_mticket=1"), "staff1", out uid);
        Assert.Contains("No administrative privileges!", staff.Get(P + "mnews"));
        Assert.Contains("tickets,", staff.Get(P + "mticket"));
        // mviewtk is checked against mticket, mmodules against the right its mt names
        Assert.Contains("Ticket not found!", staff.Get(P + "mviewtk&id=0"));
        Assert.Contains("No administrative privileges!", staff.Get(P + "mmodules&mt=payment"));
    }

    [Fact]
    public void J16_TicketsListedByFiltersRepliedClosedAndDeleted()
    {
        string name;
        Browser admin = site.Admin();
        // Today in yyyy-MM-dd, the form the ticket list's stime and etime filters take.
        string uid = Uid(site.Member(out name)), today = DateTime.Now.ToString("yyyy-MM-dd");
        // ticketid=0 makes a new ticket. The title carries the member's name so its row can be
        // told apart.
        Assert.Equal("0", admin.Post(P + "mticket&at=save", "ticketid=0&ttid=0&uid=" + uid + "&serviceid=0&tdepartment=0&ttype=0&tstatus=0&submittername=Staff&title=Printer+" + name + "&content=It+jams"));
        // the end date counts the whole day
        string tid = Row(admin.Get(P + "mticket&uid=" + uid + "&title=Printer&stime=" + today + "&etime=" + today), "Printer " + name);
        Assert.NotEqual("", tid);
        // Nothing is in status 4 yet, so this filter must list none.
        Assert.Contains("0 tickets", admin.Get(P + "mticket&uid=" + uid + "&tstatus=4"));
        // Posting with ttid adds a reply to the ticket and sets status 3. No email field is
        // posted, so the box is left unticked.
        Assert.Equal("0", admin.Post(P + "mticket&at=save", "ttid=" + tid + "&uid=" + uid + "&serviceid=0&title=Re&tdepartment=0&tstatus=3&submittername=Alice&content=On+it"));
        string view = admin.Get(P + "mviewtk&id=" + tid);
        Assert.Contains("<div>On it</div>", view);
        Assert.Contains("status 3", view);
        // a ticked box stores the reply as already mailed, so sendMessages leaves it alone
        Assert.Contains("<input type=\"checkbox\" name=\"email\" value=\"1\"> do not e-mail the user", view);
        // With the box unticked, the stored email flag reads 0.
        Assert.Equal("0", Db.Text("select email from [ticket_list] where ttid=@p0", int.Parse(tid)));
        // The status_4 action moves the listed ids to status 4, after which the status filter
        // finds the ticket.
        Assert.Equal("0", admin.Post(P + "mticket&at=status_4", "ids=" + tid));
        Assert.Equal(tid, Row(admin.Get(P + "mticket&uid=" + uid + "&tstatus=4"), "Printer"));
        Assert.Equal("0", admin.Post(P + "mticket&at=del", "ids=" + tid));
        Assert.Contains("Ticket not found!", admin.Get(P + "mviewtk&id=" + tid));
        // the page links keep the department filter
        Db.Value("insert into [ticket_list] (uid,ttitle,email) values (@p0,'Other',1)", int.Parse(uid));
        // Eleven rows in department 7 are enough for the list to show a page 2 link.
        for (int i = 0; i < 11; i++) { Db.Value("insert into [ticket_list] (uid,ttitle,email,tdepartment) values (@p0,'Paged',1,7)", int.Parse(uid)); }
        Assert.Contains("11 tickets", PageTwo(admin, P + "mticket&uid=" + uid + "&tdepartment=7"));
        Db.Value("delete from [ticket_list] where uid=@p0", int.Parse(uid));
    }

    [Fact]
    public void J16_SupportSettingsSavedAndBulkNoticeReachesAGroup()
    {
        Browser admin = site.Admin();
        string s = Stamp();
        // Departments are posted as indexed fields (dpname_0, dpname_1 and so on). The second name
        // is stamped so it can be read back below.
        Assert.Equal("0", admin.Post(P + "msupport&at=mdepartment", "dpname_0=Sales&dpmember_0=&dpname_1=Tech" + s + "&dpmember_1=&dpsend_1=0&dponotice_1=2"));
        // refresh takes the hour digits of the stamp, for example "10" from 104512037.
        Assert.Equal("0", admin.Post(P + "msupport&at=mticketsetting", "order=0&closereply=0&refresh=" + s.Substring(0, 2) + "&taketime=1&autoclose=0"));
        // A ct=5 row named quick_reply becomes a reply group, and its id is used in the quick
        // reply field names.
        string group = Id(admin.Post(P + "mconfig&at=other", "ct=5&cid=0&sname=Replies&cname=quick_reply"));
        // The fields are keyed by group id and item index: qtitle_<g>_1 is Paid and qtext_<g>_1
        // its text, with '+' decoded to a space.
        Assert.Equal("0", admin.Post(P + "msupport&at=quickreply", "qgids=" + group + "&qgname_" + group + "=Billing&qtitle_" + group + "_1=Paid&qtext_" + group + "_1=Thanks+" + s));
        Assert.Equal("Tech" + s, Inner(Config(admin, "p1=support_department&p2=5"), "cconfig", "dpname_1"));
        Assert.Equal(s.Substring(0, 2), Inner(Config(admin, "p1=support_ticket_setting&p2=5"), "cconfig", "refresh"));
        // The group row's cconfig maps each reply title to its text, so "Paid" gives "Thanks " and
        // the stamp.
        Assert.Equal("Thanks " + s, Inner(Config(admin, "id=" + group), "cconfig", "Paid"));

        string uid;
        string utype = NewGroup(admin, "0", "config_api=1");
        Browser member = MemberInGroup(admin, utype, "", out uid);
        // Sent to the group only, with ntype posted twice (0 and 1). The member sees it on tklist,
        // and exactly one mail_list row is written for them.
        Assert.Equal("0", admin.Post(P + "mnotice", "uids=&pids=&utypes=" + utype + "&uservice=0&ntype=0&ntype=1&ntitle=Outage+" + s + "&ncontent=Tonight"));
        Assert.Contains("Outage " + s, member.Get(P + "tklist"));
        Assert.Equal(1, Db.Value("select count(*) from [mail_list] where uid=@p0 and subject=@p1", int.Parse(uid), "Outage " + s));
        // Sent this time to a uid list with a trailing comma and ntype 0 only. The member still
        // sees it on tklist.
        Assert.Equal("0", admin.Post(P + "mnotice", "uids=" + uid + ",&pids=&utypes=&uservice=0&ntype=0&ntitle=Again+" + s + "&ncontent=Tonight"));
        Assert.Contains("Again " + s, member.Get(P + "tklist"));
    }

    [Fact]
    public void J17_NewsAddedEditedShownAndDeleted()
    {
        Browser admin = site.Admin(), visitor = new Browser();
        string title = "News" + Stamp();
        // a news item saved without a time still lists (1900-01-01, as SQL Server stores '')
        string nid = Id(admin.Post(P + "mnews&at=save", "nid=0&ntype=2&nstatus=1&ntime=&ntitle=" + title + "&ncontent=Body"));
        // The empty ntime is listed as the default date.
        Assert.Contains("name=\"title\">" + title + "</td><td>1900-01-01</td>", admin.Get(P + "mnews&ntype=2"));
        // Editing returns the same id. The '+' in ntime is decoded to a space.
        Assert.Equal("0|" + nid, admin.Post(P + "mnews&at=save", "nid=" + nid + "&ntype=2&nstatus=1&ntime=2026-01-02+10:00&ntitle=" + title + "b&ncontent=Edited"));
        // With nstatus 1 the visitor's news reply is empty. After savenstatus sets 0, the item is
        // returned.
        Assert.Equal("", visitor.Get(P + "ajax&dt=news&id=" + nid));
        Assert.Equal("0", admin.Get(P + "mnews&at=savenstatus&nid=" + nid + "&nstatus=0"));
        string shown = visitor.Get(P + "ajax&dt=news&id=" + nid);
        Assert.Equal(title + "b", JSON.GetValue(shown, "ntitle"));
        // The stored time comes back with seconds added.
        Assert.Equal("2026-01-02 10:00:00", JSON.GetValue(shown, "ntime"));
        Assert.Equal("0", admin.Get(P + "mnews&at=del&nid=" + nid));
        Assert.Equal("", Row(admin.Get(P + "mnews&ntype=2"), title));
        // a type posted without a name is saved with an empty one
        string types = Db.Text("select cconfig from [sys_config] where cname='news_type' and ctype=5");
        try
        {
            Assert.Equal("0", admin.Post(P + "mnews&at=snt", "tid=1,2&tname=Announcements"));
            // Two ids are posted with one name, so nt_2 is stored as an empty string.
            Assert.Equal("{\"nt_1\":\"Announcements\",\"nt_2\":\"\"}", Db.Text("select cconfig from [sys_config] where cname='news_type' and ctype=5"));
        }
        finally { Db.Value("update [sys_config] set cconfig=@p0 where cname='news_type' and ctype=5", types); }
    }

    // The base settings form as the page fills it from the stored rows.
    static NameValueCollection SystemForm(string rows)
    {
        NameValueCollection f = new NameValueCollection();
        foreach (Hashtable r in (ArrayList)JSON.Deserialize(rows))
        {
            string n = r["cname"].ToString(), v = r["cvalue"].ToString();
            // Plain settings are copied from cvalue. The comma-wrapped list matches whole names
            // only, so "host" would not match hostkey.
            if (",clientid,hostkey,idcname,idcmail,idcmobile,apikey,homepage,".Contains("," + n + ",")) { f[n] = v; }
            if (n == "site_status" || n == "ntp_setting" || n == "access_control")
            {
                // The JSON keys of site_status and ntp_setting become fields prefixed with the
                // setting name, for example key k of site_status becomes site_status_k. Keys of
                // access_control keep their own names.
                foreach (DictionaryEntry e in (Hashtable)JSON.Deserialize(v)) { f[(n == "access_control" ? "" : n + "_") + e.Key] = e.Value.ToString(); }
            }
            // The ip_blacklist field lists one entry per line, and access_control's cconfig stores
            // them joined by '|'.
            if (n == "access_control") { f["ip_blacklist"] = JSON.GetValue(r["cconfig"].ToString(), "ip_blacklist").Replace("|", "\n"); }
            if (n == "username_blacklist") { f[n] = r["cconfig"].ToString(); }
        }
        return f;
    }

    [Fact]
    public void J18_SystemAndSenderSettingsStored()
    {
        Browser admin = site.Admin();
        string rows = Config(admin, "p2=0"), s = Stamp();
        NameValueCollection f = SystemForm(rows);
        // The unchanged form is kept as text so the finally block can post the settings back.
        string original = Form(f);
        f["idcname"] = "Site " + s;
        // The host key gets four stamp digits (hour and minute) in its second group.
        f["hostkey"] = "WXYZ-" + s.Substring(0, 4) + "-IJKL-MNOP";
        try
        {
            Assert.Equal("0", admin.Post(P + "mconfig&at=system", Form(f)));
            Assert.Equal("Site " + s, JSON.GetValue(Config(admin, "p1=idcname"), "cvalue"));
            Assert.Equal(f["hostkey"], JSON.GetValue(Config(admin, "p1=hostkey"), "cvalue"));
            Assert.Contains("<b>Site " + s + "</b>", admin.Get(P + "mconfig"));
        }
        finally { Assert.Equal("0", admin.Post(P + "mconfig&at=system", original)); }
        // After the restore, the stored host key must equal the fixture's Site.HostKey again.
        Assert.Equal(Site.HostKey, JSON.GetValue(Config(admin, "p1=hostkey"), "cvalue"));

        // The smtp and notification JSON are read first so the finally block can rebuild the
        // sender form from them.
        string smtp = Value(Config(admin, "p1=smtp"), "cvalue"), notes = Value(Config(admin, "p1=notification"), "cvalue");
        try
        {
            Assert.Equal("0", admin.Post(P + "mconfig&at=sender", "smtp_host=mail" + s + ".example&smtp_port=587&smtp_username=u&smtp_password=p&smtp_enablessl=1&smtp_numberofsend=x&sms_signature=ACMEHOSTING"));
            string stored = Config(admin, "p1=smtp");
            Assert.Equal("mail" + s + ".example", Inner(stored, "cvalue", "host"));
            Assert.Equal("587", Inner(stored, "cvalue", "port"));
            // A non-numeric numberofsend ("x") is stored as 5.
            Assert.Equal("5", Inner(stored, "cvalue", "numberofsend"));
            // The 11-letter signature is stored cut to its first 6 letters.
            Assert.Equal("ACMEHO", Inner(Config(admin, "p1=notification"), "cvalue", "sms_signature"));
        }
        finally
        {
            NameValueCollection o = new NameValueCollection();
            // smtp keys go back with the smtp_ prefix the form uses, and notification keys go back
            // unprefixed. The reply is not checked here.
            foreach (DictionaryEntry e in (Hashtable)JSON.Deserialize(smtp)) { o["smtp_" + e.Key] = e.Value.ToString(); }
            foreach (DictionaryEntry e in (Hashtable)JSON.Deserialize(notes)) { o[e.Key.ToString()] = e.Value.ToString(); }
            admin.Post(P + "mconfig&at=sender", Form(o));
        }
    }

    [Fact]
    public void J18_OtherRowsAddEditOrderDeleteCacheAndLicenceSync()
    {
        Browser admin = site.Admin();
        string s = Stamp();
        // The cname_1/cvalue_1 pair is stored as cconfig {"k":"v"}, not the posted "raw", and
        // configvalue_x becomes cvalue {"x":"1"}.
        string a = Id(admin.Post(P + "mconfig&at=other", "ct=11&cid=0&sname=A&cname=a" + s + "&cconfig=raw&cname_1=k&cvalue_1=v&configvalue_x=1"));
        string b = Id(admin.Post(P + "mconfig&at=other", "ct=11&cid=0&sname=B&cname=b" + s + "&cconfig=raw"));
        Assert.Equal("v", Inner(Config(admin, "id=" + a), "cconfig", "k"));
        Assert.Equal("1", Inner(Config(admin, "id=" + a), "cvalue", "x"));
        // An empty sname is refused with "-1|Invalid name" and nothing changes.
        Assert.Equal("-1|Invalid name", admin.Post(P + "mconfig&at=other", "ct=11&cid=" + b + "&sname=&cname=b"));
        Assert.Equal("0|" + b, admin.Post(P + "mconfig&at=other", "ct=11&cid=" + b + "&sname=B2&cname=b" + s + "&cconfig=edited&cstatus=1"));
        // getconfig returns the row's cconfig as plain text.
        Assert.Equal("edited", admin.Get(P + "mconfig&at=getconfig&ct=11&cid=" + b));
        // Each id in ids takes its position from order<id>. Here a gets 7 and b gets 6.
        Assert.Equal("0", admin.Post(P + "mconfig&at=sorder", "ids=" + a + "," + b + "&order" + a + "=7&order" + b + "=6"));
        Assert.Equal("6", JSON.GetValue(Config(admin, "id=" + b), "corder"));
        Assert.Equal("0", admin.Get(P + "mconfig&at=savecstatus&cid=" + b + "&cstatus=0"));
        Assert.Equal("0", JSON.GetValue(Config(admin, "id=" + b), "cstatus"));
        Assert.Equal("0", admin.Get(P + "mconfig&at=del&ct=11&cid=" + a));
        // A deleted row gives an empty reply, compared raw because Value would throw on it.
        Assert.Equal("", Config(admin, "id=" + a));
        Assert.Equal("0", admin.Get(P + "mconfig&at=clear_cache&ct=7"));
        Assert.Contains("at=sorder", admin.Get(P + "mconfig&mt=other"));
        // no licence host answers (web.config licenseHost): the reply says so and the stored licence stays
        string licence = Config(admin, "p1=license");
        // The licence sync reply reports the timeout.
        Assert.Equal("-1|UDP Request Timeout Error", admin.Get(P + "mconfig&at=licensesync"));
        // The licence row reads back unchanged after the failed sync.
        Assert.Equal(licence, Config(admin, "p1=license"));
    }

    [Fact]
    public void J19_ModulesListedEnabledAndConfigured()
    {
        Browser admin = site.Admin();
        // A module folder named m<stamp> under the site's product modules path is made for the
        // test and removed in finally.
        string s = Stamp(), dir = Path.Combine(Environment.GetEnvironmentVariable("EDX_SITE"), "files", "modules", "product", "m" + s);
        Directory.CreateDirectory(dir);
        // details.cs holds the module's JSON description, whose name the module page shows.
        File.WriteAllText(Path.Combine(dir, "details.cs"), "{\"tag\":\"t" + s + "\",\"name\":\"Package " + s + "\",\"version\":\"2.0\"}");
        try
        {
            // The row's cname equals the folder name, and the page then shows that folder's path
            // and its details name.
            string cid = Id(admin.Post(P + "mconfig&at=other", "ct=3&cid=0&sname=Mod" + s + "&cname=m" + s + "&cstatus=1&configvalue_module=http://127.0.0.1:8091/module&cconfig=a"));
            string page = admin.Get(P + "mmodules&mt=product&cid=" + cid);
            Assert.Contains("<td>Mod" + s + "</td>", page);
            Assert.Contains("\"path\":\"/files/modules/product/m" + s + "/\"", page);
            Assert.Contains("\"name\":\"Package " + s + "\"", page);
            Assert.Equal("0", admin.Get(P + "mconfig&at=savecstatus&cid=" + cid + "&cstatus=0"));
            Assert.Contains("name=\"cstatus\">0</td>", admin.Get(P + "mmodules&mt=product&cid=" + cid));
            // cconfig is posted URL-encoded ("server%3D2") and read back by getconfig as
            // "server=2".
            Assert.Equal("0|" + cid, admin.Post(P + "mconfig&at=other", "ct=3&cid=" + cid + "&sname=Mod" + s + "&cname=m" + s + "&cstatus=1&configvalue_module=http://127.0.0.1:8091/module&cconfig=server%3D2"));
            Assert.Equal("server=2", admin.Get(P + "mconfig&at=getconfig&ct=3&cid=" + cid));
            // a product module's own settings form is behind the licence check
            Assert.Contains("Invalid License Domain", admin.Get(P + "mmodules&mt=product&at=module_config&cid=" + cid + "&subaction=load_param"));
            Assert.Equal("0", admin.Get(P + "mconfig&at=del&ct=3&cid=" + cid));
        }
        finally { Directory.Delete(dir, true); }
        // A plugin row (ct=2) whose jspath points at a folder that is not created.
        string plugin = Id(admin.Post(P + "mconfig&at=other", "ct=2&cid=0&sname=Plug" + s + "&cname=p" + s + "&cstatus=1&configvalue_jspath=/files/js_plugin/p" + s + "/"));
        Assert.Contains("<td>Plug" + s + "</td>", admin.Get(P + "mmodules&mt=plugin&cid=" + plugin));
        Assert.Equal("0", admin.Get(P + "mconfig&at=del&ct=2&cid=" + plugin));
        // payment gateways: listed, and their settings form comes from the module stand-in
        string gateway = JSON.GetValue(Config(admin, "p1=example_payment&p2=1"), "cid");
        Assert.Contains("example_payment", admin.Get(P + "mmodules&mt=payment"));
        string form = admin.Get(P + "mmodules&mt=payment&at=payment_config&cid=" + gateway + "&subaction=load_param");
        Assert.StartsWith("$('#paymentDescription')", form);
        // The form is returned as script and carries no red error text.
        Assert.DoesNotContain("color:#ff0000", form);
    }

    [Fact]
    public void J20_LogListedByFiltersAndOldDataCleanedByCategoryAndAge()
    {
        string name;
        Browser admin = site.Admin();
        string uid = Uid(site.Member(out name));
        // One entry is 400 days old, and status 1 lets the lstatus=2 filter below leave it out.
        Db.Value("insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus,ltime) values (@p0,0,0,0,@p1,1,@p2)", int.Parse(uid), "old " + name, DateTime.Now.AddDays(-400));
        Db.Value("insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus,ltime) values (@p0,0,0,0,@p1,2,@p2)", int.Parse(uid), "new " + name, DateTime.Now);
        // A mail row with mtime 1000 checks that cleaning log and ticket data leaves mail_list
        // alone.
        Db.Value("insert into [mail_list] (uid,subject,mtime) values (@p0,@p1,@p2)", int.Parse(uid), "old " + name, 1000);
        string list = admin.Get(P + "mlog&uid=" + uid + "&kw=" + name);
        Assert.NotEqual("", Row(list, "old " + name));
        // Only status 2 is listed, so the old status-1 entry has no row.
        Assert.Equal("", Row(admin.Get(P + "mlog&uid=" + uid + "&lstatus=2"), "old " + name));
        // the page links keep the keyword
        for (int i = 0; i < 11; i++) { Db.Value("insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus) values (@p0,0,0,0,@p1,1)", int.Parse(uid), "paged " + name); }
        // Eleven matching entries show on page two only if its link kept kw=paged.
        Assert.Contains("11 entries", PageTwo(admin, P + "mlog&uid=" + uid + "&kw=paged"));
        Db.Value("delete from [log_list] where ldes=@p0", "paged " + name);
        // cdays 0 is refused with the minimum-days message.
        Assert.Equal("-1|The number of days for data cleaning up can not be less than 1", admin.Post(P + "mclear", "cdt=log&cdays=0"));
        // cdt is posted twice (log and ticket) with 365 days, so the 400-day-old entry goes and
        // today's stays.
        Assert.Equal("0", admin.Post(P + "mclear", "cdt=log&cdt=ticket&cdays=365"));
        list = admin.Get(P + "mlog&uid=" + uid);
        Assert.Equal("", Row(list, "old " + name));
        string recent = Row(list, "new " + name);
        Assert.NotEqual("", recent);
        // The mail row is untouched, so its count stays 1.
        Assert.Equal(1, Db.Value("select count(*) from [mail_list] where uid=@p0 and subject=@p1", int.Parse(uid), "old " + name));
        Assert.Equal("0", admin.Get(P + "mlog&at=del&id=" + recent));
        Assert.Equal("", Row(admin.Get(P + "mlog&uid=" + uid), "new " + name));
    }

    [Fact]
    public void J26_MenusReorderedAndDeletedThemesSetAndActivated()
    {
        Browser admin = site.Admin();
        string s = Stamp();
        // Menu rows are ct=6 with cname none. The url field is posted encoded as %3Fc%3Da.
        string a = Id(admin.Post(P + "mconfig&at=other", "ct=6&cid=0&sname=MenuA" + s + "&cname=none&configvalue_url=%3Fc%3Da"));
        string b = Id(admin.Post(P + "mconfig&at=other", "ct=6&cid=0&sname=MenuB" + s + "&cname=none"));
        string order = "";
        foreach (Hashtable m in (ArrayList)JSON.Deserialize(Config(admin, "p2=6")))
        {
            string id = m["cid"].ToString();
            // Collects the rows whose extfield1 is 0, leaving out a and b, in listed order as
            // {"id":N} items.
            if (m["extfield1"].ToString() == "0" && id != a && id != b) { order += "{\"id\":" + id + "},"; }
        }
        // The order posted is the existing rows, then b with a as its only child, for example
        // [{"id":3},{"id":B,"children":[{"id":A}]}].
        Assert.Equal("0", admin.Post(P + "mmenu&at=saveorder", "mtype=6&menuorder=" + HttpUtility.UrlEncode("[" + order + "{\"id\":" + b + ",\"children\":[{\"id\":" + a + "}]}]")));
        // a's item follows b's buttons inside a nested ol, so a was saved as b's child.
        Assert.Contains("MenuB" + s + "</span><a class=\"dd3-button btn_del\"></a><a class=\"dd3-button btn_edit\"></a></div>\r\n<ol class=\"dd-list\">\r\n<li class=\"dd-item dd3-item\" data-id=\"" + a + "\">", admin.Get(P + "mmenu&mtype=6"));
        Assert.Equal("0", admin.Get(P + "mmenu&mtype=6&at=del&id=" + b));
        // Deleting b also removed its child a.
        Assert.Equal("", Config(admin, "id=" + a));

        // tp_path holds the active theme ids and cache flags, and is kept to restore them in
        // finally.
        string tp = Value(Config(admin, "p1=tp_path"), "cvalue");
        // A front-end theme (ct=10) pointed at the default theme's folder and html pages.
        string ft = Id(admin.Post(P + "mconfig&at=other", "ct=10&cid=0&sname=Copy&cname=f" + s + "&configvalue_path=/files/ftheme/default/&configvalue_pages=html/"));
        string bt = Id(admin.Post(P + "mconfig&at=other", "ct=4&cid=0&sname=Alt&cname=b" + s + "&configvalue_path=/files/btheme/b" + s + "/"));
        try
        {
            Assert.Equal("0", admin.Get(P + "mftheme&at=setting&frontend_cache=1&homepage_url_mode=0"));
            Assert.Equal("0", admin.Get(P + "mbtheme&at=setting&backend_cache=1"));
            Assert.Equal("0", admin.Get(P + "mftheme&at=active&id=" + ft));
            Assert.Equal("0", admin.Get(P + "mbtheme&at=active&id=" + bt));
            string now = Value(Config(admin, "p1=tp_path"), "cvalue");
            Assert.Equal(ft, JSON.GetValue(now, "frontend_theme_id"));
            Assert.Equal("/files/btheme/b" + s + "/", JSON.GetValue(now, "backend"));
            Assert.Equal("1", JSON.GetValue(now, "frontend_cache"));
            Assert.Equal("1", JSON.GetValue(now, "backend_cache"));
            // Activating the new front-end theme sets the previously active theme's row to cstatus
            // 0.
            Assert.Equal("0", JSON.GetValue(Config(admin, "id=" + JSON.GetValue(tp, "frontend_theme_id")), "cstatus"));
            // The home page still renders under the new front-end theme.
            Assert.Contains("<title>", new Browser().Get("/"));
            Assert.Contains("Back-end themes", admin.Get(P + "mbtheme"));
        }
        finally
        {
            admin.Get(P + "mftheme&at=setting&frontend_cache=0&homepage_url_mode=0");
            admin.Get(P + "mbtheme&at=setting&backend_cache=0");
            admin.Get(P + "mftheme&at=active&id=" + JSON.GetValue(tp, "frontend_theme_id"));
            admin.Get(P + "mbtheme&at=active&id=" + JSON.GetValue(tp, "backend_theme_id"));
        }
        // After the restore, the original back-end theme's row is active again.
        Assert.Equal("1", JSON.GetValue(Config(admin, "id=" + JSON.GetValue(tp, "backend_theme_id")), "cstatus"));
    }

    [Fact]
    public void J27_BackupMadeListedDeletedAndSettingsSavedUpdateAndMarketAnswer()
    {
        Browser admin = site.Admin();
        // A listed backup is a 16-hex-digit name with a 10-character date. Its file is named
        // date_name.
        const string listed = "name=\"name\">([0-9a-f]{16})</td><td class=\"ct\" name=\"date\">([0-9-]{10})<";
        string before = admin.Get(P + "mbackup"), fname = null;
        Assert.Equal("0", admin.Get(P + "mbackup&at=add&bt=database"));
        foreach (Match m in Regex.Matches(admin.Get(P + "mbackup"), listed))
        {
            // The new backup is the listed name that was not on the page before the add.
            if (!before.Contains(m.Groups[1].Value)) { fname = m.Groups[2].Value + "_" + m.Groups[1].Value; }
        }
        Assert.NotNull(fname);
        string file = Path.Combine(Environment.GetEnvironmentVariable("EDX_SITE"), "files", "backup", "database", fname + ".bak.cs");
        byte[] head = new byte[15];
        using (FileStream fs = File.OpenRead(file)) { fs.Read(head, 0, 15); }
        // A SQLite database file begins with these 15 ASCII bytes, so the backup written is one.
        Assert.Equal("SQLite format 3", System.Text.Encoding.ASCII.GetString(head));
        Assert.Equal("0", admin.Get(P + "mbackup&at=del&bt=database&fname=" + fname));
        Assert.False(File.Exists(file));
        Assert.Equal("0", admin.Post(P + "mbackup&at=setting", "enabled=0&backuphour=4&frequency=2&autoclear=9&lastbackup="));
        // The saved backup settings are read back from backup_setting's cconfig.
        Assert.Equal("9", Inner(Config(admin, "p1=backup_setting&p2=5"), "cconfig", "autoclear"));

        Stopwatch watch = Stopwatch.StartNew();
        string update = admin.Get(P + "update&at=check");
        // The update check must answer within 10 seconds and report a new version with no error
        // message.
        Assert.True(watch.Elapsed.TotalSeconds < 10);
        Assert.Equal("3.1.3", JSON.GetValue(update, "newVersion"));
        Assert.Equal("", JSON.GetValue(update, "errorMsg"));
        // The market list answers with a fixed error JSON.
        Assert.Equal("{\"status\":\"error\",\"msg\":\"Not available\"}", admin.Get(P + "market&subaction=list&type=3"));
    }

    // Runs a private xAdmin method in-process (the leading arguments, then the request's query and form) on a pool
    // of one connection, then takes that connection itself: one the method left open makes this time out.
    static string InProcess(string method, string query, string form, params object[] head)
    {
        LocalRequest request = new LocalRequest("/eldaDex.aspx", query, form, null);
        // Max Pool Size=1 gives the call and the check below one shared connection. The 5-second
        // timeout bounds the wait when it is still taken. EDX_SQL is appended to as is, so it must
        // end with ';'.
        string pool = Environment.GetEnvironmentVariable("EDX_SQL") + "Max Pool Size=1;Connect Timeout=5;";
        // The application's connection string is replaced through AppSettings "connectionStrings"
        // before the call.
        ConfigurationManager.AppSettings["connectionStrings"] = pool;
        typeof(HttpContext).GetMethod("BeginTimeoutPossible", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(request.Context, null);
        string result = "";
        try
        {
            // The method gets the leading arguments, then the request's QueryString and Form, in
            // that order.
            result = (string)typeof(xAdmin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, head.Concat(new object[] { request.Context.Request.QueryString, request.Context.Request.Form }).ToArray());
        }
        catch (ThreadAbortException) { Thread.ResetAbort(); }
        catch (TargetInvocationException e) when (e.InnerException is ThreadAbortException) { Thread.ResetAbort(); }
        // The same connection string selects the same pool. Opening here fails after the timeout
        // if the method kept the only connection.
        using (SqlConnection c = new SqlConnection(pool)) { c.Open(); }
        // What the method wrote to the response comes first, followed by its return value, which
        // stays empty after an abort.
        return request.Body() + result;
    }

    [Fact]
    public void DatesReadUnderAnotherCultureAndConnectionReleasedAfterFinancePageAndFailedBackup()
    {
        string name, backup = Path.Combine(Environment.GetEnvironmentVariable("EDX_SITE"), "files", "backup", "database");
        string uid = Uid(site.Member(out name));
        // An entry 400 days old and one ticket from now, for the cleanup and the dated list below.
        Db.Value("insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus,ltime) values (@p0,0,0,0,@p1,1,@p2)", int.Parse(uid), "old " + name, DateTime.Now.AddDays(-400));
        Db.Value("insert into [ticket_list] (uid,ttitle,email) values (@p0,'Dated',1)", int.Parse(uid));
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // Under de-DE, dates print day first with dots, so date handling that uses the current
        // culture would misread them.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The section name and "1" come first, then the query and form. The clean must answer
            // "0" and remove the old entry.
            Assert.Equal("0", InProcess("CleanupOldData", "c=mclear", "cdt=log&cdays=365", "mclear", "1"));
            // With etime today under this culture, the list must still count the one ticket just
            // added.
            Assert.Contains("1 tickets", InProcess("BuildTicketListPage", "c=mticket&uid=" + uid + "&etime=" + DateTime.Now.ToString("yyyy-MM-dd"), null, "mticket", "1"));
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
        // Checked after the culture is restored: the 400-day-old entry is gone.
        Assert.Null(Db.Text("select lid from [log_list] where ldes=@p0", "old " + name));

        // The finance report must finish and give its connection back, or the InProcess check
        // would time out.
        Assert.Contains("update=0", InProcess("BuildAdminReport", "c=mreports&r=finance", null, "mreports"));
        // a backup folder where no file can be written (here a read-only file system) makes the backup fail
        Directory.Move(Directory.CreateDirectory(backup).FullName, backup + ".keep");
        // The backup path becomes a symbolic link to /proc/self, made with ln.
        Process.Start("ln", "-s /proc/self " + backup).WaitForExit();
        // The backup reply must not be "0", and InProcess also checks that the failed backup
        // released its connection.
        try { Assert.NotEqual("0", InProcess("BuildBackupPage", "c=mbackup&at=add&bt=database", null, "mbackup")); }
        finally { File.Delete(backup); Directory.Move(backup + ".keep", backup); }
    }
}
