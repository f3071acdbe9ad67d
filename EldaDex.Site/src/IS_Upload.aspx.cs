/*
 * Serves the file manager's upload endpoint: the query value "at" picks between saving a file and
 * uploading one, both handled by xUser.Action, and the text that call returns is written straight
 * back as the response.
 */
using System;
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
/// 文件管理器上传接口
/// </summary>
public partial class IS_Upload : System.Web.UI.Page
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
        string actionType = Request.QueryString["at"];
        string outputMsg = string.Empty;
        // Any value of "at" other than exactly "save", including a missing one, falls through to
        // the upload action.
        if (actionType == "save") { outputMsg = xUser.Action("savefile"); }
        else { outputMsg = xUser.Action("upload"); }
        SiteHelper.responseMsg(outputMsg, false, null);
    }
}
