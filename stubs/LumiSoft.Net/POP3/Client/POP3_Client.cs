// Stand-in for LumiSoft.Net (not on NuGet): only what EldaDex calls; the work is handed to MailKit/MimeKit.
using System;
using System.Text;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace LumiSoft.Net.POP3.Client
{
    /// <summary>POP3 client over MailKit's <see cref="Pop3Client"/>.</summary>
    public class POP3_Client : MailServiceClient
    {
        private POP3_ClientMessageCollection _messages;
        private readonly ReplyLog _log;

        public POP3_Client() : this(new ReplyLog())
        {
        }

        private POP3_Client(ReplyLog log) : base(new Pop3Client(log))
        {
            _log = log;
        }

        internal Pop3Client Pop3 => (Pop3Client)Service;

        /// <summary>
        /// Logs in. Without <paramref name="tryApop"/> APOP is taken off the server's
        /// capabilities, so MailKit uses a SASL mechanism both sides know, else USER/PASS.
        /// </summary>
        public void Authenticate(string userName, string password, bool tryApop)
        {
            Pop3Client pop3 = Pop3;
            if (!tryApop && (pop3.Capabilities & Pop3Capabilities.Apop) != 0)
                pop3.Capabilities &= ~Pop3Capabilities.Apop;
            try
            {
                pop3.Authenticate(userName, password);
            }
            catch (AuthenticationException) when (_log.Reply.StartsWith("-ERR"))
            {
                // MailKit's message leaves out the server's words; LumiSoft reports its reply line.
                throw new POP3_ClientException(_log.Reply);
            }
            _messages = null;
        }

        /// <summary>The messages in the mailbox, as counted when first asked after logging in.</summary>
        public POP3_ClientMessageCollection Messages
        {
            get
            {
                Pop3Client pop3 = Pop3;
                if (!pop3.IsAuthenticated)
                    throw new InvalidOperationException("The POP3 client is not authenticated.");
                if (_messages == null)
                    _messages = new POP3_ClientMessageCollection(this, pop3.Count);
                return _messages;
            }
        }
    }

    /// <summary>Keeps the first line of the server's reply to the last command.</summary>
    internal sealed class ReplyLog : IProtocolLogger
    {
        private readonly StringBuilder _reply = new StringBuilder();

        public IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; }

        public string Reply
        {
            get
            {
                string s = _reply.ToString();
                int end = s.IndexOf("\r\n", StringComparison.Ordinal);
                return end < 0 ? s : s.Substring(0, end);
            }
        }

        public void LogConnect(Uri uri) { }

        public void LogClient(byte[] buffer, int offset, int count) { _reply.Clear(); }

        public void LogServer(byte[] buffer, int offset, int count) { _reply.Append(Encoding.UTF8.GetString(buffer, offset, count)); }

        public void Dispose() { }
    }
}
