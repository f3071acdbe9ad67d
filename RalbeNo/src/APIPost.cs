/*
 * Builds XML requests for a domain's mail-hosting (邮局) service and sends them through the
 * inherited sendServer: an availability check, opening, product or quantity change, renewal,
 * status query, and contact read and write. Callers first fill the fields through the setters and
 * then call one post method. Each post method calls setXML with an operation name and appends
 * child elements under /boot/request of the inherited m_oXML. When sendServer succeeds, the method
 * copies /boot/result values back into the fields with getContent. Contact details travel as
 * DTOPost objects: callers fill oDTOPost, setContactAsp moves it into m_oPostContact, and postNew
 * and postSetContact write that object out.
 */
namespace RalbeNo
{
	/// <summary>
	/// setMessage, setXML, m_oXML, sendServer and getContent come from InitFactory. One instance
	/// keeps one service's fields between calls, so the values echoed by one reply feed the next
	/// request.
	/// </summary>
	public class APIPost : InitFactory
	{

		private string m_sProduct;
		private int m_iQuantity;
		private string m_sDomain;
		private string m_sGroup;
		private int m_iPeriod;
		/// <summary>
		/// Never sent in any request; it is filled only by setCipher or by the replies to postNew,
		/// postUpdate and postGetStatus.
		/// </summary>
		private string m_sCipher;
		/// <summary>
		/// Filled only by setStatus or postGetStatus; postCheck reads a status from its reply but
		/// does not store it here.
		/// </summary>
		private string m_sStatus;
		private string m_sCreationDate;
		private string m_sExpirationDate;
		/// <summary>
		/// The contact that postNew and postSetContact write out. It is replaced by setContactInfo,
		/// by setContactAsp, or by a successful postGetContact.
		/// </summary>
		private DTOPost m_oPostContact = new DTOPost();
		/// <summary>
		/// A separate instance from m_oPostContact at construction, so edits made to it reach
		/// requests only after setContactAsp makes both fields refer to the same object.
		/// </summary>
		public DTOPost oDTOPost = new DTOPost();
		#region "set and method"

		public string getProduct()
		{
			return m_sProduct;
		}

		public bool setProduct(string sProduct)
		{
			// If the length is outside 1-20, code 4902 is recorded, but the value is still stored
			// and true is returned. The error is visible only through the recorded message.
			if (!Function.checkLength(sProduct, 1, 20)) {
				setMessage("4902", "邮局名称字符串不符合要求，长度范围为1-20");
			}
			m_sProduct = sProduct;
			return true;
		}

		public int getQuantity()
		{
			return m_iQuantity;
		}

		public bool setQuantity(int iQuantity)
		{
			// The int is checked as its decimal string, e.g. 12 becomes "12" (two characters). A
			// failure records 4903 but still stores the value and returns true.
			if (!Function.checkNumber(System.Convert.ToString(iQuantity), 1, 11)) {
				setMessage("4903", "Quantity个数不符合要求，长度范围为1-11");
			}
			m_iQuantity = iQuantity;
			return true;
		}

		/// <summary>
		/// Unlike the int overload, a failed check (1-11 digits) here returns false and leaves
		/// m_iQuantity unchanged.
		/// </summary>
		public bool setQuantity(string sQuantity)
		{
			if (!Function.checkNumber(sQuantity, 1, 11)) {
				setMessage("4903", "Quantity个数不符合要求，长度范围为1-11");
				return false;
			} else {
				// This runs only after the check passes. A digit string beyond int range (more
				// than 2147483647) makes int.Parse throw OverflowException.
				m_iQuantity = int.Parse(sQuantity);
				return true;
			}
		}

		public string getDomain()
		{
			return m_sDomain;
		}

		public bool setDomain(string sDomain)
		{
			// An invalid domain records 4904, and the value is stored anyway.
			if (!Function.checkDomain(sDomain)) {
				setMessage("4904", "域名不合法");
			}
			m_sDomain = sDomain;
			return true;
		}

		public string getGroup()
		{
			return m_sGroup;
		}

		public bool setGroup(string sGroup)
		{
			// The length range here is 1-10 with code 4905, and the value is stored even on
			// failure.
			if (!Function.checkLength(sGroup, 1, 10)) {
				setMessage("4905", "机房字符串不符合要求，长度范围为1-10");
			}
			m_sGroup = sGroup;
			return true;
		}

