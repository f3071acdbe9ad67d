/*
 * Builds the coupon and referral admin screens and runs their actions. Each method picks a branch
 * from the request method and the "at" value. POST requests save data and reply with
 * Common.responseMsg, while GET requests either run a single action (delete, mark paid, adjust
 * totals, recompute commissions) or render a paged table into a template by replacing its
 * {$eldadex_...} placeholders. Numeric inputs are checked with Common.IsNum and are usually
 * rebuilt with int.Parse before they go into SQL; text passes through Common.ConvertString and has
 * its single quotes doubled. Referral commissions are recomputed in batches: each call handles up
 * to rid referrers starting at uid and replies with the uid where the next batch should start.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Data.SqlClient;
using EldaDex.Net.Lib;
namespace EldaDex.Net.Web
{
	public partial class xAdmin
	{
		/// <summary>
		/// coupon
		///		c=coupon
		///		cid={$id}				-- coupon id
		///		cgid={$id}				-- coupon group id
		///		ctype={$type}			-- coupon type
		///		at=
		///			del					-- delete coupon
		///			delg				-- delete group
		///			sg					-- save groups
		///		order=						-- order column
		///		oda=
		///			asc
		///			desc
		///		kw=							-- key word
		///		page=						-- page no
		/// </summary>
		/// <param name="action"></param>
		/// <param name="query"></param>
		/// <param name="form"></param>
		/// <returns></returns>
		private static string BuildCouponPage(string action, NameValueCollection query, NameValueCollection form)
		{
			// The template is read on every path, but only the GET list path fills in its
			// placeholders.
			StringBuilder stringBuilder = new StringBuilder(SiteHelper.readTP("admin_product_marketing", action));
			string at = query["at"];
			MsSQL mssql = new MsSQL(SiteHelper.mCode());
			// A POST saves either group names (at=sg) or a single coupon, and both reply "0".
			if (HttpContext.Current.Request.HttpMethod == "POST")
			{
				if (at == "sg")
				{
					// gid arrives as one comma-separated string, while each gname arrives as a
					// separate form value. They are paired by index, and extra entries on either
					// side are ignored.
					string[] gid = (form["gid"] != null) ? Common.ConvertString(form["gid"]).Split(',') : null;
					string[] gname = (form["gname"] != null) ? Array.ConvertAll(form.GetValues("gname"), Common.ConvertString) : new string[0];
					if (gid != null)
					{
						string sql = string.Empty;
						for (int i = 0; i < gid.Length && i < gname.Length; i++)
						{
							// A non-numeric id becomes "0", which the branch below treats as a new
							// group.
							if (!Common.IsNum(gid[i]))
							{
								gid[i] = "0";
							}
							if (gname[i].Length > 50)
							{
								gname[i] = gname[i].Substring(0, 50);
							}
							// Example: gid "3,0" with names "Gold" and "New" updates group 3 and
							// inserts "New"; an id of 0 with an empty name is skipped.
							if (gid[i] != "0")
							{
								sql = sql + "update [coupon_group] set gname='" + gname[i].Replace("'", "''") + "' where gid=" + int.Parse(gid[i]).ToString() + ";";
							}
							else if (gname[i] != "")
							{
								sql = sql + "insert into [coupon_group] (gname) values ('" + gname[i].Replace("'", "''") + "');";
							}
						}
						// All the statements run as one batch on a single connection, and only
						// when at least one was built.
						if (sql != "")
						{
							mssql.OpenConnection(SiteHelper.connString());
							mssql.ExecuteSql(sql);
							mssql.CloseConnection();
						}
					}
				}
				else
				{
					// cid 0 means a new coupon; climit defaults to -1 when it is missing or not
					// numeric.
					string cid = (!Common.IsNum(form["cid"])) ? "0" : int.Parse(form["cid"]).ToString();
					string ctype = (!Common.IsNum(form["ctype"])) ? "0" : int.Parse(form["ctype"]).ToString();
					string cgid = (!Common.IsNum(form["cgid"])) ? "0" : int.Parse(form["cgid"]).ToString();
					string climit = (!Common.IsNum(form["climit"])) ? "-1" : int.Parse(form["climit"]).ToString();
					string code = Common.ConvertString(form["code"]);
					// The length check uses the converted code, so a code that is empty after
					// conversion is rejected.
					if (code.Length < 1 || code.Length > 50)
					{
						Common.responseMsg("-1|The Coupon code must be a length of 1 to 50 letters or numbers");
					}
					string discount = (!Common.IsNum(form["discount"])) ? "0" : float.Parse(form["discount"]).ToString();
					string cdes = Common.ConvertString(form["cdes"]);
					if (cdes.Length > 255)
					{
						cdes = cdes.Substring(0, 255);
					}
					// A missing edate defaults to one month from now; ToShortDateString follows
					// the server's culture.
					string edate = (form["edate"] == null) ? DateTime.Now.AddMonths(1).ToShortDateString() : DateTime.Parse(form["edate"]).ToShortDateString();
					string pids = Common.ConvertString(form["pids"]);
					string utypes = Common.ConvertString(form["utypes"]);
					string limitCycle = (!Common.IsNum(form["limit_cycle"])) ? "-1" : int.Parse(form["limit_cycle"]).ToString();
					string limitPerUser = (!Common.IsNum(form["limit_per_user"])) ? "-1" : int.Parse(form["limit_per_user"]).ToString();
					// Each checkbox flag counts only when its value is exactly "1"; anything else
					// stores "0".
					string limitOrder = (!(form["limit_order"] == "1")) ? "0" : "1";
					string limitRenew = (!(form["limit_renew"] == "1")) ? "0" : "1";
					string limitUpgrade = (!(form["limit_upgrade"] == "1")) ? "0" : "1";
					string limitAmount = (!Common.IsNum(form["limit_amount"])) ? "0" : double.Parse(form["limit_amount"]).ToString("0.00");
					// The product, user-type and usage limits are not separate columns; they are
					// stored together as JSON in cconfig.
					Hashtable couponConfig = new Hashtable();
					couponConfig["pids"] = pids;
					couponConfig["utypes"] = utypes;
					couponConfig["limit_cycle"] = limitCycle;
					couponConfig["limit_per_user"] = limitPerUser;
					couponConfig["limit_order"] = limitOrder;
					couponConfig["limit_renew"] = limitRenew;
					couponConfig["limit_upgrade"] = limitUpgrade;
					couponConfig["limit_amount"] = limitAmount;
					string codeSql = code.Replace("'", "''");
					string cdesSql = cdes.Replace("'", "''");
					string cconfigSql = JSON.Serialize(couponConfig).Replace("'", "''");
					mssql.OpenConnection(SiteHelper.connString());
					// The duplicate check leaves out the coupon being edited through cid<>, so
					// saving an unchanged code works; for a new coupon, cid<>0 checks every row.
					if (mssql.SingleColValue("select cid from [coupon_code] where cid<>" + cid + " and code='" + codeSql + "'") != null)
					{
						mssql.CloseConnection();
						Common.responseMsg("-1|Coupon code already exists");
					}
					// A nonzero cid updates that coupon; otherwise a new row is inserted with the
					// same fields.
					if (cid != "0")
					{
						mssql.ExecuteSql(string.Concat(new string[]
						{
							"update [coupon_code] set cgid=",
							cgid,
							",ctype=",
							ctype,
							",code='",
							codeSql,
							"',climit=",
							climit,
							",discount=",
							discount,
							",edate='",
							edate,
							"',cdes='",
							cdesSql,
							"',cconfig='",
							cconfigSql,
							"' where cid=",
							cid
						}));
					}
					else
					{
						mssql.ExecuteSql(string.Concat(new string[]
						{
							"insert into [coupon_code] (cgid,ctype,code,climit,discount,edate,cdes,cconfig) values (",
							cgid,
							", ",
							ctype,
							",'",
							codeSql,
							"',",
							climit,
							", ",
							discount,
							",'",
							edate,
							"','",
							cdesSql,
							"','",
							cconfigSql,
							"');"
						}));
					}
					mssql.CloseConnection();
				}
				Common.responseMsg("0");
			}
			else
			{
				// Unlike the POST fields, these query ids are checked as numeric but not rebuilt
				// with int.Parse.
				string couponId = (!Common.IsNum(query["cid"])) ? "0" : query["cid"];
				string groupId = (!Common.IsNum(query["cgid"])) ? "0" : query["cgid"];
				string sql = string.Empty;
				if (at != null)
				{
					// "del" removes the coupon's user_field rows of ftype 2 before the coupon row
					// itself.
					if (at == "del")
					{
						if (couponId != "0")
						{
							sql = string.Concat(new string[]
							{
								"delete from [user_field] where ftype=2 and fsid=",
								couponId,
								";delete from [coupon_code] where cid=",
								couponId,
								";"
							});
						}
					}
					else if (at == "delg")
					{
						// "delg" deletes in order: the user_field rows of every coupon in the
						// group, those coupons, then the group row.
						if (groupId != "0")
						{
							sql = string.Concat(new string[]
							{
								"delete from [user_field] where ftype=2 and fsid in (select cid from [coupon_code] where cgid=",
								groupId,
								");delete from [coupon_code] where cgid=",
								groupId,
								";delete from [coupon_group] where gid=",
								groupId
							});
						}
					}
					if (sql != string.Empty)
					{
						mssql.OpenConnection(SiteHelper.connString());
						mssql.ExecuteSql(sql);
						mssql.CloseConnection();
					}
					// The reply is "0" whether or not any SQL ran, for example when the id was 0.
					Common.responseMsg("0");
				}
				// Starts from "1=1" so that each filter can be appended as " and ...".
				sql = "1=1";
				StringBuilder rows = new StringBuilder();
				int pageNo = (!Common.IsNum(query["page"])) ? 1 : int.Parse(query["page"]);
				int pageCount = 1;
				string keyword = Common.ConvertString(query["kw"]);
				string couponType = (!Common.IsNum(query["ctype"])) ? "0" : query["ctype"];
				// A specific cid replaces all the other filters.
				if (couponId != "0")
				{
					sql = "cid=" + couponId;
				}
				else
				{
					if (couponType != "0")
					{
						sql = sql + " and ctype=" + couponType;
					}
					if (keyword != "")
					{
						sql = string.Concat(new string[]
						{
							sql,
							" and (code like '%",
							keyword.Replace("'", "''"),
							"%' or cdes like '%",
							keyword.Replace("'", "''"),
							"%')"
						});
					}
					if (groupId != "0")
					{
						sql = sql + " and cgid=" + groupId;
					}
				}
				string order = Common.ConvertString(query["order"]);
				// A sort column that fails Common.CheckChar falls back to cid.
				if (!Common.CheckChar(order))
				{
					order = "cid";
				}
				// Any oda value other than "asc" sorts descending.
				string direction = (query["oda"] != "asc") ? "desc" : "asc";
				mssql.OpenConnection(SiteHelper.connString());
				int total = int.Parse(mssql.SingleColValue("select count(cid) from [coupon_code] where " + sql));
				if (total > 0)
				{
					int pageSize = 10;
					if (total > pageSize)
					{
						// Ceiling division, for example 25 rows gives (25 + 9) / 10 = 3 pages.
						pageCount = (total + pageSize - 1) / pageSize;
					}
					// Keeps pageNo within 1..pageCount, so a request for page 9 of 3 shows page 3.
					if (pageNo < 1)
					{
						pageNo = 1;
					}
					else
					{
						if (pageNo > pageCount)
						{
							pageNo = pageCount;
						}
					}
					// Paged read of 10 rows with the given columns, table, where clause, key
					// column, sort column and direction.
					SqlDataReader sqlDataReader = mssql.ExecuteSqlRs(pageSize, pageNo, "cid,cgid,ctype,code,cdes,edate", "coupon_code", sql, "cid", order, direction);
					while (sqlDataReader.Read())
					{
						// Row layout: id, group id, type, code, description shown in an input box,
						// and expiry date as yyyy-MM-dd.
						rows.Append(string.Format("<tr id=\"tr{0}\"><td class=\"ct\" name=\"id\">{0}</td><td class=\"ct\" name=\"group\">{1}</td><td class=\"ct\" name=\"type\">{2}</td><td class=\"ct\" name=\"code\">{3}</td><td><input class=\"text\" value=\"{4}\"/></td><td>{5}</td><td class=\"mbtn\"></td></tr>", new object[]
						{
							sqlDataReader.GetInt32(0).ToString(),
							sqlDataReader.GetInt32(1).ToString(),
							sqlDataReader.GetInt32(2).ToString(),
							sqlDataReader.GetString(3),
							sqlDataReader.GetString(4),
							sqlDataReader.GetDateTime(5).ToString("yyyy-MM-dd")
						}));
					}
					sqlDataReader.Close();
				}
				mssql.CloseConnection();
				// The pager link keeps every filter and the sort; its $page marker is passed to
				// SiteHelper.getPageString together with pageNo and pageCount.
				stringBuilder.Replace("{$eldadex_list}", rows.ToString()).Replace("{$eldadex_tc}", total.ToString()).Replace("{$eldadex_pc}", pageCount.ToString()).Replace("{$eldadex_pages}", SiteHelper.getPageString(string.Concat(new string[]
				{
					"?c=",
					action,
					"&cid=",
					couponId,
					"&ctype=",
					couponType,
					"&kw=",
					keyword,
					"&cgid=",
					groupId,
					"&order=",
					order,
					"&oda=",
					direction,
					"&page=$page"
				}), pageNo, pageCount));
			}
			return stringBuilder.ToString();
		}
		/// <summary>
		/// referral
		///		c=referral
		///		rid={$id}			-- referral id
		///		uid={$id}			-- user id
		///		rstatus={$status}	-- referral status
		///		at=
		///			paid			-- paid
		///				rid			-- referral id
		///			config			-- save config
		///				min_pay		-- minimum payment
		///				min_trans	-- minimum transfer
		///				freeze		-- days before commission counts
		///				url			-- referral url
		///			srpc			-- save commission total and withdrawn amount
		///				rpc			-- withdrawn amount
		///				rcc			-- commission total
		///			update			-- update amount
		///				uid			-- start user
		///				euid		-- end user
		///				fupdate		-- force update
		///		page={$page}		-- page
		/// </summary>
		/// <param name="action"></param>
		/// <param name="adminId"></param>
		/// <param name="query"></param>
		/// <param name="form"></param>
		/// <returns></returns>
		private static string BuildReferralPage(string action, string adminId, NameValueCollection query, NameValueCollection form)
		{
			// Only the GET path creates the template.
			StringBuilder stringBuilder = null;
			string at = query["at"];
			string sql = string.Empty;
			MsSQL mssql = new MsSQL(SiteHelper.mCode());
			if (HttpContext.Current.Request.HttpMethod == "POST")
			{
				// Only at=config writes anything on a POST; any other POST just replies "0".
				if (at == "config")
				{
					// Defaults when a value is missing or not numeric: min_pay 100, min_trans 100,
					// freeze 30 days.
					string minPay = (!Common.IsNum(form["min_pay"])) ? "100" : form["min_pay"];
					string minTrans = (!Common.IsNum(form["min_trans"])) ? "100" : form["min_trans"];
					string freeze = (!Common.IsNum(form["freeze"])) ? "30" : form["freeze"];
					string url = Common.ConvertString(form["url"]);
					if (url == "")
					{
						url = "/";
					}
					Hashtable settings = new Hashtable();
					mssql.OpenConnection(SiteHelper.connString());
					// Reads one commission_{ptid} field per product type; missing or negative
					// rates are left out of the stored settings.
					SqlDataReader sqlDataReader = mssql.ExecuteSqlRs("select ptid from [product_type]");
					while (sqlDataReader.Read())
					{
						string typeId = sqlDataReader.GetInt32(0).ToString();
						double commission = (!Common.IsNum(form["commission_" + typeId])) ? -1.0 : double.Parse(form["commission_" + typeId]);
						if (commission >= 0.0)
						{
							settings["commission_" + typeId] = commission.ToString();
						}
					}
					sqlDataReader.Close();
					settings["min_pay"] = minPay;
					settings["min_trans"] = minTrans;
					settings["freeze"] = freeze;
					settings["url"] = url;
					// The stored referral config is replaced as a whole by these settings.
					mssql.ExecuteSql("update [sys_config] set cconfig='" + JSON.Serialize(settings).Replace("'", "''") + "' where cname='referral'");
					mssql.CloseConnection();
				}
				Common.responseMsg("0");
			}
			else
			{
				stringBuilder = new StringBuilder(SiteHelper.readTP("admin_product_marketing", action));
				// uid and rid serve more than one purpose: in the update action rid is the batch
				// size and uid is the first user id to process.
				string uid = (!Common.IsNum(query["uid"])) ? "0" : int.Parse(query["uid"]).ToString();
				string rid = (!Common.IsNum(query["rid"])) ? "0" : int.Parse(query["rid"]).ToString();
				if (at == "paid")
				{
					if (rid != "0")
					{
						mssql.OpenConnection(SiteHelper.connString());
						// Only a payout with rstatus 0 is processed, so marking the same rid paid
						// again changes nothing.
						SqlDataReader sqlDataReader = mssql.ExecuteSqlRs("select uid,amount,rdes from [referral_pay] where rid=" + rid + " and rstatus=0");
						if (sqlDataReader.Read())
						{
							// Sets the payout to status 1 and records it in pay_list as a negative
							// amount with pstatus 1 and ptype -3, using an id from
							// SiteHelper.getPayLogID.
							sql = string.Concat(new string[]
							{
								"update [referral_pay] set rstatus=1 where rid=",
								rid,
								";insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype) values (",
								SiteHelper.getPayLogID(sqlDataReader.GetInt32(0).ToString()),
								",",
								sqlDataReader.GetInt32(0).ToString(),
								",-",
								sqlDataReader.GetInt32(1).ToString(),
								",'",
								sqlDataReader.GetString(2).Replace("'", "''"),
								"',1,-3);"
							});
						}
						// The reader is closed before ExecuteSql runs on the same connection.
						sqlDataReader.Close();
						if (sql != "")
						{
							mssql.ExecuteSql(sql);
						}
						mssql.CloseConnection();
					}
					Common.responseMsg("0");
				}
				else if (at == "srpc")
				{
					// Both amounts must be numeric; otherwise the reply is "Invalid number" and
					// nothing is written.
					string withdrew = (!Common.IsNum(query["rpc"])) ? "-1" : query["rpc"];
					string commissionTotal = (!Common.IsNum(query["rcc"])) ? "-1" : query["rcc"];
					if (withdrew == "-1" || commissionTotal == "-1")
					{
						Common.responseMsg("Invalid number");
					}
					else
					{
						mssql.OpenConnection(SiteHelper.connString());
						// Overwrites the user's two commission fields (the stored names are
						// spelled "commision_") and records adminId and the new values in
						// log_list.
						mssql.ExecuteSql(string.Concat(new string[]
						{
							"update [user_field] set fvalue='",
							commissionTotal,
							"' where uid=",
							uid,
							" and ftype=0 and fname='commision_total';update [user_field] set fvalue='",
							withdrew,
							"' where uid=",
							uid,
							" and ftype=0 and fname='commision_withdrew';insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus) values (",
							adminId,
							",0,-1,0,'modify user #",
							uid,
							" commision total=",
							commissionTotal,
							" withdrew=",
							withdrew,
							"',1);"
						}));
						mssql.CloseConnection();
						Common.responseMsg("0");
					}
				}
				else if (at == "update")
				{
					string endUid = (!Common.IsNum(query["euid"])) ? "0" : int.Parse(query["euid"]).ToString();
					bool forceUpdate = query["fupdate"] == "1";
					mssql.OpenConnection(SiteHelper.connString());
					string referralConfig = mssql.SingleColValue("select cconfig from [sys_config] where cname='referral'");
					if (referralConfig == null)
					{
						referralConfig = string.Empty;
					}
					// Without a stored referral config there is nothing to compute, so the reply
					// is "0".
					if (referralConfig == string.Empty)
					{
						mssql.CloseConnection();
						Common.responseMsg("0");
					}
					// Selects up to rid users, from uid onward in ascending order, who have
					// referred at least one other user.
					sql = "select top " + rid + " uid from [user_list] where uid in (select distinct referral from [user_list] where referral>0) and uid>=" + uid;
					if (endUid != "0")
					{
						sql = sql + " and uid<=" + endUid;
					}
					sql += " order by uid asc";
					SqlDataReader sqlDataReader = mssql.ExecuteSqlRs(sql);
					// The list starts with a "0" sentinel, which is why both loops below start at
					// index 1.
					uid = "0";
					while (sqlDataReader.Read())
					{
						uid = uid + "," + sqlDataReader.GetInt32(0).ToString();
					}
					sqlDataReader.Close();
					string typeIds = "0";
					sqlDataReader = mssql.ExecuteSqlRs("select ptid from [product_type]");
					while (sqlDataReader.Read())
					{
						typeIds = typeIds + "," + sqlDataReader.GetInt32(0).ToString();
					}
					sqlDataReader.Close();
					// Work is done only when there is at least one referrer and at least one
					// product type.
					if (!(uid == "0") && !(typeIds == "0"))
					{
						string[] types = typeIds.Split(new char[]
						{
							','
						});
						// A second connection is needed because mssql still has an open reader
						// while the product lookups and updates run.
						MsSQL productDb = new MsSQL(SiteHelper.mCode());
						productDb.OpenConnection(SiteHelper.connString());
						// Consumer rows with an stime later than now minus the freeze days are not
						// counted yet.
						int freezeDays = int.Parse(JSON.GetValue(referralConfig, "freeze"));
						string[] uids = uid.Split(new char[]
						{
							','
						});
						string value = string.Empty;
						string productRate = string.Empty;
						string consumerConfig = string.Empty;
						for (int i = 1; i < uids.Length; i++)
						{
							uid = uids[i];
							// A missing commision_total row marks a first run: commision_withdrew
							// is seeded with the sum of referral_pay amounts and commision_total
							// starts at 0.
							value = mssql.SingleColValue("select fvalue from [user_field] where uid=" + uid + " and ftype=0 and fname='commision_total'");
							if (value == null)
							{
								value = mssql.SingleColValue("select sum(amount) from [referral_pay] where uid=" + uid);
								if (!Common.IsNum(value))
								{
									value = "0";
								}
								mssql.ExecuteSql(string.Concat(new string[]
								{
									"insert into [user_field] (uid,ftype,fname,fvalue) values (",
									uid,
									",0,'commision_withdrew','",
									value,
									"');insert into [user_field] (uid,ftype,fname,fvalue) values (",
									uid,
									",0,'commision_total','0');"
								}));
								value = "0";
							}
							double totalCommission;
							// Forced updates recount from zero and credit every consumer again;
							// otherwise new amounts are added to the stored total and consumers
							// already credited are skipped.
							if (forceUpdate)
							{
								totalCommission = 0.0;
							}
							else
							{
								totalCommission = double.Parse(value);
							}
							for (int j = 1; j < types.Length; j++)
							{
								// The product type's default rate; it is used when a product has
								// no rate of its own.
								value = JSON.GetValue(referralConfig, "commission_" + types[j]);
								if (!Common.IsNum(value))
								{
									value = "0";
								}
								sqlDataReader = mssql.ExecuteSqlRs(string.Concat(new object[]
								{
									"select cid,amount,cconfig,pid from [consumer_list] where stime<",
									Common.convertTime2Int(DateTime.Now.AddDays(-freezeDays)),
									" and uid in (select uid from [user_list] where referral=",
									uid,
									") and stype=",
									types[j],
									";"
								}));
								while (sqlDataReader.Read())
								{
									Hashtable consumerHash = new Hashtable();
									string cid = sqlDataReader.GetInt32(0).ToString();
									double amount = sqlDataReader.GetDouble(1);
									consumerConfig = sqlDataReader.GetString(2);
									// The product's referralrate takes priority: a non-numeric or
									// zero rate falls back to the type rate, and a negative rate
									// excludes the product.
									productRate = JSON.GetValue(productDb.SingleColValue("select psconfig from [product_list] where pid=" + sqlDataReader.GetInt32(3).ToString()), "referralrate");
									if (!Common.IsNum(productRate))
									{
										productRate = "0";
									}
									if (productRate == "0")
									{
										productRate = value;
									}
									else if (double.Parse(productRate) < 0.0)
									{
										continue;
									}
									// Rates are percentages, for example an amount of 200 at rate
									// 5 credits 10.
									amount = amount * double.Parse(productRate) / 100.0;
									if (consumerConfig != "")
									{
										string cconfig = JSON.GetValue(consumerConfig, "referral_revenue");
										if (!Common.IsNum(cconfig))
										{
											cconfig = "0";
										}
										// A referral_revenue above 0 means this consumer has
										// already been credited.
										if (!forceUpdate && double.Parse(cconfig) > 0.0)
										{
											continue;
										}
										consumerHash = (Hashtable)JSON.Deserialize(consumerConfig);
									}
									// The credited amount is written back into the consumer's
									// cconfig, and the running total is stored after each
									// consumer, so the total grows along with the marked rows.
									consumerHash["referral_revenue"] = amount.ToString();
									consumerConfig = JSON.Serialize(consumerHash);
									totalCommission += amount;
									productDb.ExecuteSql(string.Concat(new string[]
									{
										"update [consumer_list] set cconfig='",
										consumerConfig.Replace("'", "''"),
										"' where cid=",
										cid,
										";update [user_field] set fvalue='",
										totalCommission.ToString(),
										"' where uid=",
										uid,
										" and ftype=0 and fname='commision_total'"
									}));
								}
								sqlDataReader.Close();
							}
						}
						productDb.CloseConnection();
						// Replies with the next start uid, which is the last processed uid plus
						// one, for example 57 gives 58; when no referrer is found the reply is
						// "0".
						uid = (int.Parse(uid) + 1).ToString();
					}
					mssql.CloseConnection();
					Common.responseMsg(uid);
				}
				StringBuilder rows = new StringBuilder();
				int pageNo = (!Common.IsNum(query["page"])) ? 1 : int.Parse(query["page"]);
				sql = "1=1";
				int pageCount = 1;
				// A non-numeric or missing rstatus becomes -1, which means all statuses.
				string rstatus = (!Common.IsNum(query["rstatus"])) ? "-1" : int.Parse(query["rstatus"]).ToString();
				if (uid != "0")
				{
					sql = sql + " and uid=" + uid;
				}
				if (rstatus != "-1")
				{
					sql = sql + " and rstatus=" + rstatus;
				}
				mssql.OpenConnection(SiteHelper.connString());
				int count = int.Parse(mssql.SingleColValue("select count(rid) from [referral_pay] where " + sql));
				if (count > 0)
				{
					int pageSize = 10;
					if (count > pageSize)
					{
						pageCount = (count + pageSize - 1) / pageSize;
					}
					if (pageNo < 1)
					{
						pageNo = 1;
					}
					else
					{
						if (pageNo > pageCount)
						{
							pageNo = pageCount;
						}
					}
					// Payouts are listed 10 per page, newest rid first.
					SqlDataReader sqlDataReader = mssql.ExecuteSqlRs(pageSize, pageNo, "rid,uid,amount,payto,rstatus,rtime,rdes", "referral_pay", sql, "rid", "desc");
					while (sqlDataReader.Read())
					{
						string rowId = sqlDataReader.GetInt32(0).ToString();
						// The payout's rdes text is placed in the name attribute of the button
						// cell.
						rows.Append(string.Concat(new string[]
						{
							"<tr id=\"tr",
							rowId,
							"\"><td>",
							rowId,
							"</td><td class=\"ct\" name=\"uid\">",
							sqlDataReader.GetInt32(1).ToString(),
							"</td><td>",
							sqlDataReader.GetInt32(2).ToString(),
							"</td><td class=\"ct\" name=\"payto\">",
							sqlDataReader.GetString(3),
							"</td><td  class=\"ct\" name=\"status\">",
							sqlDataReader.GetInt32(4).ToString(),
							"</td><td>",
							sqlDataReader.GetDateTime(5).ToString("yyyy-MM-dd HH:mm"),
							"</td><td class=\"mbtn\" name=\"",
							sqlDataReader.GetString(6),
							"\"></td></tr>"
						}));
					}
					sqlDataReader.Close();
				}
				mssql.CloseConnection();
				stringBuilder.Replace("{$eldadex_list}", rows.ToString()).Replace("{$eldadex_tc}", count.ToString()).Replace("{$eldadex_pc}", pageCount.ToString()).Replace("{$eldadex_pages}", SiteHelper.getPageString(string.Concat(new string[]
				{
					"?c=",
					action,
					"&uid=",
					uid,
					"&rstatus=",
					rstatus,
					"&page=$page"
				}), pageNo, pageCount));
			}
			return stringBuilder.ToString();
		}
	}
}
