/*
 * Renders the main panel page for both users and administrators. Page_Load reads the action from
 * query value "c" and hands ajax and inline-save requests off entirely. Otherwise it routes the
 * action to xAdmin or xUser to get the content HTML. bindPage then fills the "main" template with
 * that content, with branding taken from site config or reseller overrides, with cached left and
 * top menus, and with per-user values, and writes it out. getMenuList builds nested lists from
 * sys_config rows by recursing per parent id, and its output is cached per user type and mode, so
 * each menu is built once per combination.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.Profile;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using EldaDex.Net.Web;
using EldaDex.Net.Lib;

public partial class eldaDex : System.Web.UI.Page
{
    string actionName = string.Empty;
    /// <summary>
    /// Only read and never reassigned in this class, so the {$eldadex_activatedMenu} placeholder
    /// always receives "0".
    /// </summary>
    string activatedMenu = "0";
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
        // The user id is used later for the user-type config query and for the per-user message
        // cache key.
        string uid = SiteHelper.getUCS("uss", 1);
        string contentHtml = string.Empty;
        bool adminOn = false;
        // The action is lower-cased so the matching below ignores case; a missing "c" becomes the
        // empty string, which later maps to the user homepage.
        string action = Request.QueryString["c"] == null ? "" : Request.QueryString["c"].ToLower();
        if (action == "ajax")
        {
            // Ajax and inline-save requests produce their own response, and returning here skips
            // the page template entirely.
            Ajax.Action("");
            return;
        }
        else if (action == "inlinesave")
        {
            Ajax.inlineSave();
            return;
        }
        else
        {
            // Wrapping both the list and the action in commas makes IndexOf match whole names
            // only: "mnews" matches ",mnews,", but "news" does not, since ",news," never occurs.
            // Any action starting with "admin_" also counts as an admin action.
            if (",admin,mticket,mnews,mviewtk,mnotice,msupport,ctc,mproducts,mcoupon,mreferral,mgiftcard,mservice,muser,mut,mplog,mreports,mmodules,mmenu,mftheme,mbtheme,mconfig,acode,mlog,mtask,mclear,market,update,mbackup,".IndexOf("," + action + ",") > -1 || action.StartsWith("admin_"))
            {
                adminOn = true;
            }
        }
        if (adminOn)
        {
            if (action == "admin")
            {
                // The bare admin entry is renamed so that xAdmin receives its homepage action.
                action = "adminHomepage";
            }
            contentHtml = xAdmin.Action(action);
        }
        else
        {
            if (action == "")
            {
                action = "userHomepage";
            }
            contentHtml = xUser.Action(action);
        }
        bindPage(action, uid, adminOn, contentHtml);
    }
    void bindPage(string executeAction, string uid, bool adminOn, string actionResult)
    {
        StringBuilder outputHtml = new StringBuilder(SiteHelper.readTP("eldadex", "main"));
        string tp_path = SiteHelper.readConfig("tp_path").Replace("\\", "");
        string currentUserName = SiteHelper.UName();
        string homeName = SiteHelper.readConfig("idcname");
        string homeMail = SiteHelper.readConfig("idcmail");
        string homePage = SiteHelper.readConfig("homepage");
        string homeLogo = JSON.GetValue(tp_path, "backend") + "images/eldadex_logo.png";
        // Falls back to the default theme's logo when the active backend theme has no logo file on
        // disk.
        if (!File.Exists(Server.MapPath(homeLogo)))
        {
            homeLogo = SiteHelper.defaultTpPath + "/images/eldadex_logo.png";
        }
        string rcid = SiteHelper.getRCID();
        bool resellerMode = false;
        bool isAdmin = SiteHelper.isAdmin();
        bool isreseller = SiteHelper.isReseller();
        MsSQL msconn = new MsSQL(SiteHelper.mCode());
        msconn.OpenConnection(SiteHelper.connString());
        // A positive numeric reseller config id replaces the site name, mail, homepage and logo
        // with that reseller's values. resellerMode becomes true even when no row is found.
        if (Common.IsNum(rcid) && int.Parse(rcid) > 0)
        {
            SqlDataReader drr = msconn.ExecuteSqlRs("select uid,rcvalue from [reseller_config] where rcid=" + rcid);
            if (drr.Read())
            {
                string rValue = drr.GetString(1).Replace("\\", "");
                homePage = JSON.GetValue(rValue, "homepage");
                homeMail = JSON.GetValue(rValue, "email");
                homeName = JSON.GetValue(rValue, "name");
                homeLogo = JSON.GetValue(rValue, "logo");
            }
            drr.Close();
            resellerMode = true;
        }
        string userType = SiteHelper.getUCS("uss", 3);
        // The key joins user type, admin flag, reseller flag and reseller mode, because each of
        // them changes which items getMenuList keeps. For example, user type 10 in admin mode with
        // no reseller gives "is_menu_xs_left_10_True_False_False".
        string cacheKey = "is_menu_xs_left_" + userType + "_" + adminOn.ToString() + "_" + isreseller.ToString() + "_" + resellerMode.ToString();
        string leftMenu = string.Empty;
        if (adminOn)
        {
            // Only the menu structure is cached; the session's autconfig value is substituted
            // after the cache read, so it stays per session.
            leftMenu = SiteHelper.WebCache[cacheKey] == null ? "" : SiteHelper.WebCache[cacheKey].ToString();
            if (leftMenu == "")
            {
                leftMenu = SiteHelper.readTP("eldadex", "AdminLeftMenu");
                leftMenu = leftMenu.Replace("{$eldadex_menuList}", getMenuList("8", "0", userType, adminOn, isreseller, resellerMode));
                SiteHelper.WebCache[cacheKey] = leftMenu;
            }
            string utconfig = Session["autconfig"] == null ? "" : Session["autconfig"].ToString();
            leftMenu = leftMenu.Replace("{$eldadex_utconfig}", utconfig);
        }//管理菜单
        else
        {
            leftMenu = SiteHelper.WebCache[cacheKey] == null ? "" : SiteHelper.WebCache[cacheKey].ToString();
            if (leftMenu == "")
            {
                leftMenu = SiteHelper.readTP("eldadex", "UserLeftMenu");
                leftMenu = leftMenu.Replace("{$eldadex_menuList}", getMenuList("7", "0", userType, adminOn, isreseller, resellerMode));
                SiteHelper.WebCache[cacheKey] = leftMenu;
            }
            // Only the presence of the lus cookie matters: any non-empty value becomes "true" and
            // a missing cookie becomes "false".
            string lus = Request.Cookies["lus"] == null ? "" : Request.Cookies["lus"].Value;
            if (lus != "") { lus = "true"; } else { lus = "false"; }
            // A non-numeric uid is replaced by 0 before it is placed in the query.
            string uTconfig = msconn.SingleColValue("select utconfig from [utype_list] where utype=(select utype from [user_list] where uid=" + (Common.IsNum(uid) ? uid : "0") + ")");
            NameValueCollection allow = new NameValueCollection();
            // Each flag is normalised to "1" or "0", so a missing or other value reads as "0". The
            // three flags are then serialised as JSON into the menu.
            allow["allow_trial"] = JSON.GetValue(uTconfig, "allow_trial") == "1" ? "1" : "0";
            allow["allow_referral"] = JSON.GetValue(uTconfig, "allow_referral") == "1" ? "1" : "0";
            allow["tk_checkcode"] = JSON.GetValue(uTconfig, "tk_checkcode") == "1" ? "1" : "0";
            leftMenu = leftMenu.Replace("{$eldadex_lus}", lus).Replace("{$eldadex_utconfig}", JSON.Serialize(allow));
        }//用户菜单
        // The open connection is passed in, so the pt list is read before the connection is closed
        // on the next line.
        string ptData = Ajax.getAjax("ptlist", "0", isAdmin, isAdmin, false, "0", "", "", msconn);
        msconn.CloseConnection();
        // The top menu reuses the same key parts with a different prefix, so it is cached
        // separately from the left menu.
        cacheKey = "is_menu_xs_top_" + userType + "_" + adminOn.ToString() + "_" + isreseller.ToString() + "_" + resellerMode.ToString();
        string topMenu = SiteHelper.WebCache[cacheKey] == null ? "" : SiteHelper.WebCache[cacheKey].ToString();
        if (topMenu == "")
        {
            topMenu = getMenuList("6", "0", userType, adminOn, isreseller, resellerMode);
            SiteHelper.WebCache[cacheKey] = topMenu;
        }
        // The new-message count comes only from the cache entry is_msg_ plus uid, and it defaults
        // to "0" when that entry is absent.
        string newMsg = SiteHelper.WebCache["is_msg_" + uid] == null ? "0" : SiteHelper.WebCache["is_msg_" + uid].ToString();
        // The booleans are lower-cased so the template receives lower-case true and false.
        outputHtml.Replace("{$eldadex_newMsg}", newMsg).Replace("{$eldadex_topMenu}", topMenu).Replace("{$eldadex_leftMenu}", leftMenu).Replace("{$eldadex_resellerMode}", resellerMode.ToString().ToLower()).Replace("{$eldadex_uttype}", userType).Replace("{$eldadex_isAdmin}", isAdmin.ToString().ToLower()).Replace("{$eldadex_adminOn}", adminOn.ToString().ToLower()).Replace("{$eldadex_activatedMenu}", activatedMenu).Replace("{$eldadex_content}", actionResult).Replace("{$eldadex_username}", currentUserName).Replace("{$eldadex_ptData}", ptData);
        outputHtml.Replace("{$eldadex_idcname}", homeName).Replace("{$eldadex_logo}", homeLogo).Replace("{$eldadex_idcmail}", homeMail).Replace("{$eldadex_idchomepage}", homePage).Replace("{$eldadex_version}", SiteHelper.isVersion).Replace("{$eldadex_year}", DateTime.Now.Year.ToString());
        Common.responseMsg(outputHtml.ToString());
    }
    /// <summary>
    /// Returns one ul of the items of menuType whose parent is parentID, in corder order, and
    /// recurses into an item when its extfield2 column is above zero. Each call opens its own
    /// connection and keeps it open through its nested calls, so a menu three levels deep holds
    /// three connections at once.
    /// </summary>
    string getMenuList(string menuType, string parentID, string userType, bool adminOn, bool isreseller, bool resellerMode)
    {
        MsSQL msc = new MsSQL(SiteHelper.mCode());
        msc.OpenConnection(SiteHelper.connString());
        SqlDataReader drr = msc.ExecuteSqlRs("select cid,sname,cname,cvalue,cstatus,extfield2 from [sys_config] where ctype=" + menuType + " and extfield1=" + parentID + " order by corder asc");
        string className = string.Empty;
        string cvalue = string.Empty;
        string outPut = "\r\n<ul>\r\n";
        while (drr.Read())
        {
            string cid = drr.GetInt32(0).ToString();
            className = drr.GetString(2);
            // The literal class name "none" means no CSS class.
            if (className == "none") { className = ""; }
            cvalue = drr.GetString(3);
            // An area of "1" hides the item in admin mode, and an area of "2" hides it outside
            // admin mode; any other value shows it in both.
            switch (JSON.GetValue(cvalue, "area"))
            {
                case "1":
                    if (adminOn) { continue; }
                    break;
                case "2":
                    if (!adminOn) { continue; }
                    break;
            }
            // A cstatus of 1 needs user type 10 or a reseller, 2 needs user type 10, and 3 hides
            // the item in reseller mode; other values impose no limit.
            switch (drr.GetInt32(4))
            {
                case 1:
                    if (userType != "10" && isreseller == false) { continue; }
                    break;
                case 2:
                    if (userType != "10") { continue; }
                    break;
                case 3:
                    if (resellerMode) { continue; }
                    break;
                default:
            break;
            }
            if (JSON.GetValue(cvalue, "active") == "1")
            {
                // Active items get menu_active appended after a space, so class "home" becomes
                // class="home menu_active".
                if (className != "") { className += " "; }
                className += "menu_active";
            }
            if (className != "") { className = " class=\"" + className + "\""; }
            // Only the name (format index 1) is substituted; the URL and target are concatenated
            // in directly, with the URL unconverted and its backslashes removed.
            outPut += String.Format("<li" + className + "><a href=\"" + Common.UnConvertString(JSON.GetValue(cvalue, "url")).Replace("\\", "") + "\" target=\"" + JSON.GetValue(cvalue, "target") + "\">{1}</a>", cid, drr.GetString(1), className);
            if (drr.GetInt32(5) > 0)
            {
                // The child list is nested inside the still-open li, which is closed only after
                // the recursion returns.
                outPut += getMenuList(menuType, cid, userType, adminOn, isreseller, resellerMode);
            }
            outPut += "</li>\r\n";
        }
        drr.Close();
        outPut += "</ul>\r\n";
        msc.CloseConnection();
        return outPut;
    }
}
