// Stand-in for LumiSoft.Net (not on NuGet): only what EldaDex calls; the work is handed to MailKit/MimeKit.
using System;

namespace LumiSoft.Net.POP3.Client
{
    /// <summary>An error reply of the POP3 server; the message is the reply line, e.g. "-ERR invalid password".</summary>
    public class POP3_ClientException : Exception
    {
        public POP3_ClientException(string responseLine) : base(responseLine)
        {
        }
    }
}
