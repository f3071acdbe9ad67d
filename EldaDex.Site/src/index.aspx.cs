/*
 * Handles the site root by reading the homepage_url config to decide whether to render the
 * frontend template or redirect elsewhere. A request tied to a reseller id is redirected to the
 * reseller page before any of that. The frontend path parses a theme page through tpEngine and,
 * when frontend caching is on, keeps the result per user, page and id.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.Profile;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using EldaDex.Net.Web;
using EldaDex.Net.Lib;

/// <summary>
/// 动态页面
/// </summary>
public partial class index : System.Web.UI.Page
{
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
        string homePageUrl = SiteHelper.readConfig("homepage_url");
        string homeUrl = JSON.GetValue(homePageUrl, "url");
        string homeMode = JSON.GetValue(homePageUrl, "mode");
        // Response.Redirect ends the request by default, so a reseller request never reaches the
        // homepage logic below.
        checkResellerDomain();
        // Mode "0" renders the frontend; mode "1" or an empty url falls back to
        // SiteHelper.getFilePath(0); any other mode redirects to the configured url.
        if (homeMode == "0") { showFrontend(); return; }
        else if (homeMode == "1" || homeUrl == "") { homeUrl = SiteHelper.getFilePath(0); }
        homeUrl = homeUrl.Replace("\\", "");
        Response.Redirect(homeUrl);
    }
    void checkResellerDomain()
    {
        string rcid = SiteHelper.getRCID();
        if (Common.IsNum(rcid) && int.Parse(rcid) > 0)
        {
            string resellerUrl = SiteHelper.getFilePath(1);
            if (resellerUrl == "") { resellerUrl = "reseller.aspx"; }
            Response.Redirect(resellerUrl);
        }
    }
    void showFrontend()
    {
        string uid = SiteHelper.getUCS("uss", -1);
        // Only the part before the first dot is kept as the uid. A value without a dot, including
        // an empty one, becomes "0", so all such visitors share one cache entry per page and id.
        if (uid.IndexOf(".") > -1) { uid = uid.Substring(0, uid.IndexOf(".")); }
        else { uid = "0"; }
        string page = Request.QueryString["eldadex_tp"] == null ? "" : Request.QueryString["eldadex_tp"].ToLower();
        string tp_path = SiteHelper.readConfig("tp_path");
        // The id is kept only when CheckChar accepts it; otherwise it becomes "0".
        string id = Common.CheckChar(Request.QueryString["id"]) ? Request.QueryString["id"] : "0";
        string cacheKey = "is_tp_frontend_" + uid + "_" + page + "_" + id;
        string outputHtml = SiteHelper.WebCache[cacheKey] == null ? "" : SiteHelper.WebCache[cacheKey].ToString();
        string cache = JSON.GetValue(tp_path, "frontend_cache");
        // When caching is off, the cached value is discarded so the page is always parsed again.
        if (cache != "1") { outputHtml = ""; }
        if (outputHtml == "")
        {
            // Slashes are removed first and then "..", so "../admin/x.html" becomes "adminx.html".
            page = page.Replace("/", "").Replace("..", "");
            string file = page;
            if (file == "") { file = "index.html"; }
            string frontendPages = JSON.GetValue(tp_path, "frontend_pages");
            file = JSON.GetValue(tp_path, "frontend") + frontendPages + file;
            string templateKey = JSON.GetValue(tp_path, "frontend_theme_key");
            // A non-empty theme key is replaced by the Encryption.MD5 result of the hostkey config
            // plus a suffix and that key, before it is handed to the parser.
            if (templateKey != "") { Encryption ec = new Encryption(SiteHelper.mCode()); templateKey = ec.MD5(SiteHelper.readConfig("hostkey") + "z_T", templateKey); }
            outputHtml = tpEngine.templateParser(file, templateKey);
            // Pages containing the no-cache marker are rendered fresh on every request.
            if (cache == "1" && outputHtml.IndexOf("<!--no-cache-->") < 0)
            {
                SiteHelper.WebCache[cacheKey] = outputHtml;
            }
        }
        Common.responseMsg(outputHtml);
    }
}
