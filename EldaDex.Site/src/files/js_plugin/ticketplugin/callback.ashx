<%@ WebHandler Language="C#" Class="TicketPluginCallback" %>
using System.Web;

// files/js_plugin/ticketplugin/callback.ashx?c=savepop|getticketconfig|setenable|runpop
public class TicketPluginCallback : IHttpHandler
{
    public void ProcessRequest(HttpContext context) { EldaDex.Net.Modules.Product.TicketService.Action(); }
    public bool IsReusable { get { return true; } }
}
