/*
 * Sets the response encoding on load, then writes xAPI.HandleApi's result as the response body.
 */
using System;
using EldaDex.Net.Web;

/// <summary>
/// 服务器接口 (xAPI.HandleApi)
/// </summary>
public partial class api : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        SiteHelper.setResponseEncoding();
        Response.Write(xAPI.HandleApi());
    }
}
