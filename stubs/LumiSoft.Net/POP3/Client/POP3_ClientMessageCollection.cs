// Stand-in for LumiSoft.Net (not on NuGet): only what EldaDex calls; the work is handed to MailKit/MimeKit.
using System.Collections;
using System.Collections.Generic;

namespace LumiSoft.Net.POP3.Client
{
    /// <summary>The mailbox's messages, one entry per POP3 message number.</summary>
    public class POP3_ClientMessageCollection : IEnumerable<POP3_ClientMessage>
    {
        private readonly List<POP3_ClientMessage> _items;

        internal POP3_ClientMessageCollection(POP3_Client owner, int count)
        {
            _items = new List<POP3_ClientMessage>(count);
            for (int i = 0; i < count; i++)
                _items.Add(new POP3_ClientMessage(owner, i));
        }

        public IEnumerator<POP3_ClientMessage> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