		public int getPeriod()
		{
			return m_iPeriod;
		}

		public bool setPeriod(int iPeriod)
		{
			// Same pattern as setQuantity(int), with code 4906.
			if (!Function.checkNumber(System.Convert.ToString(iPeriod), 1, 11)) {
				setMessage("4906", "注册年限不符合要求，长度范围为1-11");
			}
			m_iPeriod = iPeriod;
			return true;
		}

		/// <summary>
		/// Like setQuantity(string): on a failed check it returns false and leaves m_iPeriod
		/// unchanged.
		/// </summary>
		public bool setPeriod(string sPeriod)
		{
			if (!Function.checkNumber(sPeriod, 1, 11)) {
				setMessage("4906", "注册年限不符合要求，长度范围为1-11");
				return false;
			} else {
				m_iPeriod = int.Parse(sPeriod);
				return true;
			}
		}

		/// <summary>
		/// The dates are kept as raw strings with no check; the post methods overwrite them from
		/// replies.
		/// </summary>
		public bool setCreationDate(string sCreationDate)
		{
			m_sCreationDate = sCreationDate;
			return true;
		}
		public string getCreationDate()
		{
			return m_sCreationDate;
		}

		public bool setExpirationDate(string sExpirationDate)
		{
			m_sExpirationDate = sExpirationDate;
			return true;
		}
		public string getExpirationDate()
		{
			return m_sExpirationDate;
		}



		public string getStatus()
		{
			return m_sStatus;
		}

		public bool setStatus(string sStatus)
		{
			m_sStatus = sStatus;
			return true;
		}

		public string getCipher()
		{
			return m_sCipher;
		}

		public bool setCipher(string sCipher)
		{
			m_sCipher = sCipher;
			return true;
		}

		public DTOPost getContactInfo()
		{
			return m_oPostContact;
		}

		public bool setContactInfo(DTOPost oPostContact)
		{
			m_oPostContact = oPostContact;
			return true;
		}

		/// <summary>
		/// Always returns true. After the assignment, m_oPostContact and oDTOPost are the same
		/// object, so later edits through either field show up in the next contact request.
		/// </summary>
		public bool setContactAsp()
		{
			//检查contact错误，添加到错误信息中去
			if (oDTOPost.checkMessage()) {
				setMessage(oDTOPost.getCode(), oDTOPost.getMessage());
			}
			m_oPostContact = oDTOPost;
			return true;
		}

		public DTOPost getContactAsp()
		{
			// Returns the same object as getContactInfo.
			return m_oPostContact;
		}

		/// <summary>
		/// Returns true only when sendServer succeeds and the trimmed reply status is exactly
		/// "available". The comparison is case-sensitive, so "Available" records 4901 and returns
		/// false.
		/// </summary>
		public bool postCheck()
		{
			// 检查参数
			if (m_sDomain == "") {
				// An empty domain records 4907, but the request is still built and sent.
				setMessage("4907", "没有获取到要绑定的域名");
			}
			setXML("POST_CHECK", m_sDomain);
			// setXML must run first, because this node is looked up in the document it prepares.
			// If the node is missing, SelectSingleNode returns null and AppendChild throws
			// NullReferenceException.
			System.Xml.XmlNode request = m_oXML.SelectSingleNode("/boot/request");
			System.Xml.XmlElement xmlRequestTag = m_oXML.CreateElement("domainname");
			xmlRequestTag.InnerText = m_sDomain;
			request.AppendChild(xmlRequestTag);
			if (!sendServer()) {
				return false;
			} else {
				// The echoed domain passes back through setDomain before the status test, so it is
				// re-validated, and a malformed echo records 4904.
				this.setDomain(getContent("/boot/result/domainname"));

				if (getContent("/boot/result/status").Trim() == "available") {
					return true;
				} else {
					setMessage("4901", "域名不可以绑定");
					return false;
				}
			}
		}

