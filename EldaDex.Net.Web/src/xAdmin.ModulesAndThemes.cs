/*
 * Builds the admin pages and AJAX replies for modules, plugins, backend themes and frontend
 * themes. Every item lives in the [sys_config] table, and its ctype tells the kinds apart: 1
 * payment, 2 plugin, 3 product, 4 backend theme, 10 frontend theme. The render methods fill an
 * HTML template by replacing {$eldadex_...} placeholders with table rows or JSON, the package
 * folder list from ListPackageFolders and an update flag. ProcessMarketRequest installs or
 * refreshes market packages into the same rows. Its "cat" call also updates the sys_check_update
 * versions that the render methods compare to decide whether an update flag is shown.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Web;
using EldaDex.Net.Lib;
namespace EldaDex.Net.Web
{
    public partial class xAdmin
    {
        /// <summary>
        /// Handles one admin request for the modules area. A non-empty "at" forwards a config
        /// action to xModules and sends its reply. The page is then rendered from the template
        /// chosen by moduleTag and "mt". Product and plugin lists are paged at 10 rows. The payment
        /// list is embedded whole as JSON.
        /// </summary>
        private static string RenderModulesPage(string moduleTag, string userId, NameValueCollection query, NameValueCollection form)
        {
            string moduleType = ((query["mt"] == null) ? "" : query["mt"]);
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            // Maps "mt" to ctype: payment gives 1, plugin gives 2, and product or any other value
            // keeps 3.
            string ctype = "3";
            string list = string.Empty;
            // Parsing and re-printing normalizes the id, so "007" becomes "7". Input that is
            // missing or not numeric gives "0", which means no cid filter below.
            string cid = (Common.IsNum(query["cid"]) ? int.Parse(query["cid"]).ToString() : "0");
            // The page number is clamped to the valid range further down, and only when there is
            // at least one row.
            int page = (Common.IsNum(query["page"]) ? int.Parse(query["page"]) : 1);
            int pageCount = 1;
            string at = ((query["at"] == null) ? "" : query["at"]);
            string subaction = ((query["subaction"] == null) ? "" : query["subaction"]);
            string where;
            string extData;
            string packageList;
            string reply;
            if (moduleType != null)
            {
                if (!(moduleType == "payment"))
                {
                    if (!(moduleType == "plugin"))
                    {
                        if (moduleType == "product")
                        {
                            ctype = "3";
                        }
                    }
                    else
                    {
                        ctype = "2";
                    }
                }
                else
                {
                    ctype = "1";
                }
            }
            StringBuilder stringBuilder = null;
            if (at != "")
            {
                // For payment config, xModules reports an error as a reply starting with "-1|".
                if (at == "payment_config")
                {
                    NameValueCollection parameters = new NameValueCollection();
                    parameters["action"] = "admin_payment_config";
                    parameters["pmid"] = cid;
                    parameters["subaction"] = subaction;
                    reply = xModules.Action("getPaymentResponse", parameters);
                    // Only the load_param subaction turns an error into a jQuery script.
                    // Apostrophes become backticks so the message cannot end the single-quoted JS
                    // string early. For example, "-1|Bad key" puts "Bad key" in red into
                    // #paymentDescription.
                    if (reply.StartsWith("-1|") && subaction == "load_param")
                    {
                        reply = "$('#paymentDescription').html('<strong style=\"color:#ff0000;\">" + reply.Substring(3).Replace("'", "`") + "</strong>');";
                    }
                    Common.responseMsg(reply);
                }
                else if (at == "module_config")
                {
                    NameValueCollection parameters = new NameValueCollection();
                    parameters["action"] = "admin_module_config";
                    parameters["moduleID"] = cid;
                    parameters["subaction"] = subaction;
                    parameters["userID"] = userId;
                    // The module id is passed as moduleID together with the current user's id.
                    reply = xModules.Action("getModuleResponse", parameters);
                    // An error reply goes to #moduleDescription for load_param and to #suwin for
                    // custom_param. Other subactions, and all non-error replies, are sent
                    // unchanged.
                    if (reply.StartsWith("-1|"))
                    {
                        if (subaction != null)
                        {
                            if (!(subaction == "load_param"))
                            {
                                if (subaction == "custom_param")
                                {
                                    reply = "$('#suwin').html('<p style=\"color:#ff0000;padding-top:20px;\">" + reply.Substring(3).Replace("'", "`") + "</p>');";
                                }
                            }
                            else
                            {
                                reply = "$('#moduleDescription').html('<strong style=\"color:#ff0000;\">" + reply.Substring(3).Replace("'", "`") + "</strong>');";
                            }
                        }
                    }
                    Common.responseMsg(reply);
                }
            }
            // The template key joins moduleTag and "mt" with an underscore, so each module type
            // has its own page.
            stringBuilder = new StringBuilder(SiteHelper.readTP("admin_modules", moduleTag + "_" + moduleType));
            if (moduleType == "product")
            {
                msSQL.OpenConnection(SiteHelper.connString());
                where = "ctype=" + ctype;
                // cname is taken only when it is numeric. It is still quoted in the filter because
                // the column is compared as text.
                string cname = (Common.IsNum(query["cname"]) ? int.Parse(query["cname"]).ToString() : "0");
                if (!Common.IsNum(cname))
                {
                    cname = "0";
                }
                // Filters are put in front, so "ctype=" always stays last. For cid 7 and cname 2
                // the clause is "cid=7 and cname='2' and ctype=3".
                if (cname != "0")
                {
                    where = "cname='" + cname + "' and " + where;
                }
                if (cid != "0")
                {
                    where = "cid=" + cid + " and " + where;
                }
                // The row count decides the page count and also fills the {$eldadex_tc}
                // placeholder.
                int total = int.Parse(msSQL.SingleColValue("select count(cid) from [sys_config] where " + where));
                if (total > 0)
                {
                    int pageSize = 10;
                    if (total > pageSize)
                    {
                        // Ceiling division: 25 rows give (25+9)/10 = 3 pages. With 10 rows or
                        // fewer, pageCount stays 1.
                        pageCount = (total + pageSize - 1) / pageSize;
                    }
                    // A requested page of 0 becomes 1, and page 5 of 3 becomes 3, so the paged
                    // query always asks for an existing page.
                    if (page < 1)
                    {
                        page = 1;
                    }
                    else if (page > pageCount)
                    {
                        page = pageCount;
                    }
                    // Paged read of 10 rows for the clamped page, ordered by cid descending.
                    SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs(pageSize, page, "cid,sname,cname,cstatus", "sys_config", where, "cid", "desc");
                    while (sqlDataReader.Read())
                    {
                        // One table row per record. The cname value fills both the ptype and mbtn
                        // cells, and cstatus is written as its integer.
                        list += string.Format("<tr id=\"tr{0}\"><td>{0}</td><td>{1}</td><td class=\"ct\" name=\"ptype\">{2}</td><td class=\"ct\" name=\"cstatus\">{3}</td><td class=\"ct\" name=\"mbtn\">{2}</td></tr>", sqlDataReader.GetInt32(0).ToString(), sqlDataReader.GetString(1), sqlDataReader.GetString(2), sqlDataReader.GetInt32(3).ToString());
                    }
                    sqlDataReader.Close();
                }
                // sys_check_update stores pairs such as module_product and local_module_product.
                // The flag is "1" while the two differ and "0" once they match.
                extData = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                if (JSON.GetValue(extData, "module_product") != JSON.GetValue(extData, "local_module_product"))
                {
                    extData = "1";
                }
                else
                {
                    extData = "0";
                }
                msSQL.CloseConnection();
                // JSON object of the product package folders found on disk, keyed by tag.
                packageList = ListPackageFolders("modules/product");
                // The pager URL keeps cname and mt, so moving between pages keeps the same filter.
                stringBuilder.Replace("{$eldadex_list}", list).Replace("{$eldadex_updates}", extData).Replace("{$eldadex_tc}", total.ToString())
                    .Replace("{$eldadex_pc}", pageCount.ToString())
                    .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + moduleTag + "&cname=" + cname + "&mt=" + moduleType + "&page=$page", page, pageCount))
                    .Replace("{$eldadex_moduleList}", packageList);
            }
            else if (moduleType == "payment")
            {
                msSQL.OpenConnection(SiteHelper.connString());
                // Payment rows are not paged. All ctype 1 rows are read, ordered by corder and
                // then newest first.
                SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select cid,sname,cname,cvalue,cstatus,corder,extfield2 from [sys_config] where ctype=" + ctype + " order by corder asc,cid desc");
                // The whole result set is passed to the template as a JSON string, not as HTML
                // rows.
                list = JSON.SqlDataReaderToJson(sqlDataReader);
                sqlDataReader.Close();
                extData = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                // The payment update flag compares module_payment with local_module_payment.
                if (JSON.GetValue(extData, "module_payment") != JSON.GetValue(extData, "local_module_payment"))
                {
                    extData = "1";
                }
                else
                {
                    extData = "0";
                }
                msSQL.CloseConnection();
                packageList = ListPackageFolders("modules/payment");
                stringBuilder.Replace("{$eldadex_paymentList}", list).Replace("{$eldadex_moduleList}", packageList).Replace("{$eldadex_updates}", extData);
            }
            else if (moduleType == "plugin")
            {
                // Plugins can be filtered only by cid. The cname filter used for products does not
                // apply here.
                msSQL.OpenConnection(SiteHelper.connString());
                where = "ctype=" + ctype;
                if (cid != "0")
                {
                    where = "cid=" + cid + " and " + where;
                }
                int total = int.Parse(msSQL.SingleColValue("select count(cid) from [sys_config] where " + where));
                if (total > 0)
                {
                    int pageSize = 10;
                    if (total > pageSize)
                    {
                        pageCount = (total + pageSize - 1) / pageSize;
                    }
                    if (page < 1)
                    {
                        page = 1;
                    }
                    else if (page > pageCount)
                    {
                        page = pageCount;
                    }
                    // Paged read ordered by corder ascending and then by cid descending.
                    SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs(pageSize, page, "cid,sname,cstatus,corder", "sys_config", where, "cid", "corder", "asc,cid desc");
                    while (sqlDataReader.Read())
                    {
                        // The mbtn cell is left empty, and status and order are printed as
                        // integers.
                        list += string.Format("<tr id=\"tr{0}\"><td class=\"ct\" name=\"id\">{0}</td><td>{1}</td><td class=\"ct\" name=\"status\">{2}</td><td class=\"ct\" name=\"order\">{3}</td><td class=\"ct\" name=\"mbtn\"></td></tr>", sqlDataReader.GetInt32(0).ToString(), sqlDataReader.GetString(1), sqlDataReader.GetInt32(2).ToString(), sqlDataReader.GetInt32(3).ToString());
                    }
                    sqlDataReader.Close();
                }
                extData = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                // The plugin update flag compares js_plugin with local_js_plugin.
                if (JSON.GetValue(extData, "js_plugin") != JSON.GetValue(extData, "local_js_plugin"))
                {
                    extData = "1";
                }
                else
                {
                    extData = "0";
                }
                msSQL.CloseConnection();
                packageList = ListPackageFolders("js_plugin");
                stringBuilder.Replace("{$eldadex_list}", list).Replace("{$eldadex_moduleList}", packageList).Replace("{$eldadex_updates}", extData).Replace("{$eldadex_tc}", total.ToString())
                    .Replace("{$eldadex_pc}", pageCount.ToString())
                    .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + moduleTag + "&&mt=" + moduleType + "&page=$page", page, pageCount));
                // Fills the upload form from the js_plugin upload settings: the directory prefix
                // and the allowed file extensions.
                string uploadAction = "js_plugin";
                stringBuilder.Replace("{$eldadex_upload_action}", uploadAction).Replace("{$eldadex_dir_prefix}", SiteHelper.getUploadConfig(uploadAction, "prefix")).Replace("{$eldadex_file_exts}", SiteHelper.getUploadConfig(uploadAction, "exts"));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Lists the subfolders of /files/{folder} as a JSON object. Each folder's entry holds its
        /// name, version and site-relative path. A folder without details.cs is keyed by its folder
        /// name and gets version "1.0".
        /// </summary>
        private static string ListPackageFolders(string folder)
        {
            string[] directories = Directory.GetDirectories(HttpContext.Current.Server.MapPath("/files/" + folder));
            string key = string.Empty;
            string details = string.Empty;
            Hashtable folders = new Hashtable();
            foreach (string directory in directories)
            {
                // Folder name is the text after the last directory separator.
                key = directory.Substring(directory.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                Hashtable info = new Hashtable();
                info["name"] = key;
                info["version"] = "1.0";
                // Cuts the full disk path back to its last "files" segment and uses forward
                // slashes. For example, ...\files\modules\payment\demo becomes
                // "/files/modules/payment/demo/".
                info["path"] = directory.Substring(directory.LastIndexOf(Path.DirectorySeparatorChar + "files" + Path.DirectorySeparatorChar)).Replace("\\", "/") + "/";
                details = Path.Combine(directory, "details.cs");
                // When details.cs exists, it is read as JSON text, and its tag, name and version
                // replace the defaults.
                if (File.Exists(details))
                {
                    details = File.ReadAllText(details, Encoding.UTF8);
                    key = JSON.GetValue(details, "tag");
                    info["name"] = JSON.GetValue(details, "name");
                    info["version"] = JSON.GetValue(details, "version");
                }
                // Entries are stored by key, so two folders with the same tag leave only the one
                // enumerated last.
                folders[key] = info;
            }
            return JSON.Serialize(folders);
        }

        /// <summary>
        /// Handles the backend theme page. "at=setting" saves the cache switch, "at=active"
        /// switches the active theme, and any other value renders the theme list.
        /// </summary>
        private static string RenderBackendThemes(string moduleTag, NameValueCollection query, NameValueCollection form)
        {
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            string ctype = "4";
            string at = ((query["at"] == null) ? "" : query["at"]);
            StringBuilder stringBuilder = null;
            string json = string.Empty;
            if (at == "setting")
            {
                // Only the exact value "1" turns the cache on. Any other value or a missing value
                // stores "0".
                string backendCache = ((query["backend_cache"] == "1") ? "1" : "0");
                json = SiteHelper.readConfig("tp_path");
                // The whole tp_path config object is read, one key is changed, and the object is
                // written back, so all other keys keep their values.
                Hashtable hashtable = (Hashtable)JSON.Deserialize(json);
                hashtable["backend_cache"] = backendCache;
                msSQL.OpenConnection(SiteHelper.connString());
                msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(hashtable)) + "' where cname='tp_path' and ctype=0");
                msSQL.CloseConnection();
                // The cached config is dropped so the next read sees the new tp_path.
                ClearCache("config");
                Common.responseMsg("0");
            }
            else
            {
                if (at == "active")
                {
                    string themeId = (Common.IsNum(query["id"]) ? int.Parse(query["id"]).ToString() : "0");
                    json = SiteHelper.readConfig("tp_path");
                    Hashtable hashtable = (Hashtable)JSON.Deserialize(json);

                    msSQL.OpenConnection(SiteHelper.connString());
                    // Reads the chosen theme row's cvalue, which is JSON holding its path and
                    // lkey.
                    json = msSQL.SingleColValue("select cvalue from [sys_config] where cid=" + themeId + " and ctype=" + ctype);
                    string path = JSON.GetValue(json, "path").Replace("\\", "");
                    // Backslashes are removed first, and only a path starting with the btheme
                    // upload prefix is accepted. Otherwise nothing is saved, but the reply is
                    // still "0".
                    if (path.StartsWith(SiteHelper.getUploadConfig("btheme", "prefix")))
                    {
                        hashtable["backend"] = path;
                        hashtable["backend_theme_id"] = themeId;
                        hashtable["backend_theme_key"] = JSON.GetValue(json, "lkey");
                        // One batch saves tp_path, sets every backend theme's cstatus to 0, and
                        // then sets the chosen one to 1, so exactly one is marked active.
                        msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(hashtable)) + "' where cname='tp_path' and ctype=0;update [sys_config] set cstatus=0 where ctype=" + ctype + ";update [sys_config] set cstatus=1 where cid=" + themeId + ";");
                        ClearConfigCache(ctype);
                    }
                    msSQL.CloseConnection();
                    Common.responseMsg("0");
                }
                else
                {
                    stringBuilder = new StringBuilder(SiteHelper.readTP("admin_theme", moduleTag));
                    string uploadAction = "btheme";
                    msSQL.OpenConnection(SiteHelper.connString());
                    // Theme rows are listed in corder order and passed to the template as JSON.
                    SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select cid,sname,cname,cvalue,cdes,cstatus,extfield1,extfield2,corder from [sys_config] where ctype=" + ctype + " order by corder asc");
                    string themeList = JSON.SqlDataReaderToJson(sqlDataReader);
                    sqlDataReader.Close();
                    string value = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                    // The update flag compares btheme with local_btheme in sys_check_update.
                    if (JSON.GetValue(value, uploadAction) != JSON.GetValue(value, "local_" + uploadAction))
                    {
                        value = "1";
                    }
                    else
                    {
                        value = "0";
                    }
                    msSQL.CloseConnection();
                    stringBuilder.Replace("{$eldadex_themeList}", themeList).Replace("{$eldadex_updates}", value);
                    stringBuilder.Replace("{$eldadex_upload_action}", uploadAction).Replace("{$eldadex_dir_prefix}", SiteHelper.getUploadConfig(uploadAction, "prefix")).Replace("{$eldadex_file_exts}", SiteHelper.getUploadConfig(uploadAction, "exts"));
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Handles the frontend theme page in the same way as the backend version, but with ctype
        /// 10 and the ftheme upload settings. Its setting action also saves the homepage URL mode
        /// and URL.
        /// </summary>
        private static string RenderFrontendThemes(string moduleTag, NameValueCollection query, NameValueCollection form)
        {
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            string ctype = "10";
            string at = ((query["at"] == null) ? "" : query["at"]);
            StringBuilder stringBuilder = null;
            string json = string.Empty;
            if (at == "setting")
            {
                string frontendCache = ((query["frontend_cache"] == "1") ? "1" : "0");
                // A homepage mode that is missing or not numeric is stored as "0".
                string homepageMode = (Common.IsNum(query["homepage_url_mode"]) ? int.Parse(query["homepage_url_mode"]).ToString() : "0");
                string homepageUrl = Common.ConvertString(query["homepage_url_url"]);
                json = SiteHelper.readConfig("tp_path");
                Hashtable hashtable = (Hashtable)JSON.Deserialize(json);
                hashtable["frontend_cache"] = frontendCache;
                msSQL.OpenConnection(SiteHelper.connString());
                msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(hashtable)) + "' where cname='tp_path' and ctype=0");
                // The homepage_url row is replaced by a new object that holds only mode and url.
                hashtable = new Hashtable();
                hashtable["mode"] = homepageMode;
                hashtable["url"] = homepageUrl;
                msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(hashtable)) + "' where cname='homepage_url' and ctype=0");
                msSQL.CloseConnection();
                ClearCache("config");
                Common.responseMsg("0");
            }
            else
            {
                if (at == "active")
                {
                    string themeId = (Common.IsNum(query["id"]) ? int.Parse(query["id"]).ToString() : "0");
                    // Id 0, from missing or non-numeric input, skips the database work and still
                    // replies "0".
                    if (themeId != "0")
                    {
                        json = SiteHelper.readConfig("tp_path");
                        Hashtable hashtable = (Hashtable)JSON.Deserialize(json);

                        msSQL.OpenConnection(SiteHelper.connString());
                        json = msSQL.SingleColValue("select cvalue from [sys_config] where cid=" + themeId + " and ctype=" + ctype);
                        string path = JSON.GetValue(json, "path").Replace("\\", "");
                        // Only theme paths under the ftheme upload prefix are accepted.
                        if (path.StartsWith(SiteHelper.getUploadConfig("ftheme", "prefix")))
                        {
                            hashtable["frontend_theme_id"] = themeId;
                            hashtable["frontend_theme_key"] = JSON.GetValue(json, "lkey");
                            hashtable["frontend"] = path;
                            // The pages value has backslashes and ".." removed before it is
                            // stored.
                            hashtable["frontend_pages"] = JSON.GetValue(json, "pages").Replace("\\", "").Replace("..", "");
                            msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(hashtable)) + "' where cname='tp_path' and ctype=0;update [sys_config] set cstatus=0 where ctype=" + ctype + ";update [sys_config] set cstatus=1 where cid=" + themeId + ";");
                            ClearConfigCache(ctype);
                        }
                        msSQL.CloseConnection();
                    }
                    Common.responseMsg("0");
                }
                else
                {
                    stringBuilder = new StringBuilder(SiteHelper.readTP("admin_theme", moduleTag));
                    string uploadAction = "ftheme";
                    msSQL.OpenConnection(SiteHelper.connString());
                    // Frontend themes are listed by cid ascending, not by corder.
                    SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select cid,sname,cname,cvalue,cdes,cstatus,extfield2 from [sys_config] where ctype=" + ctype + " order by cid asc");
                    string themeList = JSON.SqlDataReaderToJson(sqlDataReader);
                    sqlDataReader.Close();
                    string value = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                    if (JSON.GetValue(value, uploadAction) != JSON.GetValue(value, "local_" + uploadAction))
                    {
                        value = "1";
                    }
                    else
                    {
                        value = "0";
                    }
                    msSQL.CloseConnection();
                    stringBuilder.Replace("{$eldadex_themeList}", themeList).Replace("{$eldadex_updates}", value);
                    stringBuilder.Replace("{$eldadex_upload_action}", uploadAction).Replace("{$eldadex_dir_prefix}", SiteHelper.getUploadConfig(uploadAction, "prefix")).Replace("{$eldadex_file_exts}", SiteHelper.getUploadConfig(uploadAction, "exts"));
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Handles market requests for one package type. "cat" and "list" pass through the reply
        /// from NotAvailable. "download" installs the package and then inserts or refreshes its
        /// [sys_config] row. Every branch finishes by sending "reply".
        /// </summary>
        private static void ProcessMarketRequest(string moduleTag, NameValueCollection query, NameValueCollection form)
        {
            string subaction = ((query["subaction"] == null) ? "" : query["subaction"]);
            // A missing or non-numeric type is treated as "1", which means frontend themes.
            string type = (Common.IsNum(query["type"]) ? query["type"] : "1");
            string ctype = "10";
            string packageKey = "";
            // Maps type to ctype and to the key used in sys_check_update: 1 ftheme/10, 2 btheme/4,
            // 3 js_plugin/2, 4 module_payment/1, 5 module_product/3. Any other numeric type keeps
            // ctype 10 with an empty key.
            if (type != null)
            {
                if (!(type == "1"))
                {
                    if (!(type == "2"))
                    {
                        if (!(type == "3"))
                        {
                            if (!(type == "4"))
                            {
                                if (type == "5")
                                {
                                    ctype = "3";
                                    packageKey = "module_product";
                                }
                            }
                            else
                            {
                                ctype = "1";
                                packageKey = "module_payment";
                            }
                        }
                        else
                        {
                            ctype = "2";
                            packageKey = "js_plugin";
                        }
                    }
                    else
                    {
                        ctype = "4";
                        packageKey = "btheme";
                    }
                }
                else
                {
                    ctype = "10";
                    packageKey = "ftheme";
                }
            }
            string reply = string.Empty;
            NameValueCollection parameters = new NameValueCollection();
            if (subaction == "cat")
            {
                string updates = (Common.IsNum(query["updates"]) ? query["updates"] : "0");
                parameters["type"] = type;
                parameters["action"] = subaction;
                reply = NotAvailable("market", parameters);
                // With updates=1 the remote version is copied into its local_ key. For example,
                // local_js_plugin takes the value of js_plugin, so the render methods' update flag
                // turns to "0" afterwards.
                if (updates == "1" && packageKey != "")
                {
                    MsSQL msSQL = new MsSQL(SiteHelper.mCode());
                    msSQL.OpenConnection(SiteHelper.connString());
                    updates = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                    // If there is no sys_check_update config, nothing is written.
                    if (!string.IsNullOrEmpty(updates))
                    {
                        Hashtable hashtable = (Hashtable)JSON.Deserialize(updates);
                        hashtable["local_" + packageKey] = hashtable[packageKey];
                        updates = JSON.Serialize(hashtable);
                        msSQL.ExecuteSql("update [sys_config] set cconfig='" + EscapeSqlText(updates) + "' where cname='sys_check_update' and ctype=0");
                    }
                    msSQL.CloseConnection();
                }
            }
            else if (subaction == "list")
            {
                // Category and page default to "1" when they are missing or not numeric.
                string category = (Common.IsNum(query["catid"]) ? query["catid"] : "1");
                string page = (Common.IsNum(query["page"]) ? query["page"] : "1");
                parameters["type"] = type;
                parameters["action"] = subaction;
                parameters["category"] = category;
                parameters["page"] = page;
                reply = NotAvailable("market", parameters);
                // An empty reply becomes a one-item array marked isEmpty, so the client always
                // receives a JSON array.
                if (reply == "")
                {
                    reply = "[{\"isEmpty\":\"true\"}]";
                }
            }
            else if (subaction == "download")
            {
                // The market id also identifies the installed row through extfield2.
                string marketId = (Common.IsNum(query["id"]) ? query["id"] : "1");
                parameters["type"] = type;
                parameters["action"] = subaction;
                parameters["mid"] = marketId;
                reply = NotAvailable("market", parameters);
                if (reply == "")
                {
                    SiteHelper.responseMsg("Invalid request", true);
                }
                // The reply's durl is the package download address, and mvalue holds the package
                // config in encoded form.
                Uri uri = new Uri(JSON.GetValue(reply, "durl"));
                string cname = string.Empty;
                string packageConfig = Common.UnConvertString(JSON.GetValue(reply, "mvalue"));
                // Only a download host equal to the fixed market domain, or one of its subdomains,
                // continues to installation.
                if (!(uri.Host == "vendor-market.example" || uri.Host.EndsWith(".vendor-market.example")))
                {
                    SiteHelper.responseMsg("Invalid request", true);
                }
                else
                {
                    string mtag = JSON.GetValue(reply, "mtag");
                    // The package is imported first, and its database row is written afterwards.
                    ImportPackage(packageKey, uri.ToString(), mtag);
                    // Installed rows get corder 0, except backend themes, which get 1.
                    string corder = "0";
                    NameValueCollection packageValue = new NameValueCollection();
                    // Each type stores different fields in cvalue. Frontend themes also get pages
                    // "html/". Themes store path, plugins store jspath, and modules store module
                    // with an empty encryption_key.
                    if (type != null)
                    {
                        if (!(type == "1"))
                        {
                            if (!(type == "2"))
                            {
                                if (!(type == "3"))
                                {
                                    if (!(type == "4"))
                                    {
                                        if (type == "5")
                                        {
                                            packageValue["module"] = JSON.GetValue(packageConfig, "module");
                                            packageValue["encryption_key"] = "";
                                            cname = JSON.GetValue(packageConfig, "cname");
                                        }
                                    }
                                    else
                                    {
                                        packageValue["encryption_key"] = "";
                                        packageValue["module"] = JSON.GetValue(packageConfig, "module");
                                        cname = JSON.GetValue(packageConfig, "cname");
                                    }
                                }
                                else
                                {
                                    packageValue["jspath"] = JSON.GetValue(packageConfig, "jspath");
                                    cname = JSON.GetValue(packageConfig, "cname");
                                }
                            }
                            else
                            {
                                packageValue["path"] = JSON.GetValue(packageConfig, "path");
                                cname = JSON.GetValue(packageConfig, "cname");
                                corder = "1";
                            }
                        }
                        else
                        {
                            packageValue["pages"] = "html/";
                            packageValue["path"] = JSON.GetValue(packageConfig, "path");
                            cname = JSON.GetValue(packageConfig, "cname");
                        }
                    }
                    // If the package config gives no cname, the market tag is used instead.
                    if (cname == "")
                    {
                        cname = mtag;
                    }
                    packageValue["version"] = JSON.GetValue(reply, "mversion");
                    packageValue["mtag"] = mtag;
                    packageValue["files"] = JSON.GetValue(reply, "mfiles");
                    MsSQL msSQL = new MsSQL(SiteHelper.mCode());
                    msSQL.OpenConnection(SiteHelper.connString());
                    // Looks up a row already installed for this market id within the same ctype,
                    // taking the newest if there are several.
                    string cid = msSQL.SingleColValue("select top 1 cid from [sys_config] where ctype=" + ctype + " and extfield2=" + marketId + " order by cid desc");
                    if (cid == null)
                    {
                        // A new row starts with cstatus 0. It is then read back to get its
                        // generated cid.
                        msSQL.ExecuteSql("insert into [sys_config] (sname,cname,cvalue,ctype,cconfig,cstatus,corder,extfield2) values ('" + EscapeSqlText(JSON.GetValue(reply, "mname")) + "','" + EscapeSqlText(Common.ConvertString(cname)) + "','" + EscapeSqlText(JSON.Serialize(packageValue)) + "'," + ctype + ",'" + EscapeSqlText(Common.UnConvertString(JSON.GetValue(reply, "mconfig"))) + "',0," + corder + "," + marketId + ")");
                        cid = msSQL.SingleColValue("select top 1 cid from [sys_config] where ctype=" + ctype + " and extfield2=" + marketId + " order by cid desc");
                    }
                    else
                    {
                        // Reinstalling replaces only cvalue. The name, cconfig, status and order
                        // are left as they were.
                        msSQL.ExecuteSql("update [sys_config] set cvalue='" + EscapeSqlText(JSON.Serialize(packageValue)) + "' where cid=" + cid + ";");
                    }
                    msSQL.CloseConnection();
                    packageValue.Clear();
                    // A successful download replies "0|" followed by the row's cid.
                    reply = "0|" + cid;
                }
            }
            // An unrecognized subaction sends an empty reply.
            Common.responseMsg(reply);
        }
    }
}
