/*
 * Serves the admin backup screen and a few update and maintenance helpers. BuildBackupPage finds
 * the backup root and makes sure its database and system subfolders exist. It then branches on the
 * "at" query value: "add" zips the site or runs a SQL Server backup, "del" removes one backup,
 * "setting" stores the posted form as JSON in sys_config, and any other value renders a template
 * that lists the existing backups. The list view depends on the names that "add" builds: a date,
 * an underscore, sixteen characters of a lowercased MD5 string, then a seven-character suffix.
 * HandleUpdateAction answers version checks and clears an update notice, ImportPackage downloads
 * and extracts a zip, and InsertTrackerLog writes an audit row through a connection the caller has
 * already opened.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Web.Configuration;
using System.Collections;
using System.Collections.Specialized;
using ICSharpCode.SharpZipLib.Zip;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xAdmin
    {
        /// <summary>
        /// Key passed to the MD5 helper when a backup file is named; it is static, so all calls in
        /// the class share it.
        /// </summary>
        private static string encryptionKey = SiteHelper.enkey;
        private static Encryption encryptor = new Encryption(SiteHelper.mCode());

        #region System Backup

        /// <summary>
        /// Only the list branch fills sb with the rendered template; the add, del and setting
        /// branches send their answer through Common.responseMsg instead.
        /// </summary>
        private static string BuildBackupPage(string action, NameValueCollection query, NameValueCollection form)
        {
            // A missing or empty Backup_Path setting falls back to /files/backup/ under the site
            // root; the concatenations below expect the path to end with a backslash.
            string backup_path = WebConfigurationManager.AppSettings["Backup_Path"] == null ? "" : WebConfigurationManager.AppSettings["Backup_Path"];
            if (backup_path == "")
            {
                backup_path = HttpContext.Current.Server.MapPath("/files/backup/");
            }
            // Database backups and site archives are kept in separate subfolders, so each listing
            // pattern below only sees its own kind of file.
            string dbBackPath = backup_path + "database\\";
            string wsBackPath = backup_path + "system\\";
            if (!Directory.Exists(dbBackPath))
            {
                Directory.CreateDirectory(dbBackPath);
            }
            if (!Directory.Exists(wsBackPath))
            {
                Directory.CreateDirectory(wsBackPath);
            }
            string at = query["at"] == null ? "" : query["at"];
            // Any bt value other than "system", including no value, selects a database backup.
            string BackType = query["bt"] == "system" ? "system" : "database";
            StringBuilder sb = null;
            string fileName = string.Empty;
            if (at == "add")
            {
                string retMsg = "0";
                try
                {
                    // The name is the date as yyyy-MM-dd, an underscore, then 16 characters taken
                    // from position 8 of the lowercased MD5 of a one-character random string. The
                    // date part has no underscore, so the listing's IndexOf("_") splits the date
                    // from the random part.
                    fileName = DateTime.Now.ToString("yyyy-MM-dd") + "_" + new Encryption(SiteHelper.mCode()).MD5(Common.RandomString(1), encryptionKey).ToLower().Substring(8, 16);
                    if (BackType == "system")
                    {
                        // ".zip.cs" and ".bak.cs" both have seven characters, which the listing
                        // removes with Length - 7.
                        fileName = wsBackPath + fileName + ".zip.cs";
                        string rootPath = backup_path;
                        // Reduces backup_path to its last folder name, for example
                        // "C:\site\files\backup\" becomes "backup".
                        if (rootPath.EndsWith("\\")) {
                            rootPath = rootPath.Substring(0, rootPath.Length - 1);
                        }
                        rootPath = rootPath.Substring(rootPath.LastIndexOf("\\") + 1);
                        FastZip fz = new FastZip();
                        // Zips the whole site root recursively; the "-" filter excludes entries
                        // matching the backup folder name, so earlier backups and the archive
                        // being written stay out of it.
                        fz.CreateZip(fileName, HttpContext.Current.Server.MapPath("/"), true, "-" + rootPath + ";");
                    }
                    else
                    {
                        fileName = dbBackPath + fileName + ".bak.cs";
                        MsSQL oDB = new MsSQL(SiteHelper.mCode());
                        oDB.OpenConnection(SiteHelper.connString());
                        try
                        {
                            // Asks SQL Server for the name of the connection's current database,
                            // so the backup targets the database in the connection string.
                            string dbName = oDB.SingleColValue("select db_name()");
                            // SQL Server writes this file itself, so fileName must be a path the
                            // database server can write to; "with format,compression" rewrites the
                            // media header and compresses the backup.
                            oDB.ExecuteSql("backup database \""+ dbName +"\" to disk='" + fileName + "' with format,compression;");
                        }
                        finally
                        {
                            // The connection is closed even when the backup throws; the exception
                            // then reaches the outer catch.
                            oDB.CloseConnection();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure replies with the exception message instead of "0", which is the
                    // success reply.
                    retMsg = ex.Message;
                }
                Common.responseMsg(retMsg);
            }
            else if (at == "del")
            {
                // fname is the listed name without its suffix; slashes and ".." are removed before
                // the folder and suffix are added back.
                fileName = Common.ConvertString(query["fname"]).Replace("/", "").Replace("..", "");
                if (BackType == "system")
                {
                    fileName = wsBackPath + fileName + ".zip.cs";
                }
                else
                {
                    fileName = dbBackPath + fileName + ".bak.cs";
                }
                string retMsg = "0";
                try
                {
                    // A file that does not exist is not an error; the reply is still "0".
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                }
                catch (Exception ex)
                {
                    retMsg = ex.Message;
                }
                Common.responseMsg(retMsg);
            }
            else if (at == "setting")
            {
                MsSQL oDB = new MsSQL(SiteHelper.mCode());
                oDB.OpenConnection(SiteHelper.connString());
                // Stores the whole posted form as JSON in the backup_setting row of ctype 5;
                // &quot; is turned back into a quote character and single quotes are doubled for
                // the SQL literal.
                oDB.ExecuteSql("update [sys_config] set cconfig='" + Common.ConvertString(JSON.Serialize(form)).Replace("&quot;", "\"").Replace("'", "''") + "' where cname='backup_setting' and ctype=5");
                oDB.CloseConnection();
                Common.responseMsg("0");
            }
            else
            {
                sb = new StringBuilder(SiteHelper.readTP("admin_system", action));
                string dbTRList = string.Empty;
                string tmpFileName = string.Empty;
                DirectoryInfo di = new DirectoryInfo(dbBackPath);
                // The "*_*" pattern only matches names that contain an underscore, so the
                // IndexOf("_") calls below always find one.
                foreach (FileInfo rFile in di.GetFiles("*_*.bak.cs"))
                {
                    tmpFileName = rFile.Name;
                    // Removes the seven-character suffix; the text after the first underscore
                    // fills the name column and the text before it fills the date column.
                    tmpFileName = tmpFileName.Substring(0, tmpFileName.Length - 7);
                    dbTRList += String.Format("<tr><td class=\"ct\" name=\"name\">{0}</td><td class=\"ct\" name=\"date\">{1}</td><td class=\"ct\" name=\"time\">{2}</td><td class=\"ct\" name=\"size\">{3}</td><td class=\"ct\" name=\"mbtn\"></td></tr>",
                        tmpFileName.Substring(tmpFileName.IndexOf("_") + 1),
                        tmpFileName.Substring(0, tmpFileName.IndexOf("_")),
                        rFile.CreationTime.ToString("HH:mm:ss"),
                        (Double.Parse(rFile.Length.ToString()) / 1024 / 1024).ToString("0.00"));
                }
                sb.Replace("{$eldadex_dblist}", dbTRList);
                // The same row string is reused for the system archive list.
                dbTRList = "";
                di = new DirectoryInfo(wsBackPath);
                foreach (FileInfo rFile in di.GetFiles("*_*.zip.cs"))
                {
                    tmpFileName = rFile.Name;
                    tmpFileName = tmpFileName.Substring(0, tmpFileName.Length - 7);
                    dbTRList += String.Format("<tr><td class=\"ct\" name=\"name\">{0}</td><td class=\"ct\" name=\"date\">{1}</td><td class=\"ct\" name=\"time\">{2}</td><td class=\"ct\" name=\"size\">{3}</td><td class=\"ct\" name=\"mbtn\"></td></tr>",
                        tmpFileName.Substring(tmpFileName.IndexOf("_") + 1),
                        tmpFileName.Substring(0, tmpFileName.IndexOf("_")),
                        rFile.CreationTime.ToString("HH:mm:ss"),
                        (Double.Parse(rFile.Length.ToString()) / 1024 / 1024).ToString("0.00"));
                }
                sb.Replace("{$eldadex_wslist}", dbTRList);
            }

            return sb.ToString();
        }
        #endregion

        #region Auto Update

        private static string HandleUpdateAction(string action, NameValueCollection query, NameValueCollection form)
        {
            // The template is loaded on every call and is returned whichever branch runs.
            StringBuilder sb = new StringBuilder(SiteHelper.readTP("admin_system", action));

            string at = query["at"] == null ? "" : query["at"];
            string retMsg = string.Empty;
            if (at == "check")
            {
                // retMsg is a fixed JSON string here, with mtime, mconfig and error left empty.
                retMsg = "{\"mtime\":\"\",\"mversion\":\"3.1.3\",\"mconfig\":\"\",\"error\":\"\"}";
                NameValueCollection versionInfo = new NameValueCollection();
                // Builds are compared as yyyyMMddHHmm strings taken from SiteHelper.CoreVersion.
                versionInfo["currentBuild"] = SiteHelper.CoreVersion.ToString("yyyyMMddHHmm");
                versionInfo["newBuild"] = JSON.GetValue(retMsg, "mtime");
                // An empty mtime makes newBuild equal to currentBuild, so no newer build is
                // reported.
                if (versionInfo["newBuild"] != "")
                {
                    versionInfo["newBuild"] = DateTime.Parse(versionInfo["newBuild"]).ToString("yyyyMMddHHmm");
                } else {
                    versionInfo["newBuild"] = versionInfo["currentBuild"];
                }
                versionInfo["newVersion"] = JSON.GetValue(retMsg, "mversion");
                versionInfo["updateMsg"] = Common.UnConvertString(JSON.GetValue(retMsg, "mconfig"));
                versionInfo["errorMsg"] = JSON.GetValue(retMsg, "error");
                Common.responseMsg(JSON.Serialize(versionInfo));
            }
            else if (at == "clear_update_tips")
            {
                MsSQL oDB = new MsSQL(SiteHelper.mCode());
                oDB.OpenConnection(SiteHelper.connString());
                // The sys_check_update row holds JSON with a "system" key; copying its value to
                // "local_system" marks the announced system update as seen.
                string updateData = oDB.SingleColValue("select cconfig from [sys_config] where cname='sys_check_update' and ctype=0");
                if (!string.IsNullOrEmpty(updateData))
                {
                    Hashtable updateInfo = (Hashtable)JSON.Deserialize(updateData);
                    updateInfo["local_system"] = updateInfo["system"];
                    updateData = JSON.Serialize(updateInfo);
                    oDB.ExecuteSql("update [sys_config] set cconfig='" + updateData.Replace("'", "''") + "' where cname='sys_check_update' and ctype=0");
                }
                oDB.CloseConnection();
                // Runs after the new JSON has been stored and the connection has been closed.
                SiteHelper.readConfig("update");
                Common.responseMsg("0");
            }

            return sb.ToString();
        }

        private static string NotAvailable(string action, NameValueCollection parameters)
        {
            // Returns the same error JSON whatever the arguments are.
            return "{\"status\":\"error\",\"msg\":\"Not available\"}";
        }

        private static void ImportPackage(string packageKey, string fileURL, string mtag)
        {
            // Temp name: the temp-dir prefix, packageKey, an underscore, a random string, then the
            // URL's extension taken from its last dot.
            string tmpFile = SiteHelper.getUploadConfig("get_temp_dir", "prefix") + packageKey + "_" + Common.RandomString(2) + fileURL.Substring(fileURL.LastIndexOf("."));
            tmpFile = HttpContext.Current.Server.MapPath(tmpFile);

            Networks networks = new Networks(SiteHelper.mCode());
            // DownFile returns "ok" on success; any other text is passed on to
            // SiteHelper.responseMsg as the error.
            string retMsg = networks.DownFile(fileURL, tmpFile);
            if (retMsg != "ok")
            {
                SiteHelper.responseMsg(retMsg, true, null);
            }

            string tmpPath = "/";
            // The keys system, js_plugin, module_payment and module_product extract into the site
            // root; other keys go under their upload prefix plus mtag. The surrounding commas stop
            // partial matches, so "module" alone is not found.
            if (",system,js_plugin,module_payment,module_product,".IndexOf("," + packageKey + ",") < 0)
            {
                tmpPath = SiteHelper.getUploadConfig(packageKey, "prefix") + mtag + "/";
            }
            tmpPath = HttpContext.Current.Server.MapPath(tmpPath);
            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }

            try
            {
                FastZip fz = new FastZip();
                // An empty filter extracts every entry in the archive.
                fz.ExtractZip(tmpFile, tmpPath, "");
            }
            catch (Exception ex)
            {
                SiteHelper.responseMsg(ex.Message, true, null);
            }

            // The downloaded temp file is removed once extraction is done.
            if (File.Exists(tmpFile))
            {
                File.Delete(tmpFile);
            }
        }
        #endregion
        #region Tracker Log
        /// <summary>
        /// The caller owns oDB: it must already be open, and this method does not close it.
        /// </summary>
        private static void InsertTrackerLog(string uid, string sid, string message, MsSQL oDB)
        {
            // Keeps at most the first 255 characters of the message.
            if (message.Length > 255)
            {
                message = message.Substring(0, 255);
            }
            // Stores the client address from UserHostAddress, the message with its quotes doubled,
            // and the current time converted by Common.convertTime2Int.
            oDB.ExecuteSql("insert into [is_tracker_list] (uid,sid,tip,tdes,ttime) values (" + uid + "," + sid + ",'" + HttpContext.Current.Request.UserHostAddress + "','" + message.Replace("'", "''") + "'," + Common.convertTime2Int(DateTime.Now) + ")");
        }
        #endregion
    }
}
