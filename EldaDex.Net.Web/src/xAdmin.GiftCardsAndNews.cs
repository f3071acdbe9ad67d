/*
 * Renders and handles two admin pages, one for gift cards and one for news items. Each method
 * loads its template, then splits on the HTTP method. A POST picks an edit branch from the "at"
 * query value, changes the database and answers with a short status string. A GET answers a few
 * quick actions, or builds a filtered, sorted and paged table of HTML rows and fills the template
 * placeholders. Every branch opens its own connection on a shared MsSQL object and closes it
 * before it responds.
 */
using EldaDex.Net.Lib;
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace EldaDex.Net.Web
{
	public partial class xAdmin
	{
		/// <summary>
		/// Handles every gift card admin request. On POST, "at" chooses generate, del, status_N or
		/// save, and the method then answers "0". On GET it either streams an export file or
		/// returns the template filled with the list rows and pager.
		/// </summary>
		private static string RenderGiftCardPage(string action, string adminUid, NameValueCollection query, NameValueCollection form)
		{
			StringBuilder page = new StringBuilder(SiteHelper.readTP("admin_product_marketing", action));
			// A missing "at" becomes an empty string, so the equality checks and StartsWith below
			// can run without a null check.
			string at = (query["at"] == null) ? "" : query["at"];
			string idList = Common.ConvertString(form["ids"]);
			// The id list must be comma-separated digits, such as "3,7,12", before it is spliced
			// into the IN clauses. Anything else falls back to "0".
			if (idList == null || !Regex.IsMatch(idList, @"^\d+(,\d+)*$"))
			{
				idList = "0";
			}
			MsSQL db = new MsSQL(SiteHelper.mCode());
			if (HttpContext.Current.Request.HttpMethod == "POST")
			{
				if (at == "generate")
				{
					int count = Common.IsNum(form["gcount"]) ? int.Parse(form["gcount"]) : 10;
					// The prefix goes through int.Parse, so leading zeros are dropped: "00123"
					// becomes "123" and is then padded below.
					string prefix = Common.IsNum(form["prefix"]) ? Convert.ToString(int.Parse(form["prefix"])) : "88888";
					// The amount is fixed to two decimals, so "50" becomes "50.00". When the value
					// is missing or not numeric it defaults to 100.
					string amount = Common.IsNum(form["gamount"]) ? double.Parse(form["gamount"]).ToString("0.00") : "100";
					string userId = Common.IsNum(form["guid"]) ? Convert.ToString(int.Parse(form["guid"])) : "0";
					// Times are stored as integers from convertTime2Int. The start defaults to
					// midnight today, and an end of 0 is kept as is.
					string startTime = (!string.IsNullOrEmpty(form["stime"])) ? Convert.ToString(Common.convertTime2Int(DateTime.Parse(form["stime"]))) : Convert.ToString(Common.convertTime2Int(DateTime.Now.Date));
					string endTime = (!string.IsNullOrEmpty(form["etime"])) ? Convert.ToString(Common.convertTime2Int(DateTime.Parse(form["etime"]))) : "0";
					Random random = new Random();
					// The prefix is forced to exactly five digits. "123" gets two random digits
					// from 1 to 9, giving for example "12347", and "1234567" is cut to "12345".
					if (prefix.Length < 5)
					{
						while (prefix.Length < 5)
						{
							prefix += random.Next(1, 10);
						}
					}
					else if (prefix.Length > 5)
					{
						prefix = prefix.Substring(0, 5);
					}
					db.OpenConnection(SiteHelper.connString());
					// Suffixes run from 1000 to 9998, so at most 8999 cards fit one prefix.
					if (count > 8999 - int.Parse(db.SingleColValue("select count(gid) from [gift_card] where gnumber between " + prefix + "1000 and " + prefix + "9998")))
					{
						db.CloseConnection();
						Common.responseMsg("-1|Not enough free card numbers for this prefix");
					}
					for (int i = 0; i < count; i++)
					{
						// Next(1000, 9999) yields 1000 to 9998, so with prefix 12345 a number
						// falls between 123451000 and 123459998.
						string cardNumber = prefix + random.Next(1000, 9999);
						// A card is inserted only when the drawn number is unused. On a collision,
						// the decrement of i below makes the loop draw again, so exactly count new
						// cards are created.
						if (db.SingleColValue("select gid from [gift_card] where gnumber=" + cardNumber) == null)
						{
							// The stored code is 12 characters taken from position 8 of the keyed
							// MD5 of the card number.
							object[] insertParts = new object[13]
							{
								"insert into [gift_card] (gnumber,gcode,gamount,guid,stime,etime) values (",
								cardNumber,
								",'",
								encryptor.MD5(cardNumber, encryptionKey).Substring(8, 12),
								"',",
								amount,
								",",
								userId,
								",",
								startTime,
								",",
								endTime,
								")"
							};
							db.ExecuteSql(string.Concat(insertParts));
						}
						else
						{
							i--;
						}
					}
					// The tracker log records the requested count and the formatted amount against
					// the admin uid.
					InsertTrackerLog(adminUid, "0", "Generate " + count + " Gift Cards Amount:" + amount, db);
					db.CloseConnection();
				}
				else if (at == "del")
				{
					db.OpenConnection(SiteHelper.connString());
					db.ExecuteSql("delete from [gift_card] where gid in (" + idList + ")");
					InsertTrackerLog(adminUid, "0", "Remove Gift Cards [" + idList + "]", db);
					db.CloseConnection();
				}
				else if (at.StartsWith("status_"))
				{
					// The status is the text after the underscore, so "status_2" sets gstatus to
					// 2. A non-numeric suffix changes nothing.
					string status = at.Substring(at.IndexOf("_") + 1);
					if (Common.IsNum(status))
					{
						db.OpenConnection(SiteHelper.connString());
						db.ExecuteSql("update [gift_card] set gstatus=" + status + " where gid in (" + idList + ")");
						db.CloseConnection();
					}
				}
				else if (at == "save")
				{
					// Each numeric field is parsed and then turned back into a string, which
					// normalises it before it is spliced into SQL. Missing values default to 0,
					// except the amount, which defaults to 100.
					string cardId = Common.IsNum(form["gid"]) ? Convert.ToString(int.Parse(form["gid"])) : "0";
					string cardNumber = Common.IsNum(form["gnumber"]) ? Convert.ToString(int.Parse(form["gnumber"])) : "0";
					string amount = Common.IsNum(form["gamount"]) ? double.Parse(form["gamount"]).ToString("0.00") : "100";
					string userId = Common.IsNum(form["guid"]) ? Convert.ToString(int.Parse(form["guid"])) : "0";
					string status = Common.IsNum(form["gstatus"]) ? Convert.ToString(int.Parse(form["gstatus"])) : "0";
					string cardCode = Common.ConvertString(form["gcode"]);
					string startTime = (!string.IsNullOrEmpty(form["stime"])) ? Convert.ToString(Common.convertTime2Int(DateTime.Parse(form["stime"]))) : Convert.ToString(Common.convertTime2Int(DateTime.Now.Date));
					string endTime = (!string.IsNullOrEmpty(form["etime"])) ? Convert.ToString(Common.convertTime2Int(DateTime.Parse(form["etime"]))) : "0";
					db.OpenConnection(SiteHelper.connString());
					// The number must be non-zero and must not belong to any other card. The gid<>
					// condition lets a card keep its own number.
					if (cardNumber == "0" || db.SingleColValue("select gid from [gift_card] where gid<>" + cardId + " and gnumber=" + cardNumber) != null)
					{
						db.CloseConnection();
						Common.responseMsg("-1|Number already exists");
					}
					db.ExecuteSql("update [gift_card] set gnumber=" + cardNumber + ",gcode='" + EscapeSqlText(cardCode) + "',gamount=" + amount + ",guid=" + userId + ",stime=" + startTime + ",etime=" + endTime + ",gstatus=" + status + " where gid=" + cardId);
					db.CloseConnection();
				}
				Common.responseMsg("0");
			}
			else
			{
				// A GET request builds its filters from query values. 0 or -1 means a filter is
				// not applied.
				string numberFilter = Common.IsNum(query["gnumber"]) ? query["gnumber"] : "0";
				string where = "1=1";
				StringBuilder rows = new StringBuilder();
				int pageIndex = Common.IsNum(query["page"]) ? int.Parse(query["page"]) : 1;
				int pageCount = 1;
				string amountFilter = Common.IsNum(query["gamount"]) ? query["gamount"] : "-1";
				string userFilter = Common.IsNum(query["guid"]) ? query["guid"] : "0";
				string statusFilter = Common.IsNum(query["gstatus"]) ? query["gstatus"] : "-1";
				// The number filter replaces the "1=1" seed instead of appending to it. Every
				// later filter is appended with " and", so the clause stays valid in either case.
				if (numberFilter != "0")
				{
					where = "gnumber like '%" + numberFilter + "%'";
				}
				if (amountFilter != "-1")
				{
					where = where + " and gamount=" + amountFilter;
				}
				if (userFilter != "0")
				{
					where = where + " and guid=" + userFilter;
				}
				if (statusFilter != "-1")
				{
					where = where + " and gstatus=" + statusFilter;
				}
				string order = Common.ConvertString(query["order"]);
				// A sort column that fails CheckChar falls back to gid. The direction is ascending
				// only when oda is exactly "asc".
				if (!Common.CheckChar(order))
				{
					order = "gid";
				}
				string direction = (query["oda"] == "asc") ? "asc" : "desc";
				db.OpenConnection(SiteHelper.connString());
				// The export uses the same filters and sort as the list. It writes one
				// "number|code" line per card, ending in CRLF, as a timestamped text attachment.
				if (at == "export")
				{
					string exportText = string.Empty;
					SqlDataReader exportReader = db.ExecuteSqlRs("select gnumber,gcode from [gift_card] where " + where + " order by " + order + " " + direction);
					while (exportReader.Read())
					{
						exportText += exportReader.GetInt32(0) + "|" + exportReader.GetString(1) + "\r\n";
					}
					exportReader.Close();
					db.CloseConnection();
					HttpContext.Current.Response.Clear();
					HttpContext.Current.Response.ClearContent();
					HttpContext.Current.Response.ClearHeaders();
					HttpContext.Current.Response.AddHeader("content-disposition", "attachment;filename=card_list_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt;");
					HttpContext.Current.Response.ContentType = "text/plain";
					Common.responseMsg(exportText);
				}
				// The count uses the same where clause as the paged query, so the total and the
				// page count match the rows shown.
				int total = int.Parse(db.SingleColValue("select count(gid) from [gift_card] where " + where));
				if (total > 0)
				{
					int pageSize = 10;
					if (total > pageSize)
					{
						// This is ceiling division. For 25 cards, (25 + 9) / 10 = 3 pages. At 10
						// or fewer cards pageCount stays 1.
						pageCount = (total + pageSize - 1) / pageSize;
					}
					// An out-of-range page index is clamped, so page=0 shows page 1 and page=99
					// with 3 pages shows page 3.
					if (pageIndex < 1)
					{
						pageIndex = 1;
					}
					else if (pageIndex > pageCount)
					{
						pageIndex = pageCount;
					}
					SqlDataReader reader = db.ExecuteSqlRs(pageSize, pageIndex, "gid,gnumber,gcode,gamount,guid,stime,etime,gstatus,gconfig", "gift_card", where, "gid", order, direction);
					while (reader.Read())
					{
						// An etime of 0, the default when no end date is given, is printed as "0"
						// instead of being converted to a date.
						rows.Append(string.Format("<tr id=\"tr{0}\"><td class=\"ct\" name=\"checkbox\">{0}</td><td class=\"ct\" name=\"number\">{1}</td><td>{2}</td><td>{3}</td><td class=\"ct\" name=\"uid\">{4}</td><td>{5}</td><td class=\"ct\" name=\"etime\">{6}</td><td class=\"ct\" name=\"status\">{7}</td><td class=\"ct\" name=\"mbtn\"></td></tr>", reader.GetInt32(0), reader.GetInt32(1), reader.GetString(2), reader.GetDouble(3).ToString("0.00"), reader.GetInt32(4), Common.convertInt2Time(reader.GetInt32(5)).ToString("yyyy-MM-dd"), (reader.GetInt32(6) != 0) ? Common.convertInt2Time(reader.GetInt32(6)).ToString("yyyy-MM-dd") : "0", reader.GetInt32(7)));
					}
					reader.Close();
				}
				db.CloseConnection();
				// The pager URL carries every active filter and the sort, so moving between pages
				// keeps the same view.
				page.Replace("{$eldadex_list}", rows.ToString()).Replace("{$eldadex_tc}", total.ToString())
					.Replace("{$eldadex_pc}", pageCount.ToString())
					.Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + action + "&gamount=" + amountFilter + "&guid=" + userFilter + "&gstatus=" + statusFilter + "&gnumber=" + numberFilter + "&order=" + order + "&oda=" + direction + "&page=$page", pageIndex, pageCount));
			}
			return page.ToString();
		}

		/// <summary>
		/// Handles the news admin page. A POST either saves the list of news types or inserts or
		/// updates one item. A GET runs delete or status actions, or lists items with paging and a
		/// type filter.
		/// </summary>
		private static string RenderNewsPage(string action, NameValueCollection query, NameValueCollection form)
		{
			MsSQL db = new MsSQL(SiteHelper.mCode());
			StringBuilder page = new StringBuilder(SiteHelper.readTP("admin", action));
			string at = (query["at"] == null) ? "" : query["at"];
			string newsId = Common.IsNum(query["nid"]) ? query["nid"] : "0";
			string sql = string.Empty;
			if (HttpContext.Current.Request.HttpMethod == "POST")
			{
				// "snt" saves the news type table. It pairs the comma-separated tid and tname
				// values by position.
				if (at == "snt")
				{
					string[] typeIds;
					if (form["tid"] != null)
					{
						string idText = Common.ConvertString(form["tid"]);
						char[] separator = new char[1]
						{
							','
						};
						typeIds = idText.Split(separator);
					}
					else
					{
						typeIds = null;
					}
					string[] typeNames;
					if (form["tname"] != null)
					{
						string nameText = Common.ConvertString(form["tname"]);
						char[] separator2 = new char[1]
						{
							','
						};
						typeNames = nameText.Split(separator2);
					}
					else
					{
						typeNames = null;
					}
					if (typeIds != null)
					{
						NameValueCollection types = new NameValueCollection();
						for (int i = 0; i < typeIds.Length; i++)
						{
							// A non-numeric id becomes 1. With tid "3,x" and tname "News,Promo"
							// this gives nt_3=News and nt_1=Promo. A repeated id overwrites the
							// earlier name.
							if (!Common.IsNum(typeIds[i]))
							{
								typeIds[i] = "1";
							}
							// A missing name becomes empty, and names longer than 50 characters
							// are cut to 50.
							string typeName = (typeNames != null && i < typeNames.Length) ? typeNames[i] : "";
							if (typeName.Length > 50)
							{
								typeName = typeName.Substring(0, 50);
							}
							types["nt_" + typeIds[i]] = typeName;
						}
						db.OpenConnection(SiteHelper.connString());
						// The whole type set is stored as JSON in the news_type row of sys_config,
						// where ctype is 5. This is the same row the GET branch reads back into
						// the template.
						db.ExecuteSql("update [sys_config] set cconfig='" + EscapeSqlText(JSON.Serialize(types)) + "' where cname='news_type' and ctype=5");
						db.CloseConnection();
						types.Clear();
					}
					Common.responseMsg("0");
				}
				else
				{
					// Here the id comes from the form, not from the query. An id of 0 means a new
					// item.
					newsId = (Common.IsNum(form["nid"]) ? form["nid"] : "0");
					string title = Common.ConvertString(form["ntitle"]);
					// The title must be 1 to 100 characters and the content at most 4000.
					if (title.Length < 1 || title.Length > 100)
					{
						SiteHelper.responseMsg("Title length must be between 1 to 100 characters", true, null);
					}
					string content = Common.ConvertString(form["ncontent"]);
					if (content.Length > 4000)
					{
						SiteHelper.responseMsg("Content can not be longer than 4000 characters", true, null);
					}
					string time = Common.ConvertString(form["ntime"]);
					// The type defaults to 1. The status is 0 only when nstatus is exactly "0";
					// any other value publishes the item.
					string type = (!Common.IsNum(form["ntype"])) ? "1" : form["ntype"];
					string status = (form["nstatus"] == "0") ? "0" : "1";
					db.OpenConnection(SiteHelper.connString());
					if (newsId == "0")
					{
						db.ExecuteSql("insert into [news_list] (ntitle,ncontent,ntime,ntype,nstatus) values ('" + EscapeSqlText(title) + "','" + EscapeSqlText(content) + "','" + EscapeSqlText(time) + "'," + type + "," + status + ")");
						// The new id is read back as the highest nid within the inserted type, and
						// it is returned to the caller as "0|id".
						newsId = db.SingleColValue("select top 1 nid from [news_list] where ntype=" + type + " order by nid desc");
					}
					else
					{
						db.ExecuteSql("update [news_list] set ntitle='" + EscapeSqlText(title) + "',ncontent='" + EscapeSqlText(content) + "',ntime='" + EscapeSqlText(time) + "',ntype=" + type + ",nstatus=" + status + " where nid=" + newsId + ";");
					}
					db.CloseConnection();
					Common.responseMsg("0|" + newsId);
				}
			}
			else
			{
				// Any non-empty "at" on GET returns "0" after its action. Actions it does not
				// recognise, or requests with no id, run no SQL.
				if (at != string.Empty)
				{
					if (at == "del")
					{
						if (newsId != "0")
						{
							sql = "delete from [news_list] where nid=" + newsId;
						}
					}
					else if (at == "savenstatus" && newsId != "0")
					{
						// int.Parse throws if nstatus is missing or not numeric.
						sql = "update [news_list] set nstatus=" + int.Parse(query["nstatus"]) + " where nid=" + newsId;
					}
					if (sql != string.Empty)
					{
						db.OpenConnection(SiteHelper.connString());
						db.ExecuteSql(sql);
						db.CloseConnection();
					}
					Common.responseMsg("0");
				}
				StringBuilder rows = new StringBuilder();
				int pageIndex = Common.IsNum(query["page"]) ? int.Parse(query["page"]) : 1;
				int pageCount = 1;
				sql = "1=1";
				// The type filter is round-tripped through int.Parse, which normalises values such
				// as "03" to "3" before they go into SQL and the pager URL.
				string typeFilter = Common.IsNum(query["ntype"]) ? int.Parse(query["ntype"]).ToString() : "0";
				if (typeFilter != "0")
				{
					sql = sql + " and ntype=" + typeFilter;
				}
				string order = Common.ConvertString(query["order"]);
				if (!Common.CheckChar(order))
				{
					order = "nid";
				}
				string direction = (query["oda"] == "asc") ? "asc" : "desc";
				db.OpenConnection(SiteHelper.connString());
				int total = int.Parse(db.SingleColValue("select count(nid) from [news_list] where " + sql));
				if (total > 0)
				{
					int pageSize = 10;
					if (total > pageSize)
					{
						// For example, 25 items give (25 + 9) / 10 = 3 pages, and clamping keeps
						// the page index between 1 and 3.
						pageCount = (total + pageSize - 1) / pageSize;
					}
					if (pageIndex < 1)
					{
						pageIndex = 1;
					}
					else if (pageIndex > pageCount)
					{
						pageIndex = pageCount;
					}
					SqlDataReader reader = db.ExecuteSqlRs(pageSize, pageIndex, "nid,ntitle,ntime,ntype,nstatus,nclick", "news_list", sql, "nid", order, direction);
					while (reader.Read())
					{
						rows.Append(string.Format("<tr id=\"tr{0}\"><td class=\"ct\" name=\"id\">{0}</td><td class=\"ct\" name=\"type\">{3}</td><td class=\"ct\" name=\"title\">{1}</td><td>{2}</td><td class=\"ct\" name=\"status\">{4}</td><td class=\"ct\" name=\"click\">{5}</td><td class=\"ct\" name=\"mbtn\"></td></tr>", reader.GetInt32(0), reader.GetString(1), reader.GetDateTime(2).ToString("yyyy-MM-dd"), reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5)));
					}
					reader.Close();
				}
				// The raw JSON type map saved by "snt" fills the news type placeholder, so the
				// page can label the numeric type column.
				string typeConfig = db.SingleColValue("select cconfig from [sys_config] where cname='news_type' and ctype=5");
				db.CloseConnection();
				page.Replace("{$eldadex_list}", rows.ToString()).Replace("{$eldadex_tc}", total.ToString()).Replace("{$eldadex_pc}", pageCount.ToString())
					.Replace("{$eldadex_news_type}", typeConfig)
					.Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + action + "&ntype=" + typeFilter + "&page=$page", pageIndex, pageCount));
			}
			return page.ToString();
		}
	}
}
