/*
 * Routes named user actions to their handlers and implements the two-step upload, attachment
 * download and account homepage handlers. One Action overload takes a supplied parameter
 * collection; the other reads the query string and form from the current HTTP request, so it needs
 * an active request. Uploads run in two steps. ProcessChunkUpload writes each incoming chunk to a
 * temp file whose name is a salted MD5 of the client's file name. SaveUploadedFiles later
 * recomputes that hash to find the temp file, then moves or unzips it into the destination folder
 * and, for attachments, records it in the database.
 */
using System;
using System.Text;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xUser
    {
        /// <summary>
        /// Salt for the MD5 of uploaded file names; both upload steps must hash with this same
        /// value, or SaveUploadedFiles cannot find the temp file the chunk step wrote.
        /// </summary>
        static string passwordSalt = SiteHelper.enkey;
        /// <summary>
        /// One shared Encryption instance, built once when the type is initialised, and used for
        /// the file-name hashing in both upload steps.
        /// </summary>
        static Encryption encryptor = new Encryption(SiteHelper.mCode());

        #region userAction

        /// <summary>
        /// Maps an action name to the handler that takes the supplied parameters; an unknown action
        /// returns an empty string, and "checkcode" writes its own output and also leaves the
        /// result empty.
        /// </summary>
        public static string Action(string action, NameValueCollection uParam)
        {
            string result = string.Empty;
            switch (action)
            {
                case "adduser":
                    result = CreateAccount(uParam);  //添加用户
                    break;
                case "setuserinfo":
                    result = UpdateUserProfile(uParam);  //修改用户信息
                    break;
                case "deposit":
                    result = TransferFunds(uParam);  //充值
                    break;
                case "getpaylog":
                    result = BuildPaymentHistory(uParam);
                    break;
                case "upgradeusergroup":
                    result = ProcessUpgrade(uParam); //变更用户分组
                    break;
                case "checkcode":
                    WriteCaptchaImage(uParam); //检查验证码
                    break;
                case "saveticket":
                    result = SubmitTicket(uParam);   //保存用户工单
                    break;
                case "getcookies":
                    result = BuildAuthToken(uParam);   //获取COOKIE值
                    break;
                case "send_verification_code":
                    result = SendSuppliedVerificationCode(uParam);//发送邮件验证代码
                    break;

            }
            return result;
        }

        /// <summary>
        /// Request-driven dispatcher: handlers called without assigning result respond on their
        /// own, so the caller gets an empty string for them and for any unknown action.
        /// </summary>
        public static string Action(string action)
        {
            NameValueCollection query = HttpContext.Current.Request.QueryString;
            NameValueCollection form = HttpContext.Current.Request.Form;
            string result = string.Empty;
            switch (action)
            {
                case "reg":
                    Register(form);   //注册用户
                    break;
                case "login":
                    Login(form);  //前台登陆
                    break;
                case "logout":
                    Logout(query);
                    break;
                case "adminlogin":
                    AuthorizeAdmin(query, form);//后台登陆
                    break;
                case "userHomepage":
                    result = BuildHomepage(action); //渲染购买人主页
                    break;
                case "userinfo":
                    result = ProcessUserAccountPage(action, query, form);  //渲染购买人信息展示页
                    break;
                case "finance":
                    result = BuildFinancePage(action, query);   //渲染购买人财务信息
                    break;
                case "payment":
                    HandlePayment(query);    //跳转到支付页面
                    break;
                case "renew":
                    RenewService(query);  //续费
                    break;
                case "tklist":
                    result = BuildTicketList(action, query, form);  //渲染购买人工单列表
                    break;
                case "viewtk":
                    result = BuildTicketDetail(action, query);   //渲染购买人工工单详情
                    break;
                case "ut":
                    result = BuildUserGroupPage(query);
                    break;
                case "referral":
                    result = BuildReferralPage(action, query);   //渲染用户推荐页
                    break;
                case "withdraw":
                    RequestWithdrawal(query);   //提现
                    break;
                case "goReferralUrl":
                    ReferralRedirect(query);  //处理推荐URL
                    break;
                case "rconfig":
                    result = ResellerConfigPage(action, query, form);
                    break;
                case "rmuser":
                    result = UserManagePage(action, query, form);  //渲染会员修改
                    break;
                case "sendvcode":
                    SendVerificationCode();
                    break;
                case "order":
                    result = BuildOrderPage(action, query);     //渲染购买人下单转移
                    break;
                case "myservice":
                    result = BuildServiceList(action, query); //渲染购买人全部订单
                    break;
                case "editservice":
                    SetAutoRenew(query);    //编辑订单
                    break;
                case "module":
                    result = ExecuteModuleAction(query,form);
                    break;
				case "upload":
                    result = ProcessChunkUpload();
                    break;
                case "savefile":
                    result = SaveUploadedFiles(query, form);
                    break;
                case "attachment":
                    DownloadAttachment(query);
                    break;
				  case "plugin":
                    result = RunPlugin(query,form);
                    break;
			}
            return result;
        }

        /// <summary>
        /// Handles one chunk per request, choosing upload rules from the "action" header; replies
        /// are "-1|message" on failure, "0" on success, and "It works!" for an unrecognised action.
        /// Chunk 0 creates or truncates the target, later chunks append, so chunks must arrive in
        /// order starting at 0.
        /// </summary>
        private static string ProcessChunkUpload()
        {
            string ucs = SiteHelper.getUCS("uss", 1);
            bool isadmin = SiteHelper.isAdmin();
            string _action = HttpContext.Current.Request.Headers["action"];
            string temp_dir = HttpContext.Current.Server.MapPath(SiteHelper.getUploadConfig("get_temp_dir", "prefix"));
            switch (_action)
            {
                case "ftheme":
                case "btheme":
                case "js_plugin":
                case "attachment":
                    // Theme and script-plugin uploads need an admin; attachments are accepted from
                    // any caller that reaches this point.
                    if (_action != "attachment" && !isadmin) return "-1|No administrative privileges";
                    // A missing chunk parameter counts as 0, so a single-part upload always starts
                    // a fresh file; a non-numeric value makes int.Parse throw.
                    int chunk = HttpContext.Current.Request.Params["chunk"] != null ? int.Parse(HttpContext.Current.Request.Params["chunk"]) : 0;
                    string file_path = HttpContext.Current.Request.Headers["filepath"] == null ? "" : HttpContext.Current.Request.Headers["filepath"]; //文件客户端路径，该参数存在时，直接写到指定路径
                    string file_name = string.Empty, file_ext = string.Empty, file_fullPath = string.Empty;
                    // The direct-path branch is taken only for admins; a non-admin who sends the
                    // filepath header still falls through to the temp-folder branch.
                    if (file_path != "" && isadmin != false)
                    {
                        // Extension is the text after the last dot, lowercased, so
                        // "/theme/a/style.CSS" gives "css"; with no dot it becomes "unknow", which
                        // passes only if the whitelist lists it.
                        file_ext = file_path.LastIndexOf(".") < 0 ? "unknow" : file_path.Substring(file_path.LastIndexOf(".") + 1).ToLower();
                        // First check is a plain string prefix test against the configured folder
                        // for this action.
                        if (!file_path.StartsWith(SiteHelper.getUploadConfig(_action, "prefix")))
                        {
                            return "-1|Invalid file path";
                        }
                        else
                        {
                            file_fullPath = HttpContext.Current.Server.MapPath(file_path);
                            file_fullPath = file_fullPath.Replace("..", "");    //过滤一些特殊字符，防止越界访问
                            // Second check works on the mapped physical path, which must resolve
                            // under the mapped prefix folder itself.
                            if (!IsInsideFolder(file_fullPath, HttpContext.Current.Server.MapPath(SiteHelper.getUploadConfig(_action, "prefix"))))
                            {
                                return "-1|Invalid file path";
                            }
                        }
                    }
                    else
                    {

                        // Without a name parameter the chunk is stored as if named "temp.jpg"; the
                        // name is lowercased before conversion.
                        file_name = HttpContext.Current.Request.Params["name"] != null ?
                        Common.ConvertString(HttpContext.Current.Request.Params["name"].ToLower()) :
                        "temp.jpg";

                        file_name = file_name.Replace("..", "");    //过滤一些特殊字符，防止越界访问，指定名称时此过滤相当重要。

                        file_ext = file_name.LastIndexOf(".") < 0 ? "unknow" : file_name.Substring(file_name.LastIndexOf(".") + 1).ToLower();
                        // Temp name is the salted MD5 of the cleaned name plus its extension, e.g.
                        // "photo.png" becomes "<hash>.png" in the temp folder. SaveUploadedFiles
                        // rebuilds the same name from its tmpname field.
                        file_fullPath = temp_dir + encryptor.MD5(file_name, passwordSalt).ToLower() + "." + file_ext; //保存文件到临时文件夹。
                    }
                    // Commas around the list and the candidate force whole-entry matches: with
                    // "jpg,png", ",png," is found but ",pn," is not.
                    string _exts = "," + SiteHelper.getUploadConfig(_action, "exts") + ",";
                    if (_exts.IndexOf("," + file_ext + ",") < 0)
                    {
                        // Rejected types are written to the daily log kept in the temp folder,
                        // along with the caller's ucs value and address.
                        AppendLog(temp_dir, "UserID:" + ucs + "\r\nUserIP:" + HttpContext.Current.Request.UserHostAddress + "\r\nMessage: Invalid file type:" + file_fullPath);
                        return "-1|Invalid file format|" + file_ext;
                    }
                    else
                    {
                        // The stream is opened before any body is read, and the finally block
                        // closes it whether or not the read and write succeed.
                        FileStream fStream = new FileStream(file_fullPath, chunk == 0 ? FileMode.Create : FileMode.Append);
                        try
                        {
                            byte[] data = null;
                            // Accepts either a raw octet-stream body or the first file of a
                            // multipart form; any other content type writes nothing, yet still
                            // returns "0", leaving an empty file when chunk is 0.
                            if (HttpContext.Current.Request.ContentType == "application/octet-stream" && HttpContext.Current.Request.ContentLength > 0)
                            {
                                data = new byte[HttpContext.Current.Request.InputStream.Length];
                                HttpContext.Current.Request.InputStream.Read(data, 0, data.Length);
                            }
                            else if (HttpContext.Current.Request.ContentType.Contains("multipart/form-data") && HttpContext.Current.Request.Files.Count > 0 && HttpContext.Current.Request.Files[0].ContentLength > 0)
                            {
                                data = new byte[HttpContext.Current.Request.Files[0].InputStream.Length];
                                HttpContext.Current.Request.Files[0].InputStream.Read(data, 0, data.Length);
                            }
                            if (data != null)
                            {
                                fStream.Write(data, 0, data.Length);
                            }
                        }
                        finally
                        {
                            fStream.Close();
                            fStream.Dispose();
                        }
                        return "0";
                    }
                default:
                    return "It works!";
            }
        }

        /// <summary>
        /// Second upload step. The form lists uploader_count entries as uploader_N_tmpname and
        /// uploader_N_name. The reply is "0|count" for attachments and "0|" plus a JSON map of the
        /// saved files otherwise.
        /// </summary>
        private static string SaveUploadedFiles(NameValueCollection query, NameValueCollection form)
        {
            string ucs = SiteHelper.getUCS("uss", 1);
            bool isadmin = SiteHelper.isAdmin();

            // Passing atype and asid through int.Parse leaves only digit strings for the SQL
            // below; the defaults are 1 and 0.
            string atype = Common.IsNum(form["atype"]) ? (int.Parse(form["atype"])).ToString() : "1";
            string asid = Common.IsNum(form["asid"]) ? (int.Parse(form["asid"])).ToString() : "0";
            int uploader_count = !Common.IsNum(form["uploader_count"]) ? 0 : int.Parse(form["uploader_count"]);
            string dir = form["dir"] == null ? "" : form["dir"];
            // The requested subfolder must pass Common.CheckChar; for attachments it is replaced
            // by a date folder anyway.
            if (!Common.CheckChar(dir))
            {
                return "-1|Invalid folder name";
            }
            bool unzip = form["unzip"] == "1";
            string _action = query["upload_action"];
            string result = string.Empty;
            bool isAttachment = false;
            // The connection is closed in the finally block further down; the switch passes it to
            // SiteHelper.responseMsg on each rejection path.
            MsSQL mssql = new MsSQL(SiteHelper.mCode());
            mssql.OpenConnection(SiteHelper.connString());
            switch (_action)
            {
                case "ftheme":
                case "btheme":
                case "js_plugin":
                    // For theme and plugin saves, a non-admin gets the "No administrative
                    // privileges" message through SiteHelper.responseMsg.
                    if (!isadmin)
                    {
                        SiteHelper.responseMsg("No administrative privileges", true, mssql);
                    }
                    break;
                case "attachment":
                    if (uploader_count <= 0)
                    {
                        SiteHelper.responseMsg("Please upload the files", true, mssql);
                    }
                    // Attachments go into a date folder in yyyy/MM/dd form, are never unzipped,
                    // and keep their hashed names on disk.
                    dir = DateTime.Now.ToString("yyyy/MM/dd");
                    unzip = false;
                    isAttachment = true;
                    // Only atype 1, ticket attachments, is supported; the ticket's uid must equal
                    // the caller's ucs value, unless the caller is an admin.
                    if (atype == "1")
                    {
                        if (mssql.SingleColValue("select uid from [ticket_list] where tid=" + asid) != ucs)
                        {
                            if (!isadmin)
                            {
                                SiteHelper.responseMsg("Authentication failed", true, mssql);
                            }
                        }
                    }
                    else
                    {
                        SiteHelper.responseMsg("Invalid attachment type", true, mssql);
                    }
                    break;
                default:
                    SiteHelper.responseMsg("Invalid action", true, mssql);
                    break;
            }
            try
            {
                // Builds the FastZip name filter from the whitelist, e.g. "jpg,png" becomes
                // ".jpg$;.png$;", so only files with listed extensions are extracted.
                string fileFilter = ("." + SiteHelper.getUploadConfig(_action, "exts") + "$;").Replace(",", "$;.");
                string typeWhiteList = "," + SiteHelper.getUploadConfig(_action, "exts") + ",";
                int file_count = 0;
                string up_file_name = string.Empty, file_path = string.Empty, file_name = string.Empty, up_file_ext = string.Empty, file_ext = string.Empty;
                NameValueCollection fileList = new NameValueCollection();
                string temp_path = HttpContext.Current.Server.MapPath(SiteHelper.getUploadConfig("get_temp_dir", "prefix"));

                // The virtual path is kept in fileList["dir"] before mapping, so stored attachment
                // URLs stay site-relative.
                string save_dir = SiteHelper.getUploadConfig(_action, "prefix") + dir + "/";
                fileList["dir"] = save_dir;

                save_dir = HttpContext.Current.Server.MapPath(save_dir);

                if (!Directory.Exists(save_dir))
                {
                    Directory.CreateDirectory(save_dir);
                }
                long filesize = 0;
                // Entries with no dot in either name, or whose extensions are not both
                // whitelisted, are skipped silently and do not count.
                for (int i = 0; i < uploader_count; i++)
                {
                    up_file_name = Common.ConvertString(form["uploader_" + i.ToString() + "_tmpname"]).ToLower();
                    file_name = Common.ConvertString(form["uploader_" + i.ToString() + "_name"]).ToLower();
                    // Removing ".." and "/" reduces both names to bare file names inside the
                    // target folder.
                    up_file_name = up_file_name.Replace("..", "").Replace("/", "");
                    file_name = file_name.Replace("..", "").Replace("/", "");
                    if (up_file_name.IndexOf(".") < 0 || file_name.IndexOf(".") < 0)
                    {
                        continue;
                    }
                    up_file_ext = up_file_name.Substring(up_file_name.LastIndexOf(".") + 1);
                    file_ext = file_name.Substring(file_name.LastIndexOf(".") + 1);
                    if (typeWhiteList.IndexOf("," + up_file_ext + ",") < 0 || typeWhiteList.IndexOf("," + file_ext + ",") < 0)
                    {
                        continue;
                    }
                    // The rebuilt name takes the display name's extension, so the temp file is
                    // found only when that extension matches the one the chunk step used for
                    // tmpname.
                    up_file_name = encryptor.MD5(up_file_name, passwordSalt).ToLower() + "." + file_ext;
                    file_path = temp_path + up_file_name;

                    if (File.Exists(file_path)) //临时文件是存在的。
                    {
                        // Size is recorded in whole kilobytes by integer division: 1500 bytes
                        // gives 1.
                        filesize = new FileInfo(file_path).Length / 1024;
                        if (file_ext == "zip" && unzip != false)
                        {
                            // A zip is extracted only if every entry stays inside save_dir;
                            // otherwise nothing is extracted, but the entry is still counted and
                            // its temp file deleted.
                            if (ZipEntriesInsideFolder(file_path, save_dir))
                            {
                                new ICSharpCode.SharpZipLib.Zip.FastZip().ExtractZip(file_path, save_dir, fileFilter);
                            }
                        }
                        else
                        {
                            // Attachments keep the hashed name, so equal display names do not
                            // collide, while other uploads keep the display name; an existing file
                            // with that name is deleted first.
                            if (isAttachment)
                            {
                                if (File.Exists(save_dir + up_file_name))
                                {
                                    File.Delete(save_dir + up_file_name);
                                }
                                File.Move(file_path, save_dir + up_file_name);
                            }
                            else
                            {
                                if (File.Exists(save_dir + file_name))
                                {
                                    File.Delete(save_dir + file_name);
                                }
                                File.Move(file_path, save_dir + file_name);
                            }
                        }
                        // After a move the temp path no longer exists, and after extraction the
                        // zip itself is removed; File.Delete does not throw for a missing file.
                        File.Delete(file_path);
                        // Keys use the loop index, not file_count, so skipped entries leave gaps
                        // in the numbering.
                        fileList["tempfile_" + i.ToString()] = up_file_name;
                        fileList["file_" + i.ToString()] = file_name;
                        fileList["filesize_" + i.ToString()] = filesize.ToString();
                        file_count++;
                    }

                }
                fileList["file_count"] = file_count.ToString();
                if (_action == "attachment")
                {
                    if (file_count > 0)
                    {
                        for (int i = 0; i < uploader_count; i++)
                        {
                            // Skips the gaps left by entries that were not saved.
                            if (fileList["file_" + i.ToString()] == null)
                            {
                                continue;
                            }
                            // Each row stores the display name as aname, the virtual folder plus
                            // hashed name as aurl, and the size in kilobytes in extfield1.
                            mssql.ExecuteSql("insert into [attachment_list] (atype,asid,aname,aurl,atime,extfield1) values (" +
                                atype + "," + asid + ",'" + fileList["file_" + i.ToString()].Replace("'", "''") + "','" +
                                fileList["dir"] + fileList["tempfile_" + i.ToString()] + "'," +
                                Common.convertTime2Int(DateTime.Now).ToString() + "," + fileList["filesize_" + i.ToString()] + ")");
                        }
                        if (atype == "1")
                        {
                            // attcount is recounted from the table rather than incremented, so it
                            // matches the stored rows after repeated uploads.
                            mssql.ExecuteSql("update [ticket_list] set attcount=(select count(aid) from [attachment_list] where atype=" + atype + " and asid=" + asid + ") where tid=" + asid);
                        }
                    }
                    result = "0|" + fileList["file_count"];
                }
                else
                {
                    // The JSON carries dir, file_count and the per-index tempfile_, file_ and
                    // filesize_ keys.
                    result = "0|" + JSON.Serialize(fileList);
                }
            }
            finally
            {
                mssql.CloseConnection();
            }
            return result;
        }

        /// <summary>
        /// Streams one stored attachment to the client. It first clears any pending headers and
        /// content. It then resolves the display name through Ajax.getAjax and the stored path from
        /// attachment_list, sends the file in 100000-byte blocks, and ends the response.
        /// </summary>
        private static void DownloadAttachment(NameValueCollection query)
        {
            HttpContext.Current.Response.ClearHeaders();
            HttpContext.Current.Response.ClearContent();
            string ucs = SiteHelper.getUCS("uss", 1);
            bool isadmin = SiteHelper.isAdmin();
            // A non-numeric id becomes "0", which skips the lookup and leaves filename empty.
            string id = !Common.IsNum(query["id"]) ? "0" : int.Parse(query["id"]).ToString();

            string filename = string.Empty,
                file_fullPath = string.Empty;

            MsSQL mssql = new MsSQL(SiteHelper.mCode());
            mssql.OpenConnection(SiteHelper.connString());
            if (id != "0")
            {
                // Only a non-empty result from this lookup leads to reading aname and the stored
                // aurl.
                string resultDataArray = Ajax.getAjax("attachment", ucs, isadmin, isadmin, false, id, "", "", mssql);
                if (resultDataArray != "")
                {
                    filename = JSON.GetValue(resultDataArray, "aname");
                    file_fullPath = mssql.SingleColValue("select aurl from [attachment_list] where aid=" + id);
                }
            }
            mssql.CloseConnection();

            // An empty filename shows the "file does not exist" message through
            // Common.ShowMessage.
            if (filename == string.Empty)
            {
                Common.ShowMessage("您下载的文件并不存在！", "back", "", true);
            }
            Stream fStream = null;
            try
            {
                byte[] readFile = new byte[100000];
                fStream = new FileStream(HttpContext.Current.Server.MapPath(file_fullPath), FileMode.Open, FileAccess.Read, FileShare.Read);
                // dataToRead counts the remaining bytes; a client disconnect sets it to -1 to
                // leave the loop.
                long dataToRead = fStream.Length;
                HttpContext.Current.Response.ContentType = "application/octet-stream";
                HttpContext.Current.Response.AddHeader("Content-Disposition", "attachment;Content-Length=" + dataToRead.ToString() + "; filename=" + filename);
                while (dataToRead > 0)
                {
                    if (HttpContext.Current.Response.IsClientConnected)
                    {
                        int length = fStream.Read(readFile, 0, 100000);
                        HttpContext.Current.Response.OutputStream.Write(readFile, 0, length);
                        HttpContext.Current.Response.Flush();
                        // A fresh buffer is allocated after each block is written.
                        readFile = new byte[100000];
                        dataToRead = dataToRead - length;
                    }
                    else
                    {
                        dataToRead = -1;
                    }
                }
            }
            catch
            {
                // Any failure while opening or sending the file shows the download error message
                // instead.
                Common.ShowMessage("附件下载错误！", "back", "", false);
            }
            finally
            {
                if (fStream != null)
                {
                    fStream.Close();
                    fStream.Dispose();
                }
            }
            HttpContext.Current.Response.End();
        }

        private static bool IsInsideFolder(string path, string folder)
        {
            try
            {
                string root = Path.GetFullPath(folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks every entry before extraction: names are normalised to the platform separator,
        /// and any rooted or escaping entry returns false. An empty archive returns true.
        /// </summary>
        private static bool ZipEntriesInsideFolder(string zipPath, string folder)
        {
            using (ICSharpCode.SharpZipLib.Zip.ZipFile zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipPath))
            {
                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry entry in zipFile)
                {
                    string entryName = entry.Name.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                    string target;
                    try
                    {
                        target = Path.Combine(folder, entryName);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    if (Path.IsPathRooted(entryName) || !IsInsideFolder(target, folder))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Appends a timestamped entry, followed by a dashed separator, to one log file per day
        /// named log_yyyy-MM-dd.txt in the given folder, and returns the message unchanged.
        /// </summary>
        private static string AppendLog(string _path, string log)
        {
            File.AppendAllText(_path + "log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + log + "\r\n-------------------------------------------\r\n");
            return log;
        }

        /// <summary>
        /// Fills the user homepage template from the caller's account row, group name and service
        /// counts. If no row is found, the name, count and money placeholders stay unreplaced and
        /// group "0" is looked up.
        /// </summary>
        private static string BuildHomepage(string action)
        {
            string ucs = SiteHelper.getUCS("uss", 1);
            StringBuilder tp = new StringBuilder(SiteHelper.readTP("user", "homepage"));
            MsSQL mssql = new MsSQL(SiteHelper.mCode());
            mssql.OpenConnection(SiteHelper.connString());
            // The reader indices below depend on this column order: name string, vcount int,
            // balance and total double, utype int.
            SqlDataReader reader = mssql.ExecuteSqlRs("select name,vcount,balance,total,utype from [user_list] where uid=" + ucs);
            string name = string.Empty, utype = "0";
            if (reader.Read())
            {
                name = reader.GetString(0);
                // An empty name is shown as a link to the user info page.
                if (name == "")
                {
                    name = "<strong><a href=\"?c=userinfo\">未设置</a></strong>";
                }
                tp.Replace("{$eldadex_name}", name).Replace("{$eldadex_serviceCount}", reader.GetInt32(1).ToString());
                tp.Replace("{$eldadex_balance}", reader.GetDouble(2).ToString("0.00")).Replace("{$eldadex_total}", reader.GetDouble(3).ToString("0.00"));
                utype = reader.GetInt32(4).ToString();
            }
            // The reader must be closed before the same connection runs the next queries, since
            // SqlClient allows only one open reader per connection unless multiple active result
            // sets is enabled.
            reader.Close();
            tp.Replace("{$eldadex_utype}", mssql.SingleColValue("select tname from [utype_list] where utype=" + utype));
            // Counts the caller's services with sstatus 0, 3 and 4 into their matching
            // placeholders.
            tp.Replace("{$eldadex_scount_0}", mssql.SingleColValue("select count(sid) from [service_list] where uid=" + ucs + " and sstatus=0"));
            tp.Replace("{$eldadex_scount_3}", mssql.SingleColValue("select count(sid) from [service_list] where uid=" + ucs + " and sstatus=3"));
            tp.Replace("{$eldadex_scount_4}", mssql.SingleColValue("select count(sid) from [service_list] where uid=" + ucs + " and sstatus=4"));
            mssql.CloseConnection();
            return tp.ToString();
        }

        #endregion

    }
}
