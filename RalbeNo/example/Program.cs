using System;

namespace RalbeNo.Example
{
	/// <summary>
	/// 示例：通过 APIPost 查询、开通、续费邮局，读取状态与联系人
	/// Runs against the registrar stand-in (stubs/Registrar):
	/// mono RalbeNo/example/bin/Debug/net48/RalbeNoExample.exe [server url] [agent] [password]
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			string sServerUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:18095/";
			string sUserName = args.Length > 1 ? args[1] : "ralbe";
			string sLinkPass = args.Length > 2 ? args[2] : "ralbe-pass";
			// A new name each run, so the example can be run again against the same server.
			string sFreeDomain = "ralbe" + DateTime.Now.ToString("yyMMddHHmmss") + ".com";
			string sTakenDomain = "example.com";

			APIPost oAPI = new APIPost();
			oAPI.setAgent(sUserName, sLinkPass);
			// The library's default points at the real registrar; the field is public.
			oAPI.m_sServerUrl = sServerUrl;
			Console.WriteLine("server: " + oAPI.m_sServerUrl + "  agent: " + sUserName);

			// 查询可用域名
			oAPI.setDomain(sFreeDomain);
			bool bFree = oAPI.postCheck();
			printReply(oAPI, "check " + sFreeDomain, bFree ? "available" : "not available");

			// 查询已被注册的域名：postCheck records 4901, which must be cleared before the next call.
			oAPI.cleanMessage();
			oAPI.setDomain(sTakenDomain);
			bool bTaken = !oAPI.postCheck();
			printReply(oAPI, "check " + sTakenDomain, bTaken ? "not available" : "available");
			oAPI.cleanMessage();

			// 开通邮局，带联系人
			oAPI.setProduct("MAIL-BASIC");
			oAPI.setQuantity(5);
			oAPI.setDomain(sFreeDomain);
			oAPI.setGroup("hz01");
			oAPI.setPeriod(1);
			oAPI.oDTOPost.setOrganization("Ralbe Trading Co.");
			oAPI.oDTOPost.setAddress("18 Lake Road");
			oAPI.oDTOPost.setCity("Hangzhou");
			oAPI.oDTOPost.setProvince("ZJ");
			oAPI.oDTOPost.setCountry("CN");
			oAPI.oDTOPost.setPostcode("310000");
			oAPI.oDTOPost.setName("Li Ming");
			oAPI.oDTOPost.setPhone("+86.57188880000");
			oAPI.oDTOPost.setFax("+86.57188880001");
			oAPI.oDTOPost.setEmail("li.ming@ralbe.example.com");
			oAPI.setContactAsp();
			bool bNew = oAPI.postNew();
			printReply(oAPI, "new " + sFreeDomain, "cipher " + oAPI.getCipher() + ", created " + oAPI.getCreationDate() + ", expires " + oAPI.getExpirationDate());
			if (!bFree || !bTaken || !bNew) {
				return 1;
			}

			// 续费两年
			oAPI.setPeriod(2);
			if (!oAPI.postRenew()) {
				printReply(oAPI, "renew " + sFreeDomain, "failed");
				return 1;
			}
			printReply(oAPI, "renew " + sFreeDomain + " for 2 years", "expires " + oAPI.getExpirationDate());

			// 读取状态
			if (!oAPI.postGetStatus()) {
				printReply(oAPI, "status " + sFreeDomain, "failed");
				return 1;
			}
			printReply(oAPI, "status " + sFreeDomain, oAPI.getStatus() + ", " + oAPI.getProduct() + " x" + oAPI.getQuantity() + ", group " + oAPI.getGroup() + ", expires " + oAPI.getExpirationDate());

			// 读取联系人
			if (!oAPI.postGetContact()) {
				printReply(oAPI, "contact " + sFreeDomain, "failed");
				return 1;
			}
			DTOPost oContact = oAPI.getContactInfo();
			printReply(oAPI, "contact " + sFreeDomain, oContact.getName() + " <" + oContact.getEmail() + ">, " + oContact.getOrganization() + ", " + oContact.getCity() + " " + oContact.getCountry());
			return 0;
		}

		/// <summary>
		/// 打印一次调用的结果：返回码、消息、摘要和服务器返回的XML
		/// </summary>
		private static void printReply(APIPost oAPI, string sCall, string sSummary)
		{
			Console.WriteLine();
			Console.WriteLine("== " + sCall + ": [" + oAPI.getCode() + "] " + oAPI.getMessage());
			Console.WriteLine("   " + sSummary);
			Console.WriteLine("   reply: " + (oAPI.m_oPost.getContent() ?? "").Trim());
		} // end function
	} // end class
} // end namespace
