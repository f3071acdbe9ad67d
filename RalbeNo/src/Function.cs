using System.IO;
using System.Web;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RalbeNo
{
	/// <summary>
	/// Function 通用类
	/// </summary>
	public class Function
	{
		/// <summary>
		/// 检测输入参数是否为Email
		/// </summary>
		/// <param name="sEmail">需要检测的邮箱地址</param>
		/// <returns>true or false</returns>
		public static bool checkEmail(string sEmail)
		{
			return Regex.IsMatch(sEmail, @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
		} // end function

		/// <summary>
		/// 检测输入参数是否为数字
		/// </summary>
		/// <param name="sNumber">检测数字</param>
		/// <param name="iLeft">数字长度下限</param>
		/// <param name="iRight">数字长度上限</param>
		/// <returns>true or false</returns>
		public static bool checkNumber(string sNumber, int iLeft, int iRight)
		{
			// The bounds are built into the pattern: (s, 4, 10) gives "^([0-9]{4,10})$". With
			// iLeft 0, "" matches.
			return Regex.IsMatch(sNumber, "^([0-9]{" + iLeft + "," + iRight + "})$");
		} // end function
		
		/// <summary>
		/// 检查输入参数的长度
		/// </summary>
		/// <param name="sString">检查参数</param>
		/// <param name="iLeft">字符长度下限</param>
		/// <param name="iRight">字符长度上限</param>
		/// <returns>true or false</returns>
		public static bool checkLength(string sString, int iLeft, int iRight)
		{
            // Counts UTF-16 units, not bytes. A null string throws.
            if (sString.Length < iLeft || sString.Length > iRight)
            {
                return false;
            } // end if
			return true;
		} // end function

		/// <summary>
		/// 检查输入参数是否为域名
		/// </summary>
		/// <param name="sDomain">需要检测域名</param>
		/// <returns>true or false</returns>
		public static bool checkDomain(string sDomain)
		{
			// Lowercase only, with at least two characters before the last dot. "ab.cn" passes,
			// while "a.cn" and "AB.cn" fail.
			return Regex.IsMatch(sDomain, @"^[0-9a-z]+[0-9a-z\.-]+\.+[a-z]+$");
		} // end function

		/// <summary>
		/// 检查字符（只含英文、数字及英文标点符号）的函数
		/// </summary>
		/// <param name="sEnglish">需要检测的字符</param>
		/// <returns>true or false</returns>
		public static bool checkEnglish(string sEnglish)
		{
			return Regex.IsMatch(sEnglish, @"^([0-9]|[A-Z]|[a-z]| |~|!|@|#|\$|%|\^|\*|\(|\)|_|\+|\||`|\-|\\|\{|\}|\[|\]|:|'|<|>|\?|\,|\.|/)*$");
		} // end function

		/// <summary>
		/// 检查字符（只含英文、数字及英文标点符号）的函数1
		/// </summary>
		/// <param name="sEnglish">需要检测的字符</param>
		/// <returns>true or false</returns>
		public static bool checkEnglish2(string sEnglish)
		{
			return Regex.IsMatch(sEnglish, @"^([0-9]|[A-Z]|[a-z]| |~|!|@|#|\$|%|\^|&|\*|\(|\)|_|\+|\||`|\-|\\|\{|\}|\[|\]|:|;|'|<|>|\?|\,|\.|/)*$");
		} // end function

		/// <summary>
		/// 检查是IP地址
		/// </summary>
		/// <param name="sIP">需要检测的字符</param>
		/// <returns>true or false</returns>
		public static bool checkIP(string sIP)
		{
            // Checks only the characters and a length of 7 to 15, not the dot count or the octet
            // values.
            return Regex.IsMatch(sIP,@"^[0-9\.]{7,15}$");
		} // end function

		/// <summary>
		/// 得到当前URL
		/// </summary>
		/// <returns>当前URL</returns>
		public  static string getUrl()
		{
			// Needs an active HTTP request; HttpContext.Current is null otherwise.
			return HttpContext.Current.Request.Url.PathAndQuery;
		} // end function

		/// <summary>
		/// MD5加密字符
		/// </summary>
		/// <param name="sStr">需要加密的字符</param>
		/// <returns>加密字符</returns>
		public static string MD5Encrypt(string sStr)
		{
			MD5 md5Hash = MD5.Create();
			// Encoding.Default is the machine's ANSI code page, so non-ASCII input can hash
			// differently on different machines. The output is 32 lowercase hex characters, two
			// for each of the 16 bytes.
			byte[] data = md5Hash.ComputeHash(Encoding.Default.GetBytes(sStr));
			StringBuilder sBuilder = new StringBuilder();
			for (int i = 0; i < data.Length; i++)
			{
				sBuilder.AppendFormat("{0:x2}",data[i]);
			} // end for
			return sBuilder.ToString();
		} // end function
	} // end class
} // end namespace
