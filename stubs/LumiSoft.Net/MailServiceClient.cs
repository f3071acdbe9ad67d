// Stand-in for LumiSoft.Net (not on NuGet): only what EldaDex calls; the work is handed to MailKit/MimeKit.
using System;
using MailKit;
using MailKit.Security;

namespace LumiSoft.Net
{
    /// <summary>
    /// Connection part shared by the mail clients: connect, then on dispose log off
    /// politely (for POP3 that QUIT is what commits the messages marked for deletion).
    /// </summary>
    public abstract class MailServiceClient : IDisposable
    {
        private MailService _service;

        protected MailServiceClient(MailService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        /// <summary>The MailKit client doing the work; throws once disposed.</summary>
        protected MailService Service
        {
            get
            {
                if (_service == null) throw new ObjectDisposedException(GetType().Name);
                return _service;
            }
        }

        /// <summary>
        /// Connects to <paramref name="host"/>:<paramref name="port"/>; with <paramref name="ssl"/>
        /// the connection is TLS from the start, otherwise plain text (no STARTTLS attempt).
        /// </summary>
        public void Connect(string host, int port, bool ssl)
        {
            Service.Connect(host, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        public void Dispose()
        {
            MailService service = _service;
            if (service == null) return;
            _service = null;
            try
            {
                if (service.IsConnected) service.Disconnect(true);
            }
            catch (Exception)
            {
                // Dispose must not throw; the link is dropped below either way.
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}
