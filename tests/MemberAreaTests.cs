/*
 * End-to-end checks of the member area, run through Browser against the running site. They cover
 * registration; the account page with password, e-mail verification and API key; tickets and their
 * attachments; package uploads; the plug-in page; and the ajax data calls. Each test makes its own
 * member through the shared Site fixture and takes names from Unique, so no test depends on
 * another's rows. Results are read back through Db. Verification codes come from the newest mail
 * queued for the address, and settings the admin switches on for a test are switched back in a
 * finally block.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// J4, J6, J9, J13, J14, J32: register, account page, tickets and attachments, plug-in page, data calls, uploads.
[Collection("site")]
public class MemberAreaTests
{
    readonly Site site;
    /// <summary>
    /// The Site fixture is shared by every class in the "site" collection, so these tests do not
    /// run in parallel with the others there.
    /// </summary>
    public MemberAreaTests(Site site) { this.site = site; }

    static int seq;
    /// <summary>
    /// The name is the prefix, the time of day and a counter, so the first call at 10:30:45 gives
    /// reg1030451; the counter keeps calls in the same second apart.
    /// </summary>
    static string Unique(string prefix) { return prefix + DateTime.Now.ToString("HHmmss") + (++seq); }

    // the verification code in the newest queued mail to an address (SiteHelper.sendMessages queues it in mail_list)
    static string MailedCode(string to)
    {
        // With no mail the body is "", and the code is "" too.
        string body = Db.Text("select top 1 body from [mail_list] where [to]=@p0 order by mailid desc", to) ?? "";
        // The code is the first run of word characters after a <b> tag, whether the body holds the
        // tag as HTML or escaped as &lt;b&gt;.
        return Regex.Match(body, @"(?:<b>|&lt;b&gt;)(\w+)").Groups[1].Value;
    }

    static string Upload(Browser b, string action, string name, string text, int chunk = 0)
    {
        // The file goes as a raw octet-stream body, with the chunk index and file name in the
        // query and the upload action in an action header.
        return b.Send("/IS_Upload.aspx?chunk=" + chunk + "&name=" + name, null, "application/octet-stream", Encoding.UTF8.GetBytes(text), "action: " + action);
    }

    static string OpenTicket(Browser member, string title)
    {
        // ttid=0 opens a new ticket. Its id is then read from the list row whose title field
        // matches, giving "" if none does.
        Assert.Equal("0", member.Post("/eldaDex.aspx?c=tklist&at=save", "ttid=0&title=" + title + "&tdepartment=1&serviceid=0&content=Help+with+" + title));
        return Regex.Match(member.Get("/eldaDex.aspx?c=tklist"), "<tr id=\"tr(\\d+)\">[^\\n]*name=\"title\">" + title + "<").Groups[1].Value;
    }

    // the access control block of the admin system settings form, as installed, with the e-mail code on register on or off
    static string SystemForm(bool regEmailCode)
    {
        // Every field of the block is sent with its installed value, so the two forms differ only
        // in vcode_reg_email, which is present only when the code is on.
        return "clientid=1&hostkey=" + Site.HostKey + "&license_acid=&idcname=Example+Hosting&idcmail=service%40example.com&idcmobile="
            + "&homepage=http%3A%2F%2Fwww.example.com&apikey=&site_status_status=0&site_status_msg=The+site+is+under+maintenance%2C+please+come+back+later."
            + "&ntp_setting_server=pool.ntp.org&ntp_setting_enabled=0&vcode_resetps_email=1&vcode_length=4&vcode_fontsize=12&vcode_font=Arial"
            + "&vcode_color0=%23000000&vcode_color1=%231f4e79&vcode_color2=%237f1f1f&vcode_color3=%231f5f2f&ip_blacklist="
            + "&username_blacklist=admin%0Aadministrator%0Aroot%0Asystem%0Awebmaster%0Axsadmin" + (regEmailCode ? "&vcode_reg_email=1" : "");
    }

    [Fact]
    public void J4_RegisterFromTheFormLogsTheNewMemberIn()
    {
        Browser visitor = new Browser();
        // The register page's form posts to the reg handler that the test then calls directly.
        Assert.Contains("action=\"/eldaDex.aspx?c=reg\"", visitor.Get("/page.aspx?c=reg"));
        string name = Unique("reg");
        // from=post with msg_0 makes the reply a script that alerts the text before the | and then
        // moves the top window on.
        string reply = visitor.Post("/eldaDex.aspx?c=reg", "from=post&rurl=&reseller=0&msg_0=Registration+successful%7C&uname=" + name
            + "&name=Reg&ps=secret1&ps1=secret1&email=" + name + "%40example.com&tel=&qq=&referral=&vcode_graph=&vcode_email=&vcode_sms=");
        Assert.Contains("alert('Registration successful');top.location.href='/eldaDex.aspx?", reply);
        // The home page showing the name in bold proves the registration also logged the browser
        // in; Login then checks the stored password.
        Assert.Contains("<b>" + name + "</b>", visitor.Get("/eldaDex.aspx"));
        site.Login(name, "secret1");
        // a return address or jump link with no path after the host goes to this site's root
        string other = Unique("reg");
        // Without from=post the reply is plain text, here ending in |/ because rurl has no path
        // after the host.
        Assert.EndsWith("|/", visitor.Post("/eldaDex.aspx?c=reg", "uname=" + other + "&ps=secret1&ps1=secret1&email=" + other + "%40example.com&rurl=http%3A%2F%2Fexample.com"));
        // The msg_Username_exists entry carries both the alert text and a jump link, and that link
        // becomes /.
        Assert.Contains("alert('Taken');top.location.href='/'", visitor.Post("/eldaDex.aspx?c=reg", "from=post&msg_Username_exists=Taken%7Chttp%3A%2F%2Fexample.com&uname="
            + other + "&ps=secret1&ps1=secret1&email=" + other + "%40example.com"));
    }

    [Fact]
    public void J4_ShortNameMismatchedPasswordsAndTakenNameGetTheirCodes()
    {
        string taken;
        // A member made first supplies a name that is already taken.
        site.Member(out taken);
        Browser visitor = new Browser();
        string name = Unique("reg");
        // abcd is refused as a username. The three refusals come back as bare codes, and none of
        // them creates a user.
        Assert.Equal("Invalid_username", visitor.Post("/eldaDex.aspx?c=reg", "uname=abcd&ps=secret1&ps1=secret1&email=" + name + "@example.com"));
        Assert.Equal("Password_does_not_match", visitor.Post("/eldaDex.aspx?c=reg", "uname=" + name + "&ps=secret1&ps1=secret2&email=" + name + "@example.com"));
        Assert.Equal("Username_exists", visitor.Post("/eldaDex.aspx?c=reg", "uname=" + taken + "&ps=secret1&ps1=secret1&email=" + name + "@example.com"));
        Assert.Null(Db.Text("select uid from [user_list] where uname=@p0", name));
    }

    [Fact]
    public void J4_EmailCodeIsSentAndCheckedWhenSwitchedOn()
    {
        string name = Unique("reg"), mail = name + "@example.com";
        Browser visitor = new Browser();
        // While the switch is off, asking for a code is refused outright.
        Assert.Equal("-1|Email vCode disabled", visitor.Get("/eldaDex.aspx?c=sendvcode&vt=email&va=reg&email=" + mail));
        Browser admin = site.Admin();
        // The admin switches the e-mail code on by saving the system form.
        Assert.Equal("0", admin.Post("/eldaDex.aspx?c=mconfig&at=system", SystemForm(true)));
        try
        {
            Assert.Equal("0", visitor.Get("/eldaDex.aspx?c=sendvcode&vt=email&va=reg&email=" + mail));
            string code = MailedCode(mail), form = "uname=" + name + "&ps=secret1&ps1=secret1&email=";
            Assert.NotEqual("", code);
            // Registering without a code fails, and so does a valid code sent with a different
            // address, so a code only works for the address it was mailed to.
            Assert.Equal("Invalid_email_vCode", visitor.Post("/eldaDex.aspx?c=reg", form + mail));
            Assert.Equal("Invalid_email_vCode", visitor.Post("/eldaDex.aspx?c=reg", form + "x" + mail + "&vcode_email=" + code));
            // The lower-cased code is accepted, so the check ignores case, and the new account is
            // marked mail_verified.
            Assert.StartsWith("0|" + name + "|", visitor.Post("/eldaDex.aspx?c=reg", form + mail + "&vcode_email=" + code.ToLower()));
            Assert.Contains("\"mail_verified\":\"1\"", Db.Text("select uconfig from [user_list] where uname=@p0", name));
        }
        finally
        {
            // Saving the form without vcode_reg_email turns the switch back off even when an
            // assertion failed.
            admin.Post("/eldaDex.aspx?c=mconfig&at=system", SystemForm(false));
        }
        Assert.Equal("-1|Email vCode disabled", new Browser().Get("/eldaDex.aspx?c=sendvcode&vt=email&va=reg&email=x" + mail));
    }

    [Fact]
    public void J6_AccountPageSavesProfileAndChangesPassword()
    {
        string name;
        Browser member = site.Member(out name);
        // The account page returns the member's fields as JSON.
        Assert.Contains("\"uname\":\"" + name + "\"", member.Get("/eldaDex.aspx?c=userinfo"));
        // A wrong current password and a mismatched new pair are each refused; only the third post
        // saves the name and the new password.
        Assert.Equal("-1|Invalid original password", member.Post("/eldaDex.aspx?c=userinfo", "name=New+Name&qq=12345&ps1=secret2&ps2=secret2&ps=wrong11"));
        Assert.Equal("-1|Password does not match", member.Post("/eldaDex.aspx?c=userinfo", "name=New+Name&qq=12345&ps1=secret2&ps2=secret3&ps=secret1"));
        Assert.Equal("0", member.Post("/eldaDex.aspx?c=userinfo", "name=New+Name&qq=12345&ps1=secret2&ps2=secret2&ps=secret1"));
        Assert.Contains("\"name\":\"New Name\"", member.Get("/eldaDex.aspx?c=userinfo"));
        // A fresh browser can no longer log in with the old password.
        Assert.Equal("Invalid_password", new Browser().Post("/eldaDex.aspx?c=login", "uname=" + name + "&ps=secret1"));
        site.Login(name, "secret2");
    }

    [Fact]
    public void J6_MailVerificationThenApiKeyEnableGenerateDisable()
    {
        string name;
        Browser member = site.Member(out name);
        string mail = "new." + name + "@example.com";
        // Enabling the API key needs a verified e-mail address first.
        Assert.Equal("-1|Email is not verified", member.Get("/eldaDex.aspx?c=userinfo&at=mapi&ac=enable"));
        // A code is sent to the new address, and only that code, read from the mail queue, makes
        // mailverify store the address as the account's e-mail.
        Assert.Equal("0", member.Get("/eldaDex.aspx?c=sendvcode&vt=email&va=verifycontact&email=" + mail));
        Assert.Equal("-1|Invalid new email vCode", member.Get("/eldaDex.aspx?c=userinfo&at=mailverify&email=" + mail + "&nvcode=WRONG"));
        Assert.Equal("0", member.Get("/eldaDex.aspx?c=userinfo&at=mailverify&email=" + mail + "&nvcode=" + MailedCode(mail)));
        Assert.Equal(mail, Db.Text("select umail from [user_list] where uname=@p0", name));

        // Enabling answers 0|1, stores a 32-character lower-case hex key and mails it to the
        // member. generate replaces the key, and disable answers 0|0 and empties it.
        Assert.Equal("0|1", member.Get("/eldaDex.aspx?c=userinfo&at=mapi&ac=enable"));
        string key = Db.Text("select apikey from [user_list] where uname=@p0", name);
        Assert.Matches("^[0-9a-f]{32}$", key);
        Assert.NotNull(Db.Text("select mailid from [mail_list] where uid=(select uid from [user_list] where uname=@p0) and body like @p1", name, "%" + key + "%"));
        Assert.Contains("API enabled: <b>1</b>", member.Get("/eldaDex.aspx?c=userinfo"));
        Assert.Equal("0|1", member.Get("/eldaDex.aspx?c=userinfo&at=mapi&ac=generate"));
        Assert.NotEqual(key, Db.Text("select apikey from [user_list] where uname=@p0", name));
        Assert.Equal("0|0", member.Get("/eldaDex.aspx?c=userinfo&at=mapi&ac=disable"));
        Assert.Equal("", Db.Text("select apikey from [user_list] where uname=@p0", name));

        // one code a minute, whatever the browser's cookies say
        Assert.Equal("0", member.Get("/eldaDex.aspx?c=sendvcode&vt=email&va=editcontact&email=current"));
        // The second browser carries only a copy of the uss cookie, and its request a moment after
        // the first is refused as time limited.
        Browser again = new Browser();
        again.Cookies.Add(new Uri(Browser.Base), new System.Net.Cookie("uss", member.Cookie("uss")));
        Assert.Equal("-1|Time limited", again.Get("/eldaDex.aspx?c=sendvcode&vt=email&va=editcontact&email=current"));
    }

    [Fact]
    public void J9_TicketOpenListViewReplyAndClose()
    {
        string name, title = Unique("Ticket");
        Browser member = site.Member(out name);
        string tid = OpenTicket(member, title);
        Assert.NotEqual("", tid);
        Assert.Contains("Help with " + title, member.Get("/eldaDex.aspx?c=viewtk&id=" + tid));
        // A post with the ticket's id as ttid adds a reply to that ticket, after which the view
        // shows status 2.
        Assert.Equal("0", member.Post("/eldaDex.aspx?c=tklist&at=save", "ttid=" + tid + "&title=Re%3A" + tid + "&serviceid=0&tdepartment=1&content=More+details"));
        string view = member.Get("/eldaDex.aspx?c=viewtk&id=" + tid);
        Assert.Contains("More details", view);
        Assert.Contains("Status: 2 |", view);
        // Status 4 hides the ticket from the default list; it shows only when the list is filtered
        // by tstatus=4.
        Assert.Equal("0", member.Get("/eldaDex.aspx?c=viewtk&at=setstatus&tstatus=4&id=" + tid));
        Assert.DoesNotContain("name=\"title\">" + title + "<", member.Get("/eldaDex.aspx?c=tklist"));
        Assert.Contains("name=\"title\">" + title + "<", member.Get("/eldaDex.aspx?c=tklist&tstatus=4"));
    }

    [Fact]
    public void J9_OtherMembersCannotViewReplyOrCloseATicket()
    {
        string name, other, title = Unique("Ticket");
        string tid = OpenTicket(site.Member(out name), title);
        Browser stranger = site.Member(out other);
        // Viewing another member's ticket gives an alert, and a reply to it is refused as an
        // invalid id. setstatus is ignored, leaving the ticket at status 0.
        Assert.Contains("alert('Ticket not found!')", stranger.Get("/eldaDex.aspx?c=viewtk&id=" + tid));
        Assert.Equal("-1|Invalid ticket id", stranger.Post("/eldaDex.aspx?c=tklist&at=save", "ttid=" + tid + "&content=Mine+now"));
        stranger.Get("/eldaDex.aspx?c=viewtk&at=setstatus&tstatus=4&id=" + tid);
        Assert.Equal("0", Db.Text("select tstatus from [ticket_list] where tid=@p0", int.Parse(tid)));
        // A new ticket with an empty title is refused.
        Assert.Equal("-1|The title or content can not be empty", stranger.Post("/eldaDex.aspx?c=tklist&at=save", "ttid=0&title=&content=x"));
    }

    [Fact]
    public void J9_J32_AttachmentUploadedInChunksSavedAndDownloaded()
    {
        string name, other;
        Browser member = site.Member(out name);
        string tid = OpenTicket(member, Unique("Files"));
        // A chunk 0 upload starts the file over, so the abandoned first upload is dropped. Chunk 1
        // appends, and the download gives "part one|part two".
        Assert.Equal("0", Upload(member, "attachment", "Log.TXT", "an upload given up|"));
        Assert.Equal("0", Upload(member, "attachment", "Log.TXT", "part one|"));
        Assert.Equal("0", Upload(member, "attachment", "Log.TXT", "part two", 1));
        // The save ties the uploaded file to the ticket through asid and answers 0|1 for one file.
        Assert.Equal("0|1", member.Post("/IS_Upload.aspx?at=save&upload_action=attachment", "dir=attachment&atype=1&asid=" + tid + "&uploader_count=1&uploader_0_tmpname=log.txt&uploader_0_name=log.txt"));
        string list = member.Get("/eldaDex.aspx?c=ajax&dt=attachment&p1=1&id=" + tid);
        Assert.Contains("\"aname\":\"log.txt\"", list);
        // The attachment id is taken from the ticket's attachment list and downloads as the joined
        // chunks.
        string aid = Regex.Match(list, "\"aid\":\"(\\d+)\"").Groups[1].Value;
        Assert.Equal("part one|part two", member.Get("/eldaDex.aspx?c=attachment&id=" + aid));
        Assert.Contains("Attachments: 1", member.Get("/eldaDex.aspx?c=viewtk&id=" + tid));

        Browser stranger = site.Member(out other);
        // Another member gets an alert instead of the file. They may upload, but cannot save an
        // upload against a ticket that is not theirs, and an exe is refused with its extension
        // named in the reply.
        Assert.Contains("alert('您下载的文件并不存在！')", stranger.Get("/eldaDex.aspx?c=attachment&id=" + aid));
        Assert.Equal("0", Upload(stranger, "attachment", "x.txt", "x"));
        Assert.Equal("-1|Authentication failed", stranger.Post("/IS_Upload.aspx?at=save&upload_action=attachment", "dir=attachment&atype=1&asid=" + tid + "&uploader_count=1&uploader_0_tmpname=x.txt&uploader_0_name=x.txt"));
        Assert.Equal("-1|Invalid file format|exe", Upload(stranger, "attachment", "tool.exe", "MZ"));
    }

    [Fact]
    public void J32_ZipPackageIsUnpackedOnlyWhenUnzipIsSet()
    {
        MemoryStream zip = new MemoryStream();
        // The archive writes into a MemoryStream left open, because disposing the archive
        // completes it and ToArray is read afterwards.
        using (ZipArchive a = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (StreamWriter w = new StreamWriter(a.CreateEntry("plugin.js").Open())) { w.Write("var demo=1;"); }
        }
        string dir = Unique("pkg"), root = Path.Combine(Environment.GetEnvironmentVariable("EDX_SITE"), "files", "js_plugin");
        Browser admin = site.Admin();
        string save = "uploader_count=1&uploader_0_tmpname=" + dir + ".zip&uploader_0_name=" + dir + ".zip&dir=";
        // The same package goes to dir plus "1" with unzip=1 and to dir plus "0" with unzip=0.
        foreach (string unzip in new[] { "1", "0" })
        {
            Assert.Equal("0", admin.Send("/IS_Upload.aspx?chunk=0&name=" + dir + ".zip", null, "application/octet-stream", zip.ToArray(), "action: js_plugin"));
            Assert.StartsWith("0|{", admin.Post("/IS_Upload.aspx?at=save&upload_action=js_plugin", save + dir + unzip + "&unzip=" + unzip));
        }
        // Only the unzip=1 directory gets plugin.js; the other keeps the zip itself.
        Assert.Equal("var demo=1;", File.ReadAllText(Path.Combine(root, dir + "1", "plugin.js")));
        Assert.True(File.Exists(Path.Combine(root, dir + "0", dir + ".zip")));
        Assert.False(File.Exists(Path.Combine(root, dir + "0", "plugin.js")));
        // A 3000-byte js file and the zip are then saved together with unzip=1, and the reply
        // reports file_1 as the zip with filesize_1 of 0.
        Assert.Equal("0", admin.Send("/IS_Upload.aspx?chunk=0&name=" + dir + ".js", null, "application/octet-stream", new byte[3000], "action: js_plugin"));
        Assert.Equal("0", admin.Send("/IS_Upload.aspx?chunk=0&name=" + dir + ".zip", null, "application/octet-stream", zip.ToArray(), "action: js_plugin"));
        Assert.Contains("\"file_1\":\"" + dir + ".zip\",\"filesize_1\":\"0\"", admin.Post("/IS_Upload.aspx?at=save&upload_action=js_plugin", "uploader_count=2&uploader_0_tmpname=" + dir
            + ".js&uploader_0_name=" + dir + ".js&uploader_1_tmpname=" + dir + ".zip&uploader_1_name=" + dir + ".zip&dir=" + dir + "2&unzip=1"));

        string name;
        Browser member = site.Member(out name);
        // A member is refused both the upload and the save for js_plugin.
        Assert.Equal("-1|No administrative privileges", member.Send("/IS_Upload.aspx?chunk=0&name=m.zip", null, "application/octet-stream", zip.ToArray(), "action: js_plugin"));
        Assert.Equal("-1|No administrative privileges", member.Post("/IS_Upload.aspx?at=save&upload_action=js_plugin", save + dir + "m&unzip=1"));
    }

    // needs the SSL plug-in's callback.ashx and its sys_config row (the plug-in issue)
    [Fact]
    public void J13_PluginPagePostsToTheCallbackAndShowsItsReply()
    {
        string name;
        Browser member = site.Member(out name);
        // An unknown plug-in name is refused with an alert.
        Assert.Contains("alert('Invalid plugin name!')", member.Get("/eldaDex.aspx?c=plugin&name=nosuchplugin"));
        // The plug-in's config row of ctype 2 must be installed; its cid is what savecstatus
        // switches.
        string cid = Db.Text("select cid from [sys_config] where cname='sslPlugin' and ctype=2");
        Assert.NotNull(cid);
        // As installed the plug-in is disabled and the page alerts. The admin enables it for the
        // test, and the finally block disables it again.
        Assert.Contains("alert('Plugin is disabled!')", member.Get("/eldaDex.aspx?c=plugin&name=sslPlugin&show=text"));
        Browser admin = site.Admin();
        Assert.Equal("0", admin.Get("/eldaDex.aspx?c=mconfig&at=savecstatus&cid=" + cid + "&cstatus=1"));
        try
        {
            // the plug-in reads its action from its own query string, which RunPlugin does not send: its default reply
            Assert.Equal("-1|ErrorMesage:方法未定义。", member.Get("/eldaDex.aspx?c=plugin&name=sslPlugin&show=text&action=getdomain"));
            // Without show=text the page still carries the plug-in's reply.
            Assert.Contains("-1|ErrorMesage:方法未定义。", member.Get("/eldaDex.aspx?c=plugin&name=sslPlugin"));
        }
        finally
        {
            admin.Get("/eldaDex.aspx?c=mconfig&at=savecstatus&cid=" + cid + "&cstatus=0");
        }
    }

    // a service of the member; ordering one needs the product module stand-in, so the row is set up directly
    static string AddService(string uname, string sname)
    {
        // The uid comes from a subselect on the member's name, and sname, made unique through
        // Unique, finds the new row's sid.
        Db.Text("insert into [service_list] (uid,pid,stype,sname) values ((select uid from [user_list] where uname=@p0),1,1,@p1)", uname, sname);
        return Db.Text("select sid from [service_list] where sname=@p0", sname);
    }

    [Fact]
    public void J14_DataCallsReturnRowsAsJsonAndInlineSaveStoresALabel()
    {
        string name, sname = Unique("web");
        Browser member = site.Member(out name);
        string sid = AddService(name, sname);
        // dt=user gives a JSON array holding the member's row; dt=service lists services with p1=1
        // and gives one service with id.
        Assert.StartsWith("[{\"uid\":", member.Get("/eldaDex.aspx?c=ajax&dt=user"));
        Assert.Contains("\"uname\":\"" + name + "\"", member.Get("/eldaDex.aspx?c=ajax&dt=user"));
        Assert.Contains("\"sid\":\"" + sid + "\"", member.Get("/eldaDex.aspx?c=ajax&dt=service&p1=1"));
        Assert.Contains("\"sname\":\"" + sname + "\"", member.Get("/eldaDex.aspx?c=ajax&dt=service&id=" + sid));
        // The Shared Hosting group and the Hosting Basic product are rows of the installed test
        // data.
        Assert.Contains("\"pgname\":\"Shared Hosting\"", member.Get("/eldaDex.aspx?c=ajax&dt=pglist&p1=1"));
        Assert.Contains("\"pname\":\"Hosting Basic\"", member.Get("/eldaDex.aspx?c=ajax&dt=product&id=-1&p1=1"));
        // With nothing to return, rt=json gives a single row marking the result empty.
        Assert.Equal("[{\"isEmpty\":\"true\"}]", member.Get("/eldaDex.aspx?c=ajax&dt=gift_card&rt=json"));
        // inlinesave sets the member's own label on the service and answers 0.
        Assert.Equal("0", member.Post("/eldaDex.aspx?c=inlinesave", "id=" + sid + "&name=sulabel&value=My+box"));
        Assert.Equal("My box", Db.Text("select sulabel from [service_list] where sid=@p0", int.Parse(sid)));
    }

    [Fact]
    public void J14_DataCallsAndLabelsKeepToTheMembersOwnRows()
    {
        string name, other, sname = Unique("web");
        site.Member(out name);
        string sid = AddService(name, sname);
        Browser stranger = site.Member(out other);
        // Another member asking for the service gets the empty marker with rt=json and Ajax
        // Failed[001] with a=true.
        Assert.Equal("[{\"isEmpty\":\"true\"}]", stranger.Get("/eldaDex.aspx?c=ajax&dt=service&id=" + sid + "&rt=json"));
        Assert.Equal("Ajax Failed[001]", stranger.Get("/eldaDex.aspx?c=ajax&dt=service&id=" + sid + "&a=true"));
        // inlinesave answers 0 yet leaves another member's sulabel empty. slabel is refused to
        // members and saved for the admin.
        Assert.Equal("0", stranger.Post("/eldaDex.aspx?c=inlinesave", "id=" + sid + "&name=sulabel&value=Taken"));
        Assert.Equal("", Db.Text("select sulabel from [service_list] where sid=@p0", int.Parse(sid)));
        Assert.Equal("-1|No administrative privileges", stranger.Post("/eldaDex.aspx?c=inlinesave", "id=" + sid + "&name=slabel&value=VIP"));
        Assert.Equal("0", site.Admin().Post("/eldaDex.aspx?c=inlinesave", "id=" + sid + "&name=slabel&value=VIP"));
        Assert.Equal("VIP", Db.Text("select slabel from [service_list] where sid=@p0", int.Parse(sid)));
        // the income count's "sql_" form is for the code's own SQL: a request's text is not run
        Db.Text("insert into [consumer_list] (serviceid,amount) values (@p0,7)", int.Parse(sid));
        // With one consumer row of 7, the income count for the service starts with 7.00|7.00|,
        // while p2 set to sql_ plus the id answers five zero amounts.
        Assert.StartsWith("7.00|7.00|", site.Admin().Get("/eldaDex.aspx?c=ajax&dt=count&a=true&p1=income&p2=service&id=" + sid));
        Assert.Equal("0.00|0.00|0.00|0.00|0.00", site.Admin().Get("/eldaDex.aspx?c=ajax&dt=count&a=true&p1=income&p2=sql_" + sid));
    }
}
