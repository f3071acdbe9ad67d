/*
 * Handles HTTP requests for a ticket plugin that reads replies from a POP3 mailbox. Action
 * dispatches on the "c" query value to save or read a six-line config file, to toggle the plugin,
 * or to trigger a mailbox check through TicketPlugin_Pop3Helper. getTicketConfig turns that file
 * into JSON, which runPOP3 deserializes whenever the helper's static settings are empty.
 * InsertData and the Execute helpers store an emailed reply as a new ticket_list row and update
 * the parent ticket; they use connectionString, which runPOP3 sets, so runPOP3 must run before
 * them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Web;
using System.Collections.Specialized;
using EldaDex.Net.Lib;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;


namespace EldaDex.Net.Modules.Product
{
    public class TicketService
    {
        /// <summary>
        /// Empty until runPOP3 copies the "connectionStrings" app setting into it, and every
        /// Execute helper opens its connection with this value.
        /// </summary>
        public static string connectionString = string.Empty;
        /// <summary>
        /// Set once, when the class is first used, from the config's "cstatus" value; a missing
        /// file gives "1" through the default JSON. After that only setTicketConfig changes it, so
        /// edits made to the file by other means are not seen.
        /// </summary>
        static string available = JSON.GetValue(getTicketConfig(AppDomain.CurrentDomain.BaseDirectory + @"\files\js_plugin\ticketplugin\" + @"config.cs"), "cstatus");
        /// <summary>
        /// Every branch ends in responseMsg; a missing or unknown "c" value writes an empty string.
        /// </summary>
        public static void Action()
        {
            string res = string.Empty;
            var rGet = HttpContext.Current.Request.QueryString;
            var rPost = HttpContext.Current.Request.Form;
            string path = AppDomain.CurrentDomain.BaseDirectory + @"\files\js_plugin\ticketplugin\" + @"config.cs";
            //保存邮件信息
            if (rGet["c"] == "savepop")
            {
                //保存配置信息
                setTicketConfig(path, rPost);

                // These static helper properties are shared by all requests, so a later runpop
                // uses them without rereading the file. A missing form field makes ToString throw,
                // and a non-numeric port makes Convert.ToInt32 throw.
                TicketPlugin_Pop3Helper.Pop3UserName = rPost["pop3username"].ToString();
                TicketPlugin_Pop3Helper.Pop3UserPwd = rPost["pop3pwd"].ToString();
                TicketPlugin_Pop3Helper.Pop3Port = Convert.ToInt32(rPost["pop3port"].ToString());
                // Only the exact value "1" turns SSL on.
                TicketPlugin_Pop3Helper.Pop3UseSsl = rPost["pop3ssl"].ToString() == "1" ? true : false;
                TicketPlugin_Pop3Helper.Pop3Server = rPost["pop3server"].ToString();
                res = TicketPlugin_Pop3Helper.CheckServer();

            }
            else if (rGet["c"] == "getticketconfig")
            {
                //读取配置信息
                res = getTicketConfig(path);
            }
            else if (rGet["c"] == "setenable")
            {
                // The whole file is rewritten from the posted form, so all six fields must be
                // posted, not only cstatus.
                setTicketConfig(path, rPost);
                res = "0";
            }
            else if (rGet["c"] == "runpop")
            {
                // Checks the cached field rather than the file, and only "0" blocks the run.
                if (available == "0")
                {
                    res = "插件已被禁用";
                }
                else
                {
                    res = runPOP3(path);
                }

            }
            responseMsg(res);
        }

        /// <summary>
        /// 读取邮件配置
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string getTicketConfig(string path)
        {
            // Default values for a missing file are empty credentials, server and port, with SSL
            // "1" and status "1".
            StringBuilder json = new StringBuilder();
            if (!File.Exists(path))
            {
                json.Append("{");
                json.Append("\"pop3username\":\"\"");
                json.Append(",\"pop3pwd\":\"\"");
                json.Append(",\"pop3server\":\"\"");
                json.Append(",\"pop3port\":\"\"");
                json.Append(",\"pop3ssl\":\"1\"");
                json.Append(",\"cstatus\":\"1\"");
                json.Append("}");
                return json.ToString();
            }
            // Lines are read in the order setTicketConfig writes them. Missing lines come back
            // null and append nothing, so their fields are empty. Only the username and password
            // are escaped. Backslashes are escaped before quotes so the added backslashes are not
            // doubled: a"b becomes a\"b.
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                StreamReader sr = new StreamReader(fs);
                json.Append("{");
                json.Append("\"pop3username\":\"");
                json.Append((sr.ReadLine() ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""));
                json.Append("\"");
                json.Append(",\"pop3pwd\":\"");
                json.Append((sr.ReadLine() ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""));
                json.Append("\"");
                json.Append(",\"pop3server\":\"");
                json.Append(sr.ReadLine());
                json.Append("\"");
                json.Append(",\"pop3port\":\"");
                json.Append(sr.ReadLine());
                json.Append("\"");
                json.Append(",\"pop3ssl\":\"");
                json.Append(sr.ReadLine());
                json.Append("\"");
                json.Append(",\"cstatus\":\"");
                json.Append(sr.ReadLine());
                json.Append("\"}");
                sr.Close();
            }
            return json.ToString();
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        /// <param name="path"></param>
        /// <param name="rPost"></param>
        private static void setTicketConfig(string path, NameValueCollection rPost)
        {
            // Updates the cached gate before writing. FileMode.Create truncates any existing file.
            available = rPost["cstatus"].ToString();
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine(rPost["pop3username"]);
                sw.WriteLine(rPost["pop3pwd"]);
                sw.WriteLine(rPost["pop3server"]);
                sw.WriteLine(rPost["pop3port"]);
                sw.WriteLine(rPost["pop3ssl"]);
                sw.WriteLine(rPost["cstatus"]);
                sw.Flush();
                sw.Close();
            }
        }

        private static void responseMsg(string str)
        {
            // Response.End stops the request, so no code after the call to Action runs for it.
            HttpContext.Current.Response.Write(str);
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// 后台运行Pop3服务
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string runPOP3(string path)
        {
            // Reloaded on every runpop; ToString throws if the setting is absent.
            connectionString = ConfigurationManager.AppSettings["connectionStrings"].ToString();
            // The settings come from the file only when the helper has no username yet; after
            // savepop, the values held in memory are used.
            if (String.IsNullOrEmpty(TicketPlugin_Pop3Helper.Pop3UserName))
            {
                string res = getTicketConfig(path);
                Hashtable config = (Hashtable)JSON.Deserialize(res);
                TicketPlugin_Pop3Helper.Pop3UserName = config["pop3username"].ToString();
                TicketPlugin_Pop3Helper.Pop3UserPwd = config["pop3pwd"].ToString();
                TicketPlugin_Pop3Helper.Pop3Port = Convert.ToInt32(config["pop3port"].ToString());
                TicketPlugin_Pop3Helper.Pop3UseSsl = config["pop3ssl"].ToString() == "1" ? true : false;
                TicketPlugin_Pop3Helper.Pop3Server = config["pop3server"].ToString();
            }
            // Each line of the file is passed as one pattern. The fixed success text is returned
            // whatever CheckEmails does.
            string[] quoteRegexes = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + @"\files\js_plugin\ticketplugin\" + @"ticket_regex.txt");
            TicketPlugin_Pop3Helper.CheckEmails(quoteRegexes);
            return "自动执行命令已经生效！";
        }

        /// <summary>
        /// 向导入数据库
        /// </summary>
        /// <param name="id"></param>
        /// <param name="repcontent"></param>
        /// <param name="senderEmail"></param>
        /// <returns></returns>
        public static int InsertData(string id, string repcontent, string senderEmail)
        {
            //获取邮件内回复ID,检查是否存在
            var sql = "select uid,vid,ttype,tdepartment from ticket_list where tid=" + id;
            // id is the parent ticket's tid. The method returns 0 when that ticket does not exist
            // or when no user has the sender's address.
            DataRow row = ExecuteDataRow(sql, null);
            if (row == null) return 0;

            //获取邮件地址，检查是否存在
            sql = "select uid,utype,uname,name,adminps from user_list where umail=@umail";
            DataRow userRow = ExecuteDataRow(sql, new SqlParameter[] { new SqlParameter("@umail", senderEmail) });
            if (userRow == null) return 0;

            // Defaults apply to senders whose utype is not "0": role "2" and status 3. A utype "0"
            // sender must own the parent ticket (same uid), and then gets role "1" and status 2;
            // otherwise 0 is returned and nothing is written.
            int status = 3;
            string sutype = "2";
            if (userRow["utype"].ToString() == "0")
            {
                if (row["uid"].ToString() != userRow["uid"].ToString()) return 0;
                sutype = "1";
                status = 2;
            }
            // Example: uname "amy", uid 7 and role 1 give
            // {"username":"amy","role":1,"userid":7,"name":"…"}, with role and userid left
            // unquoted.
            string submitter = "{\"username\":\"" + userRow["uname"] + "\",\"role\":" + sutype + ",\"userid\":" + userRow["uid"] + ",\"name\":\"" + userRow["name"] + "\"}";

            sql = "INSERT INTO ticket_list"
        + "(ttid,uid,vid,ttype,ttitle,tcontent,ttime,tstatus,email,tdepartment,rtime,tnote,submitter,attcount)"
        + "values(@ttid,@uid,@vid,@ttype,@ttitle,@tcontent,@ttime,@tstatus,@email,@tdepartment,@rtime,@tnote,@submitter,@attcount)";
            // The reply row points at the parent through ttid. It copies the parent's uid, vid,
            // ttype and tdepartment, takes the title "Re:" plus id, and sets attcount to 0.
            SqlParameter[] parameters = {
					new SqlParameter("@ttid",id),
					new SqlParameter("@uid",Convert.ToInt32(row["uid"])),
					new SqlParameter("@vid",Convert.ToInt32(row["vid"])),
					new SqlParameter("@ttype",Convert.ToInt32(row["ttype"])),
					new SqlParameter("@ttitle","Re:"+id),
					new SqlParameter("@tcontent",repcontent),
					new SqlParameter("@ttime",DateTime.Now),
					new SqlParameter("@tstatus",status),
					new SqlParameter("@email",false),					
					new SqlParameter("@tdepartment",Convert.ToInt32(row["tdepartment"])),
					new SqlParameter("@rtime",ConvertDateTimeInt(DateTime.Now)),
                    new SqlParameter("@tnote",""),
                    new SqlParameter("@submitter",submitter),
                    new SqlParameter("@attcount",Convert.ToInt32(0))
					};
            // The parent is updated only when the insert affected a row. The value returned is the
            // update's affected-row count, not the insert's.
            if (ExecuteNonQuery(sql, parameters) > 0)
            {
                //修改主工单状态
                sql = "update ticket_list set tstatus=" + status + " where tid=" + id;
                // Reply text containing this phrase sets the parent to status 4, replacing the
                // status chosen from the sender.
                if (repcontent.Contains("已解决"))
                    sql = "update ticket_list set tstatus=4 where tid=" + id;
                return ExecuteNonQuery(sql, null);
            }
            return 0;
        }

        /// <summary>
        /// Returns the first column of the first row as text. When there are no rows, ExecuteScalar
        /// returns null and ToString throws.
        /// </summary>
        public static string ExecuteScalar(string sql, SqlParameter[] parameters)
        {
            using (var cn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(sql, cn))
            {
                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters);
                }
                cn.Open();
                return cmd.ExecuteScalar().ToString();
            }
        }

        /// <summary>
        /// Fills a DataTable and returns only its first row, or null when there are none. The row
        /// stays readable after the connection is disposed.
        /// </summary>
        public static DataRow ExecuteDataRow(string sql, SqlParameter[] parameters)
        {
            using (var cn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(sql, cn))
            {
                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters);
                }
                cn.Open();
                var dataAdapter = new SqlDataAdapter(cmd);
                var dt = new DataTable();
                dataAdapter.Fill(dt);
                if (dt != null && dt.Rows.Count > 0)
                    return dt.Rows[0];
                return null;
            }
        }

        /// <summary>
        /// Returns the affected-row count reported by SQL Server, which InsertData tests for
        /// success.
        /// </summary>
        public static int ExecuteNonQuery(string sql, SqlParameter[] parameters)
        {
            int res = 0;
            using (var cn = new SqlConnection(connectionString))
            {
                cn.Open();
                using (var cmd = new SqlCommand(sql, cn))
                {
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }
                    res = cmd.ExecuteNonQuery();
                }
            }
            return res;
        }

        /// <summary>
        /// 获取时间的整数值，从 1970年1月1日算起的秒数
        /// </summary>
        /// <returns>int</returns>
        private static int ConvertDateTimeInt(DateTime time)
        {
            // An unspecified-kind DateTime is treated as UTC here, so the epoch is shifted to
            // local time to match DateTime.Now. At UTC+8 the start is 1970-01-01 08:00, and a
            // local time of 08:01 that day gives 60.
            var startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }
    }
}
