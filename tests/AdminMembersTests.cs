/*
 * Integration tests that drive the admin area over HTTP and check the results in the replies and
 * directly in the database. Each test gets an admin browser from the shared Site fixture and
 * usually a fresh member. It then posts forms to actions chosen by the c= and at= query parameters
 * and compares short replies such as "0", "0|0" or "-1|message". The helpers build form bodies and
 * pull row ids out of list pages, so most checks compare arrays of id strings. Tests that change
 * site-wide settings put them back in a finally block so later tests in the collection see the
 * defaults.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

// J22 members and member groups, J23 reports and pay log, J24 coupons, referral payouts and gift cards.
[Collection("site")]
public class AdminMembersTests
{
    /// <summary>
    /// Shared fixture for the "site" collection. xUnit runs the tests of one collection one after
    /// another, so they never touch the site at the same time.
    /// </summary>
    readonly Site site;
    public AdminMembersTests(Site site) { this.site = site; }

    /// <summary>
    /// Parses the uid stored for a user name. Db.Text returns null when no row matches, so this
    /// throws if the name is not in user_list.
    /// </summary>
    static int Uid(string name) { return int.Parse(Db.Text("select uid from [user_list] where uname=@p0", name)); }

    static string[] Rows(string page)
    {
        // Collects the number from each <tr id="trN"> in page order, so a row <tr id="tr42" yields
        // "42". A page with no rows gives an empty array. The ids are strings, so callers compare
        // them with uid.ToString().
        return Regex.Matches(page, "<tr id=\"tr(\\d+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }

    static string Edit(int uid, string name, string more)
    {
        // Member save form with a fixed display name, an email built from the user name and
        // ustatus=0. The extra fields in more are appended after it. Values are not URL-encoded,
        // so the names and extras must already be URL-safe.
        return "uid=" + uid + "&uname=" + name + "&name=Renamed&umail=" + name + "@example.com&ustatus=0&" + more;
    }

    [Fact]
    public void J22_MembersFilteredEditedBalanceChangedAndDeleted()
    {
        string name;
        site.Member(out name);
        int uid = Uid(name);
        Browser admin = site.Admin();
        // Filtering by name, type and status must return exactly this member's row.
        Assert.Equal(new[] { uid.ToString() }, Rows(admin.Get("/eldaDex.aspx?c=muser&uname=" + name + "&utype=0&ustatus=0")));
        // One save sets the description, extfield1 and the password. The login below proves the
        // password was stored.
        Assert.Equal("0|0", admin.Post("/eldaDex.aspx?c=muser&at=save", Edit(uid, name, "utype=0&udes=note" + uid + "&extfield1=ext" + uid + "&upass=newpass1")));
        // The description and extfield1 filters find the values saved just above.
        Assert.Equal(new[] { uid.ToString() }, Rows(admin.Get("/eldaDex.aspx?c=muser&udes=note" + uid + "&extfield1=ext" + uid)));
        // an API key is cut to the 255 characters its column holds
        Assert.Equal("0|0", admin.Post("/eldaDex.aspx?c=muser&at=save", Edit(uid, name, "utype=0&apikey=" + new string('k', 300))));
        Assert.Equal(new string('k', 255), Db.Text("select apikey from [user_list] where uid=@p0", uid));
        Browser member = site.Login(name, "newpass1");
        // a member suspended while logged in is handled as anonymous until reactivated
        Assert.Equal("0|0", admin.Post("/eldaDex.aspx?c=muser&at=save", Edit(uid, name, "utype=0").Replace("ustatus=0", "ustatus=2")));
        // The member's existing session no longer shows the bold user name while ustatus is 2.
        Assert.DoesNotContain("<b>" + name + "</b>", member.Get("/eldaDex.aspx"));
        Assert.Equal("0|0", admin.Post("/eldaDex.aspx?c=muser&at=save", Edit(uid, name, "utype=0")));
        // A fresh login works again once ustatus is back to 0.
        Assert.Contains("<b>" + name + "</b>", site.Login(name, "newpass1").Get("/eldaDex.aspx"));
        // An empty description is rejected even for a valid uid. An unknown uid is rejected even
        // with a description.
        Assert.Equal("-1|Description is empty", admin.Post("/eldaDex.aspx?c=muser&at=cb", "uid=" + uid + "&balance=5&total=5&pdes="));
        Assert.Equal("-1|User does not exist", admin.Post("/eldaDex.aspx?c=muser&at=cb", "uid=999999&balance=5&total=5&pdes=topup"));
        // balance and total are set as absolute values and shown with two decimals.
        Assert.Equal("0|0", admin.Post("/eldaDex.aspx?c=muser&at=cb", "uid=" + uid + "&balance=25.5&total=30&pdes=topup"));
        Assert.Contains("<td>25.50</td><td>30.00</td>", admin.Get("/eldaDex.aspx?c=muser&uid=" + uid));
        // The log amount of 25.50 is the balance change from 0. It is not the total's 30. The
        // description records the old and new values.
        Assert.Contains("name=\"amount\">25.50</td><td class=\"ct\" name=\"balance\">25.50</td><td class=\"ct\" name=\"des\">topup|Old{balance:0,total:0} New{balance:25.5,total:30}", admin.Get("/eldaDex.aspx?c=mplog&uid=" + uid));
        // uid 1 is the administrator and cannot be deleted. A successful delete replies "0", not
        // "0|0".
        Assert.Equal("-1|Can not delete administrator", admin.Get("/eldaDex.aspx?c=muser&at=del&uid=1"));
        Assert.Equal("0", admin.Get("/eldaDex.aspx?c=muser&at=del&uid=" + uid));
        Assert.Empty(Rows(admin.Get("/eldaDex.aspx?c=muser&uid=" + uid)));
        // The deleted member's open session falls back to anonymous.
        Assert.DoesNotContain("<b>" + name + "</b>", member.Get("/eldaDex.aspx"));
        // Deleting the member also removed the top-up row it had in pay_list.
        Assert.Null(Db.Text("select pid from [pay_list] where uid=@p0", uid));
        // the page links keep the status and extra field filters
        for (int i = 0; i < 11; i++) { Db.Value("insert into [user_list] (uname,ustatus,extfield2) values (@p0,1,@p1)", "paged" + i + name, name); }
        string list = admin.Get("/eldaDex.aspx?c=muser&ustatus=1&extfield2=" + name);
        // Takes the href of the "2" link in the pages block and decodes &amp; before fetching it.
        // The count of 11 proves both filters were carried into the link.
        Assert.Contains("11 members", admin.Get("/eldaDex.aspx" + HttpUtility.HtmlDecode(Regex.Match(list, "\"pages\">.*?<a href=\"([^\"]*)\">2</a>").Groups[1].Value)));
        // Removes the tagged rows so the filters of other tests are not affected.
        Db.Value("delete from [user_list] where extfield2=@p0", name);
    }

    // The admin keeps the ugs cookie while logged in as the member; the uss that at=lus issues must still match it.
    [Fact]
    public void LoginAsMemberAndBackToTheAdminArea()
    {
        string name;
        site.Member(out name);
        Browser admin = site.Admin();
        // Logging in as uid 1, an administrator, is refused.
        Assert.Equal("-1|Can not login as other administrator", admin.Get("/eldaDex.aspx?c=muser&at=login&uid=1"));
        // After this call the admin browser's session acts as the member.
        Assert.Equal("0", admin.Get("/eldaDex.aspx?c=muser&at=login&uid=" + Uid(name)));
        Assert.Contains("<b>" + name + "</b>", admin.Get("/eldaDex.aspx"));
        // While acting as the member, the admin page only replies with a script that sends the top
        // frame to an adminurl link.
        Assert.Contains("top.location.href='/eldaDex.aspx?adminurl=", admin.Get("/eldaDex.aspx?c=muser"));
        // at=lus returns to the admin session. The redirect goes through process.aspx with the
        // target "?c=muser" URL-encoded.
        admin.Get("/eldaDex.aspx?c=adminlogin&at=lus");
        Assert.EndsWith("process.aspx?c=go&url=%3fc%3dmuser", admin.Location);
        admin.Get("/process.aspx?c=go&url=%3fc%3dmuser");
        Assert.Equal("/eldaDex.aspx?c=muser", admin.Location);
        Assert.Contains("<h2>Members</h2>", admin.Get("/eldaDex.aspx?c=muser"));
        // Once back in the admin session, a second at=lus is refused.
        Assert.Equal("Unauthorized access, please re-login!", admin.Get("/eldaDex.aspx?c=adminlogin&at=lus"));
    }

    [Fact]
    public void ExtraFieldSettingIsStoredAndRequiredAtRegistration()
    {
        Browser admin = site.Admin();
        try
        {
            // Names extra field 1 "Company" and marks it required.
            Assert.Equal("0|0", admin.Post("/eldaDex.aspx?c=muser&at=suf", "name_1=Company&required_1=1"));
            Assert.Contains("\"required_1\":\"1\"", admin.Get("/eldaDex.aspx?c=muser"));
            // The name is built from the time of day, so it is unique only per second.
            string name = "extf" + DateTime.Now.ToString("HHmmss");
            string form = "uname=" + name + "&name=T&ps=secret1&ps1=secret1&email=" + name + "@example.com";
            // Registration without extfield1 is refused. With it, registration succeeds and the
            // value is stored.
            Assert.Equal("1.Can not be empty", new Browser().Post("/eldaDex.aspx?c=reg", form));
            Assert.StartsWith("0|", new Browser().Post("/eldaDex.aspx?c=reg", form + "&extfield1=ACME"));
            Assert.Equal("ACME", Db.Text("select extfield1 from [user_list] where uname=@p0", name));
        }
        finally
        {
            // Clearing the field name means later registrations in the collection do not need the
            // field.
            admin.Post("/eldaDex.aspx?c=muser&at=suf", "name_1=");
        }
    }

    [Fact]
    public void MemberGroupAddedOrderedConfiguredAndDeleted()
    {
        Browser admin = site.Admin();
        // Ticks keep the group name unique between runs.
        string tname = "G" + DateTime.Now.Ticks;
        // utype=-2 creates a new group. The config_ fields are stored under utconfig.
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mut&at=save", "utype=-2&tname=" + tname + "&uttype=0&config_allow_trial=1&config_utprice_1=0.9"));
        int utype = int.Parse(Db.Text("select utype from [utype_list] where tname=@p0", tname));
        // The order form lists the ids, then gives one order<id> field for each.
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mut&at=sorder", "ids=" + utype + "&order" + utype + "=42"));
        // This re-save sends only allow_trial. The JSON below shows utconfig was replaced whole,
        // dropping utprice_1, while the order of 42 set earlier survives.
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mut&at=save", "utype=" + utype + "&tname=" + tname + "&uttype=0&config_allow_trial=0"));
        string json = admin.Get("/eldaDex.aspx?c=ajax&dt=utype&a=true&id=" + utype);
        // utconfig is a JSON string inside the JSON reply, hence the escaped quotes.
        Assert.Contains("\"utconfig\":\"{\\\"allow_trial\\\":\\\"0\\\"}\",\"utorder\":\"42\"", json);
        string name;
        site.Member(out name);
        int uid = Uid(name);
        Assert.Equal("0|0", admin.Post("/eldaDex.aspx?c=muser&at=save", Edit(uid, name, "utype=" + utype)));
        Assert.Equal(new[] { uid.ToString() }, Rows(admin.Get("/eldaDex.aspx?c=muser&utype=" + utype)));
        // Group 0 is the default and cannot be removed.
        Assert.Equal("-1|Can not remove the default user group", admin.Post("/eldaDex.aspx?c=mut&at=del&utype=0", ""));
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mut&at=del&utype=" + utype, ""));
        Assert.Null(Db.Text("select tname from [utype_list] where utype=@p0", utype));
        // Deleting a group moves its members back to group 0.
        Assert.Equal("0", Db.Text("select utype from [user_list] where uid=@p0", uid));
    }

    static double JsonNumber(string json, string key)
    {
        // Reads a number stored as a quoted JSON string, such as "count":"3", using invariant
        // culture. A missing key leaves an empty match, and double.Parse then throws.
        return double.Parse(Regex.Match(json, "\"" + key + "\":\"([^\"]*)\"").Groups[1].Value, CultureInfo.InvariantCulture);
    }

    [Fact]
    public void J23_ReportsComputedFromTheDataAndRefreshed()
    {
        Browser admin = site.Admin();
        string name;
        site.Member(out name);
        // The baseline covers top-ups made earlier today by other tests.
        double prepaid = JsonNumber(admin.Get("/eldaDex.aspx?c=mreports&r=finance&update=0"), "prepaid_today");
        Assert.Equal("0|0", admin.Post("/eldaDex.aspx?c=muser&at=cb", "uid=" + Uid(name) + "&balance=12.5&total=12.5&pdes=report"));
        // A 12.5 balance set from 0 adds 12.5, so a baseline of 100 must read 112.5, compared to
        // two decimals.
        Assert.Equal(prepaid + 12.5, JsonNumber(admin.Get("/eldaDex.aspx?c=mreports&r=finance&update=0"), "prepaid_today"), 2);
        Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mreports&r=user&update=0"));
        // The report data is JSON escaped inside a string. The quotes are unescaped so
        // JsonNumber's pattern can match.
        string users = admin.Get("/eldaDex.aspx?c=ajax&dt=report&a=true&p1=1").Replace("\\\"", "\"");
        Assert.Equal(double.Parse(Db.Text("select count(uid) from [user_list]")), JsonNumber(users, "count"));
        // The amount in the user report equals the sum of total over all members.
        Assert.Equal(double.Parse(Db.Text("select sum(total) from [user_list]"), CultureInfo.InvariantCulture), JsonNumber(users, "amount"), 2);
        Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mreports&r=finance&update=1"));
        // After update=1 the finance report includes the current month.
        Assert.Contains("\\\"month\\\":\\\"" + DateTime.Now.ToString("yyyy-MM") + "\\\"", admin.Get("/eldaDex.aspx?c=ajax&dt=report&a=true&p1=2"));
        Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mreports&r=service&update=3"));
        Assert.Equal(double.Parse(Db.Text("select count(sid) from [service_list]")), JsonNumber(admin.Get("/eldaDex.aspx?c=ajax&dt=report&a=true&p1=3").Replace("\\\"", "\""), "count"));
        // The product report for the lowest pid carries a product name.
        Assert.Contains("\"pname\":\"", admin.Get("/eldaDex.aspx?c=mreports&r=product&id=" + Db.Text("select min(pid) from [product_list]")));
    }

    [Fact]
    public void PayLogFilteredAndDeleted()
    {
        Browser admin = site.Admin();
        string name;
        site.Member(out name);
        int uid = Uid(name);
        // A unique pdes value lets the keyword filter find only this entry.
        admin.Post("/eldaDex.aspx?c=muser&at=cb", "uid=" + uid + "&balance=7&total=7&pdes=plog" + uid);
        // Single throws unless the keyword and today's start date match exactly one row.
        string id = Rows(admin.Get("/eldaDex.aspx?c=mplog&pkw=plog" + uid + "&stime=" + DateTime.Now.ToString("yyyy-MM-dd"))).Single();
        // A start date of tomorrow excludes today's entry.
        Assert.Empty(Rows(admin.Get("/eldaDex.aspx?c=mplog&uid=" + uid + "&stime=" + DateTime.Now.AddDays(1).ToString("yyyy-MM-dd"))));
        Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mplog&at=del&id=" + id));
        // After deletion, filtering by lid finds nothing.
        Assert.Empty(Rows(admin.Get("/eldaDex.aspx?c=mplog&lid=" + id)));
    }

    static string Coupon(string code, string gid = "0", string ctype = "0", string climit = "-1", string edate = "2099-01-01", string pids = "-1", string utypes = "-1")
    {
        // The defaults give a new coupon (cid=0) for 10 with no limit, a far expiry, and all
        // products and user groups (-1). Each case overrides one of these.
        return "cid=0&discount=10&cdes=ten&limit_order=1&code=" + code + "&cgid=" + gid + "&ctype=" + ctype + "&climit=" + climit + "&edate=" + edate + "&pids=" + pids + "&utypes=" + utypes;
    }

    // Ajax dt=couponcode is the check that an order makes (xService.add, which also needs the product module).
    [Fact]
    public void J24_CouponGroupAndCodeAddedCheckedAndDeleted()
    {
        Browser admin = site.Admin();
        // Ticks keep the group name and the code unique between runs.
        string group = "cg" + DateTime.Now.Ticks, code = "C" + DateTime.Now.Ticks;
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mcoupon&at=sg", "gid=0&gname=" + group));
        string gid = Db.Text("select gid from [coupon_group] where gname=@p0", group);
        // the page posts a gid and a gname per group; a name may hold a comma
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mcoupon&at=sg", "gid=" + gid + "&gname=" + group + "%2C+x&gid=0&gname="));
        Assert.Equal(group + ", x", Db.Text("select gname from [coupon_group] where gid=@p0", int.Parse(gid)));
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mcoupon&at=save", Coupon(code, gid)));
        // A second coupon with the same code is refused.
        Assert.Equal("-1|Coupon code already exists", admin.Post("/eldaDex.aspx?c=mcoupon&at=save", Coupon(code, gid)));
        string cid = Rows(admin.Get("/eldaDex.aspx?c=mcoupon&cgid=" + gid + "&kw=" + code)).Single();
        string name;
        Browser member = site.Member(out name);
        string check = "/eldaDex.aspx?c=ajax&dt=couponcode&p1=" + code + "&p2=";
        // A valid code returns its cid and terms as JSON after "0|". The same code with a p2
        // starting with renew is refused.
        Assert.Equal("0|{\"cid\":\"" + cid + "\",\"ctype\":\"0\",\"climit\":\"-1\",\"discount\":\"10\",\"cdes\":\"ten\"}", member.Get(check + "order_1_1_1_0_10"));
        Assert.Equal("-1|The coupon code can not be used to renew services", member.Get(check + "renew_1_1_1_0_10"));
        Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mcoupon&at=del&cid=" + cid));
        // The code is invalid once the coupon is deleted.
        Assert.Equal("-1|Invalid coupon code", member.Get(check + "order_1_1_1_0_10"));
        Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mcoupon&at=delg&cgid=" + gid));
        Assert.Null(Db.Text("select gname from [coupon_group] where gid=@p0", int.Parse(gid)));
    }

    [Fact]
    public void CouponCheckAppliesTheCodeLimits()
    {
        Browser admin = site.Admin();
        string name;
        Browser member = site.Member(out name);
        // One stamp with a different letter per case keeps every code unique.
        string stamp = DateTime.Now.Ticks.ToString();
        string[][] cases =
        {
            new[] { Coupon("L" + stamp, climit: "0"), "order_1_1_1_0_10", "-1|Exceeds the limit" },
            new[] { Coupon("E" + stamp, edate: "2020-01-01"), "order_1_1_1_0_10", "-1|The coupon code is expired" },
            new[] { Coupon("M" + stamp, ctype: "2"), "order_1_1_3_0_10", "-1|The coupon code is only use for monthly payment" },
            new[] { Coupon("P" + stamp, pids: "2,3"), "order_1_1_1_0_10", "-1|Current product is not allowed to use the coupon code" },
            new[] { Coupon("U" + stamp, utypes: "1"), "order_1_1_1_0_10", "-1|Your user group is not allowed to use the coupon code" },
        };
        foreach (string[] c in cases)
        {
            Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mcoupon&at=save", c[0]));
            // Reads the code back out of the form body that was posted.
            string code = Regex.Match(c[0], "code=(\\w+)").Groups[1].Value;
            // Each coupon breaks exactly one limit, and the check must report that limit's
            // message.
            Assert.Equal(c[2], member.Get("/eldaDex.aspx?c=ajax&dt=couponcode&p1=" + code + "&p2=" + c[1]));
        }
    }

    // Orders need the product module stand-in, so the referred member's consumption record is written here.
    [Fact]
    public void J24_ReferralCommissionComputedAndPayoutMarkedPaid()
    {
        Browser admin = site.Admin();
        string boss;
        Browser referrer = site.Member(out boss);
        int bossUid = Uid(boss);
        // The name is unique per millisecond.
        string kid = "kid" + DateTime.Now.ToString("HHmmssfff");
        // Registering with referral set to the boss links the new member to the boss.
        Assert.StartsWith("0|", new Browser().Post("/eldaDex.aspx?c=reg", "uname=" + kid + "&name=K&ps=secret1&ps1=secret1&email=" + kid + "@example.com&referral=" + boss));
        // A consumption record of 200 is written directly for the referred member.
        Db.Text("insert into [consumer_list] (serviceid,amount,stime,etime,ctime,cdes,cconfig,pid,uid,stype) values (0,200,1000,2000,1000,'','',1,@p0,1)", Uid(kid));
        try
        {
            // commission_1=12.5 gives 200 × 12.5% = 25, which the count reply below must show.
            Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mreferral&at=config", "min_pay=10&min_trans=10&freeze=0&url=/&commission_1=12.5"));
            Assert.Equal((bossUid + 1).ToString(), admin.Get("/eldaDex.aspx?c=mreferral&at=update&uid=" + bossUid + "&euid=" + bossUid + "&rid=1"));
            Assert.Equal("1|0|25|0", admin.Get("/eldaDex.aspx?c=ajax&dt=count&a=true&p1=referral&id=" + bossUid));
            // Sets rcc to 100 for the boss before the withdrawal of 40, which is above min_pay 10.
            Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mreferral&at=srpc&uid=" + bossUid + "&rpc=0&rcc=100"));
            Assert.Equal("0", referrer.Get("/eldaDex.aspx?c=withdraw&m=40&p=alipay@example.com"));
            // Exactly one unpaid (rstatus=0) payout must exist for the boss.
            string rid = Rows(admin.Get("/eldaDex.aspx?c=mreferral&rstatus=0&uid=" + bossUid)).Single();
            Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mreferral&at=paid&rid=" + rid));
            // Marking it paid a second time still replies "0". The pay_list check shows only one
            // -40 entry was written.
            Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mreferral&at=paid&rid=" + rid));
            Assert.Equal(new[] { rid }, Rows(admin.Get("/eldaDex.aspx?c=mreferral&rstatus=1&uid=" + bossUid)));
            Assert.Equal("1", Db.Text("select count(pid) from [pay_list] where uid=@p0 and amount=-40 and ptype=-3", bossUid));
        }
        finally
        {
            // Writes the default settings back so later tests are not affected.
            admin.Post("/eldaDex.aspx?c=mreferral&at=config", "min_pay=100&min_trans=10&freeze=30&url=/&commission_1=0.1&commission_2=0.05");
        }
    }

    [Fact]
    public void J24_GiftCardsGeneratedExportedEditedAndDeleted()
    {
        Browser admin = site.Admin();
        string name;
        site.Member(out name);
        int uid = Uid(name);
        // The exported numbers are the prefix plus four digits, so a prefix holds at most 10000
        // numbers. A request for 9000 is refused here.
        Assert.Equal("-1|Not enough free card numbers for this prefix", admin.Post("/eldaDex.aspx?c=mgiftcard&at=generate", "gcount=9000&prefix=54321&gamount=25&guid=" + uid + "&stime=&etime="));
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mgiftcard&at=generate", "gcount=2&prefix=54321&gamount=25&guid=" + uid + "&stime=2026-01-01"));
        string[] ids = Rows(admin.Get("/eldaDex.aspx?c=mgiftcard&guid=" + uid));
        Assert.Equal(2, ids.Length);
        string export = admin.Get("/eldaDex.aspx?c=mgiftcard&at=export&guid=" + uid);
        // Each export line is the number, a bar and a 12-digit hex code, ending in CR before the
        // newline.
        Assert.Equal(2, Regex.Matches(export, "^54321\\d{4}\\|[0-9a-f]{12}\r$", RegexOptions.Multiline).Count);
        string save = "gid=" + ids[0] + "&gcode=newcode&gamount=40&guid=" + uid + "&gstatus=0&stime=2026-01-01&etime=2030-01-01&gnumber=";
        // Giving the first card the second card's number is refused. Keeping its own number is
        // accepted.
        Assert.Equal("-1|Number already exists", admin.Post("/eldaDex.aspx?c=mgiftcard&at=save", save + Db.Text("select gnumber from [gift_card] where gid=@p0", int.Parse(ids[1]))));
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mgiftcard&at=save", save + Db.Text("select gnumber from [gift_card] where gid=@p0", int.Parse(ids[0]))));
        // The second card is saved without start or end dates.
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mgiftcard&at=save", "gid=" + ids[1] + "&gcode=othercode&gamount=25&guid=" + uid + "&gstatus=0&gnumber=" + Db.Text("select gnumber from [gift_card] where gid=@p0", int.Parse(ids[1]))));
        Assert.Contains("\"gcode\":\"newcode\",\"gamount\":\"40\"", admin.Get("/eldaDex.aspx?c=ajax&dt=gift_card&a=true&id=" + ids[0]));
        // status_1 sets gstatus to 1 for every listed id in one call.
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mgiftcard&at=status_1", "ids=" + string.Join(",", ids)));
        Assert.Equal(2, Rows(admin.Get("/eldaDex.aspx?c=mgiftcard&gstatus=1&guid=" + uid)).Length);
        // Bulk delete takes the same comma-joined id list.
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mgiftcard&at=del", "ids=" + string.Join(",", ids)));
        Assert.Empty(Rows(admin.Get("/eldaDex.aspx?c=mgiftcard&guid=" + uid)));
    }
}
