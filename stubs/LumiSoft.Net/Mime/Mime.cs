// Stand-in for LumiSoft.Net (not on NuGet): only what EldaDex calls; the work is handed to MailKit/MimeKit.
using System;
using System.IO;
using MimeKit;

namespace LumiSoft.Net.Mime
{
    /// <summary>A parsed message over MimeKit's <see cref="MimeMessage"/>.</summary>
    public class Mime
    {
        private readonly MimeMessage _message;

        private Mime(MimeMessage message)
        {
            _message = message;
            MainEntity = new MimeEntity(message);
        }

        /// <summary>Parses a raw RFC 822/MIME message.</summary>
        public static Mime Parse(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            using (MemoryStream stream = new MemoryStream(data, false))
                return new Mime(MimeMessage.Load(stream));
        }

        /// <summary>The top-level entity, whose headers are the message's.</summary>
        public MimeEntity MainEntity { get; }

        /// <summary>The decoded text/plain body, or null when there is none.</summary>
        public string BodyText => _message.TextBody;

        /// <summary>The decoded text/html body, or null when there is none.</summary>
        public string BodyHtml => _message.HtmlBody;
    }
}
