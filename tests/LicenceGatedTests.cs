/*
 * Drives the admin services and admin products sections through their private xAdmin methods,
 * since on a fresh install both sections answer only with the licence error. Call builds a
 * LocalRequest that carries the administrator's session cookies, which the constructor takes from
 * a logged-in admin browser. It then invokes the section method by reflection with the request's c
 * value, the session from SiteHelper.getUCS, and the query and form. It returns the written body
 * plus the method's return value. The tests check results through Db and rely on the shared site
 * fixture's installed data, such as product 1 and the example module.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using EldaDex.Net.Lib;
using EldaDex.Net.Web;
using Xunit;

// J21 (admin services) and J25 (admin products): the sections answer with the licence error, which stays in
// force; their work is run here behind the check (xAdmin's private section methods under an admin HttpContext).
[Collection("site")]
public class LicenceGatedTests
{
    readonly Site site;
    readonly string cookies;

    public LicenceGatedTests(Site site)
    {
        this.site = site;
        Browser admin = site.Admin();
        // xUnit makes a new instance for each test, so each test logs in as admin here once. Only
        // the uss and ugs cookies are copied into the Cookie header that Call sends.
        cookies = "uss=" + admin.Cookie("uss") + "; ugs=" + admin.Cookie("ugs");
    }

    // Calls a private xAdmin section method as the administrator; returns what it wrote, then what it returned.
    // As while a real request runs its handler, Response.End (Common.responseMsg) aborts the thread: the abort is
    // caught and reset here.
    string Call(string method, string query, string form)
    {
        LocalRequest request = new LocalRequest("/eldaDex.aspx", query, form, null, cookies);
        // The non-public BeginTimeoutPossible is invoked on the new context before the method
        // runs, putting the context into the state a request's handler runs in.
        typeof(HttpContext).GetMethod("BeginTimeoutPossible", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(request.Context, null);
        // The query and form handed to the method are read through HttpContext.Current, so the
        // LocalRequest's context must be the current one by now.
        HttpRequest req = HttpContext.Current.Request;
        string result = "";
        try
        {
            // The four arguments, in order, are the c parameter, the administrator's session from
            // SiteHelper.getUCS, and the query and form collections.
            result = (string)typeof(xAdmin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { req.QueryString["c"], SiteHelper.getUCS("uss", 1), req.QueryString, req.Form });
        }
        catch (ThreadAbortException)
        {
            // ResetAbort cancels the pending abort so the test thread goes on; result stays "", so
            // only the written body is returned.
            Thread.ResetAbort();
        }
        catch (TargetInvocationException e) when (e.InnerException is ThreadAbortException)
        {
            // Reflection wraps an exception thrown inside the method in TargetInvocationException,
            // so the same reset is needed when the inner exception is the abort.
            Thread.ResetAbort();
        }
        // A method that answers through Response contributes its written text, and one that
        // returns contributes the string, such as "0|" plus a service id.
        return request.Body() + result;
    }

    [Fact]
    public void J21_J25_FreshInstallShowsTheLicenceErrorForServicesAndProducts()
    {
        Browser admin = site.Admin();
        Assert.Contains("-1|Invalid License Domain", admin.Get("/eldaDex.aspx?c=mservice"));
        Assert.Contains("-1|Invalid License Domain", admin.Get("/eldaDex.aspx?c=mproducts"));
        // No license row exists in sys_config on a fresh install, which is what keeps both
        // sections on the error.
        Assert.Null(Db.Text("select cid from [sys_config] where cname='license'"));
    }

    [Fact]
    public void J21_ServicesListedEditedThroughTheModuleAndDeleted()
    {
        string name;
        Browser member = site.Member(out name);
        string uid = Db.Text("select uid from [user_list] where uname='" + name + "'");
        // The administrator first credits the member's balance with 10 so that the checkout of
        // product 1 for one cycle can be paid.
        Assert.StartsWith("0|", site.Admin().Post("/eldaDex.aspx?c=muser&at=cb", "uid=" + uid + "&balance=10&total=0&pdes=test"));
        // The checkout answers "0|" followed by the new service id, which Substring(2) keeps.
        string sid = member.Get("/eldaDex.aspx?c=order&at=checkout&pid=1&cycle=1").Substring(2);

        Assert.Contains("<tr id=\"tr" + sid + "\">", Call("RenderServiceAdmin", "c=mservice&uid=" + uid, null));
        // Setting pagesize to 0 must not hide the row either.
        Assert.Contains("<tr id=\"tr" + sid + "\">", Call("RenderServiceAdmin", "c=mservice&pagesize=0&uid=" + uid, null));
        // a consumption record saved without a time keeps its time
        string cid = Db.Text("select cid from [consumer_list] where serviceid=" + sid), ctime = Db.Text("select ctime from [consumer_list] where cid=" + cid);
        // The amount field is named after the consumption record, amount plus its cid, and the
        // reply is "0|" with the service id; no time field is posted.
        Assert.Equal("0|" + sid, Call("RenderServiceAdmin", "c=mservice&at=sconsumer", "sid=" + sid + "&amount" + cid + "=9"));
        Assert.Equal(ctime, Db.Text("select ctime from [consumer_list] where cid=" + cid));

        // Saving the full edit form with updatess=1 answers "0|0" and renames the service. The
        // product module then reports it as active through the module page.
        Assert.Equal("0|0", Call("RenderServiceAdmin", "c=mservice", "sid=" + sid + "&uid=" + uid + "&pid=1&newssid=0&sfprice=10&sprice=10&spmothod=1&spcycle=1"
            + "&sstatus=0&autorenew=1&ctime=2024-01-01&stime=2024-01-01&etime=2030-01-01&sname=edited&updatess=1"));
        Assert.Equal("edited", Db.Text("select sname from [service_list] where sid=" + sid));
        Assert.Contains(": active,", member.Get("/eldaDex.aspx?c=module&show=text&serviceid=" + sid + "&action=custom_action&subaction=status"));

        // two current bills, the first with paid referral commission: the clearing settlement keeps each bill's used
        // part less its own commission (8 and 10, 11 of 30 days used, the day of deletion included)
        int from = Common.convertTime2Int(DateTime.Now.AddDays(-10)), to = Common.convertTime2Int(DateTime.Now.AddDays(20));
        // The existing bill becomes 10 over a period that began ten days ago and ends in twenty,
        // with 2 paid as referral commission. A second bill of 10 without commission covers the
        // same period.
        Db.Value("update [consumer_list] set amount=10,stime=@p0,etime=@p1,cconfig='{\"referral_revenue\":\"2\"}' where serviceid=@p2", from, to, int.Parse(sid));
        Db.Value("insert into [consumer_list] (serviceid,amount,stime,etime,cdes,cconfig,ctime,pid,uid,stype) values (@p0,10,@p1,@p2,'bill','',@p1,1,@p3,1)", int.Parse(sid), from, to, int.Parse(uid));
        // remove_service is one of the module actions that the licence check in xModules refuses, so only a forced
        // delete goes through, and the module's refusal is logged
        Assert.Matches("^0\\|[0-9.]+$", Call("RenderServiceAdmin", "c=mservice&at=del&forcedelete=true&sid=" + sid, null));
        // The service row is gone, and the newest log row for it records the module's refusal.
        Assert.Null(Db.Text("select sid from [service_list] where sid=" + sid));
        Assert.Contains("error:Invalid License Domain", Db.Text("select top 1 ldes from [log_list] where vid=" + sid + " order by lid desc"));
        // 8 × 11/30 + 10 × 11/30 = 6.6; the range leaves room for where the current moment falls
        // within the day.
        Assert.InRange(double.Parse(Db.Text("select amount from [consumer_list] where serviceid=" + sid + " and cdes='Clearing settlement'"), CultureInfo.InvariantCulture), 6.55, 6.65);
    }

    [Fact]
    public void J25_ProductTypesGroupsProductsAndModuleParameters()
    {
        // A random type id from 100 to 29999 keeps this run's type, group and products apart from
        // rows of earlier runs; module is the id of the installed example module.
        string t = new Random().Next(100, 30000).ToString(), module = Db.Text("select cid from [sys_config] where cname='example' and ctype=3");
        string type = "id=0&ptid=" + t + "&ptname=Type" + t + "&ptename=T" + t + "&ptorder=9&pthidden=0";
        Assert.Equal("0", Call("HandleProductMarketing", "c=mproducts", type));
        // Saving the same type id a second time is refused.
        Assert.Equal("-1|Product type exists", Call("HandleProductMarketing", "c=mproducts", type));

        Assert.Equal("0", Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=spgs", "pgtype=" + t + "&pgid=0&pgname=Group" + t + "&pgorder=1&pgpublic=1"));
        // pgid=0 created the group, whose id is read back by its type. The next save with that id
        // renames it, and the encoded "%2C+x" must arrive as ", x".
        string pgid = Db.Text("select pgid from [product_group] where pgtype=" + t);
        Assert.Equal("0", Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=spgs", "pgtype=" + t + "&pgid=" + pgid + "&pgname=Group" + t + "%2C+x&pgorder=1&pgpublic=1"));
        Assert.Equal("Group" + t + ", x", Db.Text("select pgname from [product_group] where pgid=" + pgid));
        // The form ends in module= so that each call appends a module id. "0" is refused as no
        // module, and a real module with pgid 0 is refused for the missing group.
        string product = "pid=0&pgid=" + pgid + "&pname=Prod" + t + "&phidden=0&pdes=d&pstock=-1&porder=1&price_pmothod=1&price_cycle=1&price_cprice=5&price_onetime=0&sconfig_time_cycle=0&module=";
        Assert.Equal("-1|Please select a product module", Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=sp", product + "0"));
        Assert.Equal("-1|Please add and select a product group", Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=sp", product.Replace("pgid=" + pgid, "pgid=0") + module));
        Assert.Equal("0", Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=sp", product + module));
        string pid = Db.Text("select pid from [product_list] where pgid=" + pgid);

        // config_ fields land in pconfig without the prefix, as "plan":"tiny". upgrade_ fields go
        // into pupgrade the same way, so upgrade_disk_price=3 is stored as {"disk_price":"3"}.
        Assert.Equal("0", Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=moduleparam", "pid=" + pid + "&config_plan=tiny&config_disk=512&upgrade_disk_price=3"));
        Assert.Equal("{\"disk_price\":\"3\"}", Db.Text("select pupgrade from [product_list] where pid=" + pid));
        // The pcount total over all other groups is taken before the copy, so the test can show
        // that the copy changes no other group's count.
        string counts = Db.Text("select sum(pcount) from [product_group] where pgid<>" + pgid);
        string copy = Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=copy&pid=" + pid, null);
        // The copy answers "0|" and the new product id.
        Assert.Matches("^0\\|[0-9]+$", copy);
        string copyId = copy.Substring(2);
        Assert.Equal(counts, Db.Text("select sum(pcount) from [product_group] where pgid<>" + pgid));
        // stock and order: a product left without numbers keeps its own, the others are saved
        Assert.Equal("0", Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=order", "pids=" + pid + "," + copyId + "&stock" + pid + "=&stock" + copyId + "=7&order" + copyId + "=3"));
        // The copy got stock 7 from the order form, its name carries the " [Copy]" suffix, and it
        // keeps the original's module settings.
        Assert.Equal("7", Db.Text("select pstock from [product_list] where pid=" + copyId));
        Assert.Equal("Prod" + t + " [Copy]", Db.Text("select pname from [product_list] where pid=" + copyId));
        Assert.Contains("\"plan\":\"tiny\"", Db.Text("select pconfig from [product_list] where pid=" + copyId));

        Assert.Equal("0", Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=del&pid=" + copyId, null));
        Assert.Equal("0", Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=del&pid=" + pid, null));
        // Once both products are deleted, the group has none left.
        Assert.Equal("0", Db.Text("select count(pid) from [product_list] where pgid=" + pgid));
        // Deleting the type while it still has its group is refused; after delpg, which answers
        // "ok", the same delete succeeds and the type row is gone.
        Assert.Equal("-1|Product exists", Call("HandleProductMarketing", "c=mproducts&at=del&id=" + t, ""));
        Assert.Equal("ok", Call("HandleProductMarketing", "c=mproducts&pgtype=" + t + "&at=delpg&pgid=" + pgid, null));
        Assert.Equal("0", Call("HandleProductMarketing", "c=mproducts&at=del&id=" + t, ""));
        Assert.Null(Db.Text("select id from [product_type] where ptid=" + t));
    }
}
