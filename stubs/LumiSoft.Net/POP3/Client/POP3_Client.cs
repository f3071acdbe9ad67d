// Stand-in for LumiSoft.Net (not on NuGet): only what EldaDex calls; the work is handed to MailKit/MimeKit.
using System;
using MailKit.Net.Pop3;

namespace LumiSoft.Net.POP3.Client
{
    /// <summary>POP3 client over MailKit's <see cref="Pop3Client"/>.</summary>
    public class POP3_Client : MailServiceClient
    {
        private POP3_ClientMessageCollection _messages;

        public POP3_Client() : base(new Pop3Client())
        {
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
            pop3.Authenticate(userName, password);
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
}
