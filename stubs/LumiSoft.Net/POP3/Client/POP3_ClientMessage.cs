// Stand-in for LumiSoft.Net (not on NuGet): only what EldaDex calls; the work is handed to MailKit/MimeKit.
using System.IO;

namespace LumiSoft.Net.POP3.Client
{
    /// <summary>One message in the mailbox, by its zero-based index (POP3 number - 1).</summary>
    public class POP3_ClientMessage
    {
        private readonly POP3_Client _owner;
        private readonly int _index;

        internal POP3_ClientMessage(POP3_Client owner, int index)
        {
            _owner = owner;
            _index = index;
        }

        /// <summary>Fetches the whole message (RETR) and returns its raw bytes.</summary>
        public byte[] MessageToByte()
        {
            using (Stream stream = _owner.Pop3.GetStream(_index))
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>Marks the message for deletion (DELE); the server drops it on QUIT.</summary>
        public void MarkForDeletion()
        {
            _owner.Pop3.DeleteMessage(_index);
        }
    }
}
