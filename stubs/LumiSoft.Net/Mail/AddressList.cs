// Stand-in for LumiSoft.Net (not on NuGet): only what EldaDex calls; the work is handed to MailKit/MimeKit.
using MimeKit;

namespace LumiSoft.Net.Mail
{
    /// <summary>An address header's list (From, To, ...) over MimeKit's <see cref="InternetAddressList"/>.</summary>
    public class AddressList
    {
        private readonly InternetAddressList _list;

        internal AddressList(InternetAddressList list)
        {
            _list = list;
        }

        /// <summary>
        /// The addresses, decoded, comma-separated, each as <c>Name &lt;user@host&gt;</c>
        /// (or <c>user@host</c> when there is no name).
        /// </summary>
        public string ToAddressListString()
        {
            return _list.ToString();
        }
    }
}
