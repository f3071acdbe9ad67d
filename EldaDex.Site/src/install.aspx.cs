/*
 * Runs the first-time setup. Without c=install, it clears the whole runtime cache and shows the
 * install page with a JSON status of four checks: database connection, create/drop permission,
 * install path with install.sql present, and whether sys_config already holds data. With
 * c=install, installDB validates the client id and host key and runs an online host check. It then
 * executes install.sql, plus optional example data, batch by batch, writes the ids and an
 * administrator account, and deletes the SQL folder.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.Profile;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using EldaDex.Net.Web;
using EldaDex.Net.Lib;
using System.Text;
using System.IO;

/// <summary>
/// 安装程序
/// </summary>
public partial class install : System.Web.UI.Page
{
    /// <summary>
    /// Read from appSettings rather than the connectionStrings section, and used for every database
    /// call in this class.
    /// </summary>
    string conStr = ConfigurationManager.AppSettings["connectionStrings"];
    string sqlFolder = string.Empty;

    new protected DefaultProfile Profile//屏蔽FORM中的profile属性，避免与根据profile动态生成的同名属性发生冲突
    {
        get { return (DefaultProfile)this.Context.Profile; }
    }
    new protected HttpApplication ApplicationInstance      //屏蔽FORM中的ApplicationInstance属性，避免收到上级PAGE中处理过的前端请求
    {
        get { return this.Context.ApplicationInstance; }
    }
    protected void Page_Load(object sender, EventArgs e)
    {
        SiteHelper.setResponseEncoding();
        SiteHelper.ccProtection_page();
        // Resolved from the site root, so install.sql must sit under /files/sql/.
        sqlFolder = Server.MapPath("/files/sql/");
        string c = Request.QueryString["c"];
        if (c == "install") { installDB(); return; }
        showInstall();
    }
    #region UI
    void showInstall()
    {
        System.Web.Caching.Cache netCache = HttpRuntime.Cache;
        // Every runtime cache entry is removed, so nothing cached before installation is served
        // afterwards.
        IDictionaryEnumerator CacheEnum = netCache.GetEnumerator();
        while (CacheEnum.MoveNext())
        {
            netCache.Remove(CacheEnum.Key.ToString());
        }
        StringBuilder outputHtml = new StringBuilder(readTemplate("page", "main"));
        string tpStr = readTemplate("page", "install");
        outputHtml.Replace("{$eldadex_content}", tpStr);
        outputHtml.Replace("{$page_footer}", "Copyright © 示例平台 2011-" + DateTime.Now.Year.ToString() + ". All rights reserved. Powered by EldaDex Ver " + SiteHelper.isVersion + " Platform");
        string pageLogo = SiteHelper.defaultTpPath + "/images/page_logo.png";
        outputHtml.Replace("{$eldadex_page_logo}", pageLogo).Replace("{$eldadex_idcname}", "RenbeNix");
        MsSQL msc = new MsSQL(SiteHelper.mCode());
        NameValueCollection checkResults = new NameValueCollection();
        checkResults["sqlconnect"] = "x";
        checkResults["sqlpermissions"] = "x";
        checkResults["path"] = "x";
        // Each check starts failed ("x") except installed, which starts as "o" and flips to "x"
        // once sys_config returns a row. A failed connection leaves the later checks at these
        // defaults.
        checkResults["installed"] = "o";
        try
        {
            msc.OpenConnection(conStr);
            checkResults["sqlconnect"] = "o";
            try
            {
                // Creating and dropping a throwaway table shows the login may change the schema;
                // any exception leaves this check at "x".
                msc.ExecuteSql("CREATE TABLE [test_888] ([id] [int] NOT NULL) ON [PRIMARY];\r\nDROP TABLE [test_888]");
                checkResults["sqlpermissions"] = "o";
            }
            catch { }
            try
            {
                if (msc.SingleColValue("select top 1 cid from [sys_config]") != null)
                {
                    checkResults["installed"] = "x";
                }
            }
            catch { }
        }
        catch { }
        // The path check passes only when the page is served as /install.aspx at the site root and
        // install.sql exists.
        if (Request.Path.ToLower() == "/install.aspx" && File.Exists(sqlFolder + "install.sql")) { checkResults["path"] = "o"; }
        msc.CloseConnection();
        outputHtml = outputHtml.Replace("{$eldadex_installCheck}", JSON.Serialize(checkResults));
        Common.responseMsg(outputHtml.ToString());
    }
    /// <summary>
    /// Returns the trimmed text between the s# and e# markers for sTag in a default-theme file, or
    /// a short error string instead of throwing. The offset sTag.Length + 9 skips the whole start
    /// marker: "&lt;!--s#" is 6 characters and "--&gt;" is 3, so tag "main" skips 13.
    /// </summary>
    static string readTemplate(string file, string sTag)
    {
        string path = SiteHelper.defaultTpPath;
        // The trailing slash is dropped so that joining the path with the file name gives a single
        // slash.
        if (path.EndsWith("/")) { path = path.Substring(0, path.Length - 1); }
        file = path + "/" + file + ".html";
        string templateFile = HttpContext.Current.Server.MapPath(file);
        if (!File.Exists(templateFile)) { return "Template file not found!"; }
        string template = File.ReadAllText(templateFile, Encoding.UTF8);
        if (template.IndexOf("<!--s#" + sTag + "-->") < 0) { return "TP start tag not found!"; }
        template = template.Substring(template.IndexOf("<!--s#" + sTag + "-->") + sTag.Length + 9);
        if (template.IndexOf("<!--e#" + sTag + "-->") < 0) { return "TP end tag not found!"; }
        template = template.Substring(0, template.IndexOf("<!--e#" + sTag + "-->")).Trim();
        template = template.Replace("{$eldadex_defaultThemePath}", SiteHelper.defaultTpPath).Replace("{$eldadex_themePath}", path);
        return template;
    }
    #endregion
    void installDB()
    {
        // A missing or non-numeric clientid becomes 0, which the next check rejects.
        int clientID = !Common.IsNum(Request.QueryString["clientid"]) ? 0 : int.Parse(Request.QueryString["clientid"]);
        string hostKey = Request.QueryString["hostkey"] == null ? "" : Common.ConvertString(Request.QueryString["hostkey"]);
        bool exampleData = Request.QueryString["exampledata"] == "1";
        string installResult = "0";
        // Only a host key of exactly 19 characters after ConvertString is accepted.
        if (clientID <= 0) { SiteHelper.responseMsg("Invalid client ID", true, null); }
        else if (hostKey.Length != 19) { SiteHelper.responseMsg("Invalid host key", true, null); }
        else
        {
            NameValueCollection hostCheck = new NameValueCollection();
            hostCheck["action"] = "install";
            hostCheck["hostKey"] = hostKey;
            hostCheck["clientID"] = clientID.ToString();
            installResult = SiteHelper.hostOnlineCheck(hostCheck);
            // A UDP timeout is treated as "0", so installation proceeds; any other result except
            // "0" stops the installation and is written back.
            if (installResult == "-1|UDP Request Timeout Error") { installResult = "0"; }
        }
        if (installResult == "0")
        {
            MsSQL conn = new MsSQL(SiteHelper.mCode());
            try
            {
                string sql = File.ReadAllText(sqlFolder + "install.sql");
                if (exampleData && File.Exists(sqlFolder + "exampleData.sql")) { sql += File.ReadAllText(sqlFolder + "exampleData.sql"); }
                // Batches are separated by lines holding only GO, each swapped for the "№" marker
                // and split, so a GO that is not surrounded by CRLF stays inside its batch.
                string[] sqlArr = sql.Replace("\r\nGO\r\n", "№").Split('№');
                conn.OpenConnection(conStr);
                try
                {
                    // Existing rows in sys_config block a second install, while an exception, such
                    // as a missing table, is ignored and the install continues.
                    if (conn.SingleColValue("select top 1 cid from [sys_config]") != null) { installResult = "-1|EldaDex already installed"; }
                }
                catch { }
                if (installResult == "0")
                {
                    for (int i = 0; i < sqlArr.Length; i++)
                    {
                        // Only pieces containing "[" are run, which skips empty pieces such as
                        // whitespace after the last GO.
                        if (sqlArr[i].IndexOf("[") > -1) { conn.ExecuteSql(sqlArr[i]); }
                    }
                    // The same hash is stored as both upass and adminps for the new administrator
                    // account of utype 10.
                    string adminPassHash = new Encryption(SiteHelper.mCode()).MD5("xsadmin", SiteHelper.enkey);
                    // Single quotes in the host key are doubled so that it fits inside the SQL
                    // string literal.
                    conn.ExecuteSql("update [sys_config] set cvalue='" + clientID.ToString() + "' where cname='clientid';" +
                        "update [sys_config] set cvalue='" + hostKey.Replace("'", "''") + "' where cname='hostkey';" +
                        "insert into [user_list] (uname,name,upass,umail,utype,adminps) values ('xsadmin','Administrator','" + adminPassHash + "','admin@email.com',10,'" + adminPassHash + "');");
                }
                conn.CloseConnection();
                // The SQL folder is deleted even when the install was refused because data already
                // existed, which makes the path check fail on later visits.
                if (Directory.Exists(sqlFolder)) { Directory.Delete(sqlFolder, true); }
            }
            catch (Exception ex)
            {
                conn.CloseConnection();
                // On any failure, the exception message becomes the result instead of "0".
                installResult = ex.Message;
            }
        }
        // The caller receives "0" on success; otherwise it gets an error message or the host check
        // result.
        Response.Write(installResult);
        Response.End();
    }
}