		/// <summary>
		/// Element order under request: product, quantity, domainname, group, period, then one
		/// contact block taken from m_oPostContact. The reply overwrites every field except
		/// m_iPeriod and m_sStatus.
		/// </summary>
		public bool postNew()
		{
			//检查参数
			if (m_sProduct == "" | m_iQuantity.ToString() == "" | m_sDomain == "" | m_iPeriod.ToString() == "") {
				// The missing-parameter error 4908 is recorded without stopping; the request is
				// still built and sent.
				setMessage("4908", "没有获取到开通邮局必要的参数");
			}
			// The second argument is a plain concatenation with no separators. For example,
			// product "P", quantity 5, domain "a.com" and period 2 give "P5a.com2".
			setXML("POST_NEW", m_sProduct + m_iQuantity.ToString() + m_sDomain + m_iPeriod.ToString());

			System.Xml.XmlNode request = m_oXML.SelectSingleNode("/boot/request");
			System.Xml.XmlElement xmlRequestTag = m_oXML.CreateElement("product");
			xmlRequestTag.InnerText = m_sProduct;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("quantity");
			xmlRequestTag.InnerText = m_iQuantity.ToString();
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("domainname");
			xmlRequestTag.InnerText = m_sDomain;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("group");
			xmlRequestTag.InnerText = m_sGroup;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("period");
			xmlRequestTag.InnerText = m_iPeriod.ToString();
			request.AppendChild(xmlRequestTag);
			// 获取contact信息
			DTOPost oContact = getContactInfo();
			//contact xml创建
			System.Xml.XmlElement xmlContactNode = m_oXML.CreateElement("contact");
			// Contact children in order: organization, street, city, province, country, postcode,
			// name, phone, fax, email. The street element takes its text from getAddress.
			System.Xml.XmlElement xmlContactTag = m_oXML.CreateElement("organization");
			xmlContactTag.InnerText = oContact.getOrganization();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("street");
			xmlContactTag.InnerText = oContact.getAddress();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("city");
			xmlContactTag.InnerText = oContact.getCity();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("province");
			xmlContactTag.InnerText = oContact.getProvince();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("country");
			xmlContactTag.InnerText = oContact.getCountry();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("postcode");
			xmlContactTag.InnerText = oContact.getPostcode();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("name");
			xmlContactTag.InnerText = oContact.getName();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("phone");
			xmlContactTag.InnerText = oContact.getPhone();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("fax");
			xmlContactTag.InnerText = oContact.getFax();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("email");
			xmlContactTag.InnerText = oContact.getEmail();
			xmlContactNode.AppendChild(xmlContactTag);

			// The contact block is attached only after all ten children are filled, and it becomes
			// the last child of request.
			request.AppendChild(xmlContactNode);

			//开始发送
			if (!sendServer()) {
				return false;
			} else {
				m_sProduct = getContent("/boot/result/product");
				// int.Parse throws if the reply's quantity is empty or not numeric. By then
				// m_sProduct has already been overwritten from the reply.
				m_iQuantity = int.Parse(getContent("/boot/result/quantity"));
				m_sGroup = getContent("/boot/result/group");
				m_sCipher = getContent("/boot/result/cipher");
				m_sDomain = getContent("/boot/result/domainname");
				m_sCreationDate = getContent("/boot/result/creationdate");
				m_sExpirationDate = getContent("boot/result/expirationdate");
				return true;
			}
		}
		/// <summary>
		/// Contact details are not sent here. The current product and quantity identify the
		/// existing service, while sNewProduct and iNewQuantity carry the requested values.
		/// </summary>
		public bool postUpdate(string sNewProduct, int iNewQuantity)
		{
			//检查参数
			if (m_sProduct == "" | sNewProduct == "" | iNewQuantity.ToString() == "" | m_iQuantity.ToString() == "" | m_sDomain == "" |
				m_iPeriod.ToString() == "") {
				setMessage("4909", "没有获取到邮局变更必要的参数");
			}
			// The key string is built from the new product and quantity, not the current ones.
			setXML("POST_UPDATE", sNewProduct + iNewQuantity.ToString() + m_sDomain + m_iPeriod.ToString());

			System.Xml.XmlNode request = m_oXML.SelectSingleNode("/boot/request");
			System.Xml.XmlElement xmlRequestTag = m_oXML.CreateElement("product");
			// For example, current "A" with 5 and new "B" with 10 produce <product exist="A"
			// quantity="5">B</product> followed by <quantity>10</quantity>.
			xmlRequestTag.SetAttribute("exist", m_sProduct);
			xmlRequestTag.SetAttribute("quantity", m_iQuantity.ToString());
			xmlRequestTag.InnerText = sNewProduct;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("quantity");
			xmlRequestTag.InnerText = iNewQuantity.ToString();
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("domainname");
			xmlRequestTag.InnerText = m_sDomain;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("group");
			xmlRequestTag.InnerText = m_sGroup;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("period");
			xmlRequestTag.InnerText = m_iPeriod.ToString();
			request.AppendChild(xmlRequestTag);
			//开始发送
			if (!sendServer()) {
				return false;
			} else {
				// The reply overwrites product, group, cipher, quantity, domain and both dates, so
				// the object reflects the changed service afterwards.
				m_sProduct = getContent("/boot/result/product");
				m_sGroup = getContent("/boot/result/group");
				m_sCipher = getContent("/boot/result/cipher");
				m_iQuantity = int.Parse(getContent("/boot/result/quantity"));
				m_sDomain = getContent("/boot/result/domainname");
				m_sCreationDate = getContent("/boot/result/creationdate");
				m_sExpirationDate = getContent("boot/result/expirationdate");
				return true;
			}
		}

