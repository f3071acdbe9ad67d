/*
 * Builds an XML request envelope, posts it to a remote server and reads the XML reply, with one
 * error state shared by all steps. Callers call setAgent first, then setXML to build the envelope,
 * then sendServer, and then getContent or getAttributes to read reply fields. Failures record a
 * code and a message through setMessage instead of throwing. Code "0000" means no error. Any other
 * code makes sendServer refuse to post until cleanMessage resets it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;

namespace RalbeNo
{
	public class InitFactory
	{
		public InitFactory()
		{
			// These are the defaults. "0000" with "NO" is the no-error state that checkMessage
			// tests against.
			this.m_sServerUrl="http://api.registrar.example";
			this.m_sCode="0000";
			this.m_sMessage="NO";
			this.m_sUserName="";
			this.m_sLinkPass="";
			this.m_oPost.m_sShowDebug="";
			this.m_oPost.m_sSaveDebug="";
		}

		private string m_sUserName;
		private string m_sLinkPass;

		/// <summary>
		/// Carries both debug settings and each request and response. It is reused across calls on
		/// this instance.
		/// </summary>
		public PostHttp m_oPost=new PostHttp();
		public string m_sServerUrl;
		protected XmlDocument m_oServerXML;
		private string m_sCode;
		private string m_sMessage;		
		private string m_sPostDebug;
		protected XmlDocument m_oXML;		

		public bool setAgent(String sUserName,String sLinkPass)
		{
			this.m_sUserName=sUserName;
			this.m_sLinkPass=sLinkPass;
			return true;
		}

		public bool setSaveDebug(String sSaveDir)
		{
			this.m_oPost.m_sSaveDebug=sSaveDir;
			return true;
		}

		public bool setPostDebug(String sShowDebug)
		{
			this.m_oPost.m_sShowDebug=sShowDebug;
			return true;
		}

		
		protected String getAgentID()
		{
			return this.m_sUserName;
		}

		protected String getDevKit()
		{
			return "DevKit V1.0";
		}


		/// <summary>
		/// Always returns true, even after the catch. Callers must use checkMessage to detect the
		/// 1800 failure.
		/// </summary>
		protected bool setXML(String sCommand,String sParam)
		{
			m_oXML=new XmlDocument();
			try
			{
				XmlDeclaration xmldecl;
				xmldecl=m_oXML.CreateXmlDeclaration("1.0","UTF-8",null);
				m_oXML.AppendChild(xmldecl);

                XmlElement oBoot,oRequest,oNode,oChecksum;
                XmlText oText;
                oBoot=m_oXML.CreateElement("","boot","");
                m_oXML.AppendChild(oBoot);

				oNode=m_oXML.CreateElement("","command","");
                oText=m_oXML.CreateTextNode(sCommand);
                oNode.AppendChild(oText);
                // Item(1) is the boot element, because Item(0) is the XML declaration appended
                // first.
                m_oXML.ChildNodes.Item(1).AppendChild(oNode);

                oNode=m_oXML.CreateElement("","owner","");
				oNode.SetAttribute("epp","3.0");
				oNode.SetAttribute("origin","API");
                oText=m_oXML.CreateTextNode(this.m_sUserName);
                oNode.AppendChild(oText);
                m_oXML.ChildNodes.Item(1).AppendChild(oNode);
				
                oRequest=m_oXML.CreateElement("","request","");
                m_oXML.ChildNodes.Item(1).AppendChild(oRequest);

                oChecksum=m_oXML.CreateElement("","checksum","");
                // Built from the same command, user name and param, so the checksum changes if any
                // of them or the link password changes.
                oText=m_oXML.CreateTextNode(this.createChecksum(sCommand,sParam));
                oChecksum.AppendChild(oText);
				m_oXML.ChildNodes.Item(1).AppendChild(oChecksum);
			}
			catch
			{
				setMessage("1800","请设置您的代理帐号和密码");
			}
			return true;
		}


		/// <summary>
		/// Succeeds only when /boot/message has value="0000". Any other code is stored together
		/// with the element's text. A missing message node gives a null element, which throws and
		/// is reported as 1902.
		/// </summary>
		protected bool sendServer() 
		{
			if(this.checkMessage())
			{
				return false;
			}

			this.m_oPost.addFields(m_oXML.OuterXml);
			if(this.m_oPost.postPage(this.m_sServerUrl))
			{
				try
				{
					m_oServerXML=new XmlDocument();
					this.m_sPostDebug=this.m_oPost.m_sResult;
					this.m_oServerXML.LoadXml(m_oPost.getContent());
                    XmlElement oChild;
					oChild=m_oServerXML.SelectSingleNode("/boot/message") as XmlElement;
					String sCode;
					sCode=oChild.GetAttribute("value");
					if(sCode=="0000")
					{
						this.m_sMessage="OK";
						return true;
					}
					this.setMessage(sCode,oChild.InnerText);
					return false;
				}
				catch(Exception e)
				{
					this.setMessage("1902","XML解析错误："+e.Message);
					return false;
				}
			}
			// Reached when postPage returns false. No reply is parsed in that case.
			setMessage("1801","网络忙，请稍候(net error)");
			return false;
		}

		/// <summary>
		/// A missing node throws on the null result and records 1803. The caller then gets an empty
		/// string, so an empty result alone can't tell a missing node from an empty one.
		/// </summary>
		protected String getContent(String sNode)
		{
			String sValue="";
			try
			{
				XmlNode oChild;
				oChild=m_oServerXML.SelectSingleNode(sNode);
				sValue=oChild.InnerText;
			}
			catch
			{
				this.setMessage("1803","XML解析错误：缺少节点"+sNode);
			}
			return sValue.Trim();
		}

		protected String getAttributes(String sNode,String sAttribute)
		{
			String sRe="";
			try
			{
                XmlElement oElement;
				oElement=m_oServerXML.SelectSingleNode(sNode) as XmlElement;
				sRe=oElement.GetAttribute(sAttribute);
			}
			catch
			{
				this.setMessage("1804","XML解析错误：缺少属性"+sNode+":"+sAttribute);
			}

			return sRe;

		}

		/// <summary>
		/// Scans the attributes by name. A null node, or one with no attribute collection, throws
		/// and records 1805.
		/// </summary>
		protected String getAttributes(XmlNode oNode,String sAttribute)
		{
			String sRe="";
			try
			{
				XmlAttributeCollection oAttributes;
				oAttributes=oNode.Attributes;
				for(int i=0;i<oAttributes.Count;i++)
				{
					if(oAttributes.Item(i).Name==sAttribute)
					{
						sRe=oAttributes.Item(i).Value;
					}
				}
			}
			catch
			{
				this.setMessage("1805","XML解析错误：缺少属性"+sAttribute);
			}

			return sRe;

		}
		
		/// <summary>
		/// Password → Function.MD5Encrypt; then command + user name + param + that result →
		/// Function.MD5Encrypt again.
		/// </summary>
		private String createChecksum(String sCommand,String sParam)
		{
			return Function.MD5Encrypt(sCommand+this.m_sUserName+sParam+Function.MD5Encrypt(this.m_sLinkPass));
		}
		
		
		protected void setMessage(String sCode,String sMessage)
		{
			this.m_sCode=sCode;
			this.m_sMessage=sMessage;
		}

		/// <summary>
		/// Needed after any failure, because sendServer posts nothing while the code differs from
		/// "0000".
		/// </summary>
		public void cleanMessage()
		{
			this.m_sCode="0000";
			this.m_sMessage="NO";
		}

		/// <summary>
		/// True means an error is pending.
		/// </summary>
		public bool checkMessage()
		{
			return(this.m_sCode!="0000");
		}

		public String getCode()
		{
			return this.m_sCode;
		}

		public String getMessage()
		{
			return this.m_sMessage;
		}

		public String getPostDebug()
		{
			return this.m_sPostDebug;
		}
	}
}
