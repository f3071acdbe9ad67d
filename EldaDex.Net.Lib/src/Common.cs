using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.VisualBasic;

namespace EldaDex.Net.Lib
{
    /// <summary>
    /// Common helpers: input checks, HTML encoding, time conversion and response output.
    /// </summary>
    public static class Common
    {
        private static readonly Regex NumRegex = new Regex(@"^-?[0-9]+(\.[0-9]+)?$");
        private static readonly Regex CharRegex = new Regex(@"^[A-Za-z0-9_]+$");
        private static readonly Regex EmailRegex = new Regex(@"^[A-Za-z0-9_.+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+$");

        /// <summary>
        /// The library version label.
        /// </summary>
        public static string Version
        {
            get { return typeof(Common).Assembly.GetName().Version.ToString(2); }
        }

        /// <summary>
        /// True only for an optional leading '-', digits, and an optional '.' followed by digits.
        /// </summary>
        /// <param name="s">The text to check.</param>
        public static bool IsNum(string s)
        {
            return !string.IsNullOrEmpty(s) && NumRegex.IsMatch(s);
        }

        /// <summary>
        /// HTML-encodes the text (quotes become &amp;quot; and &amp;#39;). null gives "".
        /// </summary>
        /// <param name="s">The text.</param>
        public static string ConvertString(string s)
        {
            return s == null ? "" : HttpUtility.HtmlEncode(s);
        }

        /// <summary>
        /// Returns the number as text.
        /// </summary>
        /// <param name="n">The number.</param>
        public static string ConvertString(int n)
        {
            return n.ToString();
        }

        /// <summary>
        /// HTML-decodes the text, the inverse of ConvertString. null gives "".
        /// </summary>
        /// <param name="s">The encoded text.</param>
        public static string UnConvertString(string s)
        {
            return s == null ? "" : HttpUtility.HtmlDecode(s);
        }

        /// <summary>
        /// Writes the text to the response as it is and ends the request.
        /// </summary>
        /// <param name="s">The text to write.</param>
        public static void responseMsg(string s)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Write(s);
            response.End();
        }

        /// <summary>
        /// Writes a script that shows an alert (skipped when msg is "") and then navigates.
        /// </summary>
        /// <param name="msg">The alert text.</param>
        /// <param name="url">"back" for history back, otherwise the address to open ("" stays).</param>
        /// <param name="target">"_top" for the top window, otherwise the current window.</param>
        /// <param name="end">Ends the request after writing.</param>
        public static void ShowMessage(string msg, string url, string target, bool end)
        {
            string win = target == "_top" ? "top" : "window";
            StringBuilder js = new StringBuilder("<script type=\"text/javascript\">");
            if (!string.IsNullOrEmpty(msg))
                js.Append("alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');");
            if (url == "back")
                js.Append(win + ".history.back();");
            else if (!string.IsNullOrEmpty(url))
                js.Append(win + ".location.href='" + HttpUtility.JavaScriptStringEncode(url) + "';");
            js.Append("</script>");
            HttpResponse response = HttpContext.Current.Response;
            response.Write(js.ToString());
            if (end)
                response.End();
        }

        /// <summary>
        /// Seconds since local 1970-01-01, clamped to the int range.
        /// </summary>
        /// <param name="t">The time.</param>
        public static int convertTime2Int(DateTime t)
        {
            double seconds = (t - UnixStart()).TotalSeconds;
            if (seconds >= int.MaxValue)
                return int.MaxValue;
            if (seconds <= int.MinValue)
                return int.MinValue;
            return (int)seconds;
        }

        /// <summary>
        /// The local time for a value from convertTime2Int.
        /// </summary>
        /// <param name="t">Seconds since local 1970-01-01.</param>
        public static DateTime convertInt2Time(int t)
        {
            return UnixStart().AddSeconds(t);
        }

        private static DateTime UnixStart()
        {
            return TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
        }

        /// <summary>
        /// True when DateTime.Parse accepts the text. null or "" gives false.
        /// </summary>
        /// <param name="s">The text.</param>
        public static bool isDateTime(string s)
        {
            DateTime d;
            return !string.IsNullOrEmpty(s) && DateTime.TryParse(s, out d);
        }

        /// <summary>
        /// True for a non-empty identifier of letters, digits and '_'.
        /// </summary>
        /// <param name="s">The text.</param>
        public static bool CheckChar(string s)
        {
            return !string.IsNullOrEmpty(s) && CharRegex.IsMatch(s);
        }

        /// <summary>
        /// True for a syntactically valid e-mail address.
        /// </summary>
        /// <param name="s">The address.</param>
        public static bool IsEmail(string s)
        {
            return !string.IsNullOrEmpty(s) && EmailRegex.IsMatch(s);
        }

        /// <summary>
        /// Kind 2: an 8-char code of digits and capital letters. Otherwise: a 16-char lowercase hex token.
        /// </summary>
        /// <param name="kind">1 or 2.</param>
        public static string RandomString(int kind)
        {
            const string codeChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            byte[] bytes = new byte[8];
            StringBuilder sb = new StringBuilder();
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            foreach (byte b in bytes)
            {
                if (kind == 2)
                    sb.Append(codeChars[b % codeChars.Length]);
                else
                    sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Simplified to Traditional Chinese. Returns the text unchanged when the conversion is unavailable.
        /// </summary>
        /// <param name="s">The text.</param>
        public static string ConvertToBig5(string s)
        {
            try
            {
                return Strings.StrConv(s, VbStrConv.TraditionalChinese, 2052);
            }
            catch (Exception)
            {
                return s;
            }
        }

        /// <summary>
        /// Traditional to Simplified Chinese. Returns the text unchanged when the conversion is unavailable.
        /// </summary>
        /// <param name="s">The text.</param>
        public static string ConvertToGb2312(string s)
        {
            try
            {
                return Strings.StrConv(s, VbStrConv.SimplifiedChinese, 2052);
            }
            catch (Exception)
            {
                return s;
            }
        }
    }
}
