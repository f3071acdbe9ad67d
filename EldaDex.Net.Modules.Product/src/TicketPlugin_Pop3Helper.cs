/*
 * Polls a POP3 mailbox and turns replies into ticket entries. Connection settings live in static
 * fields set through the properties, so every caller shares them and they must be assigned before
 * either method runs. CheckServer only connects and logs in, then reports the outcome as a string.
 * CheckEmails reads each message and takes a ticket id from a subject tag. It cuts the body down
 * to the reply text and pulls out the sender address. It then stores the result through
 * TicketService.InsertData and marks the message for deletion when rows were inserted.
 */
using System;

using LumiSoft.Net;
using LumiSoft.Net.POP3.Client;

using LumiSoft.Net.Mail;

using System.Text.RegularExpressions;
using LumiSoft.Net.Mime;

namespace EldaDex.Net.Modules.Product
{
    /// <summary>
    /// 邮件程序
    /// </summary> 
    public class TicketPlugin_Pop3Helper
    {

        private static string _Pop3UserName;

        /// <summary>
        /// Pop3服务器用户
        /// </summary>
        public static string Pop3UserName
        {
            get { return _Pop3UserName; }
            set { _Pop3UserName = value; }
        }
        private static string _Pop3UserPwd;

        /// <summary>
        /// Pop3服务器密码
        /// </summary>
        public static string Pop3UserPwd
        {
            get { return _Pop3UserPwd; }
            set { _Pop3UserPwd = value; }
        }
        private static string _Pop3Server;

        /// <summary>
        /// Pop3服务器IP
        /// </summary>
        public static string Pop3Server
        {
            get { return _Pop3Server; }
            set { _Pop3Server = value; }
        }

        private static int _Pop3Port;

        /// <summary>
        /// Pop3服务器端口
        /// </summary>
        public static int Pop3Port
        {
            get { return _Pop3Port; }
            set { _Pop3Port = value; }
        }

        private static bool _Pop3UseSsl;

        /// <summary>
        /// Pop3是否启用SSL加密
        /// </summary>
        public static bool Pop3UseSsl
        {
            get { return _Pop3UseSsl; }
            set { _Pop3UseSsl = value; }
        }

        /// <summary>
        /// 验证配置
        /// </summary>
        /// <returns></returns>
        public static string CheckServer()
        {
            // "0" means connecting and authenticating both succeeded. Any exception replaces it
            // with its message text, so callers compare the result with "0".
            string res = "0";
            using (POP3_Client pop3Client = new POP3_Client())
            {
                try
                {
                    pop3Client.Connect(_Pop3Server, _Pop3Port, _Pop3UseSsl);
                    pop3Client.Authenticate(_Pop3UserName, _Pop3UserPwd, false);
                }
                catch (Exception ex)
                {
                    res = ex.Message;
                }
            }
            return res;
        }

        /// <summary>
        /// 检查邮件
        /// </summary>
        /// <returns></returns>
        public static void CheckEmails(string[] quoteRegexes)
        {
            //定义Pop3Cli
            POP3_Client pop3Client = new POP3_Client();
            try
            {
                //连接Pop服务器
                pop3Client.Connect(_Pop3Server, _Pop3Port, _Pop3UseSsl);
                //验证Pop服务器的用户名和密码
                pop3Client.Authenticate(_Pop3UserName, _Pop3UserPwd, false);
                //获取Pop服务器的，邮件集合
                POP3_ClientMessageCollection messageCollection = pop3Client.Messages;

                //遍历查到的邮件列表
                foreach (POP3_ClientMessage message in messageCollection)
                {
                    //获取邮件源码存放到数组
                    byte[] data = message.MessageToByte();

                    //解析邮件
                    Mime mime = Mime.Parse(data);
                    if (!string.IsNullOrEmpty(mime.MainEntity.Subject))
                    {
                        //获取邮件Id
                        string subject = mime.MainEntity.Subject;
                        // Example: the subject "Re: Printer down [#1234]" yields id "1234". Only
                        // the first tag counts, and a message with no tag is left on the server
                        // untouched.
                        Regex rx = new Regex(@"\[#(?<id>\d+)\]");
                        Match match = rx.Match(subject);
                        if (match.Success)
                        {
                            //保存Ticket的ID
                            string id = match.Groups["id"].Value;
                            //保存邮件内容对象
                            string body = mime.BodyText;
                            // Plain text is preferred and HTML is the fallback. An empty string is
                            // the last resort so the later Length and Substring calls always get a
                            // string.
                            if (body == null) body = mime.BodyHtml;
                            if (body == null) body = "";

                            string repcontent = "";
                            foreach (string strRegex in quoteRegexes)
                            {
                                // Doubled backslashes in each configured pattern are collapsed to
                                // single ones before compiling. The first pattern that matches
                                // anywhere in the body wins, and only the text before that match
                                // is kept as the reply.
                                rx = new Regex(strRegex.Replace("\\\\","\\"));
                                match = rx.Match(body);
                                if (match.Success)
                                {
                                    repcontent = body.Substring(0, match.Index);
                                    break;
                                }
                            }
                            // This covers two cases: no pattern matched, or a match at index 0
                            // left nothing. In either case the whole body is used, cut to its
                            // first 999 characters when it is 1000 or longer.
                            if (repcontent.Length <= 0)
                            {
                                if (body.Length >= 1000)
                                    repcontent = body.Substring(0, 999);
                                else
                                    repcontent = body;
                            }
                            string senderEmail =mime.MainEntity.From.ToAddressListString();

                            // For "Name <user@host>" the text between "<" and ">" gives
                            // "user@host". With no "<", IndexOf returns -1, so Substring(0) keeps
                            // the whole string.
                            senderEmail = senderEmail.Substring(senderEmail.IndexOf("<") + 1);
                            if (senderEmail.IndexOf(">") >= 0)
                                senderEmail = senderEmail.Substring(0, senderEmail.IndexOf(">"));
                            // Encoding runs before the line breaks are swapped, so the inserted br
                            // tags are not escaped. Encoding can lengthen the text, hence the
                            // second 999-character cap below.
                            repcontent = System.Web.HttpUtility.HtmlEncode(repcontent).Replace("\r\n", "<br>").Replace("\n", "<br>");
                            if (repcontent.Length >= 1000)
                                repcontent = repcontent.Substring(0, 999);
                            // Only a positive row count marks the message for deletion. Otherwise
                            // it stays on the server and is read again on the next run.
                            if (TicketService.InsertData(id, repcontent,senderEmail) > 0)
                            {
                                //设定按插入的行做删除标记
                                message.MarkForDeletion();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is rethrown as a plain Exception that carries only the original
                // message text.
                throw new Exception(e.Message);
            }
            finally
            {
                // The client is disposed whether processing finished or threw.
                if (pop3Client != null)
                {
                    pop3Client.Dispose();
                }
            }
        }
    }
}
