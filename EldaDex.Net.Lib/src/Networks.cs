using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace EldaDex.Net.Lib
{
    /// <summary>
    /// HTTP, NTP, mail and download helpers.
    /// </summary>
    public class Networks
    {
        /// <summary>
        /// Creates the helper. The code is not used.
        /// </summary>
        /// <param name="mCode">The caller code.</param>
        public Networks(string mCode)
        {
        }

        /// <summary>
        /// Posts the form URL-encoded and returns the response body, or "Error:" + message on failure.
        /// </summary>
        /// <param name="url">The address.</param>
        /// <param name="form">The form fields.</param>
        /// <param name="enc">The encoding name, e.g. "utf-8".</param>
        public string PostData(string url, NameValueCollection form, string enc)
        {
            try
            {
                Encoding encoding = Encoding.GetEncoding(enc);
                StringBuilder body = new StringBuilder();
                for (int i = 0; i < form.Count; i++)
                {
                    if (i > 0)
                        body.Append('&');
                    body.Append(HttpUtility.UrlEncode(form.GetKey(i) ?? "", encoding)).Append('=').Append(HttpUtility.UrlEncode(form[i] ?? "", encoding));
                }
                byte[] data = encoding.GetBytes(body.ToString());
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded; charset=" + enc;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }
        }

        /// <summary>
        /// Asks an SNTP server (UDP 123, 3 s timeout) for the time, in UTC. Returns 1900-01-01 (local kind,
        /// so ToLocalTime keeps it) on failure.
        /// </summary>
        /// <param name="server">The NTP host.</param>
        public DateTime GetNTP(string server)
        {
            try
            {
                byte[] packet = new byte[48];
                packet[0] = 0x1B;
                using (UdpClient udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = 3000;
                    udp.Client.SendTimeout = 3000;
                    udp.Connect(server, 123);
                    udp.Send(packet, packet.Length);
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply = udp.Receive(ref remote);
                    if (reply.Length < 48)
                        throw new InvalidDataException("Short NTP reply");
                    ulong seconds = ((ulong)reply[40] << 24) | ((ulong)reply[41] << 16) | ((ulong)reply[42] << 8) | reply[43];
                    ulong fraction = ((ulong)reply[44] << 24) | ((ulong)reply[45] << 16) | ((ulong)reply[46] << 8) | reply[47];
                    double ms = seconds * 1000.0 + fraction * 1000.0 / 4294967296.0;
                    return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms);
                }
            }
            catch (Exception)
            {
                return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Local);
            }
        }

        /// <summary>
        /// Sends a mail over SMTP. Keys: host, username, password, port, enablessl, ishtml, sendername, to,
        /// subject, body, timeout (seconds). Returns "0" on success, otherwise "-1|" + message.
        /// </summary>
        /// <param name="m">The mail settings and content.</param>
        public string sendMail(NameValueCollection m)
        {
            try
            {
                int port;
                int timeout;
                if (!int.TryParse(m["port"], out port))
                    port = 25;
                if (!int.TryParse(m["timeout"], out timeout))
                    timeout = 60;
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient(m["host"], port))
                {
                    message.From = new MailAddress(m["username"], m["sendername"] ?? "", Encoding.UTF8);
                    message.To.Add(m["to"]);
                    message.Subject = m["subject"] ?? "";
                    message.SubjectEncoding = Encoding.UTF8;
                    message.Body = m["body"] ?? "";
                    message.BodyEncoding = Encoding.UTF8;
                    message.IsBodyHtml = m["ishtml"] == "true";
                    client.EnableSsl = m["enablessl"] == "true";
                    client.Timeout = timeout * 1000;
                    client.Credentials = new NetworkCredential(m["username"], m["password"]);
                    client.Send(message);
                }
                return "0";
            }
            catch (Exception ex)
            {
                return "-1|" + ex.Message;
            }
        }

        /// <summary>
        /// Downloads a file to a local path. Returns "ok" on success, otherwise the error message.
        /// </summary>
        /// <param name="url">The address.</param>
        /// <param name="localPath">The file to write.</param>
        public string DownFile(string url, string localPath)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, localPath);
                }
                return "ok";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
