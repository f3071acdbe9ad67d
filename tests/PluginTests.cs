/*
 * Exercises two plug-ins over HTTP through their callback handlers, using admin and freshly
 * registered member browsers on the shared installed site. The SSL test checks who may read and
 * write the stored configuration, then switches the plug-in on through the admin config page and
 * restores it in a finally block so other tests see it off. The ticket test saves mailbox settings
 * for a Pop3Server holding the given user and password, feeds it three messages and checks which
 * become ticket replies. It then edits the saved settings file and restarts the site to see the
 * switch take effect.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

// J33, J34: the SSL and ticket mail plug-ins, called through their folders' callback.ashx.
[Collection("site")]
public class PluginTests
{
    const string Ssl = "/files/js_plugin/sslPlugin/callback.ashx?action=";
    const string Ticket = "/files/js_plugin/ticketplugin/callback.ashx?c=";
    readonly Site site;
    public PluginTests(Site site) { this.site = site; }

    [Fact]
    public void J33_SslPluginKeepsItsConfigForAdministratorsAndTellsAnyoneTheDomains()
    {
        Browser admin = site.Admin();
        string name;
        Browser member = site.Member(out name);
        Assert.Equal("{\"enable_ssl\":\"0\",\"domains\":\"\"}", admin.Get(Ssl + "getConfig"));
        Assert.Equal("您没有操作权限！", member.Post(Ssl + "setConfig", "config=x"));
        string config = "{\"enable_ssl\":\"1\",\"domains\":\"shop.example.com\"}";
        Assert.Equal("1", admin.Post(Ssl + "setConfig", "config=" + Uri.EscapeDataString(config)));
        // TrimEnd lets trailing whitespace after the JSON pass; the rest must equal the posted
        // config exactly.
        Assert.Equal(config, admin.Get(Ssl + "getConfig").TrimEnd());
        Assert.Equal("您没有操作权限！", member.Get(Ssl + "getConfig"));
        // getdomain needs no login: a fresh Browser without cookies gets the whole saved config,
        // not only the domains.
        Assert.Equal(config, new Browser().Get(Ssl + "getdomain").TrimEnd());
        Assert.Equal("-1|ErrorMesage:方法未定义。", member.Get(Ssl + "other"));
        // once enabled, the pages load the plug-in's script
        string cid = Db.Value("select cid from sys_config where cname='sslPlugin' and ctype=2").ToString();
        try
        {
            // cid is the plug-in's row in sys_config; savecstatus with cstatus=1 switches it on
            // and replies "0", after which the public script loader names the getdomain URL.
            Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mconfig&ct=2&at=savecstatus&cstatus=1&cid=" + cid));
            Assert.Contains("'/files/js_plugin/sslPlugin/callback.ashx?action=getdomain'", new Browser().Get("/process.aspx?c=js_plugin"));
        }
        finally
        {
            admin.Get("/eldaDex.aspx?c=mconfig&ct=2&at=savecstatus&cstatus=0&cid=" + cid);
        }
    }

    [Fact]
    public void J34_TicketPluginChecksPop3AndTurnsTheOwnersMailedRepliesIntoTicketReplies()
    {
        // The quote in the password checks that it survives form encoding (%22) on save and JSON
        // escaping (\") on read-back.
        using (Pop3Server pop = new Pop3Server("support@example.com", "mail\"pass"))
        {
            string name;
            Browser member = site.Member(out name);
            Assert.Equal("0", member.Post("/eldaDex.aspx?c=tklist&at=save", "serviceid=0&tdepartment=1&ttid=0&title=Mailed&content=Hello"));
            int tid = Convert.ToInt32(Db.Value("select max(tid) from ticket_list where uid=(select uid from user_list where uname=@p0)", name));
            Browser admin = site.Admin();
            string form = "pop3username=support%40example.com&pop3server=127.0.0.1&pop3port=" + pop.Port + "&pop3ssl=0&pop3pwd=";
            // A wrong password is refused with a POP3 -ERR reply, while the right one is saved and
            // answers "0".
            Assert.Equal("-ERR invalid user name or password", admin.Post(Ticket + "savepop", form + "wrong&cstatus=1"));
            Assert.Equal("0", admin.Post(Ticket + "savepop", form + "mail%22pass&cstatus=1"));
            Assert.Equal("{\"pop3username\":\"support@example.com\",\"pop3pwd\":\"mail\\\"pass\",\"pop3server\":\"127.0.0.1\",\"pop3port\":\"" + pop.Port
                + "\",\"pop3ssl\":\"0\",\"cstatus\":\"1\"}", admin.Get(Ticket + "getticketconfig"));
            // With cstatus=0 saved, runpop answers with the disabled text instead of reading mail;
            // the plug-in is switched back on before the mail run.
            Assert.Equal("0", admin.Post(Ticket + "setenable", form + "mail%22pass&cstatus=0"));
            Assert.Equal("插件已被禁用", admin.Get(Ticket + "runpop"));
            Assert.Equal("0", admin.Post(Ticket + "setenable", form + "mail%22pass&cstatus=1"));

            string subject = "Re: [#" + tid + "] Mailed";
            // One message per case: the owner's reply naming [#tid], the same subject from an
            // address other than the member's registration email, and an owner's mail with no
            // ticket number.
            pop.Mailbox.Add(Mail(name + "@example.com", subject, "Solved, <b>thanks</b>.\r\n\r\n-----Original Message-----\r\nHello"));
            pop.Mailbox.Add(Mail("stranger@example.org", subject, "Not the owner"));
            pop.Mailbox.Add(Mail(name + "@example.com", "No ticket number", "Hi"));
            Assert.Equal("自动执行命令已经生效！", admin.Get(Ticket + "runpop"));
            // Only the owner's reply is stored: of "Solved, <b>thanks</b>.\r\n\r\n-----Original
            // Message-----\r\nHello", the text before the quote marker is kept, HTML-escaped and
            // with each CRLF as <br>, giving the expected value.
            Assert.Equal("Solved, &lt;b&gt;thanks&lt;/b&gt;.<br><br>", Db.Value("select tcontent from ticket_list where ttid=@p0", tid));
            Assert.Equal(2, Convert.ToInt32(Db.Value("select tstatus from ticket_list where tid=@p0", tid)));
            Assert.Equal(1, Convert.ToInt32(Db.Value("select count(*) from ticket_list where ttid=@p0", tid)));
            // The processed message is removed from the mailbox and the two rejected ones stay, so
            // its count goes from 3 to 2.
            Assert.Equal(2, pop.Mailbox.Count);
            Assert.DoesNotContain(pop.Mailbox, m => m.Contains("Solved"));

            // switched off in its saved settings, it is off once the site starts again
            string saved = Path.Combine(Environment.GetEnvironmentVariable("EDX_SITE"), "files", "js_plugin", "ticketplugin", "config.cs");
            string[] lines = File.ReadAllLines(saved);
            // The test treats the sixth line of config.cs as the saved on/off value.
            lines[5] = "0";
            File.WriteAllLines(saved, lines);
            // Touching web.config makes ASP.NET restart the application, which reloads the saved
            // settings; runpop is polled once a second, up to 60 tries, until the disabled text
            // appears.
            File.SetLastWriteTimeUtc(Path.Combine(Environment.GetEnvironmentVariable("EDX_SITE"), "web.config"), DateTime.UtcNow);
            string reply = admin.Get(Ticket + "runpop");
            for (int i = 0; i < 60 && reply != "插件已被禁用"; i++) { Thread.Sleep(1000); reply = admin.Get(Ticket + "runpop"); }
            Assert.Equal("插件已被禁用", reply);
        }
    }

    static string Mail(string from, string subject, string body)
    {
        // Headers are separated by CRLF, a blank line ends them, then the body follows; a fresh
        // Guid gives each message its own Message-ID.
        return "From: <" + from + ">\r\nTo: support@example.com\r\nSubject: " + subject + "\r\nMessage-ID: <" + Guid.NewGuid() + "@example.com>\r\n"
            + "Content-Type: text/plain; charset=utf-8\r\n\r\n" + body + "\r\n";
    }
}
