// Stand-in for LumiSoft.Net (not on NuGet): only what EldaDex calls; the work is handed to MailKit/MimeKit.
using LumiSoft.Net.Mail;
using MimeKit;

namespace LumiSoft.Net.Mime
{
    /// <summary>The message's top-level entity: its header fields, decoded by MimeKit.</summary>
    public class MimeEntity
    {
        private readonly MimeMessage _message;

        internal MimeEntity(MimeMessage message)
        {
            _message = message;
        }

        /// <summary>The decoded Subject, or null when the header is absent.</summary>
        public string Subject => _message.Subject;

        /// <summary>The From addresses (an empty list when the header is absent).</summary>
        public AddressList From => new AddressList(_message.From);
    }
}
