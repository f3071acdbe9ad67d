/*
 * Serves the admin pages for product types and, under a chosen type, for product groups and
 * products. HandleProductMarketing reads pgtype from the query or the form, and when neither holds
 * a number it hands the whole request to HandleProductType. Otherwise it works on the groups and
 * products of that type. In both methods a POST builds one batch of SQL statements from the form,
 * runs it on a single MsSQL connection opened and closed around the work, and answers through
 * Common.responseMsg, where "0" reports success and "-1|message" reports an error. A GET fills a
 * template read by SiteHelper.readTP and returns its text.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
	public partial class xAdmin
	{
		/// <summary>
		/// 产品类型
		/// </summary>
		/// <returns>返回的字符为前台js执行的相关命令</returns>
		private static String HandleProductType(
			NameValueCollection query,
			NameValueCollection form)
		{
			// Stays empty on POST, because only the GET branch assigns it.
			String output = String.Empty;
			#region 执行操作部分
			// The at value picks the action: "sorder" saves the order, "del" deletes, and anything
			// else, including a missing value, adds or edits.
			String at = query["at"] == null ? "" : query["at"];
			// addid is the row id of the type being edited, where "0" means insert. ptid is the
			// type number, which is stored in a separate column from id.
			String addid = "0";
			String ptid = "0";
			if (HttpContext.Current.Request.HttpMethod == "POST")
			{
				String sql = String.Empty;

				#region 保存排序
				if (at == "sorder")
				{
					#region 排序
					// ids is a comma-separated list, and each id's new order comes from the form
					// field "order"+id. For example, ids="3,5" with order3=2 and order5=x gives
					// ptorder=2 for type 3 and ptorder=0 for type 5, because x is not numeric.
					String[] ids = form["ids"] == null ? null : Common.ConvertString(form["ids"]).Split(',');
					if (ids != null)
					{
						for (int i = 0; i < ids.Length; i++)
						{
							// Entries that are not numeric are skipped, so only numeric ids reach
							// the SQL text.
							if (!Common.IsNum(ids[i]))
							{
								continue;
							}
							int porder = Common.IsNum(form["order" + ids[i]]) ? int.Parse(form["order" + ids[i]]) : 0;
							sql += "update [product_type] set ptorder=" + porder.ToString() + " where ptid=" + ids[i] + ";";
						}
					}
					#endregion
				}
				#endregion
				#region 删除
				else
					if (at == "del")
					{
						// The id to delete comes from the query, not the form. If it is missing or
						// not numeric it stays "0" and no SQL is built.
						ptid = Common.IsNum(query["id"]) ? query["id"] : "0";
						if (ptid != "0")
						{
							sql = "delete from [product_type] where ptid=" + ptid + ";";
						}
					}
				#endregion
				#region 添加or修改
				else
				{
					// The form field "id" chooses update versus insert. The type number defaults
					// to "1" when the form does not send a numeric ptid.
					addid = Common.IsNum(form["id"]) ? form["id"] : "0";
					//参数提交部分
					ptid = Common.IsNum(form["ptid"]) ? form["ptid"] : "1";
					String ptname = Common.ConvertString(form["ptname"]);
					String ptename = Common.ConvertString(form["ptename"]);
					String ptorder = Common.IsNum(form["ptorder"]) ? form["ptorder"] : "1";
					// Stores 0 only when the form sends exactly "0"; any other value, including a
					// missing one, stores 1.
					String pthidden = form["pthidden"] == "0" ? "0" : "1";

					// Both names are cut to 100 characters before being put into the SQL text.
					if (ptname.Length > 100)
					{
						ptname = ptname.Substring(0, 100);
					}
					if (ptename.Length > 100)
					{
						ptename = ptename.Substring(0, 100);
					}
					// Each form field named ptconfig_X becomes key X in the table. For example,
					// ptconfig_color=red becomes {"color":"red"}, which is stored as JSON in
					// ptconfig.
					Hashtable configTable = new Hashtable();
					foreach (String key in form.AllKeys)
					{
						if (key.StartsWith("ptconfig_"))
						{
							configTable[key.Substring(9)] = Common.ConvertString(form[key]);
						}
					}
					String config = JSON.Serialize(configTable);

					// The update matches on the row id, so the type number itself can be changed
					// by an edit.
					if (addid != "0")
					{
						sql = "update [product_type] set ptid=" + ptid + ",ptname='" + ptname + "',ptename='" + ptename +
							"',ptorder=" + ptorder + ",pthidden=" + pthidden + ",ptconfig='" + config + "' where id=" + addid + ";";
					}
					else
					{
						sql = "insert into [product_type] (ptid,ptname,ptename,ptorder,pthidden,ptconfig) values (" + ptid + ",'" + ptname + "','" +
							ptename + "'," + ptorder + "," + pthidden + ",'" + config + "');";
					}
				}
				#endregion
				// When nothing was built, such as a delete without an id or a sort with no valid
				// ids, no connection is opened, but the reply is still "0".
				if (sql != String.Empty)
				{
					MsSQL msCloud = new MsSQL(SiteHelper.mCode());
					msCloud.OpenConnection(SiteHelper.connString());
					// The duplicate check runs only when at is empty. It rejects a type number of
					// "0" and any other row (id<>addid) that already uses this ptid. On insert
					// addid is "0", so any row with that ptid matches.
					if (at == "")
					{
						//检测类型是否存在
						if (ptid == "0" || msCloud.SingleColValue("select id from [product_type] where ptid=" + ptid + " and id<>" + addid) != null)
						{
							// The connection is closed before the error reply is sent.
							msCloud.CloseConnection();
							Common.responseMsg("-1|Product type exists");
						}
					}
					else
					{
						//检测是否有相关产品存在
						if (at == "del" && msCloud.SingleColValue("select pgid from [product_group] where pgtype=" + ptid) != null)
						{
							// A type cannot be deleted while any product_group row has a pgtype
							// equal to it.
							msCloud.CloseConnection();
							Common.responseMsg("-1|Product exists");
						}
					}
					// All statements in the batch go to the database in one call.
					msCloud.ExecuteSql(sql);
					msCloud.CloseConnection();
				}
				// This success reply is reached by every POST that gets past the checks above.
				Common.responseMsg("0");//成功返回
			}
			#endregion
			#region 输出列表
			else
			{
				// The template is returned as read; no placeholders are replaced on this page.
				StringBuilder html = new StringBuilder(SiteHelper.readTP("admin_product_marketing", "mproduct_type"));
				output = html.ToString();
			}
			#endregion
			return output;
		}

		/// <summary>
		///产品市场
		/// </summary>
		private static String HandleProductMarketing(String action, String userID,
			NameValueCollection query,
			NameValueCollection form)
		{
			// The type is read from the query first and from the form second. The int.Parse round
			// trip normalizes the text, so "007" becomes "7".
			String output = String.Empty;
			//检测产品类型是否为空，若为空则跳新HandleProductType输出产品类型相关选项卡
			String ptype = Common.IsNum(query["pgtype"]) ? int.Parse(query["pgtype"]).ToString() : "0";
			if (ptype == "0")
			{
				ptype = Common.IsNum(form["pgtype"]) ? int.Parse(form["pgtype"]).ToString() : "0";
			}
			// A type of zero or a missing type falls through to the product-type page.
			if (ptype == "0")
			{
				output = HandleProductType(query, form);
			}
			else
			{
				// The module filter comes from the query here; the "sp" branch later overwrites it
				// with the form's module value.
				String module = Common.IsNum(query["moduleid"]) ? int.Parse(query["moduleid"]).ToString() : "0";
				// The template is chosen by action, and its placeholders are filled only in the
				// GET list branch.
				StringBuilder sb = new StringBuilder(SiteHelper.readTP("admin_product_marketing", action));
				#region 执行操作部分
				String at = query["at"];
				// One MsSQL object is shared by all branches, and each branch opens and closes its
				// own connection on it.
				MsSQL msCloud = new MsSQL(SiteHelper.mCode());
				if (HttpContext.Current.Request.HttpMethod == "POST")
				{
					String sql = String.Empty;
					#region 保存产品组
					// Saves many groups at once from parallel index-matched lists. pgname is read
					// with GetValues, so commas inside names do not split them, while pgid,
					// pgorder and pgpublic are split on commas.
					if (at == "spgs")
					{
						// On save the type is re-read from the form and defaults to "1".
						ptype = Common.IsNum(form["pgtype"]) ? int.Parse(form["pgtype"]).ToString() : "1";
						#region 产品组
						String[] pgids = form["pgid"] == null ? null : Common.ConvertString(form["pgid"]).Split(',');
						String[] pgnames = form["pgname"] == null ? new String[0] : Array.ConvertAll(form.GetValues("pgname"), Common.ConvertString);
						String[] pgorders = form["pgorder"] == null ? null : Common.ConvertString(form["pgorder"]).Split(',');
						String[] pgpublics = form["pgpublic"] == null ? null : Common.ConvertString(form["pgpublic"]).Split(',');
						if (pgids != null)
						{
							// The loop runs only as far as both pgid and pgname have entries.
							// pgorder and pgpublic must supply at least that many entries, because
							// they are indexed at the same position.
							for (int i = 0; i < pgids.Length && i < pgnames.Length; i++)
							{
								if (!Common.IsNum(pgids[i]))
								{
									pgids[i] = "0";
								}
								if (pgnames[i].Length > 50)
								{
									pgnames[i] = pgnames[i].Substring(0, 50);
								}
								if (!Common.IsNum(pgorders[i]))
								{
									pgorders[i] = "0";
								}
								if (!Common.IsNum(pgpublics[i]))
								{
									pgpublics[i] = "0";
								}
								// A nonzero id updates that group, and id 0 with a name inserts a
								// new one. For example, pgid="0,12" with names "New" and ""
								// inserts "New" and renames group 12 to an empty name. An id of 0
								// with a blank name is skipped.
								if (pgids[i] != "0")
								{
									sql += "update [product_group] set pgname='" + pgnames[i] + "',pgtype=" + ptype + ",pgorder=" + pgorders[i] + ",pgpublic=" + pgpublics[i] + " where pgid=" + pgids[i] + ";";
								}
								else if (pgnames[i] != "")
								{
									sql += "insert into [product_group] (pgname,pgtype,pgorder,pgpublic) values ('" + pgnames[i] + "'," + ptype + "," + pgorders[i] + "," + pgpublics[i] + ");";
								}
							}
						}
						#endregion
					}
					#endregion
					#region 保存产品组
					else if (at == "spg")
					{
						// Edits a single group and replaces the set of products assigned to it.
						String pgid = Common.IsNum(form["pgid"]) ? Common.ConvertString(form["pgid"]) : "0";
						String pgname = Common.ConvertString(form["pgname"]);
						String pgdes = Common.ConvertString(form["pgdes"]);
						String pgorder = Common.IsNum(form["pgorder"]) ? Common.ConvertString(form["pgorder"]) : "0";
						String pgpublic = Common.IsNum(form["pgpublic"]) ? Common.ConvertString(form["pgpublic"]) : "0";
						// If any entry in the ids list is not numeric, the whole list is replaced
						// by "0", so no product gets assigned.
						String pids = (form["ids"] == null ? "0" : Common.ConvertString(form["ids"]));
						foreach (String idItem in pids.Split(','))
						{
							if (!Common.IsNum(idItem))
							{
								pids = "0";
								break;
							}
						}
						if (pgname.Length > 50)
						{
							pgname = pgname.Substring(0, 50);
						}
						if (pgdes.Length > 255)
						{
							pgdes = pgdes.Substring(0, 255);
						}
						// pcount is the number of comma parts minus one: "4,7,9" gives 2 and "0"
						// gives 0. The statements first set every product of the group to pgid 0
						// and then attach the listed ones. This order is what leaves products
						// dropped from the list with pgid 0.
						sql = "update [product_group] set pgname='" + pgname + "',pgdes='" + pgdes + "',pcount=" + (pids.Split(',').Length - 1).ToString() +
							",pgorder=" + pgorder + ",pgpublic=" + pgpublic + " where pgid=" + pgid + ";update [product_list] set pgid=0 where pgid=" + pgid +
							";update [product_list] set pgid=" + pgid + " where pid in (" + pids + ");";
					}
					#endregion
					#region 保存产品
					else if (at == "sp")
					{
						// Saves one product: it updates when pid is nonzero and inserts otherwise.
						String pid = Common.IsNum(form["pid"]) ? form["pid"] : "0";
						String pgid = Common.IsNum(form["pgid"]) ? form["pgid"] : "0";
						String pname = Common.ConvertString(form["pname"]);
						String phidden = Common.IsNum(form["phidden"]) ? int.Parse(form["phidden"]).ToString() : "0";
						String pdes = Common.ConvertString(form["pdes"]);
						String pstock = Common.IsNum(form["pstock"]) ? int.Parse(form["pstock"]).ToString() : "0";
						String porder = Common.IsNum(form["porder"]) ? int.Parse(form["porder"]).ToString() : "0";
						// The form's module replaces the one read from the query, so both the
						// required check and the column use the posted value.
						module = Common.IsNum(form["module"]) ? form["module"] : "0";

						if (pname.Length > 50)
						{
							pname = pname.Substring(0, 50);
						}
						if (pdes.Length > 2000)
						{
							pdes = pdes.Substring(0, 2000);
						}
						// A group and a module are both required, and each missing one triggers
						// its own error reply.
						if (pgid == "0")
						{
							Common.responseMsg("-1|Please add and select a product group");
						}
						if (module == "0")
						{
							Common.responseMsg("-1|Please select a product module");
						}
						//获取价格信息
						Hashtable priceTable = new Hashtable();
						Hashtable sconfigTable = new Hashtable();
						foreach (String key in form.AllKeys)
						{
							if (key.StartsWith("price_"))
							{
								// Each field price_X becomes key X. The value is kept as sent when
								// it is numeric after commas and dots are removed, and is "0"
								// otherwise. For example, "1,299.00" is tested as "129900" and
								// stored as "1,299.00".
								priceTable[key.Substring(6)] = Common.IsNum(form[key].Replace(",", "").Replace(".", "")) ? form[key] : "0";
							}
							else if (key.StartsWith("sconfig_"))
							{
								sconfigTable[key.Substring(8)] = Common.ConvertString(form[key]);
							}
						}
						String price = JSON.Serialize(priceTable);
						String sconfig = JSON.Serialize(sconfigTable);

						if (pid != "0")
						{
							// An update also recomputes psales from the number of service_list
							// rows that reference this product.
							sql = "update [product_list] set pgid=" + pgid + ",pname='" + pname + "',pdes='" + pdes +
								"',pstock=" + pstock + ",psales=(select count(sid) from [service_list] where pid=" + pid + "),porder=" + porder + ",phidden=" + phidden + ",pprice='" +
								price + "',module=" + module + ",psconfig='" + sconfig + "' where pid=" + pid + ";";
						}
						else
						{
							sql = "insert into [product_list] (pgid,pname,pdes,pstock,porder,phidden,pprice,module,psconfig) values (" + pgid + ",'" + pname + "','" + pdes +
								"'," + pstock + "," + porder + "," + phidden + ",'" + price + "'," + module + ",'" + sconfig + "');";
						}
						// After either an insert or an update, pcount is recounted for every
						// group. This keeps the counts right when a product moves from one group
						// to another.
						sql += "update [product_group] set pcount=(select count(pid) from [product_list]  where [product_list].pgid=[product_group].pgid);";
					}
					#endregion
					#region 保存产品模块参数
					else if (at == "moduleparam")
					{
						// Replaces both pconfig and pupgrade of one product in full; fields
						// missing from the form are dropped from the stored JSON.
						String pid = Common.IsNum(form["pid"]) ? form["pid"] : "0";
						Hashtable configTable = new Hashtable();
						Hashtable upgradeTable = new Hashtable();
						// A form with at most one field is treated as having nothing to save.
						if (form.Count <= 1)
						{
							Common.responseMsg("-1|Nothing need to be saved");
						}
						foreach (String key in form.AllKeys)
						{
							if (key.StartsWith("config_"))
							{
								configTable[key.Substring(7)] = Common.ConvertString(form[key]);
							}
							else if (key.StartsWith("upgrade_"))
							{
								upgradeTable[key.Substring(8)] = Common.ConvertString(form[key]);
							}
						}
						sql = "update [product_list] set pconfig='" + JSON.Serialize(configTable) + "',pupgrade='" + JSON.Serialize(upgradeTable) + "' where pid=" + pid + ";";
					}
					#endregion
					#region 产品价格表排序
					else if (at == "order")
					{
						// For each listed pid, the fields stock+pid and order+pid must both be
						// numeric, or that product is skipped. For example, pids="8" with stock8=5
						// and order8=2 sets pstock=5 and porder=2 on product 8.
						String[] pids = form["pids"] == null ? null : Common.ConvertString(form["pids"]).Split(',');
						if (pids != null)
						{
							for (int i = 0; i < pids.Length; i++)
							{
								if (!Common.IsNum(pids[i]) || !Common.IsNum(form["stock" + pids[i]]) || !Common.IsNum(form["order" + pids[i]]))
								{
									continue;
								}
								sql += "update [product_list] set pstock=" + int.Parse(form["stock" + pids[i]]).ToString() + ",porder=" + int.Parse(form["order" + pids[i]]).ToString() + " where pid=" + int.Parse(pids[i]).ToString() + ";";
							}
						}
					}
					#endregion
					// Every POST branch runs its batch here, and a branch that built nothing opens
					// no connection.
					if (sql != "")
					{
						msCloud.OpenConnection(SiteHelper.connString());
						msCloud.ExecuteSql(sql);
						msCloud.CloseConnection();
					}
					Common.responseMsg("0");//成功返回

				}
				#region 删除产品
				else
				{
					// On GET, the pid and pgid from the query drive the delete and copy actions
					// and the list filter.
					String pid = Common.IsNum(query["pid"]) ? int.Parse(query["pid"]).ToString() : "0";
					String pgid = Common.IsNum(query["pgid"]) ? int.Parse(query["pgid"]).ToString() : "0";

					if (at == "del")
					{
						// Deletion is refused while any service_list row references the product.
						// Otherwise the product is deleted, all group counts are recounted, and
						// the removal is logged under userID.
						if (pid != "0")
						{
							String reply = "0";
							msCloud.OpenConnection(SiteHelper.connString());
							if (msCloud.SingleColValue("select sid from [service_list] where pid=" + pid) != null)
							{
								reply = "-1|This product has been related to user services, please clear the services before delete";
							}
							else
							{
								msCloud.ExecuteSql("delete from [product_list] where pid=" + pid + ";update [product_group] set pcount=(select count(pid) from [product_list]  where [product_list].pgid=[product_group].pgid)");
								InsertTrackerLog(userID, "0", "Remove Product[#" + pid + "]", msCloud);
							}
							msCloud.CloseConnection();
							Common.responseMsg(reply);
						}
					}
					#endregion
					#region 复制产品
					else if (at == "copy")
					{
						// The copy reads the product's group, duplicates the row, and recounts
						// that group. It then takes the highest pid in the group as the new copy
						// and appends " [Copy]" to its name. The reply is "0|" plus the new pid,
						// or "0|0" when no pid was given.
						if (pid != "0")
						{
							msCloud.OpenConnection(SiteHelper.connString());
							pgid = msCloud.SingleColValue("select pgid from [product_list] where pid=" + pid);
							msCloud.ExecuteSql("insert into [product_list] (pgid,pname,pdes,pstock,porder,phidden,pprice,pconfig,pupgrade,module,psconfig) select pgid,pname,pdes,pstock,porder,phidden,pprice,pconfig,pupgrade,module,psconfig from [product_list] where pid=" + pid + ";update [product_group] set pcount=(select count(pid) from [product_list]  where pgid=" + pgid + ") where pgid=" + pgid);
							pid = msCloud.SingleColValue("select top 1 pid from [product_list] where pgid=" + pgid + " order by pid desc");
							msCloud.ExecuteSql("update [product_list] set pname=pname+' [Copy]' where pid=" + pid);
							msCloud.CloseConnection();
						}
						Common.responseMsg("0|" + pid);
					}
					#endregion
					#region 删除产品组
					else if (at == "delpg" && pgid != "0")
					{
						// Only the product_group row is deleted here; product_list rows that still
						// carry this pgid are not changed.
						msCloud.OpenConnection(SiteHelper.connString());
						msCloud.ExecuteSql("delete from [product_group] where pgid=" + pgid);
						msCloud.CloseConnection();
						Common.responseMsg("ok");
					}
					#endregion
					#region 获取产品模块设置选项
					else if (at == "product_config")
					{
						//获取产品模块设置选项
						NameValueCollection parameters = new NameValueCollection();
						// Asks the selected module for its product settings. A "-1|" error becomes
						// a script that writes the message in red into #ProductConfig, with single
						// quotes turned into backticks so they cannot end the quoted script
						// string.
						parameters["action"] = "admin_product_config";
						parameters["moduleID"] = module;
						parameters["userID"] = userID;
						String reply = xModules.Action("getModuleResponse", parameters);
						if (reply.StartsWith("-1|"))
						{
							reply = "$('#ProductConfig').html('<p style=\"color:#ff0000;padding-top:20px;\">" + reply.Substring(3).Replace("'", "`") + "</p>');";
						}
						Common.responseMsg(reply);
					}
					#endregion

					// Builds the paged product list for a GET, ten rows per page.
					StringBuilder rows = new StringBuilder();
					int page = Common.IsNum(query["page"]) ? int.Parse(query["page"]) : 1;
					// The filter starts as "1=1" so each condition can be appended with " and ". A
					// given pid replaces the whole filter; otherwise the list narrows to a group
					// or to all groups of the type, and optionally by name, hidden flag and
					// module.
					String filter = "1=1";
					int pageCount = 1;
					String pname = Common.ConvertString(query["pname"]);
					String phidden = Common.IsNum(query["phidden"]) ? int.Parse(query["phidden"]).ToString() : "";

					//筛选
					if (pid != "0")
					{
						filter = "pid=" + pid;
					}
					else
					{
						if (pgid != "0")
						{
							filter += " and pgid=" + pgid;
						}
						else
						{
							filter += " and pgid in (select pgid from [product_group] where pgtype=" + ptype + ")";
						}
						if (pname != "")
						{
							filter += " and pname like '%" + pname + "%'";
						}
						if (phidden != "")
						{
							filter += " and phidden=" + phidden;
						}
						if (module != "0")
						{
							filter += " and module=" + module;
						}
					}
					String order = Common.ConvertString(query["order"]);
					// A sort column is kept only when Common.CheckChar accepts it and otherwise
					// falls back to porder. The direction is ascending unless oda is "desc".
					if (!Common.CheckChar(order))
					{
						order = "porder";
					}
					String direction = (query["oda"] == "desc" ? "desc" : "asc");

					msCloud.OpenConnection(SiteHelper.connString());
					int total = int.Parse(msCloud.SingleColValue("select count(pid) from [product_list] where " + filter));
					if (total > 0)
					{
						int pageSize = 10;
						if (total > pageSize)
						{
							// Rounds up the page count: 23 products at 10 per page gives (23+9)/10
							// = 3. The requested page is then clamped to the range 1 through
							// pageCount.
							pageCount = (total + pageSize - 1) / pageSize;
						}
						if (page < 1)
						{
							page = 1;
						}
						else if (page > pageCount)
						{
							page = pageCount;
						}
						// The column order here fixes the reader indices 0 to 6 used below.
						SqlDataReader sdr = msCloud.ExecuteSqlRs(pageSize, page, "pid,pgid,pname,pstock,psales,porder,phidden", "product_list", filter, "pid", order, direction);
						while (sdr.Read())
						{
							String productId = sdr.GetInt32(0).ToString();
							// The name attributes on each cell label the columns of a table row.
							rows.Append("<tr id=\"tr" + productId + "\"><td class=\"ct\" name=\"id\">" + productId + "</td><td>" + sdr.GetInt32(1) + "</td><td class=\"ct\" name=\"name\">" + sdr.GetString(2) + "</td><td class=\"ct\" name=\"stock\">" + sdr.GetInt32(3) + "</td><td class=\"ct\" name=\"sales\">" + sdr.GetInt32(4) + "</td><td class=\"ct\" name=\"order\">" + sdr.GetInt32(5) + "</td><td class=\"ct\" name=\"hidden\">" + sdr.GetInt32(6) + "</td><td class=\"mbtn\"></td></tr>");
						}
						sdr.Close();
					}
					msCloud.CloseConnection();
					// The pager URL repeats the current filters and leaves $page for
					// SiteHelper.getPageString to fill for each page link.
					sb.Replace("{$eldadex_list}", rows.ToString()).Replace("{$eldadex_tc}", total.ToString()).Replace("{$eldadex_pc}", pageCount.ToString()).Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + action + "&pgtype=" + ptype + "&pgid=" + pgid + "&pname=" + pname + "&phidden=" + phidden + "&order=" + order + "&oda=" + direction + "&page=$page", page, pageCount));
				}
				#endregion
				output = sb.ToString();
			}
			return output;
		}
	}
}
