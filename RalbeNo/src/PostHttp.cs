using System;
using System.IO;
using System.Web;
using System.Text;
using System.Net;

using System.Diagnostics;

namespace RalbeNo
{
    public class PostHttp
	{
        /// <summary>
        /// Debug HTML is built only when this is exactly "true", case-sensitive.
        /// </summary>
        public string m_sShowDebug;
        /// <summary>
        /// This is a path prefix for the log file; null or empty turns logging off.
        /// </summary>
        public string m_sSaveDebug;

        private string m_sServerUrl;
        private string m_sXmlContent;
        private string m_sXmlReturn;
        public string m_sResult;


        /// <summary>
        /// 传入发送数据
        /// </summary>
        /// <param name="sXmlContent">待发送的XML数据</param>
        /// <returns>true 或 false</returns>
        public bool addFields(string sXmlContent)
        {
            this.m_sXmlContent = sXmlContent;
            return true;
        } // end function

        /// <summary>
        /// 传入发送地址
        /// </summary>
        /// <param name="sServerUrl">待连接的URL地址</param>
        /// <returns>true 或 false</returns>
        public bool postPage(string sServerUrl)
		{
			// 定义地址
			this.m_sServerUrl = sServerUrl;

            Encoding  encode = Encoding.GetEncoding("UTF-8");
			// ContentLength must be the UTF-8 byte count, not the character count: "中" is one
			// character but three bytes. addFields must be called first, because a null body
			// throws here, outside the try.
			byte[] data = encode.GetBytes(this.m_sXmlContent);
			// 创建post对象
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.m_sServerUrl);			
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = data.Length;
			this.showDebug("PostHttp::开始解析远程URL:" + this.m_sServerUrl, "0");
			// 向地址发送数据
			try
			{
				using(Stream writer = request.GetRequestStream())
				{
					writer.Write(data, 0, data.Length);
				} // end using
				this.showDebug("PostHttp::成功向远程URL发送数据:", this.m_sXmlContent.Replace(">", ">\n"));

				// 接收返回的信息
				HttpWebResponse response;
				// Non-success HTTP statuses throw here and end in the catch with false.
				// m_sXmlReturn then keeps its earlier value.
				response = (HttpWebResponse)request.GetResponse();
				Stream responseStream = response.GetResponseStream();
				StreamReader streamReader = new StreamReader(responseStream, encode);

				StringBuilder temp = new StringBuilder();
				// Peek gives -1 once the data received so far is used up; EndOfStream waits for more.
				while(!streamReader.EndOfStream)
				{
					// ReadLine drops line endings, so every line, including the last, ends with
					// "\r\n".
					temp.Append(streamReader.ReadLine() + "\r\n");
				} // end while
				response.Close();
				this.m_sXmlReturn = temp.ToString();
				this.showDebug("PostHttp::成功从远程URL接收数据:", this.m_sXmlReturn);
				
				// Only a successful exchange is logged.
				this.saveDebug();
                return true;
			}
			catch(Exception e)
			{
				this.showDebug("PostHttp::连接失败！" + e.Message, "1");
                return false;
			} // end try
		} // end function

        /// <summary>
        /// 获取远程URL返回的XML内容
        /// </summary>
        /// <returns>XML数据内容</returns>
        public string getContent()
        {
            return this.m_sXmlReturn;
        } // end function

        /// <summary>
        /// 获取远程URL返回的XML内容
        /// </summary>
        /// <returns>XML数据内容</returns>
        public string getGBKContent()
        {
            return this.m_sXmlReturn;
        } // end function

        /// <summary>
		/// 打印出调试信息
		/// </summary>
		/// <param name="sMessage">过程消息</param>
		/// <param name="sCode">状态（"0" 或 "1"，"1" 以红色显示），或需要显示的内容</param>
		public void showDebug(string sMessage, string sCode)
		{           
			if(this.m_sShowDebug != "true")
			{
				return;
			} // end if

			if(sCode == "1")
			{
				// m_sResult is only appended to, so output accumulates across calls.
				this.m_sResult += "<blockquote><font face=arial size=2 color=red>\n";
			}
			else
			{
				this.m_sResult += "<blockquote><font face=arial size=2 color=green>\n";
			} // end if

			this.m_sResult += "<b>PostHttp Debug --</b>\n";
			this.m_sResult += "[<font color=000077>" + sMessage + "</font>]<br>\n";

			if(sCode != "0" && sCode != "1")
			{
				this.m_sResult += "<table cellpadding=5 cellspacing=1 bgcolor=555555><tr bgcolor=eeeeee><td nowrap valign=bottom>";
                sCode = sCode.Replace(">", "&gt;");
                sCode = sCode.Replace("<", "&lt;");
				// "<br>" is inserted after the angle brackets are escaped; otherwise it would be
				// escaped too.
				sCode = sCode.Replace("\n", "<br>");
				this.m_sResult += sCode;
				this.m_sResult += "</td></tr></table>";
			} // end if

			this.m_sResult += "</font></blockquote>\n";
		} // end function

        /// <summary>
		/// 保存调试信息
		/// </summary>
		public void saveDebug()
		{
			if(string.IsNullOrEmpty(this.m_sSaveDebug))
			{
				return;
			} // end if

			string date = DateTime.Now.ToString("yyyy-MM-dd");
			string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			try
			{
				// The file name is the prefix + yyyy-MM-dd + ".xml"; each exchange of the day is
				// appended to it.
				FileStream F = new FileStream(this.m_sSaveDebug + date + ".xml", FileMode.Append);
				StreamWriter W = new StreamWriter(F);

				W.WriteLine("--------time:" + time + "-----------------------------------------------");
				W.WriteLine("server:" + this.m_sServerUrl);

                // Outside a request HttpContext.Current is null, and the catch skips the local
                // line.
                try
                {
                    W.WriteLine("local:" + HttpContext.Current.Request.ServerVariables["SERVER_NAME"].ToString() + HttpContext.Current.Request.Url.PathAndQuery);
                }
                catch { }

				W.WriteLine("------");
                // This rewrites the stored request itself, not a copy. A later postPage without a
                // new addFields sends the split text.
                this.m_sXmlContent = this.m_sXmlContent.Replace(">", ">\r\n");
				W.WriteLine(this.m_sXmlContent);
                W.WriteLine("------");
				W.WriteLine(this.m_sXmlReturn);
				W.WriteLine("------------------------------------------------------------------------------");
				W.WriteLine("");

				W.Close();
			}
			catch
			{
				this.showDebug("PostHttp::无法写入日志文件！", "1");
			} // end try
		} // end function
	} // end class
} // end namespace
