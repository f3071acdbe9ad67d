/*
 * Dispatches requests that write no page by the query value c. Script, style and payment requests
 * go to xModules, status, background and message tasks go to xService, and referral links and the
 * picture check code go to xUser, while "go" redirects. A missing or unknown c matches no case, so
 * nothing is written beyond the encoding setup.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using EldaDex.Net.Web;
using EldaDex.Net.Lib;

/// <summary>
/// 无页面输出的 ?c= 入口：脚本、样式、支付回调、计划任务、推广链接、图形验证码、跳转
/// </summary>
public partial class process : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        SiteHelper.setResponseEncoding();
        string c = Request.QueryString["c"] == null ? "" : Request.QueryString["c"];
        switch (c)
        {
            case "js_plugin":
            case "module_js_plugin":
            case "css_module":
            case "loadscript":
                xModules.Action(c, null);
                break;
            case "payment":
                xModules.Action();
                break;
            case "checkStatus":
            case "backgroundTask":
            case "sendMessages":
                xService.Action(c, null);
                break;
            case "goReferralUrl":
                xUser.Action(c);
                break;
            case "checkcode":
                // A type that fails Common.CheckChar falls back to "login". The type becomes part
                // of the session key, so type "reg" keeps its code under is_vcode_graph_reg_exKey,
                // apart from the login code.
                string type = Common.CheckChar(Request.QueryString["type"]) ? Request.QueryString["type"] : "login";
                string access = SiteHelper.readConfig("access_control");
                NameValueCollection settings = new NameValueCollection();
                settings["sessionName"] = "is_vcode_graph_" + type + "_exKey";
                settings["length"] = JSON.GetValue(access, "vcode_length");
                settings["fontsize"] = JSON.GetValue(access, "vcode_fontsize");
                settings["font"] = JSON.GetValue(access, "vcode_font");
                for (int i = 0; i < 4; i++) { settings["color" + i] = JSON.GetValue(access, "vcode_color" + i); }
                xUser.Action("checkcode", settings);
                break;
            case "go":
                Response.Redirect(SiteHelper.getFilePath(0) + Request.QueryString["url"]);
                break;
        }
    }
}
