/*
 * Serves the anonymous login or registration page. The "main" template of the "page" set gets the
 * "reg" template when query c is exactly "reg", and "login" otherwise, and then its footer, logo
 * and site-name placeholders are filled.
 */
using System;
using System.Text;
using System.Web;
using EldaDex.Net.Web;
using EldaDex.Net.Lib;

/// <summary>
/// 匿名页面：登录、注册
/// </summary>
public partial class page : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        SiteHelper.setResponseEncoding();
        string c = Request.QueryString["c"] == "reg" ? "reg" : "login";
        StringBuilder outputHtml = new StringBuilder(SiteHelper.readTP("page", "main"));
        // The chosen template is inserted first, so the replacements below also fill any footer,
        // logo or site-name placeholders inside it.
        outputHtml.Replace("{$eldadex_content}", SiteHelper.readTP("page", c));
        outputHtml.Replace("{$page_footer}", "Copyright © " + SiteHelper.readConfig("idcname") + " " + DateTime.Now.Year.ToString() + ". Powered by EldaDex Ver " + SiteHelper.isVersion);
        outputHtml.Replace("{$eldadex_page_logo}", SiteHelper.defaultTpPath + "/images/page_logo.png").Replace("{$eldadex_idcname}", SiteHelper.readConfig("idcname"));
        Common.responseMsg(outputHtml.ToString());
    }
}
