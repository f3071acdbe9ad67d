/*
 * Drives the member billing pages of a running site over HTTP and checks every money movement
 * through replies, the balance scraped from the finance page, and database rows. Each test makes
 * fresh members through the shared site fixture and funds them either with the admin's balance
 * form or with gift cards. Helpers build card URLs, send raw requests with a chosen Host header,
 * and replay a gateway's pay page. A further helper fires one request from many logged-in sessions
 * of the same member behind a barrier, so a test can check that a money-moving action succeeds no
 * more often than the balance or card allows. Db queries check what the pages do not show.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// J7 finance, J8 services, J10 referral, J11 group upgrade, J12 reseller: member jobs that move money, with the
// product and payment module stand-in (stubs/Modules) behind the example data's module rows.
[Collection("site")]
public class MemberBillingTests
{
    /// <summary>
    /// Picks gift card prefixes: Next(10000, 99999) gives five digits from 10000 to 99998, so one
    /// export by prefix finds just the cards made by that call.
    /// </summary>
    static readonly Random random = new Random();
    readonly Site site;
    public MemberBillingTests(Site site) { this.site = site; }

    /// <summary>
    /// Member uid by user name, for admin and reseller forms that take a uid rather than a name.
    /// </summary>
    static string Uid(string name) { return Db.Text("select uid from [user_list] where uname=@p0", name); }

    /// <summary>
    /// Returns the balance as the page formats it, so tests compare against text such as "6.00"; if
    /// the pattern is absent, Groups[1].Value is an empty string.
    /// </summary>
    static string Balance(Browser b) { return Regex.Match(b.Get("/eldaDex.aspx?c=finance"), "Balance: <b>([0-9.]+)</b>").Groups[1].Value; }

    // A request to any URL; host sets the Host header (a reseller's domain on this site).
    static string Send(string url, string form, string host = null)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        // Redirects are not followed, so a 3xx reply comes back as the response itself.
        req.AllowAutoRedirect = false;
        // Overriding Host lets the local base address answer as another domain, which is how J12
        // reaches a reseller's branded page.
        if (host != null) { req.Host = host; }
        // With a form the request becomes a urlencoded POST; with null it stays a GET.
        if (form != null)
        {
            byte[] body = Encoding.UTF8.GetBytes(form);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            using (Stream s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }
        }
        // A status that GetResponse treats as an error throws a WebException and fails the test.
        using (WebResponse res = req.GetResponse())
        using (StreamReader r = new StreamReader(res.GetResponseStream())) { return r.ReadToEnd(); }
    }

    // What a member does on the gateway's pay page: confirms the payment for this site.
    static string Pay(string payUrl)
    {
        return Send(payUrl.Substring(0, payUrl.IndexOf('?')), payUrl.Substring(payUrl.IndexOf('?') + 1) + "&site=" + Uri.EscapeDataString(Browser.Base));
    }

    /// <summary>
    /// Creates a member and has the admin set its balance with the muser cb form, where a reply
    /// starting "0|" means success; the balance is formatted by double's ToString, so 50 is sent as
    /// "50".
    /// </summary>
    Browser Funded(out string name, double balance)
    {
        Browser member = site.Member(out name);
        Assert.StartsWith("0|", site.Admin().Post("/eldaDex.aspx?c=muser&at=cb", "uid=" + Uid(name) + "&balance=" + balance + "&total=0&pdes=test"));
        return member;
    }

    /// <summary>
    /// Has the admin generate count cards worth 1 each under a random prefix, then exports by that
    /// prefix and keeps only the lines that start with it. Each kept line is a number|password pair
    /// that Card splits. The times argument supplies the stime and etime fields, which J7 sets in
    /// the past or future to get expired and not-yet-valid cards.
    /// </summary>
    string[] GiftCards(int count, string times)
    {
        string prefix = random.Next(10000, 99999).ToString();
        Browser admin = site.Admin();
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mgiftcard&at=generate", "gcount=" + count + "&prefix=" + prefix + "&gamount=1&guid=0&" + times));
        return admin.Get("/eldaDex.aspx?c=mgiftcard&at=export&gnumber=" + prefix).Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith(prefix)).ToArray();
    }

    // The same request from count sessions of one member at once.
    string[] AtOnce(string name, int count, string path)
    {
        // Raises the connection limit for the site's host so all sessions can have requests open
        // at once instead of queuing behind a small per-host limit, which would spread the
        // requests out in time.
        ServicePointManager.FindServicePoint(new Uri(Browser.Base)).ConnectionLimit = 64;
        // Each tab is a separate login of the same member, so the requests share an account but
        // not a session; it assumes the member's password is secret1.
        Browser[] tabs = Enumerable.Range(0, count).Select(i => site.Login(name, "secret1")).ToArray();
        string[] replies = new string[count];
        // The barrier lets all threads go only once every one has signalled, so the requests leave
        // as close together as possible.
        Barrier start = new Barrier(count);
        // Range hands each lambda its own i, so each thread writes its own reply slot and no slot
        // is shared.
        Thread[] threads = Enumerable.Range(0, count).Select(i => new Thread(() => { start.SignalAndWait(); replies[i] = tabs[i].Get(path); })).ToArray();
        foreach (Thread t in threads) { t.Start(); }
        // Joining all threads before returning guarantees every slot in replies has been written.
        foreach (Thread t in threads) { t.Join(); }
        return replies;
    }

    /// <summary>
    /// Turns a "number|password" string into a finance card URL: "12345001|abc" with add gives
    /// ...&amp;at=card_add&amp;gnumber=12345001&amp;gcode=abc. A string without '|' throws on index
    /// 1.
    /// </summary>
    static string Card(string card, string action)
    {
        return "/eldaDex.aspx?c=finance&at=card_" + action + "&gnumber=" + card.Split('|')[0] + "&gcode=" + card.Split('|')[1];
    }

    [Fact]
    public void J7_GiftCardsPayLogPagingAndDepositCompletedOnceByThePaymentCallback()
    {
        string name;
        Browser member = site.Member(out name);
        string[] cards = GiftCards(6, "stime=&etime=");
        Assert.Equal(6, cards.Length);
        // Each card is first bound with add and then credited with apply; six cards of 1 each take
        // the new member from nothing to 6.00.
        foreach (string card in cards)
        {
            Assert.Equal("0", member.Get(Card(card, "add")));
            Assert.Equal("0", member.Get(Card(card, "apply")));
        }
        Assert.Equal("6.00", Balance(member));
        // Twelve log entries in all: ten on page 1 and two on page 2.
        Assert.Equal(10, Regex.Matches(member.Get("/eldaDex.aspx?c=finance&page=1"), "name=\"id\"").Count);
        Assert.Equal(2, Regex.Matches(member.Get("/eldaDex.aspx?c=finance&page=2"), "name=\"id\"").Count);

        // The payment method's cid is found in the selection JSON by its display name, so the test
        // doesn't depend on which row id the example data gave it.
        string pmid = Regex.Match(member.Get("/eldaDex.aspx?c=payment&at=select"), "\"cid\":\"([0-9]+)\",\"sname\":\"Example payment\"").Groups[1].Value;
        string reply = member.Get("/eldaDex.aspx?c=payment&at=url&pmid=" + pmid + "&amount=5");
        Assert.StartsWith("0|http://127.0.0.1:8091/payment/pay?", reply);
        // Asking for a payment URL of 5 doesn't move money: the balance stays 6.00 until the
        // gateway page is confirmed.
        Assert.Equal("6.00", Balance(member));
        // Confirming yields "0|1" and 11.00 (6 + 5). Replaying the same confirmation below must
        // leave 11.00, so one payment id credits once.
        Assert.Equal("0|1", Pay(reply.Substring(2)));
        Assert.Equal("11.00", Balance(member));
        Pay(reply.Substring(2));
        Assert.Equal("11.00", Balance(member));
    }

    [Fact]
    public void J7_GiftCardAndPaymentRefusals()
    {
        string name, other;
        Browser member = site.Member(out name), stranger = site.Member(out other);
        string card = GiftCards(1, "stime=&etime=")[0];
        // Only the password part is replaced, so the refusal comes from the password check on add,
        // before the card is bound to anyone.
        Assert.Equal("-1|Invalid card password", member.Get(Card(card.Split('|')[0] + "|WRONG", "add")));
        Assert.Equal("0", member.Get(Card(card, "add")));
        // Once the member has added the card, another member applying it is told the number is
        // invalid.
        Assert.Equal("-1|Invalid card number", stranger.Get(Card(card, "apply")));
        Assert.Equal("0", member.Get(Card(card, "apply")));
        // A second apply by the owner is refused on status, so a card credits at most once.
        Assert.Equal("-1|Invalid card status", member.Get(Card(card, "apply")));
        string once = GiftCards(1, "stime=&etime=")[0];
        Assert.Equal("0", member.Get(Card(once, "add")));
        // Twenty sessions apply one fresh card together; exactly one reply is "0", and the balance
        // ends at 2.00: 1 from the first card plus 1 from this one, not 21.
        Assert.Single(AtOnce(name, 20, Card(once, "apply")), r => r == "0");
        Assert.Equal("2.00", Balance(member));
        // A card whose end date is two days past is refused on add. One whose start date is two
        // days ahead can be added but not applied.
        Assert.Equal("-1|Card has expired", member.Get(Card(GiftCards(1, "stime=&etime=" + DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd"))[0], "add")));
        string later = GiftCards(1, "stime=" + DateTime.Now.AddDays(2).ToString("yyyy-MM-dd") + "&etime=")[0];
        Assert.Equal("0", member.Get(Card(later, "add")));
        Assert.Equal("-1|Card no effective", member.Get(Card(later, "apply")));

        // Amount 0 and an unknown method id are both refused before any gateway URL is made.
        Assert.Equal("-1|Invalid amount", member.Get("/eldaDex.aspx?c=payment&at=url&pmid=1&amount=0"));
        Assert.Equal("-1|Invalid payment method", member.Get("/eldaDex.aspx?c=payment&at=url&pmid=99999&amount=5"));
        Assert.Equal("-1|Invalid sign|S1", member.Post("/process.aspx?c=payment", "type=payment&action=complete&pmid=" + Db.Text("select cid from [sys_config] where cname=@p0 and ctype=1", "example_payment") + "&pid=1&sign=bad"));

        // a signed completion of a plain deposit whose unsigned reseller fields name a reseller with this gateway
        string reseller, pmid = Db.Text("select cid from [sys_config] where cname=@p0 and ctype=1", "example_payment");
        site.Member(out reseller);
        // Gives the reseller a balance of 100 and a reseller_config row of rctype 5 named pmid
        // plus this gateway's id. This is the reseller with this gateway that the deposit's
        // unsigned fields then name.
        Db.Value("update [user_list] set balance=100 where uname=@p0;insert into [reseller_config] (uid,rctype,rcname,rcvalue,rcstatus) values ((select uid from [user_list] where uname=@p0),5,@p1,'{}',1)", reseller, "pmid" + pmid);
        string pid = Regex.Match(member.Get("/eldaDex.aspx?c=payment&at=url&pmid=" + pmid + "&amount=5"), "pid=([0-9]+)").Groups[1].Value;
        // The sign is the lowercase hex MD5 of pid, pmid and a fixed text concatenated with no
        // separators; for pid 7 and pmid 3 the hashed text begins "73".
        string sign = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(pid + pmid + "examplekeyhttp://127.0.0.1:8091/"))).Replace("-", "").ToLower();
        // The sign covers neither resellerMode nor resellerID, yet the post with them still
        // completes with "0|1".
        Assert.Equal("0|1", member.Post("/process.aspx?c=payment", "type=payment&action=complete&pmid=" + pmid + "&pid=" + pid + "&resellerMode=1&resellerID=" + Uid(reseller) + "&sign=" + sign));
        // The reseller's balance staying at 100 shows that the reseller fields in the completion
        // moved no money to or from it.
        Assert.Equal("100", Db.Text("select balance from [user_list] where uname=@p0", reseller));
    }

    [Fact]
    public void J8_OrderWithCouponListViewRenewAutoRenewModuleActionAndUpgrade()
    {
        string name;
        Browser member = Funded(out name, 50);
        // Product 1 for one cycle with WELCOME10, paid from 50, leaves 41.00, so 9 is charged. The
        // reply is "0|" plus the new service id.
        string order = member.Get("/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=1&couponcode=WELCOME10");
        Assert.Matches("^0\\|[0-9]+$", order);
        string sid = order.Substring(2);
        Assert.Equal("41.00", Balance(member));
        // The product module's create step leaves an account entry in the service's sconfig.
        Assert.Contains("\"account\":", Db.Text("select sconfig from [service_list] where sid=@p0", sid));
        Assert.Contains("<tr id=\"tr" + sid + "\">", member.Get("/eldaDex.aspx?c=myservice"));
        // The service also appears in the list when pagesize is 0.
        Assert.Contains("<tr id=\"tr" + sid + "\">", member.Get("/eldaDex.aspx?c=myservice&pagesize=0"));
        Assert.Contains("Remaining time", member.Get("/eldaDex.aspx?c=myservice&id=" + sid));
        Assert.Contains("<th>Plan</th><td>basic</td>", member.Get("/eldaDex.aspx?c=myservice&at=view_service&productid=1&id=" + sid));

        // Renewing one cycle charges 9 more, from 41.00 to 32.00.
        Assert.Equal("0", member.Get("/eldaDex.aspx?c=renew&serviceid=" + sid + "&cycle=1"));
        Assert.Equal("32.00", Balance(member));
        // The autorenew select offers value 0 labelled on and 1 labelled off; the edit below
        // stores 1 in the column.
        Assert.Contains("<select name=\"autorenew\"><option value=\"0\">on</option><option value=\"1\">off</option></select>", member.Get("/eldaDex.aspx?c=myservice&id=" + sid));
        Assert.Equal("0", member.Get("/eldaDex.aspx?c=editservice&id=" + sid + "&autorenew=1"));
        Assert.Equal("1", Db.Text("select autorenew from [service_list] where sid=@p0", sid));
        // A module custom action with show=text answers "0|" followed by the module's own text.
        Assert.StartsWith("0|Account u", member.Get("/eldaDex.aspx?c=module&show=text&serviceid=" + sid + "&action=custom_action&subaction=status"));

        // Upgrading disk to 2048 charges part of the 32.00, sets the stored price to 11 and writes
        // the disk value into sconfig.
        Assert.Equal("0", member.Get("/eldaDex.aspx?c=module&show=text&action=upgrade_service&disk=2048&serviceid=" + sid));
        Assert.True(double.Parse(Balance(member)) < 32);
        Assert.Equal("11", Db.Text("select sprice from [service_list] where sid=@p0", sid));
        Assert.Contains("\"disk\":\"2048\"", Db.Text("select sconfig from [service_list] where sid=@p0", sid));

        // a coupon code with a limited number of uses: the order counts one use
        string code = "LIM" + DateTime.Now.Ticks;
        // The ticks make each run's code unique. climit is saved as 5 and reads 4 after one order,
        // so each use counts it down by one.
        Assert.Equal("0", site.Admin().Post("/eldaDex.aspx?c=mcoupon&at=save", "cid=0&discount=1&cdes=one&limit_order=1&code=" + code + "&cgid=0&ctype=0&climit=5&edate=2099-01-01&pids=-1&utypes=-1"));
        Assert.Matches("^0\\|[0-9]+$", Funded(out name, 10).Get("/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=1&couponcode=" + code));
        Assert.Equal("4", Db.Text("select climit from [coupon_code] where code=@p0", code));
    }

    [Fact]
    public void J8_OrderAndServiceRefusals()
    {
        string name, other;
        Browser poor = site.Member(out other);
        // A fresh member with no money is refused for lack of balance. Cycle 2 is refused as a
        // cycle product 1 does not offer. A trial order passes without balance, but only once per
        // customer.
        Assert.Equal("-1|Lack of balance", poor.Get("/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=1"));
        Assert.Equal("-1|Invalid payment cycle", poor.Get("/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=2"));
        Assert.StartsWith("0|", poor.Get("/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=1&trial=yes"));
        Assert.Equal("-1|Each customer can try once only", poor.Get("/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=1&trial=yes"));

        Browser member = Funded(out name, 20);
        string sid = member.Get("/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=1").Substring(2);
        // A coupon is refused on renewal even for the service's owner.
        Assert.Equal("-1|The coupon code can not be used to renew services", member.Get("/eldaDex.aspx?c=renew&serviceid=" + sid + "&cycle=1&couponcode=WELCOME10"));
        // To another member the service is not found, and that member's autorenew edit leaves the
        // column at 0.
        Assert.Equal("-1|Service not found", poor.Get("/eldaDex.aspx?c=renew&serviceid=" + sid + "&cycle=1"));
        poor.Get("/eldaDex.aspx?c=editservice&id=" + sid + "&autorenew=1");
        Assert.Equal("0", Db.Text("select autorenew from [service_list] where sid=@p0", sid));
        // Twelve cycles cost more than is left of the 20 after the order.
        Assert.Equal("-1|Lack of balance", member.Get("/eldaDex.aspx?c=renew&serviceid=" + sid + "&cycle=12"));
    }

    [Fact]
    public void J10_ReferralPageCommissionAndWithdrawalToBalance()
    {
        string name;
        Browser referrer = site.Member(out name);
        string uid = Uid(name), referred = name + "r";
        // Registers a second member with the referrer's uid in referral, funds it with 100 and
        // orders twelve cycles, which the referrer's page then reports as 100 of spending.
        Assert.StartsWith("0|", new Browser().Post("/eldaDex.aspx?c=reg", "uname=" + referred + "&name=Test&ps=secret1&ps1=secret1&email=" + referred + "@example.com&referral=" + uid));
        Browser admin = site.Admin();
        Assert.StartsWith("0|", admin.Post("/eldaDex.aspx?c=muser&at=cb", "uid=" + Uid(referred) + "&balance=100&total=0&pdes=test"));
        Assert.StartsWith("0|", site.Login(referred, "secret1").Get("/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=12"));

        // The current referral config is kept so the finally block can post its values back.
        string config = Db.Text("select cconfig from [sys_config] where cname=@p0 and ctype=5", "referral");
        try
        {
            // With commission_1=20, the update below reports a commission of 20 for the referred
            // member's 100 of spending.
            Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mreferral&at=config", "min_pay=100&min_trans=10&freeze=0&url=/&commission_1=20&commission_2=5"));
            System.Threading.Thread.Sleep(1100);
            string page = referrer.Get("/eldaDex.aspx?c=referral");
            Assert.Contains("<tr><th>Referred users</th><td>1</td></tr>", page);
            Assert.Contains("<tr><th>Their total spending</th><td>100</td></tr>", page);
            Assert.Equal("0|20", referrer.Get("/eldaDex.aspx?c=referral&at=update"));
            // Withdrawing 15 of the 20 to balance gives 15.00. A further 10 exceeds the 5 left,
            // and 5 is under min_trans=10.
            Assert.Equal("0", referrer.Get("/eldaDex.aspx?c=withdraw&m=15&p=balance"));
            Assert.Equal("15.00", Balance(referrer));
            Assert.Equal("-1|Not more than the available amount", referrer.Get("/eldaDex.aspx?c=withdraw&m=10&p=balance"));
            Assert.Equal("-1|Not less than the minimum amount", referrer.Get("/eldaDex.aspx?c=withdraw&m=5&p=balance"));
            Assert.Contains("<tr><th>Commission withdrawn</th><td>15</td></tr>", referrer.Get("/eldaDex.aspx?c=referral"));
            // Renaming the config row makes withdraw report the feature disabled. The inner
            // finally renames it back before the outer finally reposts the saved values.
            Db.Value("update [sys_config] set cname='referral_off' where cname='referral'");
            try { Assert.Equal("-1|Feature is temporarily disabled", referrer.Get("/eldaDex.aspx?c=withdraw&m=5&p=balance")); }
            finally { Db.Value("update [sys_config] set cname='referral' where cname='referral_off'"); }
        }
        finally
        {
            // Reads each saved field out of the config JSON by key; a key that is missing or not a
            // quoted string yields an empty value.
            Func<string, string> v = k => Regex.Match(config, "\"" + k + "\":\"([^\"]*)\"").Groups[1].Value;
            admin.Post("/eldaDex.aspx?c=mreferral&at=config", "min_pay=" + v("min_pay") + "&min_trans=" + v("min_trans") + "&freeze=" + v("freeze") + "&url=" + v("url")
                + "&commission_1=" + v("commission_1") + "&commission_2=" + v("commission_2"));
        }
    }

    [Fact]
    public void J11_GroupUpgradeToAGroupThatAllowsIt()
    {
        string name;
        Browser member = site.Member(out name), admin = site.Admin();
        // Open sets 0 for both config_utupgrade fields. Dear sets 500 for type 1, which the
        // refusal below reports as 0 spent against 500 for Web Hosting.
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mut", "utype=-2&uttype=0&tname=Open" + name + "&config_utupgrade_1=0&config_utupgrade_2=0&config_allow_referral=1"));
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mut", "utype=-2&uttype=0&tname=Dear" + name + "&config_utupgrade_1=500&config_utupgrade_2=0"));
        // Group ids are read back by name; the member's name in each name keeps the groups unique
        // per run.
        string open = Db.Text("select utype from [utype_list] where tname=@p0", "Open" + name), dear = Db.Text("select utype from [utype_list] where tname=@p0", "Dear" + name);
        try
        {
            Assert.Contains("<tr id=\"tr" + open + "\">", member.Get("/eldaDex.aspx?c=ut"));
            Assert.Equal("-1|Insufficiency of consumption amount|0|500|Web Hosting", member.Get("/eldaDex.aspx?c=ut&at=upgrade&ut=" + dear));
            // Group 1 refuses the upgrade outright, unlike Dear, which refuses on spending.
            Assert.Equal("-1|Not allowed to upgrade", member.Get("/eldaDex.aspx?c=ut&at=upgrade&ut=1"));
            Assert.Equal("0", member.Get("/eldaDex.aspx?c=ut&at=upgrade&ut=" + open));
            Assert.Contains("Current group: <b>Open" + name + "</b>", member.Get("/eldaDex.aspx?c=ut"));
        }
        finally
        {
            // Both groups are deleted even when an assertion fails.
            admin.Post("/eldaDex.aspx?c=mut&at=del&utype=" + open, "");
            admin.Post("/eldaDex.aspx?c=mut&at=del&utype=" + dear, "");
        }
    }

    [Fact]
    public void J12_ResellerSettingsGroupSubMemberDepositAndBrandedDomain()
    {
        string name;
        Browser reseller = Funded(out name, 20);
        string uid = Uid(name), domain = name + ".example", sub = name + "s";
        // Before the member's group changes, its rmuser page answers with an unauthorized alert
        // script.
        Assert.StartsWith("<script type=\"text/javascript\">alert('Unauthorized access!')", reseller.Get("/eldaDex.aspx?c=rmuser"));
        // The admin sets utype=1 on the member, and a fresh login is used after it; from then on
        // the rmuser pages answer.
        Assert.Equal("0|0", site.Admin().Post("/eldaDex.aspx?c=muser", "uid=" + uid + "&uname=" + name + "&name=Test&umail=" + name + "@example.com&utype=1"));
        reseller = site.Login(name, "secret1");

        // The rctype 0 settings hold the brand: the domain and the name "Brand " plus the member
        // name, which the branded page's title shows at the end of the test.
        Assert.Equal("0", reseller.Post("/eldaDex.aspx?c=rconfig", "rctype=0&domain=" + domain + "&name=Brand+" + name + "&email=a@" + domain + "&homepage=http://" + domain + "&logo=&payment=1"));
        // A rate of 0.5 for product type 1 is refused as an invalid discount, and 1 is accepted.
        // The saved group is then read back as the reseller's rctype 4 row.
        Assert.Equal("-1|Invalid discount rate|Web Hosting", reseller.Post("/eldaDex.aspx?c=rmuser&at=sug", "gid=0&gname=Cheap&gp_1=0.5&gu_1=-1&gp_2=1&gu_2=-1"));
        Assert.Equal("0", reseller.Post("/eldaDex.aspx?c=rmuser&at=sug", "gid=0&gname=Gold&gp_1=1&gu_1=-1&gd_1=&gp_2=1&gu_2=-1&gd_2="));
        string gid = Db.Text("select rcid from [reseller_config] where rctype=4 and uid=@p0", uid);
        // Registering with reseller set to this uid makes the new member one the reseller can
        // control.
        Assert.StartsWith("0|", new Browser().Post("/eldaDex.aspx?c=reg", "uname=" + sub + "&name=Sub&ps=secret1&ps1=secret1&email=" + sub + "@example.com&reseller=" + uid));
        string suid = Uid(sub);

        // A deposit of 5 takes the reseller from 20 to 15. 100 exceeds that, and uid 1 is not the
        // reseller's member.
        Assert.Equal("0", reseller.Get("/eldaDex.aspx?c=rmuser&at=deposit&uid=" + suid + "&amount=5"));
        Assert.Equal("-1|Amount can not exceed your balance", reseller.Get("/eldaDex.aspx?c=rmuser&at=deposit&uid=" + suid + "&amount=100"));
        Assert.Equal("-1|No permission to control current user", reseller.Get("/eldaDex.aspx?c=rmuser&at=deposit&uid=1&amount=1"));
        Assert.Equal("0", reseller.Post("/eldaDex.aspx?c=rmuser", "uid=" + suid + "&name=Subby&qq=0&gid=" + gid + "&password="));
        // The row shows the renamed member with 5.00 from the deposit.
        Assert.Contains("<tr id=\"tr" + suid + "\"><td>" + suid + "</td><td>" + sub + "</td><td>Subby</td><td class=\"ct\" name=\"vcount\">0</td><td>5.00</td>", reseller.Get("/eldaDex.aspx?c=rmuser"));
        Assert.Equal("15.00", Balance(reseller));
        // Twenty concurrent deposits of 1 against 15: exactly fifteen succeed and the balance ends
        // at 0.00, never below.
        Assert.Equal(15, AtOnce(name, 20, "/eldaDex.aspx?c=rmuser&at=deposit&uid=" + suid + "&amount=1").Count(r => r == "0"));
        Assert.Equal("0.00", Balance(reseller));
        // Sixteen deposits succeeded in all (one of 5, fifteen of 1). Sixteen distinct pbalance
        // values among the reseller's ptype -4 rows show that no two of them recorded the same
        // balance.
        Assert.Equal("16", Db.Text("select count(distinct pbalance) from [pay_list] where uid=@p0 and ptype=-4", uid));

        // The same path requested with the reseller's domain as Host shows the brand's title;
        // without the override it shows the site's own title.
        Assert.Contains("<title>Brand " + name + "</title>", Send(Browser.Base + "/reseller.aspx", null, domain));
        Assert.Contains("<title>Example Hosting</title>", Send(Browser.Base + "/reseller.aspx", null));
    }
}
