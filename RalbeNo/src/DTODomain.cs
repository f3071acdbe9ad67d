using System;

namespace RalbeNo
{
	/// <summary>
	/// DTODomainContact 域名注册联系人
	/// </summary>
	public class DTODomain : InitFactory
	{
        /// <summary>
        /// 域名联系人中文单位
        /// </summary>
        private string m_sOrganizationZH;
        /// <summary>
        /// 域名联系人英文单位
        /// </summary>
        private string m_sOrganizationEN;
        /// <summary>
        /// 域名联系人中文街道
        /// </summary>
        private string m_sStreetZH;
        /// <summary>
        /// 域名联系人英文街道
        /// </summary>
        private string m_sStreetEN;
        /// <summary>
        /// 域名联系人中文城市
        /// </summary>
        private string m_sCityZH;
        /// <summary>
        /// 域名联系人英文城市
        /// </summary>
        private string m_sCityEN;
        /// <summary>
        /// 域名联系人中文省份
        /// </summary>
        private string m_sProvince;
        /// <summary>
        /// 域名联系人中文国家
        /// </summary>
        private string m_sCountry;
        /// <summary>
        /// 域名联系人邮编
        /// </summary>
        private string m_sPostcode;
        /// <summary>
        /// 域名联系人中文姓名
        /// </summary>
        private string m_sNameZH;
        /// <summary>
        /// 域名联系人英文姓名
        /// </summary>
        private string m_sNameEN;
        /// <summary>
        /// 域名联系人手机国家代码
        /// </summary>
        private string m_sPhoneRegionCode;
        /// <summary>
        /// 域名联系人手机地区代码
        /// </summary>
        private string m_sPhoneAreaCode;
        /// <summary>
        /// 域名联系人手机手机号码
        /// </summary>
        private string m_sPhoneNumber;
        /// <summary>
        /// 域名联系人手机手机分机
        /// </summary>
        private string m_sPhoneExt;
        /// <summary>
        /// 域名联系人传真国家代码
        /// </summary>
        private string m_sFaxRegionCode;
        /// <summary>
        /// 域名联系人传真地区代码
        /// </summary>
        private string m_sFaxAreaCode;
        /// <summary>
        /// 域名联系人传真传真号码
        /// </summary>
        private string m_sFaxNumber;
        /// <summary>
        /// 域名联系人传真传真分机
        /// </summary>
        private string m_sFaxExt;
        /// <summary>
        /// 域名联系人邮箱
        /// </summary>
        private string m_sEmail;
        /// <summary>
        /// 域名联系人管理者
        /// </summary>
        private string m_sManager;
        /// <summary>
        /// 域名联系人行业
        /// </summary>
        private string m_sTrade;
        /// <summary>
        /// 域名联系人附加备注
        /// </summary>
        private string m_sAdditional;
		/// <summary>
		/// 设置域名联系人中文单位
		/// </summary>
		/// <param name="sOrganizationZH">域名联系人中文单位</param>
		/// <returns>true 或 false</returns>
		public bool setOrganizationZH(string sOrganizationZH)
		{
			// Every setter in this class checks first and returns false on failure without
			// touching the field. A rejected value therefore leaves the previous value, or null,
			// in place. A null argument throws from checkLength instead of returning false.
			if (Function.checkLength(sOrganizationZH, 1, 80) == false)
			{
				this.setMessage("2801","域名联系人：单位名称 中文必须为1-80个字符");
				return false;
			}
			this.m_sOrganizationZH = sOrganizationZH;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人中文单位
		/// </summary>
		/// <returns>域名联系人单位信息</returns>
		public string getOrganizationZH()
		{
			return this.m_sOrganizationZH;
		} // end function

        /// <summary>
        /// 以下可选，根据顶级域名的要求而选择性的输入
        /// </summary>
        /// <summary>
        /// 设置域名联系人单位名称英文
        /// </summary>
        /// <param name="sOrganizationEN">域名联系人单位信息</param>
        /// <returns>true 或 false</returns>
        public bool setOrganizationEN(string sOrganizationEN)
        {
            // Checks run in order and stop at the first failure. Both report code 2802, so only
            // the message text tells a length error from a character error.
            if (Function.checkLength(sOrganizationEN, 1, 80) == false)
            {
				this.setMessage("2802","域名联系人：单位名称 英文必须为1-80个字符");
                return false;
            }
            // checkEnglish2 accepts '&' and ';', which the checkEnglish used by the other English
            // fields rejects. "A & B; Ltd" passes here but would fail for street, city or name.
            if (Function.checkEnglish2(sOrganizationEN) == false)
            {
				this.setMessage("2802","域名联系人：单位名称 英文必须为英文");
                return false;
            }
            this.m_sOrganizationEN = sOrganizationEN;
            return true;
        } // end function
		/// <summary>
		/// 设置域名联系人单位名称英文
		/// </summary>
		/// <returns>域名联系人单位信息</returns>
		public string getOrganizationEN()
		{
			return this.m_sOrganizationEN;
		} // end function

		/// <summary>
		/// 设置域名联系人中文街道
		/// </summary>
		/// <param name="sStreetZH">域名联系人中文街道</param>
		/// <returns>true 或 false</returns>
		public bool setStreetZH(string sStreetZH)
		{
			// The Chinese street is only length-checked, 1 to 100 characters of any kind.
			if (Function.checkLength(sStreetZH, 1, 100) == false)
			{
				this.setMessage("2803","域名联系人：通信地址 中文必须为1-100个字符");
				return false;
			}
			this.m_sStreetZH = sStreetZH;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人中文街道
		/// </summary>
		/// <returns>域名联系人中文街道</returns>
		public string getStreetZH()
		{
			return this.m_sStreetZH;
		} // end function

        /// <summary>
        /// 以下可选，根据顶级域名的要求而选择性的输入
        /// </summary>
        /// <summary>
        /// 设置域名联系人街道英文
        /// </summary>
        /// <param name="sStreetEN">域名联系人街道英文</param>
        /// <returns>true 或 false</returns>
        public bool setStreetEN(string sStreetEN)
        {
            // Length is checked before the character set, so an over-long street with Chinese text
            // reports the length message.
            if (Function.checkLength(sStreetEN, 1, 100) == false)
            {
				this.setMessage("2804","域名联系人：通信地址 英文必须为1-100个字符");
                return false;
            }
            if (Function.checkEnglish(sStreetEN) == false)
            {
				this.setMessage("2804","域名联系人：通信地址 英文必须为英文");
                return false;
            }
            this.m_sStreetEN = sStreetEN;
            return true;
        } // end function
        /// <summary>
        ///  获取域名联系人街道英文
        /// </summary>
        /// <returns>域名联系人街道英文</returns>
        public string getStreetEN()
        {
            return this.m_sStreetEN;
        } // end function

		/// <summary>
		/// 设置域名联系人中文城市
		/// </summary>
		/// <param name="sCityZH">域名联系人中文城市</param>
		/// <returns>true 或 false</returns>
		public bool setCityZH(string sCityZH)
		{
			if (Function.checkLength(sCityZH, 1, 20) == false)
			{
				this.setMessage("2805","域名联系人：城市名称 中文必须为1-20个字符");
				return false;
			}
			this.m_sCityZH = sCityZH;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人城市信息
		/// </summary>
		/// <returns>域名联系人城市信息</returns>
		public string getCityZH()
		{
			return this.m_sCityZH;
		} // end function

		/// <summary>
		/// 以下可选，根据顶级域名的要求而选择性的输入
		/// </summary>
		/// <summary>
		/// 设置域名联系人城市英文
		/// </summary>
		/// <param name="sCityEN">域名联系人城市英文</param>
		/// <returns>true 或 false</returns>
		public bool setCityEN(string sCityEN)
		{
			if (Function.checkLength(sCityEN, 1, 20) == false)
			{
				this.setMessage("2806","域名联系人：城市名称 英文必须为1-100个字符");
				return false;
			}
			if (Function.checkEnglish(sCityEN) == false)
			{
				this.setMessage("2806","域名联系人：城市名称 英文必须为英文");
				return false;
			}
			this.m_sCityEN = sCityEN;
			return true;
		} // end function
		/// <summary>
		/// 获取域名联系人城市英文
		/// </summary>
		/// <returns>域名联系人城市英文</returns>
		public string getCityEN()
		{
			return this.m_sCityEN;
		} // end function

		/// <summary>
		/// 设置域名联系人省份
		/// </summary>
		/// <param name="sProvince">域名联系人省份</param>
		/// <returns>true 或 false</returns>
		public bool setProvince(string sProvince)
		{
			// Exactly two characters from the English set. "BJ" passes, "B" fails the length
			// check, and "北京" passes length but fails checkEnglish.
			if (Function.checkLength(sProvince, 2, 2) == false)
			{
				this.setMessage("2807","域名联系人：省份名称 代码必须为2个字符");
				return false;
			}
			if (Function.checkEnglish(sProvince) == false)
			{
				this.setMessage("2807","域名联系人：省份名称 代码必须为英文");
				return false;
			}
			this.m_sProvince = sProvince;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人省份信息
		/// </summary>
		/// <returns>域名联系人省份信息</returns>
		public string getProvince()
		{
			return this.m_sProvince;
		} // end function

		/// <summary>
		/// 设置域名联系人国家
		/// </summary>
		/// <param name="sCountry">域名联系人国家</param>
		/// <returns>true 或 false</returns>
		public bool setCountry(string sCountry)
		{
			// Same two-character rule as province. "CN" passes, and "CHN" fails the length check
			// with 2808.
			if (Function.checkLength(sCountry, 2, 2) == false)
			{
				this.setMessage("2808","域名联系人：国家名称 代码必须为2个字符");
				return false;
			}
			if (Function.checkEnglish(sCountry) == false)
			{
				this.setMessage("2808","域名联系人：国家名称 代码必须为英文");
				return false;
			}
			this.m_sCountry = sCountry;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人国家
		/// </summary>
		/// <returns>域名联系人国家</returns>
		public string getCountry()
		{
			return this.m_sCountry;
		} // end function

		/// <summary>
		/// 设置域名联系人邮政编码
		/// </summary>
		/// <param name="sPostcode">域名联系人邮政编码</param>
		/// <returns>true 或 false</returns>
		public bool setPostcode(string sPostcode)
		{
			// Stricter than DTOPost: 4 to 10 ASCII digits. "123" is rejected here but accepted for
			// a mailing contact.
			if (Function.checkNumber(sPostcode, 4, 10) == false)
			{
				this.setMessage("2809","域名联系人：邮政编码必须为4-10个字符");
				return false;
			}
			this.m_sPostcode = sPostcode;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人邮政编码
		/// </summary>
		/// <returns>域名联系人邮政编码</returns>
		public string getPostcode()
		{
			return this.m_sPostcode;
		} // end function

		/// <summary>
		/// 设置域名联系人姓名
		/// </summary>
		/// <param name="sNameZH">域名联系人姓名</param>
		/// <returns>true 或 false</returns>
		public bool setNameZH(string sNameZH)
		{
			// The Chinese name is only length-checked; any characters are accepted.
			if (Function.checkLength(sNameZH, 1, 20) == false)
			{
				this.setMessage("2811","域名联系人：中文姓名必须为1-20个字符");
				return false;
			}
			this.m_sNameZH = sNameZH;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人姓名
		/// </summary>
		/// <returns>域名联系人姓名</returns>
		public string getNameZH()
		{
			return this.m_sNameZH;
		} // end function

		/// <summary>
		/// 以下可选，根据顶级域名的要求而选择性的输入
		/// </summary>
		/// <summary>
		/// 设置域名联系人英文姓名
		/// </summary>
		/// <param name="sNameEN">域名联系人英文姓名</param>
		/// <returns>true 或 false</returns>
		public bool setNameEN(string sNameEN)
		{
			// The English name allows up to 30 characters, ten more than the Chinese name.
			if (Function.checkLength(sNameEN, 1, 30) == false)
			{
				this.setMessage("2812","域名联系人：英文姓名必须为1-30个字符");
				return false;
			}
			if (Function.checkEnglish(sNameEN) == false)
			{
				this.setMessage("2812","域名联系人：英文姓名必须为英文");
				return false;
			}
			this.m_sNameEN = sNameEN;
			return true;
		} // end function
		/// <summary>
		/// 获取域名联系人英文姓名
		/// </summary>
		/// <returns>域名联系人英文姓名</returns>
		public string getNameEN()
		{
			return this.m_sNameEN;
		} // end function
		
		/// <summary>
		/// 设置域名联系人电话
		/// </summary>
		/// <param name="sPhoneRegionCode">域名联系人电话 国家代码</param>
		/// <returns>true 或 false</returns>
		public bool setPhoneRegionCode(string sPhoneRegionCode)
		{
			// The phone is stored in four digit-only parts, for example country "86", area "10",
			// number "12345678" and extension "".
			if (Function.checkNumber(sPhoneRegionCode, 1, 3) == false)
			{
				this.setMessage("2813","域名联系人：电话 国家代码必须为1-3个数字");
				return false;
			}
			this.m_sPhoneRegionCode = sPhoneRegionCode;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人电话国家代码
		/// </summary>
		/// <returns>域名联系人电话国家代码</returns>
		public string getPhoneRegionCode()
		{
			return this.m_sPhoneRegionCode;
		} // end function

		/// <summary>
		/// 设置域名联系人电话地区代码
		/// </summary>
		/// <param name="sPhoneAreaCode">域名联系人电话 地区代码</param>
		/// <returns>true 或 false</returns>
		public bool setPhoneAreaCode(string sPhoneAreaCode)
		{
			// The value stays a string, so leading zeros survive: "010" is stored as "010".
			if (Function.checkNumber(sPhoneAreaCode, 1, 4) == false)
			{
				this.setMessage("2814","域名联系人：电话 地区代码必须为1-4个数字");
				return false;
			}
			this.m_sPhoneAreaCode = sPhoneAreaCode;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人电话地区代码
		/// </summary>
		/// <returns>域名联系人电话地区代码</returns>
		public string getPhoneAreaCode()
		{
			return this.m_sPhoneAreaCode;
		} // end function

		/// <summary>
		/// 设置域名联系人电话电话号码
		/// </summary>
		/// <param name="sPhoneNumber">域名联系人电话 电话号码</param>
		/// <returns>true 或 false</returns>
		public bool setPhoneNumber(string sPhoneNumber)
		{
			// At most 11 digits. Separators are not allowed, so "1234-5678" fails.
			if (Function.checkNumber(sPhoneNumber, 1, 11) == false)
			{
				this.setMessage("2815","域名联系人：电话 电话号码必须为1-11个数字");
				return false;
			}
			this.m_sPhoneNumber = sPhoneNumber;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人电话电话号码
		/// </summary>
		/// <returns>域名联系人电话电话号码</returns>
		public string getPhoneNumber()
		{
			return this.m_sPhoneNumber;
		} // end function

		/// <summary>
		/// 设置域名联系人电话分机号码
		/// </summary>
		/// <param name="sPhoneExt">域名联系人电话 分机号码</param>
		/// <returns>true 或 false</returns>
		public bool setPhoneExt(string sPhoneExt)
		{
			// A lower bound of 0 means an empty string passes and is stored, so "" clears the
			// extension. Null still throws.
			if (Function.checkNumber(sPhoneExt, 0, 5) == false)
			{
				this.setMessage("2816","域名联系人：电话 分机号码必须为0-5个数字");
                return false;
			}
			this.m_sPhoneExt = sPhoneExt;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人电话分机号码
		/// </summary>
		/// <returns>域名联系人电话分机号码</returns>
		public string getPhoneExt()
		{
			return this.m_sPhoneExt;
		} // end function

		/// <summary>
		/// 设置域名联系人传真国家代码
		/// </summary>
		/// <param name="sFaxRegionCode">域名联系人传真 国家代码</param>
		/// <returns>true 或 false</returns>
		public bool setFaxRegionCode(string sFaxRegionCode)
		{
			// Fax parts follow the same digit rules as the phone parts.
			if (Function.checkNumber(sFaxRegionCode, 1, 3) == false)
			{
				this.setMessage("2817","域名联系人：传真 国家代码必须为1-3个数字");
                return false;
			}
			this.m_sFaxRegionCode = sFaxRegionCode;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人传真国家代码
		/// </summary>
		/// <returns>域名联系人传真国家代码</returns>
		public string getFaxRegionCode()
		{
			return this.m_sFaxRegionCode;
		} // end function

		/// <summary>
		/// 设置域名联系人传真地区代码
		/// </summary>
		/// <param name="sFaxAreaCode">域名联系人传真 地区代码</param>
		/// <returns>true 或 false</returns>
		public bool setFaxAreaCode(string sFaxAreaCode)
		{
			if (Function.checkNumber(sFaxAreaCode, 1, 4) == false)
			{
				this.setMessage("2818","域名联系人：传真 地区代码必须为1-4个数字");
				return false;
			}
			this.m_sFaxAreaCode = sFaxAreaCode;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人传真地区代码
		/// </summary>
		/// <returns>域名联系人传真地区代码</returns>
		public string getFaxAreaCode()
		{
			return this.m_sFaxAreaCode;
		} // end function

		/// <summary>
		/// 设置域名联系人传真传真号码
		/// </summary>
		/// <param name="sFaxNumber">域名联系人传真 传真号码</param>
		/// <returns>true 或 false</returns>
		public bool setFaxNumber(string sFaxNumber)
		{
			if (Function.checkNumber(sFaxNumber, 1, 11) == false)
			{
				this.setMessage("2819","域名联系人：传真 传真号码必须为1-11个数字");
				return false;
			}
			this.m_sFaxNumber = sFaxNumber;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人传真传真号码
		/// </summary>
		/// <returns>域名联系人传真传真号码</returns>
		public string getFaxNumber()
		{
			return this.m_sFaxNumber;
		} // end function

		/// <summary>
		/// 设置域名联系人传真分机
		/// </summary>
		/// <param name="sFaxExt">域名联系人传真 分机</param>
		/// <returns>true 或 false</returns>
		public bool setFaxExt(string sFaxExt)
		{
			// Same empty-string rule as the phone extension.
			if (Function.checkNumber(sFaxExt, 0, 5) == false)
			{
				this.setMessage("2820","域名联系人：传真 传真分机必须为0-5个数字");
				return false;
			}
			this.m_sFaxExt = sFaxExt;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人传真分机
		/// </summary>
		/// <returns>域名联系人传真分机</returns>
		public string getFaxExt()
		{
			return this.m_sFaxExt;
		} // end function

		/// <summary>
		/// 设置域名联系人邮箱
		/// </summary>
		/// <param name="sEmail">域名联系人邮箱</param>
		/// <returns>true 或 false</returns>
		public bool setEmail(string sEmail)
		{
			// Null throws from Regex.IsMatch, while an empty string fails the pattern and is
			// rejected.
			if (Function.checkEmail(sEmail) == false)
			{
				this.setMessage("2921","邮件地址不符合要求");
                return false;
			}
			this.m_sEmail = sEmail;
			return true;
		} // end function
		/// <summary>
		/// 获取域名联系人邮箱
		/// </summary>
		/// <returns>域名联系人邮箱</returns>
		public string getEmail()
		{
			return this.m_sEmail;
		} // end function

		/// <summary>
		/// 以下可选，根据顶级域名的要求而选择性的输入
		/// </summary>
		/// <summary>
		/// 设置域名联系人管理人
		/// </summary>
		/// <param name="sManager">域名联系人管理人</param>
		/// <returns>true 或 false</returns>
		public bool setManager(string sManager)
		{
			if (Function.checkLength(sManager, 1, 25) == false)
			{
				this.setMessage("2822","域名联系人：管理人必须为1-20个字符");
				return false;
			}
			this.m_sManager = sManager;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名联系人管理人
		/// </summary>
		/// <returns>域名联系人管理人</returns>
		public string getManager()
		{
			return this.m_sManager;
		} // end function

		/// <summary>
		/// 以下可选，根据顶级域名的要求而选择性的输入 
		/// </summary>
		/// <summary>
		/// 设置域名注册联系人的行业
		/// </summary>
		/// <param name="sTrade">域名联系人行业</param>
		/// <returns>true 或 false</returns>
		public bool setTrade(string sTrade)
		{
            // The value is trimmed before the check, and the trimmed text is what gets stored: "
            // AB " is saved as "AB". A null argument throws here.
            string sTemp = sTrade.Trim();
			if (Function.checkLength(sTemp, 2, 3) == false)
			{
				this.setMessage("2823","域名联系人：行业 编码必须为2-3个字符");
                return false;
			}
            this.m_sTrade = sTemp;
			return true;			
		} // end function
		/// <summary>
		/// 获取域名注册联系人行业
		/// </summary>
		/// <returns>域名联系人行业</returns>
		public string getTrade()
		{
			return this.m_sTrade;
		} // end function

        /// <summary>
        /// 附加说明：该项不做任何验证
        /// </summary>
        /// <summary>
        /// 设置域名联系人备注
        /// </summary>
        /// <param name="sAdditional">域名联系人备注</param>
        /// <returns>true 或 false</returns>
        public bool setAdditional(string sAdditional)
        {
            // No check at all: null, empty or any length is stored as given.
            this.m_sAdditional = sAdditional;
            return true;
        } // end function
        /// <summary>
        /// 获取域名联系人备注
        /// </summary>
        /// <returns>域名联系人备注</returns>
        public string getAdditional()
        {
            return this.m_sAdditional;
        } // end function
	} // end class
} // end namespace
