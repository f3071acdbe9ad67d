<%@ WebHandler Language="C#" Class="SslPluginCallback" %>
using System.Web;

// files/js_plugin/sslPlugin/callback.ashx?action=getConfig|setConfig|getdomain
public class SslPluginCallback : IHttpHandler
{
    public void ProcessRequest(HttpContext context) { sslPlugin.sslPluginService.Action(); }
    public bool IsReusable { get { return true; } }
}
