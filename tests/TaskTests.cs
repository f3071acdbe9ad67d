/*
 * Tests the scheduled tasks that process.aspx runs by driving the running site over HTTP, and
 * reads and seeds the test database through Db. Each test sets up rows or settings, runs a task
 * through Run with a fresh Browser that is not logged in, then checks service states, balances,
 * tickets, logs or mail. Shared settings that a test changes are restored in finally blocks:
 * sys_config rows, ticket and backup settings, departments, the SMTP sender and web.config. Tests
 * in the "site" collection run one after another, so each test sees the settings the previous one
 * restored. Local listeners answer the site's outbound calls: an HttpListener product module,
 * SntpServer and SmtpServer.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EldaDex.Net.Lib;
using Xunit;

// J28: the tasks a scheduler calls through process.aspx (checkStatus, backgroundTask, sendMessages),
// the addresses allowed to call them, and the NTP time that new orders are checked against.
[Collection("site")]
public class TaskTests
{
    /// <summary>
    /// Collection fixture for the running site; Member gives a member's Browser and user name, and
    /// Admin gives an administrator's Browser.
    /// </summary>
    readonly Site site;
    public TaskTests(Site site) { this.site = site; }

    [Fact]
    public void J28_CheckStatusTriesWaitingServicesSuspendsUnpaidOnesAndSendsExpiryNotices()
    {
        string name;
        site.Member(out name);
        // Status -1 marks a service that waits for activation by its module.
        int waiting = Service(name, -1, DateTime.Now.AddMonths(1));
        int expiring = Service(name, 0, DateTime.Now.AddDays(2));
        int unpaid = Service(name, 3, DateTime.Now.AddHours(-1));
        string rich;
        Browser buyer = site.Member(out rich);
        Db.Value("update user_list set balance=100 where uname=@p0", rich);
        // ordered through the product module, then past its due date
        int renewed = int.Parse(buyer.Get("/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=1").Substring(2));
        // Sets the ordered service to status 3 and moves its due time an hour into the past, so
        // checkStatus must renew it from the member's balance.
        Db.Value("update service_list set sstatus=3, etime=@p0 where sid=@p1", Common.convertTime2Int(DateTime.Now.AddHours(-1)), renewed);
        string log = "";
        // each run takes three waiting services, other tests' included
        for (int i = 0; i < 10 && Status(waiting) == -1; i++) { log += Run("checkStatus"); }
        // without a licence the module is not asked to activate (activate_service is not allowed to an unlicensed domain)
        Assert.Contains("Activate service " + waiting + " error:Invalid License Domain", log);
        Assert.Equal(-2, Status(waiting));
        Assert.Contains("License check: ", log);
        // The service that was active and due in two days moves to 3 and gets a ttype 2 expiry
        // ticket.
        Assert.Equal(3, Status(expiring));
        Assert.StartsWith("Service #" + expiring + " expires on ", (string)Db.Value("select ttitle from ticket_list where vid=@p0 and ttype=2", expiring));
        // With a zero balance the overdue service is suspended as 4 and gets a ttype 1
        // renewal-failed ticket.
        Assert.Equal(4, Status(unpaid));
        Assert.StartsWith("Renewal of service #" + unpaid + " failed", (string)Db.Value("select ttitle from ticket_list where vid=@p0 and ttype=1", unpaid));
        // A successful renewal pushes etime more than 20 days ahead, which is beyond the
        // one-hour-overdue value set earlier.
        Assert.True(Convert.ToInt32(Db.Value("select etime from service_list where sid=@p0", renewed)) > Common.convertTime2Int(DateTime.Now.AddDays(20)));
        // The balance of 100 ending at 80 means 20 was taken in total by the checkout and the
        // renewal.
        Assert.Equal("80", Db.Text("select balance from user_list where uname=@p0", rich));
        Assert.Equal("Service[" + unpaid + "] auto Renewal fails. lack of balance!", Db.Value("select pdes from pay_list where uid=(select uid from user_list where uname=@p0)", name));
    }

    [Fact]
    public void J28_AutoRenewalPaidStaysRenewedWhenTheModuleCannotUpdateTheService()
    {
        string name;
        site.Member(out name);
        Db.Value("update user_list set balance=100 where uname=@p0", name);
        int sid = Service(name, 3, DateTime.Now.AddHours(-1));
        // a product module that prices the renewal (meanwhile a deposit of 50 lands) but fails the update that follows it
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        // Kept so the finally block can restore the module's configuration exactly.
        string given = Db.Text("select cvalue from sys_config where cname='example' and ctype=3");
        using (HttpListener module = new HttpListener())
        {
            module.Prefixes.Add(url);
            module.Start();
            // Serves requests until the listener is disposed: a renew_service call gets a price of
            // 10 and adds 50 to the balance while it is handled, and every other call gets
            // "-1|Module busy".
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = module.GetContext();
                        bool renew = new StreamReader(c.Request.InputStream).ReadToEnd().Contains("action=renew_service");
                        if (renew) { Db.Value("update user_list set balance=balance+50 where uname=@p0", name); }
                        byte[] b = Encoding.UTF8.GetBytes(renew ? "{\"price\":\"10\"}" : "-1|Module busy");
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                // Points the module configuration at the local listener so that checkStatus calls
                // it.
                Db.Value("update sys_config set cvalue=@p0 where cname='example' and ctype=3", given.Replace("http://127.0.0.1:8091/module", url));
                Run("checkStatus");
            }
            finally
            {
                Db.Value("update sys_config set cvalue=@p0 where cname='example' and ctype=3", given);
            }
        }
        // 100 + 50 - 10 = 140: the renewal price was charged against the balance that includes the
        // deposit, even though the module then failed the update.
        Assert.Equal("140", Db.Text("select balance from user_list where uname=@p0", name));
        // The paid service stays active at 0, and autorenew has been turned off.
        Assert.Equal(0, Status(sid));
        Assert.Equal("0", Db.Text("select autorenew from service_list where sid=@p0", sid));
    }

    [Fact]
    public void J28_RenewalFailedNoticeTakesATemplateWithAnApostrophe()
    {
        string name, given = Db.Text("select cconfig from sys_config where cname='mail_renew_failed' and ctype=9");
        site.Member(out name);
        int unpaid = Service(name, 3, DateTime.Now.AddHours(-1));
        try
        {
            // HTML-encoded, as the admin's config form stores it
            Db.Value("update sys_config set cconfig=@p0 where cname='mail_renew_failed' and ctype=9", "<p>We&#39;re sorry: service #{＄service_id} was not renewed.</p>");
            Run("checkStatus");
        }
        finally
        {
            Db.Value("update sys_config set cconfig=@p0 where cname='mail_renew_failed' and ctype=9", given);
        }
        Assert.Equal(4, Status(unpaid));
        Assert.Equal("<p>We're sorry: service #" + unpaid + " was not renewed.</p>", Db.Text("select tcontent from ticket_list where vid=@p0 and ttype=1", unpaid));
    }

    [Fact]
    public void J28_CheckStatusSyncsNtpOnlyWhenEnabledAndOrdersNeedTheClockToMatchIt()
    {
        using (SntpServer ntp = new SntpServer())
        {
            Browser admin = site.Admin();
            string name;
            Browser member = site.Member(out name);
            string order = "/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=1";
            try
            {
                // With sync disabled, the stored time must stay at the seeded value that SetNtp
                // writes.
                SetNtp(admin, ntp.Address, "0");
                Run("checkStatus");
                Assert.Equal("2001-01-01 00:00:00", NtpTime());
                ntp.Offset = TimeSpan.FromHours(2);
                SetNtp(admin, ntp.Address, "1");
                Run("checkStatus");
                // The window of 119 to 121 minutes lets the two-hour offset through while allowing
                // for run time.
                Assert.InRange(DateTime.Parse(NtpTime()), DateTime.Now.AddMinutes(119), DateTime.Now.AddMinutes(121));
                // A clock two hours away from NTP makes checkout refuse orders.
                Assert.Equal("-1|The system time does not match NTP", member.Get(order));
                ntp.Offset = TimeSpan.Zero;
                Run("checkStatus");
                Db.Value("update user_list set balance=100 where uname=@p0", name);
                // Once the offset is zero and the time is synced again, a funded member can order.
                Assert.StartsWith("0|", member.Get(order));
            }
            finally
            {
                // Puts back the default NTP setting with sync disabled, then reloads the site's
                // cache so the change takes effect.
                Db.Value("update sys_config set cvalue='{\"server\":\"pool.ntp.org\",\"enabled\":\"0\",\"time\":\"0\"}' where cname='ntp_setting'");
                admin.Get("/eldaDex.aspx?c=ctc");
            }
        }
    }

    [Fact]
    public void J28_BackgroundTaskRemovesAndSuspendsExpiredServicesAndCleansOldRows()
    {
        Browser admin = site.Admin();
        string name;
        site.Member(out name);
        // Both services are suspended at 4; the one ten days overdue is due for removal and the
        // one a day overdue for another suspension.
        int old = Service(name, 4, DateTime.Now.AddDays(-10));
        int late = Service(name, 4, DateTime.Now.AddDays(-1));
        object uid = Db.Value("select uid from user_list where uname=@p0", name);
        int longAgo = Common.convertTime2Int(DateTime.Now.AddMonths(-4));
        Db.Value("insert into mail_list (uid,subject,mtime) values (@p0,'old',@p1)", uid, longAgo);
        Db.Value("insert into is_tracker_list (uid,tdes,ttime) values (@p0,'old',@p1)", uid, longAgo);
        // The old rows are dated far enough back to fall under the cleanup: four months for mail
        // and tracker, three for payments, 40 days for the closed ticket.
        Db.Value("insert into pay_list (uid,pdes,pstatus,ptime) values (@p0,'old',0,@p1)", uid, DateTime.Now.AddMonths(-3));
        // This payment row has no ptime set, and it must survive the cleanup.
        Db.Value("insert into pay_list (uid,pdes,pstatus) values (@p0,'new',0)", uid);
        Db.Value("insert into ticket_list (uid,ttype,ttitle,tstatus,ttime) values (@p0,2,'old',5,@p1)", uid, DateTime.Now.AddDays(-40));
        // keep switches every other ticket option off, so only autoclean_notice changes between
        // the setup and the restore.
        string ticketSetting = "/eldaDex.aspx?c=msupport&at=mticketsetting", keep = "closereply=0&order=0&refresh=0&taketime=0&autoclean_all=0&autoclose=0";
        admin.Post(ticketSetting, keep + "&autoclean_notice=30");
        try
        {
            string log = "", today = DateTime.Now.ToString("yyyyMMdd");
            // each run takes one expired service
            for (int i = 0; i < 10 && Convert.ToInt32(Db.Value("select count(*) from service_list where sid in (@p0,@p1) and checktime<@p2", old, late, today)) > 0; i++)
            {
                log += Run("backgroundTask");
            }
            Assert.Contains("Remove expired service[" + old + "]", log);
            Assert.Null(Db.Value("select sid from service_list where sid=@p0", old));
            Assert.Contains("Suspend expired Service[" + late + "].", log);
            Assert.Equal(4, Status(late));
            // Each entry ends with the column that marks the seeded rows, so appending ='old'
            // makes a full condition.
            foreach (string table in new[] { "mail_list where subject", "is_tracker_list where tdes", "pay_list where pdes", "ticket_list where ttitle" })
            {
                Assert.Equal(0, Convert.ToInt32(Db.Value("select count(*) from " + table + "='old' and uid=@p0", uid)));
            }
            Assert.NotNull(Db.Value("select pid from pay_list where pdes='new' and uid=@p0", uid));
        }
        finally
        {
            admin.Post(ticketSetting, keep + "&autoclean_notice=0");
        }
    }

    [Fact]
    public void J28_BackgroundTaskBacksUpTheDatabaseAtTheConfiguredHour()
    {
        Browser admin = site.Admin();
        // Setting backuphour to the current hour makes the next run fall due for a backup.
        string setting = "&autoclear=15&frequency=1&lastbackup=&backuphour=" + DateTime.Now.Hour;
        // Counts the backup entries listed before the run, to check that exactly one is added.
        int before = Regex.Matches(admin.Get("/eldaDex.aspx?c=mbackup"), "name=\"date\">").Count;
        try
        {
            Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mbackup&at=setting", "enabled=1" + setting));
            Assert.Contains("Database backup success", Run("backgroundTask"));
            // A second run in the same hour must not back up again.
            Assert.Contains("Do not need to a backup", Run("backgroundTask"));
            Assert.Equal(before + 1, Regex.Matches(admin.Get("/eldaDex.aspx?c=mbackup"), "name=\"date\">").Count);
        }
        finally
        {
            admin.Post("/eldaDex.aspx?c=mbackup&at=setting", "enabled=0" + setting);
        }
    }

    [Fact]
    public void J28_SendMessagesMailsNewTicketsToTheDepartmentAndQueuedMailAndLogsRefusals()
    {
        Browser admin = site.Admin();
        string departments = "/eldaDex.aspx?c=msupport&at=mdepartment", sender = "/eldaDex.aspx?c=mconfig&at=sender";
        string given = "dpname_1=Technical+Support&dpmember_1=&dpsend_1=1&dponotice_1=0&dpname_2=Billing&dpmember_2=&dpsend_2=1&dponotice_2=0";
        string notices = "&email_service_renew=1&email_service_del=1&sms_signature=IDC&smtp_host=127.0.0.1";
        using (SmtpServer smtp = new SmtpServer())
        {
            try
            {
                // Points the sender at the local SMTP server on its own port.
                Assert.Equal("0", admin.Post(sender, "smtp_username=billing%40example.com&smtp_numberofsend=500&smtp_timeout=10&smtp_port=" + smtp.Port + notices));
                // department 9 mails its member, the administrator (uid 1)
                admin.Post(departments, "dpids=1,2,9&" + given + "&dpname_9=Mail&dpmember_9=1&dpsend_9=0&dponotice_9=0");
                string name, refused;
                Browser member = site.Member(out name);
                Assert.Equal("0", member.Post("/eldaDex.aspx?c=tklist&at=save", "serviceid=0&tdepartment=9&ttid=0&title=Site+down&content=Please+help"));
                object tid = Db.Value("select max(tid) from ticket_list where uid=(select uid from user_list where uname=@p0)", name);
                site.Member(out refused);
                // The local server rejects this address, so mail to it must fail.
                smtp.Refused.Add(refused + "@example.com");

                Run("sendMessages");
                string mail = smtp.Received.Find(m => m.Contains("Subject: [#" + tid + "]Site down"));
                Assert.StartsWith("To: admin@email.com\r\n", mail);
                // The body starts after the blank line that ends the headers; the leading CRLFs
                // are whitespace, which FromBase64String ignores.
                string body = Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\r\n\r\n"))));
                Assert.Contains("href=\"http://127.0.0.1/process.aspx?c=go&url=%3fc%3dmviewtk%26id%3d" + tid + "\"", body);
                // The ticket's email flag becomes 1 once it has been mailed.
                Assert.Equal(1, Convert.ToInt32(Db.Value("select email from ticket_list where tid=@p0", tid)));
                // the welcome mails queued at registration
                Assert.Contains(smtp.Received, m => m.StartsWith("To: " + name + "@example.com\r\n"));
                // mstatus 2 marks a queued mail as sent; the refused one gets -1 and a log entry.
                Assert.Equal(2, Convert.ToInt32(Db.Value("select mstatus from mail_list where [to]=@p0", name + "@example.com")));
                Assert.Equal(-1, Convert.ToInt32(Db.Value("select mstatus from mail_list where [to]=@p0", refused + "@example.com")));
                Assert.NotNull(Db.Value("select lid from log_list where lstatus=-1 and ldes like @p0", "Mail sender error:" + refused + "@example.com %"));
            }
            finally
            {
                admin.Post(sender, "smtp_username=&smtp_numberofsend=5&smtp_timeout=60&smtp_port=25" + notices);
                admin.Post(departments, "dpids=1,2&" + given);
            }
        }
    }

    [Fact]
    public void J28_TasksRefuseAddressesThatTaskIPsDoesNotAllow()
    {
        string config = Path.Combine(Environment.GetEnvironmentVariable("EDX_SITE"), "web.config");
        // The raw bytes are kept so the file can be restored unchanged.
        byte[] given = File.ReadAllBytes(config);
        try
        {
            // Only the TaskIPs value is replaced, and the new value leaves out the loopback
            // address these requests come from.
            File.WriteAllText(config, Regex.Replace(Encoding.UTF8.GetString(given), "key=\"TaskIPs\" value=\"[^\"]*\"", "key=\"TaskIPs\" value=\"10.1.2.3\""));
            Assert.Equal("-1|Access denied: 127.0.0.1", RunAfterRestart(r => r.StartsWith("-1|")));
        }
        finally
        {
            File.WriteAllBytes(config, given);
            // Waits until tasks run again under the restored file, so later tests do not hit the
            // restart.
            Assert.EndsWith("Done.", RunAfterRestart(r => r.EndsWith("Done.")));
        }
    }

    /// <summary>
    /// Uses a new Browser each time, so the task runs without a logged-in session.
    /// </summary>
    static string Run(string task) { return new Browser().Get("/process.aspx?c=" + task); }

    // The site restarts when web.config changes; until then the old settings answer.
    static string RunAfterRestart(Func<string, bool> restarted)
    {
        string reply = Run("checkStatus");
        // Polls once a second for up to 60 tries; if the check never passes, the last reply is
        // still returned so the caller's assert shows it.
        for (int i = 0; i < 60 && !restarted(reply); i++) { Thread.Sleep(1000); reply = Run("checkStatus"); }
        return reply;
    }

    // A service of the member's in the given state (the site makes them through a product module).
    static int Service(string member, int sstatus, DateTime due)
    {
        // Inserts and reads scope_identity in one batch to return the new sid; the due time is
        // stored as the integer from Common.convertTime2Int.
        return Convert.ToInt32(Db.Value("insert into service_list (uid,pid,stype,sprice,spmothod,spcycle,etime,sstatus,sname,sconfig,ssetting) values "
            + "((select uid from user_list where uname=@p0),1,1,10,1,1,@p1,@p2,'test','{}','{}'); select scope_identity()", member, Common.convertTime2Int(due), sstatus));
    }

    static int Status(int sid) { return Convert.ToInt32(Db.Value("select sstatus from service_list where sid=@p0", sid)); }

    static void SetNtp(Browser admin, string server, string enabled)
    {
        // Seeds a known time so a test can tell whether a sync overwrote it.
        Db.Value("update sys_config set cvalue=@p0 where cname='ntp_setting'", "{\"server\":\"" + server + "\",\"enabled\":\"" + enabled + "\",\"time\":\"2001-01-01 00:00:00\"}");
        // The site reads settings from its cache, so the cache is reloaded and the reload must
        // report success.
        Assert.Contains("Cache refresh success!", admin.Get("/eldaDex.aspx?c=ctc"));
    }

    /// <summary>
    /// Reads the time field from the stored ntp_setting JSON.
    /// </summary>
    static string NtpTime() { return JSON.GetValue((string)Db.Value("select cvalue from sys_config where cname='ntp_setting'"), "time"); }
}

// Reads (and, where the site has no way to make them, sets up) rows of the test database.
