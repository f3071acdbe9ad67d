namespace RalbeNo
{
	/// <summary>
	/// DTOPost 邮寄联系人
	/// </summary>
	public class DTOPost : InitFactory
	{
		/// <summary>
		/// 联系人单位名称
		/// </summary>
		private string m_sOrganization;
		/// <summary>
		/// 联系人省份
		/// </summary>
		private string m_sProvince;
		/// <summary>
		/// 联系人城市
		/// </summary>
		private string m_sCity;
		/// <summary>
		/// 联系人街道
		/// </summary>
		private string m_sAddress;
		/// <summary>
		/// 联系人邮编
		/// </summary>
		private string m_sPostcode;
		/// <summary>
		/// 联系人单位负责人
		/// </summary>
		private string m_sName;
		/// <summary>
		/// 国家
		/// </summary>
		private string m_sCountry;
		/// <summary>
		/// 联系电话
		/// </summary>
		private string m_sPhone;
		/// <summary>
		/// 传真
		/// </summary>
		private string m_sFax;
		/// <summary>
		/// 联系邮件
		/// </summary>
		private string m_sEmail;

		/// <summary>
		/// 获取联系人单位名称
		/// </summary>
		/// <returns>联系人单位名称</returns>
		public string getOrganization()
		{
			return this.m_sOrganization;
		} // end function
		/// <summary>
		/// 设置联系人单位名称
		/// </summary>
		/// <param name="sOrganization">联系人单位名称</param>
		/// <returns>true 或 false</returns>
		public bool setOrganization(string sOrganization)
		{
			// Unlike DTODomain, a failed check here does not reject the value. Code 4801 goes to
			// setMessage, the value is still stored, and true is returned, so callers must inspect
			// the message rather than the return value. A null argument throws inside checkLength.
			if (Function.checkLength(sOrganization, 1, 80) == false)
			{
				this.setMessage("4801", "联系人单位名称不符合要求，长度范围为1-80个字符");
			} // end if
			this.m_sOrganization = sOrganization;
			return true;
		} // end function

        /// <summary>
        /// 设置联系人省份
        /// </summary>
        /// <param name="sProvince">联系人省份</param>
        /// <returns>true 或 false</returns>
        public bool setProvince(string sProvince)
        {
            // Province and country here accept one or two characters, while DTODomain requires
            // exactly two.
            if (Function.checkLength(sProvince, 1, 2) == false)
            {
                this.setMessage("4802", "联系人省份不符合要求，长度范围为1-2个字符");
            } // end if
            this.m_sProvince = sProvince;
            return true;
        } // end function
        /// <summary>
        /// 获取联系人省份
        /// </summary>
        /// <returns>联系人省份</returns>
        public string getProvince()
        {
            return this.m_sProvince;
        } // end function

        /// <summary>
        /// 设置联系人城市
        /// </summary>
        /// <param name="sCity">联系人城市</param>
        /// <returns>true 或 false</returns>
        public bool setCity(string sCity)
        {
            // Length is counted in UTF-16 units, so a 20-character Chinese city name passes even
            // though it takes 60 bytes in UTF-8.
            if (Function.checkLength(sCity, 1, 20) == false)
            {
                this.setMessage("4803", "联系人城市不符合要求，长度范围为1-20");
            } // end if
            this.m_sCity = sCity;
            return true;
        } // end function
        /// <summary>
        /// 获取联系人城市
        /// </summary>
        /// <returns>联系人城市</returns>
        public string getCity()
        {
            return this.m_sCity;
        } // end function
        
        /// <summary>
        /// 设置联系人街道
        /// </summary>
        /// <param name="sStreet">联系人街道</param>
        /// <returns>true 或 false</returns>
        public bool setAddress(string sStreet)
        {
			if (Function.checkLength(sStreet, 1, 100) == false)
			{
                this.setMessage("4804", "联系人街道名称不符合要求，长度范围为1-100个字符");
			} // end if
            this.m_sAddress = sStreet;
			return true;
        } // end function
        /// <summary>
        /// 获取联系人街道
        /// </summary>
        /// <returns>联系人街道</returns>
        public  string getAddress()
        {
            return this.m_sAddress;
        } // end function
        
        /// <summary>
        /// 联系人邮政编码
        /// </summary>
        /// <param name="sPostcode">联系人邮政编码</param>
        /// <returns>true 或 false</returns>
        public bool setPostcode(string sPostcode)
        {
            // Only ASCII digits, 1 to 10 of them. "100-0001" fails because of the hyphen, but it
            // is still stored.
            if (Function.checkNumber(sPostcode, 1, 10) == false)
            {
                this.setMessage("4805", "联系人邮政编码不符合要求，长度范围为1-10且为数字");
            } // end if
            this.m_sPostcode = sPostcode;
            return true;
        } // end function
        /// <summary>
        /// 获取联系人邮政编码
        /// </summary>
        /// <returns>联系人邮政编码</returns>
        public string getPostcode()
        {
            return this.m_sPostcode;
        } // end function
        
        /// <summary>
        /// 设置联系人单位负责人
        /// </summary>
        /// <param name="sName">联系人单位负责人</param>
        /// <returns>true 或 false</returns>
        public bool setName(string sName)
        {
            // The name is only length-checked; any characters are accepted.
            if (Function.checkLength(sName,1,20) == false)
            {
                this.setMessage("4806", "联系人单位负责人不符合要求，长度范围为1-20个字符");
            } // end if
            this.m_sName = sName;
            return true;
        } // end function
        /// <summary>
        /// 获取联系人单位负责人
        /// </summary>
        /// <returns>联系人单位负责人</returns>
        public string getName()
        {
            return this.m_sName;
        } // end function
        
        
        /// <summary>
        /// 设置联系人电话号码
        /// </summary>
        /// <param name="sPhone">联系人电话号码</param>
        /// <returns>true 或 false</returns>
        public bool setPhone(string sPhone)
        {
            // Phone and fax are free text of up to 30 characters here, not split into country,
            // area and number parts as in DTODomain.
            if (Function.checkLength(sPhone, 1, 30) == false)
            {
                this.setMessage("4807", "联系人电话号码不符合要求，长度范围为1-30个字符");
            } // end if
            this.m_sPhone = sPhone;
            return true;
        } // end function
        /// <summary>
        /// 获取联系人电话号码
        /// </summary>
        /// <returns>联系人电话号码</returns>
        public string getPhone()
        {
            return this.m_sPhone;
        } // end function

        /// <summary>
        /// 设置联系人传真号码
        /// </summary>
        /// <param name="sFax">联系人传真号码</param>
        /// <returns>true 或 false</returns>
        public bool setFax(string sFax)
        {
            if (Function.checkLength(sFax, 1, 30) == false)
            {
                this.setMessage("4808", "联系人传真号码不符合要求，长度范围为1-30个字符");
            } // end if
            this.m_sFax = sFax;
            return true;
        } // end function
        /// <summary>
        /// 获取联系人传真号码
        /// </summary>
        /// <returns>联系人传真号码</returns>
        public string getFax()
        {
            return this.m_sFax;
        } // end function
        
        /// <summary>
        /// 设置联系人国家信息
        /// </summary>
        /// <param name="sCountry">联系人国家信息</param>
        /// <returns>true 或 false</returns>
        public bool setCountry(string sCountry)
        {
            if (Function.checkLength(sCountry, 1, 2) == false)
            {
                this.setMessage("4809", "联系人国家信息不符合要求，长度范围为1-2个字符");
            } // end if
            this.m_sCountry = sCountry;
            return true;
        } // end function
        /// <summary>
        /// 获取联系人国家信息
        /// </summary>
        /// <returns>联系人国家信息</returns>
        public string getCountry()
        {
            return this.m_sCountry;
        } // end function

        /// <summary>
        /// 设置联系人邮箱
        /// </summary>
        /// <param name="sEmail">联系人邮箱</param>
        /// <returns>true 或 false</returns>
        public bool setEmail(string sEmail)
        {
            // A null address makes Regex.IsMatch throw instead of reporting 4810.
            if (Function.checkEmail(sEmail) == false)
            {
                this.setMessage("4810", "联系人邮箱不合法");
            } // end if
            this.m_sEmail = sEmail;
            return true;
        } // end function
        /// <summary>
        /// 获取联系人邮箱
        /// </summary>
        /// <returns>联系人邮箱</returns>
        public string getEmail()
        {
            return this.m_sEmail;
        } // end function
	} // end class
} // end namespace
