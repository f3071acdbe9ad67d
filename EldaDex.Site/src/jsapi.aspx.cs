/*
 * Sets the response encoding on load, then calls xAPI.jsapi; this page writes nothing itself.
 */
using System;
using EldaDex.Net.Web;

/// <summary>
/// 前台脚本接口 (xAPI.jsapi)
/// </summary>
public partial class jsapi : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        SiteHelper.setResponseEncoding();
        xAPI.jsapi();
    }
}
