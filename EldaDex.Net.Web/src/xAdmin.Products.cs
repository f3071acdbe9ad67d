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
			NameValueCollection qForm,
			NameValueCollection qParam)
		{
			String output = String.Empty;
			#region 执行操作部分
			String at = qForm["at"] == null ? "" : qForm["at"];
			String addid = "0";
			String ptid = "0";
			if (HttpContext.Current.Request.HttpMethod == "POST")
			{
				String sql = String.Empty;

				#region 保存排序
				if (at == "sorder")
				{
					#region 排序
					String[] ids = qParam["ids"] == null ? null : Common.ConvertString(qParam["ids"]).Split(',');
					if (ids != null)
					{
						for (int i = 0; i < ids.Length; i++)
						{
							if (!Common.IsNum(ids[i]))
							{
								continue;
							}
							int porder = Common.IsNum(qParam["order" + ids[i]]) ? int.Parse(qParam["order" + ids[i]]) : 0;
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
						ptid = Common.IsNum(qForm["id"]) ? qForm["id"] : "0";
						if (ptid != "0")
						{
							sql = "delete from [product_type] where ptid=" + ptid + ";";
						}
					}
				#endregion
				#region 添加or修改
				else
				{
					addid = Common.IsNum(qParam["id"]) ? qParam["id"] : "0";
					//参数提交部分
					ptid = Common.IsNum(qParam["ptid"]) ? qParam["ptid"] : "1";
					String ptname = Common.ConvertString(qParam["ptname"]);
					String ptename = Common.ConvertString(qParam["ptename"]);
					String ptorder = Common.IsNum(qParam["ptorder"]) ? qParam["ptorder"] : "1";
					String pthidden = qParam["pthidden"] == "0" ? "0" : "1";

					if (ptname.Length > 100)
					{
						ptname = ptname.Substring(0, 100);
					}
					if (ptename.Length > 100)
					{
						ptename = ptename.Substring(0, 100);
					}
					Hashtable param = new Hashtable();
					foreach (String key in qParam.AllKeys)
					{
						if (key.StartsWith("ptconfig_"))
						{
							param[key.Substring(9)] = Common.ConvertString(qParam[key]);
						}
					}
					String config = JSON.Serialize(param);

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
				if (sql != String.Empty)
				{
					MsSQL msCloud = new MsSQL(SiteHelper.mCode());
					msCloud.OpenConnection(SiteHelper.connString());
					if (at == "")
					{
						//检测类型是否存在
						if (ptid == "0" || msCloud.SingleColValue("select id from [product_type] where ptid=" + ptid + " and id<>" + addid) != null)
						{
							msCloud.CloseConnection();
							Common.responseMsg("-1|Product type exists");
						}
					}
					else
					{
						//检测是否有相关产品存在
						if (at == "del" && msCloud.SingleColValue("select pgid from [product_group] where pgtype=" + ptid) != null)
						{
							msCloud.CloseConnection();
							Common.responseMsg("-1|Product exists");
						}
					}
					msCloud.ExecuteSql(sql);
					msCloud.CloseConnection();
				}
				Common.responseMsg("0");//成功返回
			}
			#endregion
			#region 输出列表
			else
			{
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
			NameValueCollection qForm,
			NameValueCollection qParam)
		{
			String output = String.Empty;
			//1、检测产品类型是否为空，若为空则跳新HandleProductType输出产品类型相关选项卡
			String ptype = Common.IsNum(qForm["pgtype"]) ? int.Parse(qForm["pgtype"]).ToString() : "0";
			if (ptype == "0")
			{
				ptype = Common.IsNum(qParam["pgtype"]) ? int.Parse(qParam["pgtype"]).ToString() : "0";
			}
			if (ptype == "0")
			{
				output = HandleProductType(qForm, qParam);
			}
			else
			{
				String module = Common.IsNum(qForm["moduleid"]) ? int.Parse(qForm["moduleid"]).ToString() : "0";
				StringBuilder mglist = new StringBuilder(SiteHelper.readTP("admin_product_marketing", action));
				#region 执行操作部分
				String at = qForm["at"];
				MsSQL msCloud = new MsSQL(SiteHelper.mCode());
				if (HttpContext.Current.Request.HttpMethod == "POST")
				{
					String sql = String.Empty;
					#region 保存产品组
					if (at == "spgs")
					{
						ptype = Common.IsNum(qParam["pgtype"]) ? int.Parse(qParam["pgtype"]).ToString() : "1";
						#region 产品组
						String[] pgids = qParam["pgid"] == null ? null : Common.ConvertString(qParam["pgid"]).Split(',');
						String[] pgnames = qParam["pgname"] == null ? new String[0] : Array.ConvertAll(qParam.GetValues("pgname"), Common.ConvertString);
						String[] pgorders = qParam["pgorder"] == null ? null : Common.ConvertString(qParam["pgorder"]).Split(',');
						String[] pgpublics = qParam["pgpublic"] == null ? null : Common.ConvertString(qParam["pgpublic"]).Split(',');
						if (pgids != null)
						{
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
						String pgid = Common.IsNum(qParam["pgid"]) ? Common.ConvertString(qParam["pgid"]) : "0";
						String pgname = Common.ConvertString(qParam["pgname"]);
						String pgdes = Common.ConvertString(qParam["pgdes"]);
						String pgorder = Common.IsNum(qParam["pgorder"]) ? Common.ConvertString(qParam["pgorder"]) : "0";
						String pgpublic = Common.IsNum(qParam["pgpublic"]) ? Common.ConvertString(qParam["pgpublic"]) : "0";
						String pids = (qParam["ids"] == null ? "0" : Common.ConvertString(qParam["ids"]));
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
						sql = "update [product_group] set pgname='" + pgname + "',pgdes='" + pgdes + "',pcount=" + (pids.Split(',').Length - 1).ToString() +
							",pgorder=" + pgorder + ",pgpublic=" + pgpublic + " where pgid=" + pgid + ";update [product_list] set pgid=0 where pgid=" + pgid +
							";update [product_list] set pgid=" + pgid + " where pid in (" + pids + ");";
					}
					#endregion
					#region 保存产品
					else if (at == "sp")
					{
						String pid = Common.IsNum(qParam["pid"]) ? qParam["pid"] : "0";
						String pgid = Common.IsNum(qParam["pgid"]) ? qParam["pgid"] : "0";
						String pname = Common.ConvertString(qParam["pname"]);
						String phidden = Common.IsNum(qParam["phidden"]) ? int.Parse(qParam["phidden"]).ToString() : "0";
						String pdes = Common.ConvertString(qParam["pdes"]);
						String pstock = Common.IsNum(qParam["pstock"]) ? int.Parse(qParam["pstock"]).ToString() : "0";
						String porder = Common.IsNum(qParam["porder"]) ? int.Parse(qParam["porder"]).ToString() : "0";
						module = Common.IsNum(qParam["module"]) ? qParam["module"] : "0";

						if (pname.Length > 50)
						{
							pname = pname.Substring(0, 50);
						}
						if (pdes.Length > 2000)
						{
							pdes = pdes.Substring(0, 2000);
						}
						if (pgid == "0")
						{
							Common.responseMsg("-1|Please add and select a product group");
						}
						if (module == "0")
						{
							Common.responseMsg("-1|Please select a product module");
						}
						//获取价格信息
						Hashtable param = new Hashtable();
						Hashtable param2 = new Hashtable();
						foreach (String key in qParam.AllKeys)
						{
							if (key.StartsWith("price_"))
							{
								param[key.Substring(6)] = Common.IsNum(qParam[key].Replace(",", "").Replace(".", "")) ? qParam[key] : "0";
							}
							else if (key.StartsWith("sconfig_"))
							{
								param2[key.Substring(8)] = Common.ConvertString(qParam[key]);
							}
						}
						String price = JSON.Serialize(param);
						String sconfig = JSON.Serialize(param2);

						if (pid != "0")
						{
							sql = "update [product_list] set pgid=" + pgid + ",pname='" + pname + "',pdes='" + pdes +
								"',pstock=" + pstock + ",psales=(select count(sid) from [service_list] where pid=" + pid + "),porder=" + porder + ",phidden=" + phidden + ",pprice='" +
								price + "',module=" + module + ",psconfig='" + sconfig + "' where pid=" + pid + ";";
						}
						else
						{
							sql = "insert into [product_list] (pgid,pname,pdes,pstock,porder,phidden,pprice,module,psconfig) values (" + pgid + ",'" + pname + "','" + pdes +
								"'," + pstock + "," + porder + "," + phidden + ",'" + price + "'," + module + ",'" + sconfig + "');";
						}
						sql += "update [product_group] set pcount=(select count(pid) from [product_list]  where [product_list].pgid=[product_group].pgid);";
					}
					#endregion
					#region 保存产品模块参数
					else if (at == "moduleparam")
					{
						String pid = Common.IsNum(qParam["pid"]) ? qParam["pid"] : "0";
						Hashtable param = new Hashtable();
						Hashtable param2 = new Hashtable();
						if (qParam.Count <= 1)
						{
							Common.responseMsg("-1|Nothing need to be saved");
						}
						foreach (String key in qParam.AllKeys)
						{
							if (key.StartsWith("config_"))
							{
								param[key.Substring(7)] = Common.ConvertString(qParam[key]);
							}
							else if (key.StartsWith("upgrade_"))
							{
								param2[key.Substring(8)] = Common.ConvertString(qParam[key]);
							}
						}
						sql = "update [product_list] set pconfig='" + JSON.Serialize(param) + "',pupgrade='" + JSON.Serialize(param2) + "' where pid=" + pid + ";";
					}
					#endregion
					#region 产品价格表排序
					else if (at == "order")
					{
						String[] pids = qParam["pids"] == null ? null : Common.ConvertString(qParam["pids"]).Split(',');
						if (pids != null)
						{
							for (int i = 0; i < pids.Length; i++)
							{
								if (!Common.IsNum(pids[i]) || !Common.IsNum(qParam["stock" + pids[i]]) || !Common.IsNum(qParam["order" + pids[i]]))
								{
									continue;
								}
								sql += "update [product_list] set pstock=" + int.Parse(qParam["stock" + pids[i]]).ToString() + ",porder=" + int.Parse(qParam["order" + pids[i]]).ToString() + " where pid=" + int.Parse(pids[i]).ToString() + ";";
							}
						}
					}
					#endregion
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
					String pid = Common.IsNum(qForm["pid"]) ? int.Parse(qForm["pid"]).ToString() : "0";
					String pgid = Common.IsNum(qForm["pgid"]) ? int.Parse(qForm["pgid"]).ToString() : "0";

					if (at == "del")
					{
						if (pid != "0")
						{
							String output2 = "0";
							msCloud.OpenConnection(SiteHelper.connString());
							if (msCloud.SingleColValue("select sid from [service_list] where pid=" + pid) != null)
							{
								output2 = "-1|This product has been related to user services, please clear the services before delete";
							}
							else
							{
								msCloud.ExecuteSql("delete from [product_list] where pid=" + pid + ";update [product_group] set pcount=(select count(pid) from [product_list]  where [product_list].pgid=[product_group].pgid)");
								InsertTrackerLog(userID, "0", "Remove Product[#" + pid + "]", msCloud);
							}
							msCloud.CloseConnection();
							Common.responseMsg(output2);
						}
					}
					#endregion
					#region 复制产品
					else if (at == "copy")
					{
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
						NameValueCollection nvc = new NameValueCollection();
						nvc["action"] = "admin_product_config";
						nvc["moduleID"] = module;
						nvc["userID"] = userID;
						String apiStr = xModules.Action("getModuleResponse", nvc);
						if (apiStr.StartsWith("-1|"))
						{
							apiStr = "$('#ProductConfig').html('<p style=\"color:#ff0000;padding-top:20px;\">" + apiStr.Substring(3).Replace("'", "`") + "</p>');";
						}
						Common.responseMsg(apiStr);
					}
					#endregion

					StringBuilder dbFields = new StringBuilder();
					int page = Common.IsNum(qForm["page"]) ? int.Parse(qForm["page"]) : 1;
					String filter = "1=1";
					int pageCount = 1;
					String pname = Common.ConvertString(qForm["pname"]);
					String phidden = Common.IsNum(qForm["phidden"]) ? int.Parse(qForm["phidden"]).ToString() : "";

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
					String oda = Common.ConvertString(qForm["order"]);
					if (!Common.CheckChar(oda))
					{
						oda = "porder";
					}
					String odd = (qForm["oda"] == "desc" ? "desc" : "asc");

					msCloud.OpenConnection(SiteHelper.connString());
					int total = int.Parse(msCloud.SingleColValue("select count(pid) from [product_list] where " + filter));
					if (total > 0)
					{
						int limit = 10;
						if (total > 10)
						{
							pageCount = (total + limit - 1) / limit;
						}
						if (page < 1)
						{
							page = 1;
						}
						else if (page > pageCount)
						{
							page = pageCount;
						}
						SqlDataReader sdr = msCloud.ExecuteSqlRs(limit, page, "pid,pgid,pname,pstock,psales,porder,phidden", "product_list", filter, "pid", oda, odd);
						while (sdr.Read())
						{
							String pid2 = sdr.GetInt32(0).ToString();
							dbFields.Append("<tr id=\"tr" + pid2 + "\"><td class=\"ct\" name=\"id\">" + pid2 + "</td><td>" + sdr.GetInt32(1) + "</td><td class=\"ct\" name=\"name\">" + sdr.GetString(2) + "</td><td class=\"ct\" name=\"stock\">" + sdr.GetInt32(3) + "</td><td class=\"ct\" name=\"sales\">" + sdr.GetInt32(4) + "</td><td class=\"ct\" name=\"order\">" + sdr.GetInt32(5) + "</td><td class=\"ct\" name=\"hidden\">" + sdr.GetInt32(6) + "</td><td class=\"mbtn\"></td></tr>");
						}
						sdr.Close();
					}
					msCloud.CloseConnection();
					mglist.Replace("{$eldadex_list}", dbFields.ToString()).Replace("{$eldadex_tc}", total.ToString()).Replace("{$eldadex_pc}", pageCount.ToString()).Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + action + "&pgtype=" + ptype + "&pgid=" + pgid + "&pname=" + pname + "&phidden=" + phidden + "&order=" + oda + "&oda=" + odd + "&page=$page", page, pageCount));
				}
				#endregion
				output = mglist.ToString();
			}
			return output;
		}
	}
}
