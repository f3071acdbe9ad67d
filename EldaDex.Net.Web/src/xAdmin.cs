/*
 * Serves the admin back end. Action confirms the signed-in user is an administrator and that their
 * group grants the requested action, then hands off to the matching page builder, which returns
 * HTML or answers the request itself. Permission checks read the group's utconfig JSON from
 * utype_list and store it in the session under "autconfig". The menu editor renders sys_config
 * rows of one ctype as a nested list and saves a dragged order back recursively. ClearCache drops
 * WebCache entries by key prefix, and BuildHomepage fills the admin homepage template with counts,
 * update data and license status.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Collections.Specialized;
using EldaDex.Net.Lib;
using System.Collections;
using System.Text;

namespace EldaDex.Net.Web
{
    /// <summary>
    /// 后台管理页面
    /// </summary>
    public partial class xAdmin
    {
        /// <summary>
        /// 判断当前用户是否有权限访问当前菜单
        /// </summary>
        public static bool checkAdmin(MsSQL msSQL, bool closeDBC, string action, string adminUid)
        {
            // Public entry to the permission check; every argument is passed on unchanged.
            return IsAdminAllowed(msSQL, closeDBC, action, adminUid);
        }

        /// <summary>
        /// Maps the action to the permission key it is checked under. For example, mviewtk is
        /// checked as mticket, and mmodules with mt=payment is checked as mpayment. The mapping
        /// changes only the key looked up here; Action still dispatches on the original name.
        /// </summary>
        private static bool IsAdminAllowed(MsSQL msSQL, bool closeDBC, string action, string adminUid)
        {
            // A missing mt becomes "". Any other mt is passed through Common.ConvertString before
            // matching.
            string mt = (HttpContext.Current.Request.QueryString["mt"] == null ? "" : Common.ConvertString(HttpContext.Current.Request.QueryString["mt"]));
            switch (action)
            {
                case "mviewtk":
                    action = "mticket";
                    break;
                // An mt other than payment, plugin or product leaves the key as mmodules.
                case "mmodules":
                    switch (mt)
                    {
                        case "payment":
                            action = "mpayment";
                            break;
                        case "plugin":
                            action = "mjsplugin";
                            break;
                        case "product":
                            action = "mpmodule";
                            break;
                    }
                    break;
            }
            // A non-numeric uid becomes "0" so the concatenated query below keeps a numeric value
            // after uid=.
            if (!Common.IsNum(adminUid))
            {
                adminUid = "0";
            }
            // With no connection passed in, one is opened here. closeDBC then decides whether the
            // connection is closed after the lookup, so a caller passing its own connection with
            // false keeps it open.
            if (msSQL == null)
            {
                msSQL = new MsSQL(SiteHelper.mCode());
                msSQL.OpenConnection(SiteHelper.connString());
            }
            // The subquery takes the user's utype, and only a group row with uttype=10 matches. A
            // missing user or a group of another uttype yields null, which becomes an empty config
            // below.
            string autconfig = msSQL.SingleColValue("select utconfig from [utype_list] where utype=(select utype from [user_list] where uid="+adminUid+") and uttype=10");
            if (closeDBC)
            {
                msSQL.CloseConnection();
            }
            if (autconfig == null)
            {
                autconfig = "";
            }
            // The raw config is stored in the session on every check, whether or not access is
            // granted.
            HttpContext.Current.Session["autconfig"] = autconfig;
            bool result = false;
            // A group whose config has mall set to "1" is granted every action.
            if (JSON.GetValue(autconfig, "mall") == "1")
            {
                result = true;
            }else
            {
                autconfig = JSON.GetValue(autconfig, action);
                // The action is wrapped in commas so only whole names match: "ctc" finds ",ctc,"
                // but "ct" does not find ",ct,". ctc and adminHomepage are allowed whatever the
                // config says.
                result = (autconfig == "1" || ",ctc,adminHomepage,".IndexOf("," + action + ",") > -1);
            }
            return result;      
        }

        /// <summary>
        /// Dispatches an admin action name to its handler and returns the handler's text. An
        /// unknown name returns an empty string.
        /// </summary>
        public static string Action(string action)
        {
            NameValueCollection req_get = HttpContext.Current.Request.QueryString;
            NameValueCollection req_post = HttpContext.Current.Request.Form;
            // This uid is used both for the permission check and by the handlers that take one.
            string uid = SiteHelper.getUCS("uss", 1);
            if (!SiteHelper.isAdmin())
            {
                // A non-admin is sent to the path from getFilePath(0), with the current path and
                // query URL-encoded in adminurl and "_top" as the target.
                Common.ShowMessage("", SiteHelper.getFilePath(0) + "?adminurl=" + HttpContext.Current.Server.UrlEncode(HttpContext.Current.Request.Url.PathAndQuery), "_top", true);
            }
            // Passing null and true makes IsAdminAllowed open and close its own connection.
            if (!IsAdminAllowed(null,true,action,uid))
            {
                Common.ShowMessage("No administrative privileges!", "back",  "_top", true);
            }
            // result stays empty for ctc and market, because neither branch assigns it.
            string result = string.Empty;
            switch (action)
            {
                case "ctc":
                    // The "0" that ClearCache returns is discarded. An empty argument clears every
                    // key starting with "is_".
                    ClearCache("");
                    break;
                case "adminHomepage":
                    result = BuildHomepage(uid);
                    break;
                case "mticket":
                    result = BuildTicketListPage(action, uid, req_get, req_post);
                    break;
                case "mviewtk":
                    result = BuildTicketDetailPage(action, uid, req_get, req_post);
                    break;
                case "mnews":
                    result = RenderNewsPage(action, req_get, req_post);
                    break;
                case "mnotice":
                    result = BuildBulkNoticePage(action, req_get, req_post);
                    break;
                case "msupport":
                    result = BuildSupportSettingsPage(action, req_get, req_post);
                    break;
                case "mconfig":
                    result = RenderConfigPage(action, uid, req_get, req_post);
                    break;
                case "mmodules":
                    result = RenderModulesPage(action, uid, req_get, req_post);
                    break;
                case "mlog":
                    result = BuildLogListPage(action, req_get, req_post);
                    break;
                case "mclear":
                    result = CleanupOldData(action, uid, req_get, req_post);
                    break;
                case "mservice":
                    // CIXL("") is called with an empty string. Only a "0" result leads on to the
                    // service page; any other value is returned as the response text.
                    result = SiteHelper.CIXL("");
                    if (result == "0")
                    {
                        result = RenderServiceAdmin(action, uid, req_get, req_post);
                    }                    
                    break;
                case "muser":
                    result = ProcessUserAdmin(action, uid, req_get, req_post);
                    break;
                case "mut":
                    result = ProcessUserGroup(action, req_get, req_post);
                    break;
                case "mreports":
                    result = BuildAdminReport(action, req_get, req_post);
                    break;
                case "mplog":
                    result = BuildPaymentListPage(action, uid, req_get, req_post);
                    break;
                case "mcoupon":
                    result = BuildCouponPage(action, req_get, req_post);
                    break;
                case "mreferral":
                    result = BuildReferralPage(action, uid, req_get, req_post);
                    break;
                case "mgiftcard":
                    result = RenderGiftCardPage(action, uid, req_get, req_post);
                    break;
                case "mmenu":
                    result = RenderMenu(action, req_get, req_post);
                    break;
                case "mftheme":
                    result = RenderFrontendThemes(action, req_get, req_post);
                    break;
                case "mbtheme":
                    result = RenderBackendThemes(action, req_get, req_post);
                    break;
                case "market":
                    // The market handler's outcome is not returned, so this action yields an empty
                    // string from here.
                    ProcessMarketRequest(action, req_get, req_post);
                    break;
                case "mbackup":
                    result = BuildBackupPage(action, req_get, req_post);
                    break;
                case "update":
                    result = HandleUpdateAction(action, req_get, req_post);
                    break;
                case "mproducts":
                    // Same CIXL gate as mservice: only "0" continues to the product handler.
                    result = SiteHelper.CIXL("");
                    if (result == "0")
                    {
                        result = HandleProductMarketing(action, uid, req_get, req_post);
                    }
                    break;
            }
            return result;
        }

        #region 菜单
        /// <summary>
        /// The at query value chooses between saving order, deleting an item, or just rendering the
        /// editor. The menu type comes from the query or, failing that, the form, and is limited to
        /// 6, 7 or 8.
        /// </summary>
        private static string RenderMenu(string action, NameValueCollection req_get, NameValueCollection req_post)
        {
            string at = req_get["at"];
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            // A non-numeric id becomes "0".
            string id = (Common.IsNum(req_get["id"])? req_get["id"] : "0");
            string mtype = (Common.IsNum(req_get["mtype"]) ? req_get["mtype"] : "0");
            // The form's mtype is consulted only when the query gave no positive numeric value.
            if (mtype == "0")
            {
                mtype = (Common.IsNum(req_post["mtype"]) ? req_post["mtype"] : "0");
            }
            // Any other type falls back to 6. For example, mtype=67 searches ",67," in ",6,7,8,",
            // finds nothing, and becomes 6.
            if (",6,7,8,".IndexOf("," + mtype + ",") < 0)
            {
                mtype = "6";
            }
            if (at == "saveorder")
            {
                msSQL.OpenConnection(SiteHelper.connString());
                string menuorder = (req_post["menuorder"] == null ? "" : req_post["menuorder"]);
                // An empty submission answers "-1|No change".
                if (menuorder == "")
                {
                    Common.responseMsg("-1|No change");
                }
                // The payload must be a JSON array of objects, each with an id and an optional
                // children array, as SaveMenuOrder reads it.
                ArrayList menuorder_list = (ArrayList)JSON.Deserialize(menuorder);
                SaveMenuOrder(mtype,menuorder_list, "0", msSQL);
                msSQL.CloseConnection();
                Common.responseMsg("0");
            }
            else if (at == "del")
            {
                msSQL.OpenConnection(SiteHelper.connString());
                // Deletes the rows whose extfield1 is this id (its direct children), then the row
                // itself. Both statements are limited to the current ctype.
                msSQL.ExecuteSql("delete from [sys_config] where ctype=" + mtype + " and extfield1=" + id + ";delete from [sys_config] where cid=" + id+" and ctype="+mtype);
                msSQL.CloseConnection();
                Common.responseMsg("0");
            }
            StringBuilder sb = new StringBuilder(SiteHelper.readTP("admin_theme", "mmenu"));
            // The tree starts from parent "0", the top level.
            string menulist = BuildMenuTree(mtype,"0");
            sb.Replace("{$eldadex_menuList}", menulist).Replace("{$eldadex_menuType}", mtype).Replace("{$eldadex_action}", action);
            return sb.ToString();
        }

        /// <summary>
        /// Writes a nested menu order, where extfield1 is the parent cid and "0" is the root. The
        /// root call first sets corder and extfield2 to 0 for the whole ctype, so every item listed
        /// is renumbered from scratch. Each item's children are saved before the item itself.
        /// </summary>
        private static void SaveMenuOrder(string mtype, ArrayList menuorder_list, string extfield1, MsSQL msSQL)
        {
            string sql = string.Empty, nextOrder = string.Empty;
            if (extfield1 == "0")
            {
                msSQL.ExecuteSql("update [sys_config] set corder=0,extfield2=0 where ctype=" + mtype);
            }
            foreach (Hashtable minfo in menuorder_list)
            {
                string cid = (Common.IsNum(minfo["id"].ToString()) ? minfo["id"].ToString() : "0");
                // Ordered descending so the top row holds the highest corder under this parent.
                // After the reset the first sibling gets 1, then 2, because each update is stored
                // before the next lookup. When no row exists under the parent, the result is null
                // and becomes "1".
                nextOrder = msSQL.SingleColValue("select corder+1 from [sys_config] where ctype=" + mtype + " and extfield1=" + extfield1 + " order by corder desc");
                if (nextOrder == null)
                {
                    nextOrder = "1";
                }
                // extfield2 records whether the item has children; BuildMenuTree descends only
                // when it is above 0.
                sql = "update [sys_config] set corder=" + nextOrder + ",extfield1=" + extfield1 + (minfo["children"] != null ? ",extfield2=1" : ",extfield2=0");
                if (minfo["children"] != null)
                {                    
                    SaveMenuOrder(mtype,(ArrayList)minfo["children"], cid, msSQL);
                }
                // The update targets the item's cid, which is "0" when the id is not numeric.
                msSQL.ExecuteSql(sql + " where cid=" + cid);
            }
        }

        /// <summary>
        /// Builds one level of the nestable list (an ol with one li per row, ordered by corder) and
        /// calls itself for rows flagged with children. Each call opens its own connection, so the
        /// open reader at this level is not shared with the nested call.
        /// </summary>
        private static string BuildMenuTree(string mtype, string extfield1)
        {
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            msSQL.OpenConnection(SiteHelper.connString());
            SqlDataReader reader = msSQL.ExecuteSqlRs("select cid,sname,extfield2 from [sys_config] where ctype=" + mtype + " and extfield1=" + extfield1 + " order by corder asc");
            string menuHtml = "\r\n<ol class=\"dd-list\">\r\n";
            string cid = string.Empty;
            while(reader.Read()){
                cid = reader.GetInt32(0).ToString();
                // data-id carries the cid that SaveMenuOrder reads back as id. sname is inserted
                // into the HTML as stored.
                menuHtml += string.Format("<li class=\"dd-item dd3-item\" data-id=\"{0}\"><div class=\"dd-handle dd3-handle\">Drag</div><div class=\"dd3-content\"><span class=\"mtitle\">{1}</span><a class=\"dd3-button btn_del\"></a><a class=\"dd3-button btn_edit\"></a></div>", cid, reader.GetString(1));
                if (reader.GetInt32(2) > 0)
                {
                    menuHtml += BuildMenuTree(mtype, cid);
                }
                menuHtml += "</li>\r\n";
            }
            reader.Close();
            menuHtml += "</ol>\r\n";
            msSQL.CloseConnection();
            return menuHtml;
        }
        #endregion
        /// <summary>
        /// Removes WebCache entries by prefix. An empty key removes every key starting "is_"; the
        /// key news removes those starting "is_news_". Only the full clear shows a message,
        /// redirecting to the referrer or, without one, to "?c=admin&amp;" followed by
        /// Common.RandomString(1).
        /// </summary>
        private static string ClearCache(string key)
        {
            if (key == "")
            {
                key = "is";
            }
            else
            {
                key = "is_" + key;
            }
            IDictionaryEnumerator enum_cache = SiteHelper.WebCache.GetEnumerator();
            while (enum_cache.MoveNext())
            {
                string k = enum_cache.Key.ToString();
                // The added underscore keeps "is_news" from also matching keys such as
                // "is_newsx_".
                if (k.StartsWith(key + "_"))
                {
                    SiteHelper.WebCache.Remove(k);
                }
            }
            if (key == "is")
            {
                string url = (HttpContext.Current.Request.UrlReferrer == null ? "" : HttpContext.Current.Request.UrlReferrer.ToString());
                if (url == "")
                {
                    url = "?c=admin&" + Common.RandomString(1);
                }
                Common.ShowMessage("Cache refresh success!", url, "_top", true);
            }
            return "0";
        }


        /// <summary>
        /// Fills the admin homepage template with the user's name and group, pending counts, update
        /// data, license status and version text. It uses one connection, closed before the license
        /// check.
        /// </summary>
        private static string BuildHomepage(string uid)
        {
            StringBuilder sb = new StringBuilder(SiteHelper.readTP("admin", "homepage"));
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            msSQL.OpenConnection(SiteHelper.connString());
            #region 获取当前用户的所属管理组
            string uname = string.Empty;
            string utid = string.Empty;
            if (!Common.IsNum(uid))
            {
                uid = "0";
            }
            SqlDataReader reader = msSQL.ExecuteSqlRs("select uname,name,utype from [user_list] where uid=" + uid);
            if (reader.Read())
            {
                // The name column is shown when set; otherwise the login name is used.
                uname = reader.GetString(1);
                if (uname == "")
                {
                    uname = reader.GetString(0);
                }
                utid = reader.GetInt32(2).ToString();
            }
            reader.Close();
            #endregion
            // utid is reused here to hold the group's tname for the utname placeholder.
            utid = msSQL.SingleColValue("select tname from [utype_list] where utype=" + utid);
            sb.Replace("{$eldadex_uname}", uname).Replace("{$eldadex_utname}", utid).Replace("{$eldadex_idcname}",SiteHelper.readConfig("idcname"));
            // Counts are tickets with ttid=0 and tstatus below 3, referral payouts with rstatus 0,
            // and services with sstatus -2.
            sb.Replace("{$eldadex_nts}", msSQL.SingleColValue("select count(tid) from [ticket_list] where ttid=0 and tstatus<3"));
            sb.Replace("{$eldadex_nrp}", msSQL.SingleColValue("select count(rid) from [referral_pay] where rstatus=0"));
            sb.Replace("{$eldadex_ordercount}", msSQL.SingleColValue("select count(sid) from [service_list] where sstatus=-2"));
            sb.Replace("{$eldadex_smsc}", SiteHelper.readConfig("sms")).Replace("{$eldadex_ntpIsMatch}", (SiteHelper.ntpIsMatch() ? "1" : "0"));
            #region 获取更新数据
            string updateList = (HttpContext.Current.Request.Cookies["updateChecked"] == null ? "" : HttpContext.Current.Request.Cookies["updateChecked"].Value);
            string update_data = string.Empty;
            // The cookie holds the date of the last successful check in yyyyMMdd. The remote check
            // runs only when that date differs from today; otherwise the stored copy in sys_config
            // is used.
            if (updateList != DateTime.Now.ToString("yyyyMMdd"))
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["type"] = "0";
                parameters["action"] = "get_update";
                parameters["mtag"] = "eldadex_version";
                // update_data is the mconfig field of the NotAvailable("market", ...) reply,
                // passed through Common.UnConvertString.
                update_data = Common.UnConvertString(JSON.GetValue(NotAvailable("market", parameters),"mconfig"));
                if (update_data != "")
                {
                    try
                    {
                        Hashtable updateInfo = (Hashtable)JSON.Deserialize(update_data);
                        // local_* values default to the remote ones. If a stored record exists,
                        // the stored values replace them, so only a first check treats the remote
                        // versions as installed.
                        updateInfo["local_system"] = updateInfo["system"];
                        updateInfo["local_btheme"] = updateInfo["btheme"];
                        updateInfo["local_ftheme"] = updateInfo["ftheme"];
                        updateInfo["local_js_plugin"] = updateInfo["js_plugin"];
                        updateInfo["local_module_payment"] = updateInfo["module_payment"];
                        updateInfo["local_module_product"] = updateInfo["module_product"];
                        update_data = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                        if (update_data != null && update_data != "")
                        {
                            updateInfo["local_system"] = JSON.GetValue(update_data, "local_system");
                            updateInfo["local_btheme"] = JSON.GetValue(update_data, "local_btheme");
                            updateInfo["local_ftheme"] = JSON.GetValue(update_data, "local_ftheme");
                            updateInfo["local_js_plugin"] = JSON.GetValue(update_data, "local_js_plugin");
                            updateInfo["local_module_payment"] = JSON.GetValue(update_data, "local_module_payment");
                            updateInfo["local_module_product"] = JSON.GetValue(update_data, "local_module_product");
                        }
                        update_data = JSON.Serialize(updateInfo);
                        // Single quotes are doubled to fit the SQL literal. The update runs
                        // through SingleColValue and its return value is ignored.
                        msSQL.SingleColValue("update [sys_config] set cconfig='" + update_data.Replace("'", "''") + "' where cname='sys_check_update' and ctype=0");
                        // The cookie is set only when the whole block succeeds. On any exception
                        // update_data is cleared and no cookie is written, so the next visit
                        // checks again.
                        HttpContext.Current.Response.Cookies["updateChecked"].Value = DateTime.Now.ToString("yyyyMMdd");
                        HttpContext.Current.Response.Cookies["updateChecked"].Expires = DateTime.Now.AddDays(1);
                    }
                    catch
                    {
                        update_data = "";
                    }
                }
            }else{
                update_data = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
            }
            #endregion
            msSQL.CloseConnection();
            #region 获取系统序列号到期状态
            // etime from the license config gives the status. A non-numeric value gives -1, "0"
            // gives 0, a time already passed gives -2, within three days gives -3, and anything
            // later stays 0. For example, an etime one day ahead is below now plus three days and
            // gives -3.
            string license = SiteHelper.readConfig("license");
            string letime = JSON.GetValue(license, "etime");
            license = "0";
            if (!Common.IsNum(letime))
            {
                license = "-1";
            }else if (letime == "0")
            {
                license = "0";
            }else if (int.Parse(letime) < Common.convertTime2Int(DateTime.Now))
            {
                license = "-2";
            }else if (int.Parse(letime) < Common.convertTime2Int(DateTime.Now.AddDays(3)))
            {
                license = "-3";
            }
            #endregion
            string isVersion = SiteHelper.isVersion;
            // The version text combines isVersion, the dversion config, CoreVersion formatted as
            // yyyyMMddHHmm, and Common.Version.
            sb.Replace("{$eldadex_update_data}", update_data).Replace("{$eldadex_licenseStatus}", license).Replace("{$eldadex_iversion}", isVersion).Replace("{$eldadex_version}", "EldaDex.Net.Data Ver "+isVersion+" build("+SiteHelper.readConfig("dversion")+")<br />EldaDex.Net.Web Ver "+isVersion+" build("+SiteHelper.CoreVersion.ToString("yyyyMMddHHmm")+")<br />"+Common.Version);
            return sb.ToString();
        }
    }
}
