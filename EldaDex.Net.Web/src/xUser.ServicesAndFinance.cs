/*
 * Builds the signed-in user's service list and service detail pages, switches auto-renew, forwards
 * renewals, answers payment requests and renders the finance page with gift-card actions. Every
 * method takes the caller's uid from SiteHelper.getUCS, and the methods that touch the database
 * open their own MsSQL connection. Rows are scoped to that uid, widened for admins who pass
 * xAdmin.checkAdmin with "mservice" and for resellers over their own users. Pages come from readTP
 * templates whose {$eldadex_...} placeholders are replaced, while action requests reply through
 * Common.responseMsg with strings such as "0" or "-1|message".
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using EldaDex.Net.Lib;
using System.Web;
namespace EldaDex.Net.Web
{
	public partial class xUser
	{
		/// <summary>
		/// A missing, non-numeric or zero "id" produces the paged, filtered list of services; any
		/// other id is passed to BuildServiceView. The WHERE clause starts with a scope set by the
		/// caller's role, and query filters are appended to it.
		/// </summary>
		private static string BuildServiceList(string command, NameValueCollection query)
		{
			string uid = SiteHelper.getUCS("uss",1);

			bool isAdmin = SiteHelper.isAdmin();
			bool isReseller = SiteHelper.isReseller();
			string id, vuid, stype, ssid, sstatus, sname, order, oda;
			// Parsing and re-printing normalises the number, so "05" becomes "5" and comparisons
			// with "0" work.
			if (Common.IsNum(query["id"])) id = int.Parse(query["id"]).ToString(); else id = "0";
			if (id == "0") // Complete service list area
			{
				if (Common.IsNum(query["serviceid"])) id = int.Parse(query["serviceid"]).ToString(); else id = "0";
				if (Common.IsNum(query["vuid"])) vuid = int.Parse(query["vuid"]).ToString(); else vuid = "0";
				if (Common.IsNum(query["stype"])) stype = int.Parse(query["stype"]).ToString(); else stype = "0";
				if (Common.IsNum(query["ssid"])) ssid = int.Parse(query["ssid"]).ToString(); else ssid = "0";
				// -100 means "no status filter", because 0 can be a real status value.
				if (Common.IsNum(query["sstatus"])) sstatus = int.Parse(query["sstatus"]).ToString(); else sstatus = "-100";
				sname = Common.ConvertString(query["sname"]); order = Common.ConvertString(query["order"]);
				// An order value rejected by CheckChar falls back to sorting by sid.
				if (!Common.CheckChar(order)) order = "sid";
				oda = (query["oda"] == "asc") ? "asc" : "desc";

				StringBuilder template = new StringBuilder(SiteHelper.readTP("services", "myservice"));
				StringBuilder rows = new StringBuilder();
				MsSQL msSql = new MsSQL(SiteHelper.mCode());
				msSql.OpenConnection(SiteHelper.connString());
				string sqlwhere = "uid=" + uid;
				if (isAdmin)
				{
					// An admin without the mservice right keeps the own-services scope; one with
					// it sees every row.
					if (xAdmin.checkAdmin(msSql,false, "mservice", uid)) sqlwhere = "1=1";
				}
				else if (isReseller)
				{
					// A reseller sees their own services plus those of users whose reseller column
					// holds their uid.
					sqlwhere = "uid in (select uid from [user_list] where uid=" + uid + 
						" or reseller=" + uid + ")";
				}
				else
				{
					// Plain users cannot filter by another user's uid.
					vuid = "0";
				}
				template.Replace("{$eldadex_myuid}", uid);

				// A specific service id replaces all other filters but is still combined with the
				// role scope.
				if (id != "0") sqlwhere = "sid=" + id + " and " + sqlwhere;
				else
				{
					if (vuid != "0") sqlwhere = sqlwhere + " and uid=" + vuid;
					if (stype != "0") sqlwhere = sqlwhere + " and stype=" + stype;
					if (ssid != "0") sqlwhere = sqlwhere + " and ssid=" + ssid;
					if (sstatus != "-100") sqlwhere = sqlwhere + " and sstatus=" + sstatus;
					// Single quotes are doubled so the name stays inside the SQL string literal.
					if (sname != "") sqlwhere = sqlwhere + " and sname like '%" + sname.Replace("'", "''") + "%'";
				}

				// A numeric pagesize from the query is stored in a cookie; without one, the cookie
				// value is used.
				string pageSize = Common.IsNum(query["pagesize"]) ? query["pagesize"] : "";
				if (pageSize == "") pageSize = (HttpContext.Current.Request.Cookies["is_service_pagesize"] == null) ? "" : HttpContext.Current.Request.Cookies["is_service_pagesize"].Value;
				else HttpContext.Current.Response.Cookies["is_service_pagesize"].Value = pageSize;
				// A missing, non-numeric or zero page size falls back to 10.
				if (!Common.IsNum(pageSize) || int.Parse(pageSize) < 1) pageSize = "10";

				int recordCount = int.Parse(msSql.SingleColValue("select count(sid) from [service_list] where " + sqlwhere));
				int page = Common.IsNum(query["page"]) ? int.Parse(query["page"]) : 1;
				int pages = 1;
				if (recordCount > 0)
				{
					int rowsPerPage = int.Parse(pageSize);
					if (recordCount > rowsPerPage)
						pages = (recordCount + rowsPerPage - 1) / rowsPerPage;
					// The requested page is clamped into 1..pages, so page 9 of 3 shows page 3.
					if (page < 1)
						page = 1;
					else if (page > pages)
						page = pages;

					// The GetXxx indexes below depend on the order of this column list; changing
					// one means changing the other.
					SqlDataReader rs = msSql.ExecuteSqlRs(rowsPerPage, page, "sid,pid,stype,ssid,sprice,spmothod,spcycle,etime,sstatus,autorenew,sname,strial,ssetting,sulabel", "service_list", sqlwhere, "sid", order, oda);
					string line = string.Empty;
					while (rs.Read())
					{
						int _sid = rs.GetInt32(0); line = _sid.ToString();
						string setting = rs.GetString(12);
						// The time cycle is read from the service's JSON setting and defaults to
						// "0" when not numeric.
						string time_cycle = JSON.GetValue(setting, "time_cycle");
						if (!Common.IsNum(time_cycle)) time_cycle = "0";
						int _pid = rs.GetInt32(1);
						int _stype = rs.GetInt32(2);
						int _ssid = rs.GetInt32(3);
						Double _sprice = rs.GetDouble(4);
						int _spmothod = rs.GetInt32(5);
						int _spcycle = rs.GetInt32(6);
						DateTime _etime = Common.convertInt2Time(rs.GetInt32(7));
						int _sstatus = rs.GetInt32(8);
						int _autorenew = rs.GetInt32(9);
						string _sname = rs.GetString(10);
						int _strial = rs.GetInt32(11);
						// Several cells join values with underscores; for example, stype 2 and
						// ssid 15 give "2_15", and the price cell holds pid, price, payment
						// method, cycle and time cycle. The name is HTML-encoded into the title
						// attribute and the label into the cell text.
						rows.Append(string.Format("<tr id=\"tr{0}\"><td>{0}</td><td class=\"ct\" name=\"ssid\">{2}_{3}</td><td id=\"sulabel_{0}\" class=\"ct\" name=\"sname\" title=\"{10}\">{13}</td><td class=\"ct\"  name=\"price\">{1}_{4}_{5}_{6}_{12}</td><td>{7}</td><td class=\"ct\" name=\"status\">{8}_{11}</td><td class=\"ct\" name=\"autorenew\">{9}</td><td class=\"ct\" name=\"mbtns\"></td></tr>",
							line, _pid, _stype, _ssid, _sprice, _spmothod, _spcycle, _etime.ToString("yyyy-MM-dd"), _sstatus, _autorenew, HttpUtility.HtmlEncode(_sname), _strial, time_cycle, HttpUtility.HtmlEncode(rs.GetString(13))));
						// 0(sid),1(pid),2(stype),3(ssid),4(sprice),5(spmothod),6(spcycle),7(etime),8(sstatus),9(autorenew),10(sname),11(strial),12(time_cycle),13(sulabel)
					}
					rs.Close();
				}
				// The user data is fetched with the still-open connection, before it is closed.
				string userString = Ajax.getAjax("user",uid,false,false,false,"","","", msSql);
				msSql.CloseConnection();
				template.Replace("{$eldadex_userData}",userString).Replace("{$eldadex_list}", rows.ToString());
				// The pager URL carries every current filter, with $page left for getPageString to
				// replace per page link.
				template.Replace("{$eldadex_pageSize}", pageSize).
					Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=myservice&vuid=" + vuid + "&stype=" + stype + "&id=" + id + "&ssid=" + ssid + "&sstatus=" + sstatus + "&sname=" + sname + "&order=" + order + "&oda=" + oda + "&page=$page", page, pages));
				return template.ToString();
			}
			else // View service detail area
			{
				return BuildServiceView(id, query);
			}
		}

		/// <summary>
		/// Shows one service: it resolves whose data the caller may see, then loads the service,
		/// product and user JSON, works out the price factor for the user's type and the time
		/// remaining.
		/// </summary>
		private static string BuildServiceView(string serviceId, NameValueCollection query)
		{
			string uid = SiteHelper.getUCS("uss",1);

			string action = query["at"];
			string productid;
			if (Common.IsNum(query["productid"])) productid = int.Parse(query["productid"]).ToString(); else productid = "0";

			
			bool isAdmin = SiteHelper.isAdmin();
			bool isReseller = SiteHelper.isReseller();
			MsSQL msSql = new MsSQL(SiteHelper.mCode());
			msSql.OpenConnection(SiteHelper.connString());
			// The owner of the requested service, used to decide which uid the later lookups run
			// under.
			string serviceOwnerUid = msSql.SingleColValue("select uid from [service_list] where sid=" + serviceId);

			// An admin viewing another user's service keeps that owner only with the mservice
			// right, and a reseller only when the owner's reseller is the caller; otherwise the
			// owner becomes "0". Every other case, including the caller's own service, uses the
			// caller's uid.
			if (isAdmin && uid != serviceOwnerUid)
			{
				if (!xAdmin.checkAdmin(msSql,false, "mservice", uid)) serviceOwnerUid = "0";
			}
			else if (isReseller && uid != serviceOwnerUid)
			{
				if (uid != msSql.SingleColValue("select reseller from [user_list] where uid=" + serviceOwnerUid)) serviceOwnerUid = "0";
			}
			else serviceOwnerUid = uid;
			string serviceString = Ajax.getAjax("service", serviceOwnerUid, false, false, false, serviceId, "","", msSql);
			// For view_service, the service data is handed to xModules, and a "-1|" reply is
			// turned into a script that writes the message in red into #ViewService. Apostrophes
			// become backticks so they do not end the single-quoted string.
			if (action == "view_service")
			{
				msSql.CloseConnection();
				NameValueCollection request = new NameValueCollection() ;
				request["action"]="view_service";
				request["userID"]=serviceOwnerUid;
				request["productID"]=productid;
				request["serviceID"]=serviceId;
				request["serviceData"]=serviceString;
				string msg = xModules.Action("getModuleResponse",request);
				if (msg.StartsWith("-1|"))
				{
					msg = "$('#ViewService').html('<p style=\"color:#ff0000;padding-top:20px;\">" + msg.Substring(3).Replace("'", "`") + "</p>');";
				}
				Common.responseMsg(msg);
			}
			StringBuilder template = new StringBuilder(SiteHelper.readTP("services", "viewservice"));

			// The product id now comes from the service record, replacing the one in the query.
			productid = JSON.GetValue(serviceString, "pid");
			if (productid == "") { msSql.CloseConnection(); Common.ShowMessage("Error:Service not found!", "?c=myservice", "_top", true); }
			string productString = Ajax.getAjax("product", serviceOwnerUid, false, false, false, productid, "ncstock", "", msSql);
			
			string pgid = JSON.GetValue(productString, "pgid");
			if (pgid == "") { msSql.CloseConnection(); Common.ShowMessage("Error:Product not found!", "back", "", true); }
			string productType = msSql.SingleColValue("select pgtype from [product_group] where pgid=" + pgid); // Product's type

			string productConfig = msSql.SingleColValue("select psconfig from [product_list] where pid=" + productid); // Get product config

			string userString = Ajax.getAjax("user", serviceOwnerUid, false, false, false, "", "", "module", msSql);
			// The flags are inserted just before the character in front of the last "]". For JSON
			// ending in "}]" that is inside the last object, e.g. [{"a":"1"}] becomes
			// [{"a":"1","isAdmin":"True",...}].
			userString = userString.Insert(userString.LastIndexOf("]") - 1, ",\"isAdmin\":\"" + isAdmin + "\",\"isReseller\":\"" + isReseller + "\"");
			string utypeid = JSON.GetValue(userString, "utype");
			string reseller = JSON.GetValue(userString, "reseller");
			string sutype = JSON.GetValue(userString, "sutype");
			string discount;
			// Users under a reseller with a sub-type take the factor from the reseller's rctype 4
			// config under "gp_" plus the product type; other users take it from their user type's
			// "utprice_" key.
			if (reseller != "0" && sutype != "0")
			{
				discount = msSql.SingleColValue("select rcvalue from [reseller_config] where rcid=" + sutype + " and uid=" + reseller + " and rctype=4");
				discount = JSON.GetValue(discount, "gp_" + productType);
			}
			else
			{
				discount = msSql.SingleColValue("select utconfig from [utype_list] where utype=" + utypeid);
				discount = JSON.GetValue(discount, "utprice_" + productType);
			}
			msSql.CloseConnection();
			// A missing or non-numeric factor becomes 1, and a product flagged nodiscount always
			// uses 1.
			if (!Common.IsNum(discount)) discount = "1";
			if (JSON.GetValue(productConfig, "nodiscount") == "1") discount = "1";
			productString = productString.Insert(productString.LastIndexOf("]") - 1, ",\"discount\":\"" + discount + "\",\"productType\":\"" + productType + "\"");
			// The product JSON loses its escaped line breaks here, so the matching replace two
			// lines below only turns "\/" into "/" for it. The service JSON instead gets those
			// backslashes doubled.
			productString = productString.Replace("\\r\\n", "");
			serviceString = serviceString.Replace("\\r\\n", "\\\\r\\\\n").Replace("\\/","/");
			productString = productString.Replace("\\r\\n", "\\\\r\\\\n").Replace("\\/","/");

			string time_cycle = JSON.GetValue(productConfig, "time_cycle");
			if (!Common.IsNum(time_cycle)) time_cycle = "0";
			// Product time_cycle 1 means days, 2 means hours, and anything else means months. This
			// unit is passed to remainTime.
			switch (time_cycle)
			{
				case "1":
					time_cycle = "day";
					break;
				case "2":
					time_cycle = "hour";
					break;
				default:
					time_cycle = "month";
					break;
			}
			// etime is stored as an integer time, converted back with convertInt2Time before the
			// remaining time is measured.
			string remainTime = SiteHelper.remainTime(Common.convertInt2Time(int.Parse(JSON.GetValue(serviceString, "etime"))), time_cycle, 0, 3);
			template.Replace("{$eldadex_userData}", userString).Replace("{$eldadex_serviceData}", serviceString).Replace("{$eldadex_productData}", productString).Replace("{$eldadex_remainingTime}", remainTime);
			return template.ToString();
		}

		/// <summary>
		/// Sets the autorenew column of one service after the same owner check used by
		/// BuildServiceView.
		/// </summary>
		private static void SetAutoRenew(NameValueCollection query)
		{
			string uid = SiteHelper.getUCS("uss",1);
			string id;
			if (Common.IsNum(query["id"])) id = int.Parse(query["id"]).ToString(); else id = "0";
			// Ids below 1, including non-numeric input turned into "0", are answered with a
			// parameter error.
			if (int.Parse(id) < 1) Common.responseMsg("-1|Parameter error");
			MsSQL msSql = new MsSQL(SiteHelper.mCode());
			msSql.OpenConnection(SiteHelper.connString());

			string serviceOwnerUid = msSql.SingleColValue("select uid from [service_list] where sid=" + id);
			if (SiteHelper.isAdmin() && uid != serviceOwnerUid)
			{
				if (!xAdmin.checkAdmin(msSql,false, "mservice", uid)) serviceOwnerUid = "0";
			}
			else if (SiteHelper.isReseller() && uid != serviceOwnerUid)
			{
				if (uid != msSql.SingleColValue("select reseller from [user_list] where uid=" + serviceOwnerUid)) serviceOwnerUid = "0";
			}
			else serviceOwnerUid = uid;
			// An owner of "0" means the caller failed the admin or reseller check for this
			// service.
			if (serviceOwnerUid == "0") { msSql.CloseConnection(); Common.responseMsg("-1|No permission to Control this Service"); }

			// "0" turns auto-renew on; any other value turns it off.
			string autorenew = query["autorenew"] == "0" ? "0" : "1";
			// The uid condition ties the update to the resolved owner as well as to the service
			// id.
			msSql.ExecuteSql("update [service_list] set autorenew=" + autorenew + " where sid=" + id + " and uid=" + serviceOwnerUid);
			msSql.CloseConnection();
			Common.responseMsg("0");
		}

		/// <summary>
		/// Collects the service id, cycle count (default 1) and coupon code with the caller's role
		/// flags, and returns xService's "renew" reply unchanged. The role flags are sent as "True"
		/// or "False".
		/// </summary>
		private static void RenewService(NameValueCollection query)
		{
			string uid = SiteHelper.getUCS("uss",1);
			string id;
			if (Common.IsNum(query["serviceid"])) id = int.Parse(query["serviceid"]).ToString(); else id = "0";
			string cycle = Common.IsNum(query["cycle"]) ?int.Parse(query["cycle"]).ToString(): "1";
			string couponcode = Common.ConvertString(query["couponcode"]);
			NameValueCollection request = new NameValueCollection() ;
			request["uid"]=uid;
			request["serviceid"]=id;
			request["cycle"]=cycle;
			request["couponcode"]=couponcode;
			request["isAdmin"]=SiteHelper.isAdmin().ToString();
			request["isReseller"]=SiteHelper.isReseller().ToString();
			Common.responseMsg(xService.Action("renew",request));
		}


		/// <summary>
		/// Handles three "at" actions: "select" lists payment methods, "verifypay" returns the
		/// amount of a paid log entry, and "url" gets a payment URL from xModules and logs the
		/// pending payment. A non-numeric reseller config id from getRCID is treated as "0",
		/// meaning no reseller.
		/// </summary>
		private static void HandlePayment(NameValueCollection query)
		{
			string uid = SiteHelper.getUCS("uss",1);
			string action = query["at"];

			string response = string.Empty;
			string rcid = SiteHelper.getRCID();
			string paymentMethodIds = "0";
			if (!Common.IsNum(rcid)) rcid = "0";
			
			MsSQL msSql = new MsSQL(SiteHelper.mCode());
			Networks net = new Networks(SiteHelper.mCode());
			if (action == "select")
			{
				string str_where = "ctype=1";
				msSql.OpenConnection(SiteHelper.connString());
				
				// When the reseller config has payment mode "2", only the reseller's active rctype
				// 5 methods are allowed. Each rcname has "pmid" replaced with a comma, so "pmid3"
				// turns "0" into "0,3".
				if (rcid != "0")
				{
					string setting = string.Empty;
					string resellerUid = "0";
					SqlDataReader rs = msSql.ExecuteSqlRs("select uid,rcvalue from [reseller_config] where rcid=" + rcid);
					if (rs.Read())
					{
						resellerUid = rs.GetInt32(0).ToString();
						setting = rs.GetString(1);
					}
					rs.Close();
					if (JSON.GetValue(setting,"payment") == "2")
					{
						rs = msSql.ExecuteSqlRs("select rcname from [reseller_config] where uid=" + resellerUid + " and rctype=5 and rcstatus=1");
						while (rs.Read())
						{
							paymentMethodIds = paymentMethodIds + rs.GetString(0).Replace("pmid", ",");
						}
						rs.Close();
					}
					// No allowed methods: the empty marker is returned at once.
					if (paymentMethodIds == "0") SiteHelper.responseMsg("[{\"isEmpty\":\"true\"}]", false, msSql);
					// Reseller sites accept method status 1 or 3, while other sites accept 1 or 2.
					str_where = "cid in (" + paymentMethodIds + ") and " + str_where + " and cstatus in (1,3)";
				}
				else str_where = str_where + " and cstatus in (1,2)";

				SqlDataReader methodReader = msSql.ExecuteSqlRs("select cid,sname,cdes from [sys_config] where " + str_where + " order by corder asc,cid asc");
				response = JSON.SqlDataReaderToJson(methodReader);
				methodReader.Close();
				msSql.CloseConnection();
				// An empty result is replaced by the same isEmpty marker the client gets when a
				// reseller has no methods.
				if (response == "") response = "[{\"isEmpty\":\"true\"}]";
				Common.responseMsg(response);
				return;
			}
			if (action == "verifypay")
			{
				// The payment id is parsed as a long and looked up only among the caller's rows
				// with pstatus above 0. No id or no value gives "-1".
				response = Common.IsNum(query["pid"])?long.Parse(query["pid"]).ToString():null;
				if (response !=null)
				{
					msSql.OpenConnection(SiteHelper.connString());
					response = msSql.SingleColValue("select amount from [pay_list] where id=" + response + " and uid=" + uid + " and pstatus>0");
					msSql.CloseConnection();
				}
				if (response == null) response = "-1";
				Common.responseMsg(response);
				return;
			}
			if (action == "url")
			{
				string pmid;
				if (Common.IsNum(query["pmid"])) pmid = int.Parse(query["pmid"]).ToString(); else pmid = "0";
				string amount = Common.IsNum(query["amount"]) ? query["amount"]:"0";

				// The amount is normalised to two decimals, so "12.5" becomes "12.50" before it is
				// checked and stored.
				amount = double.Parse(amount).ToString("0.00");

				if (double.Parse(amount) <= 0.0) Common.responseMsg("-1|Invalid amount");
				string pid = SiteHelper.getPayLogID(uid);
			
				NameValueCollection request = new NameValueCollection() ;
				request["action"]="get_url";
				request["pid"]=pid;
				request["pmid"]=pmid;
				request["amount"]=amount;
				request["title"]=SiteHelper.readConfig("idcname");
				response = xModules.Action("getPaymentResponse",request);
				// The payment is recorded only when the module's reply starts with "0|".
				if (response.StartsWith("0|"))
				{
					// Payment type 6 is the default; it becomes 4 when the reseller pays in mode
					// "2" and the amount fits within the reseller's balance.
					string ptype = "6";
					msSql.OpenConnection(SiteHelper.connString());
					if (rcid != "0")
					{
						string setting = string.Empty;
						string resellerUid = "0";
						SqlDataReader rs = msSql.ExecuteSqlRs("select uid,rcvalue from [reseller_config] where rcid=" + rcid);
						if (rs.Read())
						{
							resellerUid = rs.GetInt32(0).ToString();
							setting = rs.GetString(1);
						}
						rs.Close();
						if (JSON.GetValue(setting,"payment") == "2")
						{
							string rbalance = msSql.SingleColValue("select balance from [user_list] where uid=" + resellerUid);
							// A non-numeric reseller balance becomes -1, so any positive amount is
							// over it.
							if (!Common.IsNum(rbalance)) rbalance = "-1";
							if (double.Parse(amount) > double.Parse(rbalance))
							{
								msSql.CloseConnection(); 
								Common.responseMsg("-1|Amount can not exceed reseller balance");
							}
							ptype = "4";
						}
					}
					msSql.ExecuteSql("insert into [pay_list] (id,uid,amount,ptype,pmid,ctime) values (" + 
						pid + "," + 
						uid + "," + 
						amount + "," +
						ptype + "," +
						pmid + "," + 
						Common.convertTime2Int(DateTime.Now) +
						")");
					msSql.CloseConnection();
				}
				Common.responseMsg(response);
			}
		}
		

		/// <summary>
		/// Actions starting with "card_" change a gift card and reply with "0" or an error message.
		/// Any other action renders the finance page with the balance, the reseller payment mode
		/// and a page of payment history.
		/// </summary>
		private static string BuildFinancePage(string command,NameValueCollection query)
		{
			
			string uid = SiteHelper.getUCS("uss",1); string action = query["at"] == null ? "" : query["at"];

			StringBuilder template = null;
			MsSQL msSql = new MsSQL(SiteHelper.mCode());
			if (action.StartsWith("card_"))
			{

				// Removes the prefix, e.g. "card_apply" becomes "apply".
				action = action.Substring(5);
				string cardNumber, cardPassword;
				cardNumber = Common.IsNum(query["gnumber"])?int.Parse(query["gnumber"]).ToString():"0";
				// Both the entered password and the stored code are upper-cased, so the comparison
				// ignores case.
				cardPassword = Common.ConvertString(query["gcode"]).ToUpper();
				
				
				msSql.OpenConnection(SiteHelper.connString());
				// gstatus stays null unless a card row is found, and this is how an unknown card
				// number is detected.
				string gcode = string.Empty, gamount = "0", guid = "0", gstatus = null; int stime = 0, etime = 0;
				SqlDataReader rs = msSql.ExecuteSqlRs("select gcode,gamount,guid,stime,etime,gstatus from [gift_card] where gnumber=" + cardNumber);
				if (rs.Read())
				{
					gcode = rs.GetString(0).ToUpper();
					gamount = rs.GetDouble(1).ToString("0.00");
					guid = rs.GetInt32(2).ToString();
					stime = rs.GetInt32(3);
					etime = rs.GetInt32(4);
					gstatus = rs.GetInt32(5).ToString();
				}
				rs.Close();
				if (gstatus == null) SiteHelper.responseMsg("Invalid card number", true, msSql);
				// An etime of 0 means no expiry; otherwise it is compared with the start of today.
				if (etime > 0)
				{
					if (etime < Common.convertTime2Int(DateTime.Now.Date)) SiteHelper.responseMsg("Card has expired", true, msSql);
				}
				// Add accepts an unclaimed card (status 0, no holder) or a card another user set
				// to status 3 with push. The caller becomes the holder with status 0, and
				// zero-amount log rows of type 8 are written for the caller and, if there was one,
				// the previous holder.
				if (action == "add")
				{
					if (!(gstatus == "0" && guid == "0"))
					{
						if (gstatus == "3")
						{
							if (uid == guid) SiteHelper.responseMsg("Invalid card number", true, msSql);
						}
						else SiteHelper.responseMsg("Invalid card status", true, msSql);
					}
					if (cardPassword == string.Empty || cardPassword != gcode) SiteHelper.responseMsg("Invalid card password", true, msSql);
					msSql.ExecuteSql("update [gift_card] set guid=" + uid + ",gstatus=0 where gnumber=" + cardNumber + 
						";insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype) values (" + 
						SiteHelper.getPayLogID(uid) + "," + uid + ",0,'添加充值卡，卡号：[" + cardNumber + "]',1,8);");
						if (guid != "0")
						{
							msSql.ExecuteSql("insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype) values (" +
								SiteHelper.getPayLogID(guid) + "," + guid + ",0,'转让充值卡，卡号：[" + cardNumber + "]，接收人：[" + uid + "]',1,8);");
						}
				}
				else if (action == "apply")
				{
					// Apply needs the caller to hold the card, the start time to have passed, and
					// status 0.
					if (uid != guid) SiteHelper.responseMsg("Invalid card number", true, msSql);
					if (stime > Common.convertTime2Int(DateTime.Now)) SiteHelper.responseMsg("Card no effective", true, msSql);
					if (gstatus != "0") SiteHelper.responseMsg("Invalid card status", true, msSql);
					// The balance read here is used to store the new balance in pbalance, e.g.
					// 10.00 plus a 5.00 card gives 15.
					double balance = double.Parse(msSql.SingleColValue("select balance from [user_list] where uid=" + uid));
					// The card is used and credited only if it is still the caller's unused card, so a
					// concurrent apply of the same card gets no row back and credits nothing.
					if (msSql.SingleColValue("update [gift_card] set gstatus=1 where gnumber=" + cardNumber + " and guid=" + uid + " and gstatus=0" +
						";if @@ROWCOUNT=1 begin update [user_list] set balance=balance+" + gamount + " where uid=" + uid + 
						";insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values (" + 
						SiteHelper.getPayLogID(uid) + "," + uid + "," + gamount + ",'使用充值卡充值，卡号：[" + cardNumber + 
						"]',1,7," + (balance + Convert.ToDouble(gamount)) + ");select 1 end;") == null) SiteHelper.responseMsg("Invalid card status", true, msSql);
				}
				else if (action == "push")
				{
					// Push moves the caller's unused card from status 0 to 3, which lets another
					// user add it.
					if (uid != guid) SiteHelper.responseMsg("Invalid card number", true, msSql);
					if (gstatus != "0") SiteHelper.responseMsg("Invalid card status", true, msSql);
					msSql.ExecuteSql("update [gift_card] set gstatus=3 where gnumber=" + cardNumber);
				}
				else if (action == "unpush")
				{
					// Unpush moves status 3 back to 0 for the holder.
					if (uid != guid) SiteHelper.responseMsg("Invalid card number", true, msSql);
					if (gstatus != "3") SiteHelper.responseMsg("Invalid card status", true, msSql);
					msSql.ExecuteSql("update [gift_card] set gstatus=0 where gnumber=" + cardNumber);
				}
				

				msSql.CloseConnection();
				Common.responseMsg("0");
			}
			else
			{
				template = new StringBuilder(SiteHelper.readTP("user", "finance"));
				msSql.OpenConnection(SiteHelper.connString());
				SqlDataReader rs = msSql.ExecuteSqlRs("select balance,total,currency from [user_list] where uid=" + uid);
				if (rs.Read()) template.Replace("{$eldadex_balance}", rs.GetDouble(0).ToString("0.00")).Replace("{$eldadex_total}", rs.GetDouble(1).ToString("0.00")).Replace("{$eldadex_currency}", rs.GetString(2));
				rs.Close();

				string rcid = SiteHelper.getRCID();
				string paymentMode = "1";
				// Only a positive numeric reseller config id is looked up; its setting has
				// backslashes removed before "payment" is read, and the default mode is "1".
				if (Common.IsNum(rcid) && int.Parse(rcid) > 0)
				{
					rs = msSql.ExecuteSqlRs("select uid,rcvalue from [reseller_config] where rcid=" + rcid);
					if (rs.Read())
					{
						string setting = rs.GetString(1).Replace("\\", "");
						paymentMode = JSON.GetValue(setting, "payment");
					}
					rs.Close();
				}
				template.Replace("{$eldadex_reseller_pmothod}", paymentMode);
				
				int page = Common.IsNum(query["page"])?int.Parse(query["page"]):1;

				msSql.CloseConnection();
				NameValueCollection historyParams = new NameValueCollection() ;
				historyParams["page"]=page.ToString();
				historyParams["uid"]=uid;
				string history = BuildPaymentHistory(historyParams);

				// The history string is split on '№'; element 1 holds the page count and element 3
				// the rows.
				string[] historyParts = history.Split(new char[] { '№' });
				template.Replace("{$eldadex_list}", historyParts[3]);
				int pages = int.Parse(historyParts[1]);
				template.Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=finance&page=$page",page,pages));
			}
			return template.ToString();
		}

	}
}