		/// <summary>
		/// Unlike postNew, no group or contact is sent. Only product, quantity, domain and
		/// expiration date are read back, and the creation date is left unchanged.
		/// </summary>
		public bool postRenew()
		{
			//检查参数
			if (m_sProduct == "" | m_iQuantity.ToString() == "" | m_sDomain == "" | m_iPeriod.ToString() == "") {
				// Code 4910 is recorded, but the request is still sent.
				setMessage("4910", "没有获取到邮局续费必要的参数");
			}

			setXML("POST_RENEW", m_sProduct + m_iQuantity.ToString() + m_sDomain + m_iPeriod.ToString());

			System.Xml.XmlNode request = m_oXML.SelectSingleNode("/boot/request");
			System.Xml.XmlElement xmlRequestTag = m_oXML.CreateElement("product");
			xmlRequestTag.InnerText = m_sProduct;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("quantity");
			xmlRequestTag.InnerText = m_iQuantity.ToString();
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("domainname");
			xmlRequestTag.InnerText = m_sDomain;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("period");
			xmlRequestTag.InnerText = m_iPeriod.ToString();
			request.AppendChild(xmlRequestTag);
			//开始发送
			if (!sendServer()) {
				return false;
			} else {
				m_sProduct = getContent("/boot/result/product");
				m_iQuantity = int.Parse(getContent("/boot/result/quantity"));
				m_sDomain = getContent("/boot/result/domainname");
				m_sExpirationDate = getContent("boot/result/expirationdate");
				return true;
			}
		}
		/// <summary>
		/// Sends product, quantity and domain but not period. It is the only post method that
		/// stores the reply's status into m_sStatus.
		/// </summary>
		public bool postGetStatus()
		{
			//检查参数
			if (m_sProduct == "" || m_iQuantity.ToString() == "" || m_sDomain == "") {
				// Code 4911 is recorded, but the request is still sent.
				setMessage("4911", "没有获取到获取邮局状态必要的参数");
			}
			setXML("POST_GET_STATUS", m_sProduct + m_iQuantity.ToString() + m_sDomain);

			System.Xml.XmlNode request = m_oXML.SelectSingleNode("/boot/request");
			System.Xml.XmlElement xmlRequestTag = m_oXML.CreateElement("product");
			xmlRequestTag.InnerText = m_sProduct;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("quantity");
			xmlRequestTag.InnerText = m_iQuantity.ToString();
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("domainname");
			xmlRequestTag.InnerText = m_sDomain;
			request.AppendChild(xmlRequestTag);
			//开始发送
			if (!sendServer()) {
				return false;
			} else {
				m_sProduct = getContent("/boot/result/product");
				m_iQuantity = int.Parse(getContent("/boot/result/quantity"));
				m_sGroup = getContent("/boot/result/group");
				m_sCipher = getContent("/boot/result/cipher");
				m_sStatus = getContent("/boot/result/status");
				m_sDomain = getContent("/boot/result/domainname");
				m_sCreationDate = getContent("/boot/result/creationdate");
				m_sExpirationDate = getContent("/boot/result/expirationdate");
				return true;
			}
		}
		/// <summary>
		/// Sends the same three identifying elements as postGetStatus.
		/// </summary>
		public bool postGetContact()
		{
			//检查参数
			if (m_sProduct == "" || m_iQuantity.ToString() == "" || m_sDomain == "") {
				setMessage("4912", "没有获取到获取邮局联系人信息必要的参数");
			}
			setXML("POST_GET_CONTACT", m_sProduct + m_iQuantity.ToString() + m_sDomain);

			System.Xml.XmlNode request = m_oXML.SelectSingleNode("/boot/request");
			System.Xml.XmlElement xmlRequestTag = m_oXML.CreateElement("product");
			xmlRequestTag.InnerText = m_sProduct;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("quantity");
			xmlRequestTag.InnerText = m_iQuantity.ToString();
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("domainname");
			xmlRequestTag.InnerText = m_sDomain;
			request.AppendChild(xmlRequestTag);
			//开始发送
			if (!sendServer()) {
				return false;
			} else {
				DTOPost oContact = new DTOPost();
				oContact.setOrganization(getContent("/boot/result/contact/organization"));
				oContact.setAddress(getContent("/boot/result/contact/street"));
				oContact.setCity(getContent("/boot/result/contact/city"));
				oContact.setProvince(getContent("/boot/result/contact/province"));
				oContact.setCountry(getContent("/boot/result/contact/country"));
				oContact.setPostcode(getContent("/boot/result/contact/postcode"));
				oContact.setName(getContent("/boot/result/contact/name"));
				oContact.setPhone(getContent("/boot/result/contact/phone"));
				oContact.setFax(getContent("/boot/result/contact/fax"));
				oContact.setEmail(getContent("/boot/result/contact/email"));
				this.setContactInfo(oContact);
				return true;
			}
		}
		/// <summary>
		/// Returns sendServer's result directly and reads nothing back from the reply, so the local
		/// fields stay as they were.
		/// </summary>
		public bool postSetContact()
		{
			//检查参数
			if (m_sProduct == "" || m_iQuantity.ToString() == "" || m_sDomain == "") {
				// Code 4913 is recorded, but the request is still sent.
				setMessage("4913", "没有获取到修改联系人信息必要的参数");
			}
			setXML("POST_SET_CONTACT", m_sProduct + m_iQuantity.ToString() + m_sDomain);

			System.Xml.XmlNode request = m_oXML.SelectSingleNode("/boot/request");
			System.Xml.XmlElement xmlRequestTag = m_oXML.CreateElement("product");
			xmlRequestTag.InnerText = m_sProduct;
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("quantity");
			xmlRequestTag.InnerText = m_iQuantity.ToString();
			request.AppendChild(xmlRequestTag);
			xmlRequestTag = m_oXML.CreateElement("domainname");
			xmlRequestTag.InnerText = m_sDomain;
			request.AppendChild(xmlRequestTag);
			// 获取contact信息

			DTOPost oContact = this.getContactInfo();
			//contact xml创建
			System.Xml.XmlElement xmlContactNode = m_oXML.CreateElement("contact");
			System.Xml.XmlElement xmlContactTag = m_oXML.CreateElement("organization");
			xmlContactTag.InnerText = oContact.getOrganization();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("street");
			xmlContactTag.InnerText = oContact.getAddress();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("city");
			xmlContactTag.InnerText = oContact.getCity();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("province");
			xmlContactTag.InnerText = oContact.getProvince();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("country");
			xmlContactTag.InnerText = oContact.getCountry();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("postcode");
			xmlContactTag.InnerText = oContact.getPostcode();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("name");
			xmlContactTag.InnerText = oContact.getName();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("phone");
			xmlContactTag.InnerText = oContact.getPhone();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("fax");
			xmlContactTag.InnerText = oContact.getFax();
			xmlContactNode.AppendChild(xmlContactTag);

			xmlContactTag = m_oXML.CreateElement("email");
			xmlContactTag.InnerText = oContact.getEmail();
			xmlContactNode.AppendChild(xmlContactTag);

			request.AppendChild(xmlContactNode);
			//开始发送
			return sendServer();
		}
		#endregion
	}

}
