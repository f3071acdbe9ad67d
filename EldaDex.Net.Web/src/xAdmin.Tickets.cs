/*
 * Builds the admin ticket pages and carries out their actions. BuildTicketListPage shows a
 * filtered, paged list of top-level tickets on GET. On POST it saves a ticket through
 * xUser.Action, or deletes or re-statuses the tickets named in a comma-separated ids field after
 * SanitizeIdList reduces that field to integers. BuildTicketDetailPage shows one top-level ticket
 * followed by its replies, which are the rows whose ttid equals its tid; with at=save it updates
 * the ticket's note or content instead. Both methods fill {$eldadex_...} placeholders in templates
 * from SiteHelper.readTP and run all their queries on one MsSQL connection, opened and closed
 * within the request.
 */
namespace EldaDex.Net.Web
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Data.SqlClient;
    using System.IO;
    using System.Text;
    using System.Web;
    using EldaDex.Net.Lib;

    public partial class xAdmin
    {
        /// <summary>
        /// Handles both the list view and its actions. The HTTP method picks the path: POST runs
        /// the action named by the at query value and answers with a short message, while GET
        /// renders the template.
        /// </summary>
        private static string BuildTicketListPage(string action, string adminUid, NameValueCollection query, NameValueCollection form)
        {
            StringBuilder stringBuilder = null;
            MsSQL sql = new MsSQL(SiteHelper.mCode());
            string filePath = string.Empty;
            // A missing at becomes empty, which on POST runs no action.
            string at = (query["at"] == null) ? "" : query["at"];
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                if (at == "save")
                {
                    // Copies the posted ticket fields into the shape the saveticket action takes.
                    // The form's uid field is passed on as userid, and the admin flag, admin id
                    // and user name come from the session rather than from the form.
                    NameValueCollection postdata = new NameValueCollection();
                    postdata["isadmin"] = SiteHelper.isAdmin().ToString().ToLower();
                    postdata["adminuid"] = adminUid;
                    postdata["username"] = SiteHelper.UName();
                    postdata["ticketid"] = form["ticketid"];
                    postdata["userid"] = form["uid"];
                    postdata["serviceid"] = form["serviceid"];
                    postdata["tdepartment"] = form["tdepartment"];
                    postdata["ttid"] = form["ttid"];
                    postdata["content"] = form["content"];
                    postdata["title"] = form["title"];
                    postdata["email"] = form["email"];
                    postdata["tstatus"] = form["tstatus"];
                    postdata["ttype"] = form["ttype"];
                    postdata["submittername"] = form["submittername"];
                    Common.responseMsg(xUser.Action("saveticket", postdata));
                }
                else if (at != "")
                {
                    // Every later statement splices ids into an IN (...) list, so SanitizeIdList
                    // keeps only integer parts. If nothing is usable it yields "0", which keeps
                    // the SQL well formed.
                    string ids = SanitizeIdList((form["ids"] == null) ? "" : Common.ConvertString(form["ids"]));
                    // The connection is opened only for the del and status_ actions; a save goes
                    // through xUser.Action instead.
                    sql.OpenConnection(SiteHelper.connString());
                    if (at == "del")
                    {
                        // Collects the attachment paths of the listed tickets and of their replies
                        // (ttid in ids) before any row is deleted. Once the rows are gone, these
                        // paths could no longer be found.
                        SqlDataReader reader = sql.ExecuteSqlRs("select aurl from [attachment_list] where atype=1 and asid in (select tid from [ticket_list] where tid in (" + ids + ") or ttid in (" + ids + "))");
                        while (reader.Read())
                        {
                            // The stored aurl is a site-relative path, so MapPath turns it into a
                            // disk path. A file that is already missing is skipped without an
                            // error.
                            filePath = HttpContext.Current.Server.MapPath(reader.GetString(0));
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                            }
                        }
                        // The reader must be closed before ExecuteSql runs on the same connection,
                        // because an open SqlDataReader keeps that connection busy.
                        reader.Close();
                        // Deletes the attachment rows first, while the subquery can still find the
                        // tickets, and then removes the tickets together with their replies.
                        sql.ExecuteSql("delete from [attachment_list] where atype=1 and asid in (select tid from [ticket_list] where tid in (" + ids + ") or ttid in (" + ids + "));delete from [ticket_list] where tid in (" + ids + ") or ttid in (" + ids + ")");
                    }
                    else if (at.StartsWith("status_"))
                    {
                        // Takes the text after the first underscore, so "status_2" gives "2". A
                        // non-numeric tail skips the update.
                        string status = at.Substring(at.IndexOf("_") + 1);
                        if (Common.IsNum(status))
                        {
                            // Sets the new status and stamps rtime with the current time as an
                            // integer. Only the listed tids are changed, not their replies.
                            sql.ExecuteSql("update [ticket_list] set tstatus=" + status + ",rtime=" + Common.convertTime2Int(DateTime.Now) + " where tid in (" + ids + ")");
                        }
                    }
                    sql.CloseConnection();
                }
                // Every POST path ends here, so an empty or unknown at still answers "0".
                Common.responseMsg("0");
            }
            else
            {
                // Each GET of the list removes the cached entry keyed by this admin's uid.
                SiteHelper.WebCache.Remove("is_msg_" + adminUid);
                stringBuilder = new StringBuilder(SiteHelper.readTP("admin_customer_support", action));
                // Filters that are non-numeric or missing fall back to sentinels: "0" for ids and
                // "-1" for status and department. These sentinels mean the filter is not applied
                // below.
                int page = !Common.IsNum(query["page"]) ? 1 : int.Parse(query["page"]);
                int pageCount = 1;
                string tid = !Common.IsNum(query["tid"]) ? "0" : query["tid"];
                string uid = !Common.IsNum(query["uid"]) ? "0" : query["uid"];
                string vid = !Common.IsNum(query["vid"]) ? "0" : query["vid"];
                string tstatus = !Common.IsNum(query["tstatus"]) ? "-1" : query["tstatus"];
                string title = Common.ConvertString(query["title"]);
                string tdepartment = !Common.IsNum(query["tdepartment"]) ? "-1" : query["tdepartment"];
                string stime = !Common.isDateTime(query["stime"]) ? "" : query["stime"];
                string etime = !Common.isDateTime(query["etime"]) ? "" : query["etime"];
                string order = Common.ConvertString(query["order"]);
                // When CheckChar rejects the requested sort column, sorting falls back to tstatus.
                if (!Common.CheckChar(order))
                {
                    order = "tstatus";
                }
                // Only "desc" is honoured as given; any other value sorts ascending.
                string direction = (query["oda"] == "desc") ? "desc" : "asc";
                string condition = string.Empty;
                // A specific tid overrides all other filters. Otherwise only top-level tickets
                // (ttid=0) are listed, and each filter that is set adds one "and" clause.
                if (tid != "0")
                {
                    condition = "tid=" + tid;
                }
                else
                {
                    condition = "ttid=0";
                    if (uid != "0")
                    {
                        condition = condition + " and uid=" + uid;
                    }
                    if (vid != "0")
                    {
                        condition = condition + " and vid=" + vid;
                    }
                    if (tstatus != "-1")
                    {
                        condition = condition + " and tstatus=" + tstatus;
                    }
                    if (title != "")
                    {
                        condition = condition + " and ttitle like '%" + title + "%'";
                    }
                    if (stime != "")
                    {
                        condition = condition + " and ttime>='" + stime + "'";
                    }
                    if (etime != "")
                    {
                        // Adds one day to the end date and compares with "<", so the whole end day
                        // is included. An etime of day D matches ttime values before midnight at
                        // the start of D+1.
                        condition = condition + " and ttime<'" + DateTime.Parse(etime).AddDays(1.0).ToString("s") + "'";
                    }
                    if (tdepartment != "-1")
                    {
                        condition = condition + " and tdepartment=" + tdepartment;
                    }
                }
                sql.OpenConnection(SiteHelper.connString());
                // The department config is JSON. Keys "dpmember_N" hold comma-separated member
                // uids for department N, and the raw string is also passed to the template.
                string departments = sql.SingleColValue("select cconfig from [sys_config] where cname='support_department' and ctype=5");
                if (departments != "")
                {
                    string departmentIds = "";
                    IDictionaryEnumerator enumerator = ((Hashtable) JSON.Deserialize(departments)).GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        string key = enumerator.Key.ToString();
                        // Both sides are wrapped in commas so that only whole uids match. For
                        // adminUid 2 and the value "4,12", the check looks for ",2," in ",4,12,",
                        // finds none, and so "12" does not count as a match.
                        if (key.StartsWith("dpmember_") && (("," + enumerator.Value.ToString() + ",").IndexOf("," + adminUid + ",") > -1))
                        {
                            departmentIds = departmentIds + "," + key.Substring(key.IndexOf("_") + 1);
                        }
                    }
                    if (departmentIds != "")
                    {
                        // Strips the leading comma, so ",3,7" becomes "3,7". An admin who belongs
                        // to no department gets no department restriction.
                        departmentIds = departmentIds.Substring(1);
                        condition = condition + " and tdepartment in (" + departmentIds + ")";
                    }
                }
                // Counts with the same condition as the page query, so totalCount and pageCount
                // always agree with the rows shown.
                int totalCount = int.Parse(sql.SingleColValue("select count(tid) from [ticket_list] where " + condition));
                string list = string.Empty;
                if (totalCount > 0)
                {
                    int pageSize = 10;
                    if (totalCount > pageSize)
                    {
                        // Rounds up when dividing by the page size. For example, 25 tickets give
                        // (25+9)/10 = 3 pages, and 10 or fewer leave pageCount at 1.
                        pageCount = (totalCount + pageSize - 1) / pageSize;
                    }
                    // Clamps the requested page into the range 1..pageCount, so page 9 of 3 shows
                    // page 3.
                    if (page < 1)
                    {
                        page = 1;
                    }
                    else if (page > pageCount)
                    {
                        page = pageCount;
                    }
                    // Fetches one page of rows. The ",tid desc" appended after the direction adds
                    // tid descending as a tiebreak after the chosen column.
                    SqlDataReader listReader = sql.ExecuteSqlRs(pageSize, page, "tid,uid,vid,ttype,ttitle,ttime,tstatus,tdepartment,rtime,submitter", "ticket_list", condition, "tid", order, direction + ",tid desc");
                    while (listReader.Read())
                    {
                        // Builds one table row per ticket. The time cell shows the creation time
                        // and the rtime value, which is stored as an integer and converted back
                        // for display. The staff cell is read from the submitter JSON.
                        list = list + string.Format("<tr id=\"tr{0}\"><td class=\"ct\" name=\"checkbox\">{0}</td><td class=\"ct\" name=\"id\">{0}</td><td class=\"ct\" name=\"uid\">{1}</td><td class=\"ct\" name=\"serviceid\">{2}</td><td class=\"ct\" name=\"title\">{4}</td><td class=\"ct\" name=\"status\">{6}</td><td class=\"ct\" name=\"department\">{7}</td><td class=\"ct\" name=\"staff\">{9}</td><td class=\"ct\" name=\"time\" title=\"{5} ~ {8}\">{5}_{8}</td></tr>", new object[] { listReader.GetInt32(0), listReader.GetInt32(1), listReader.GetInt32(2), listReader.GetInt32(3), listReader.GetString(4), listReader.GetDateTime(5).ToString("yyyy-MM-dd HH:mm"), listReader.GetInt32(6), listReader.GetInt32(7), Common.convertInt2Time(listReader.GetInt32(8)).ToString("yyyy-MM-dd HH:mm"), JSON.GetValue(listReader.GetString(9), "staff") });
                    }
                    listReader.Close();
                }
                string ticketSetting = sql.SingleColValue("select cconfig from [sys_config] where cname='support_ticket_setting' and ctype=5");
                sql.CloseConnection();
                // A refresh setting that is not numeric becomes "0".
                string refresh = JSON.GetValue(ticketSetting, "refresh");
                if (!Common.IsNum(refresh))
                {
                    refresh = "0";
                }
                // Fills the template. The pager URL repeats every filter and keeps the literal
                // $page placeholder so that getPageString can fill it for each page link.
                stringBuilder.Replace("{$eldadex_autoRefresh}", refresh).Replace("{$eldadex_showTakeTime}", JSON.GetValue(ticketSetting, "taketime")).Replace("{$eldadex_departments}", departments).Replace("{$eldadex_list}", list).Replace("{$eldadex_tc}", totalCount.ToString()).Replace("{$eldadex_pc}", pageCount.ToString()).Replace("{$eldadex_pages}", SiteHelper.getPageString(string.Concat(new object[] { "?c=", action, "&tid=", tid, "&uid=", uid, "&vid=", vid, "&title=", title, "&tstatus=", tstatus, "&tdepartment=", tdepartment, "&stime=", stime, "&&etime=", etime, "&order=", order, "&oda=", direction, "&page=$page" }), page, pageCount));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Splits the text on commas and keeps each trimmed part that parses as an Int32, joined
        /// again by single commas. For example, "3, x,5" gives "3,5". Parts that are out of range
        /// or blank are dropped, and when no part survives the result is "0".
        /// </summary>
        private static string SanitizeIdList(string ids)
        {
            StringBuilder result = new StringBuilder();
            foreach (string part in ids.Split(','))
            {
                int value;
                if (int.TryParse(part.Trim(), out value))
                {
                    if (result.Length > 0)
                    {
                        result.Append(",");
                    }
                    result.Append(value);
                }
            }
            return (result.Length == 0) ? "0" : result.ToString();
        }

        /// <summary>
        /// Shows or edits one top-level ticket. With at=save it writes a single field; otherwise it
        /// renders the ticket followed by its replies using the tknode template for each message.
        /// </summary>
        private static string BuildTicketDetailPage(string action, string adminUid, NameValueCollection query, NameValueCollection form)
        {
            StringBuilder stringBuilder = null;
            // A non-numeric id becomes "0", so the queries still run and simply find no ticket.
            string ticketid = (Common.IsNum(query["id"]) ? Convert.ToInt32(query["id"]) : 0).ToString();
            string at = query["at"];
            MsSQL sql = new MsSQL(SiteHelper.mCode());
            string html = string.Empty;
            if (at == "save")
            {
                string field = Common.ConvertString(query["dt"]);
                string updateSql = string.Empty;
                // Only the tnote and tcontent columns can be written here. Any other dt value
                // leaves updateSql empty, so nothing is updated but "0" is still answered.
                if ((field == "tnote") || (field == "tcontent"))
                {
                    html = Common.ConvertString(form[field]);
                    // Cuts the stored text to its first 1000 characters.
                    if (html.Length > 1000)
                    {
                        html = html.Substring(0, 1000);
                    }
                    updateSql = "update [ticket_list] set " + field + "='" + html + "' where tid=" + ticketid;
                }
                if (updateSql != string.Empty)
                {
                    sql.OpenConnection(SiteHelper.connString());
                    sql.ExecuteSql(updateSql);
                    sql.CloseConnection();
                }
                Common.responseMsg("0");
            }
            else
            {
                stringBuilder = new StringBuilder(SiteHelper.readTP("admin_customer_support", action));
                string nodeTemplate = SiteHelper.readTP("admin_customer_support", "tknode");
                string userId = "0";
                string serviceId = "0";
                string role = string.Empty;
                string submitter = string.Empty;
                string status = "0";
                string department = string.Empty;
                string name = string.Empty;
                string title = string.Empty;
                string content = string.Empty;
                string list = string.Empty;
                sql.OpenConnection(SiteHelper.connString());
                // The ttid=0 condition means a reply's id is treated as not found, and the page
                // only opens on a parent ticket.
                SqlDataReader reader = sql.ExecuteSqlRs("select uid,vid,ttype,ttitle,tcontent,ttime,tstatus,tdepartment,rtime,tnote,submitter,attcount from [ticket_list] where tid=" + ticketid + " and ttid=0");
                if (reader.Read())
                {
                    userId = reader.GetInt32(0).ToString();
                    serviceId = reader.GetInt32(1).ToString();
                    title = reader.GetString(3);
                    content = SiteHelper.formatTkContent(action, reader.GetString(4));
                    // The parent node uses its ttime column for its time, while replies below use
                    // their integer rtime value.
                    html = nodeTemplate.Replace("{$eldadex_id}", ticketid).Replace("{$eldadex_content}", content).Replace("{$eldadex_time}", reader.GetDateTime(5).ToString("yyy-MM-dd HH:mm:ss"));
                    status = reader.GetInt32(6).ToString();
                    department = reader.GetInt32(7).ToString();
                    stringBuilder.Replace("{$eldadex_title}", title).Replace("{$eldadex_tnote}", reader.GetString(9).Replace("\r\n", "<br />"));
                    submitter = reader.GetString(10);
                    role = JSON.GetValue(submitter, "role");
                    if (role == "")
                    {
                        role = "0";
                    }
                    name = JSON.GetValue(submitter, "name");
                    // Role "1" shows username(userid) with the display name on a second line. Any
                    // other role shows name(userid). An empty role is treated as "0".
                    if (role == "1")
                    {
                        string[] nameParts = new string[] { JSON.GetValue(submitter, "username"), "(", JSON.GetValue(submitter, "userid"), ")", (name != "") ? ("<br />" + name) : "" };
                        name = string.Concat(nameParts);
                    }
                    else
                    {
                        name = name + "(" + JSON.GetValue(submitter, "userid") + ")";
                    }
                    // Joins role and department for the template. For example, role 1 in
                    // department 3 gives "1_3".
                    role = role + "_" + department;
                    html = html.Replace("{$eldadex_name}", name).Replace("{$eldadex_role}", role).Replace("{$eldadex_attcount}", reader.GetInt32(11).ToString());
                    list = list + html;
                }
                reader.Close();
                // An empty list here means no parent row was read.
                if (list == string.Empty)
                {
                    sql.CloseConnection();
                    Common.ShowMessage("Ticket not found!", "back", "", true);
                }
                // The Ajax lookups receive the still-open connection, which is why it is not
                // closed until the replies and config have been read.
                string userInfo = Ajax.getAjax("user", userId, true, true, false, userId, "", "", sql);
                string services = "";
                if (serviceId != "0")
                {
                    services = Ajax.getAjax("service", userId, true, true, false, serviceId, "", "", sql);
                }
                // When there is no service, or the lookup returns nothing, "[{}]" is used so the
                // template still gets a JSON array.
                if (services == "")
                {
                    services = "[{}]";
                }
                stringBuilder.Replace("{$eldadex_services}", services).Replace("{$eldadex_ticketid}", ticketid).Replace("{$eldadex_userid}", userId).Replace("{$eldadex_userInfo}", userInfo).Replace("{$eldadex_serviceid}", serviceId).Replace("{$eldadex_tdepartment}", department).Replace("{$eldadex_tstatus}", status);
                string order = JSON.GetValue(sql.SingleColValue("select cconfig from [sys_config] where cname='support_ticket_setting' and ctype=5"), "order");
                // An order setting of "1" lists replies newest tid first; any other value lists
                // them oldest first.
                order = (order == "1") ? "desc" : "asc";
                reader = sql.ExecuteSqlRs("select tid,uid,vid,ttype,ttitle,tcontent,ttime,tstatus,tdepartment,rtime,tnote,submitter,attcount from [ticket_list] where ttid=" + ticketid + " order by tid " + order);
                while (reader.Read())
                {
                    // From here on ticketid holds each reply's id. The parent id has already been
                    // written into the page above, so later code must not rely on this variable.
                    ticketid = reader.GetInt32(0).ToString();
                    userId = reader.GetInt32(1).ToString();
                    serviceId = reader.GetInt32(2).ToString();
                    title = reader.GetString(4);
                    content = SiteHelper.formatTkContent(action, reader.GetString(5));
                    stringBuilder.Replace("{$eldadex_title}", title);
                    department = reader.GetInt32(8).ToString();
                    html = nodeTemplate.Replace("{$eldadex_id}", ticketid).Replace("{$eldadex_content}", content).Replace("{$eldadex_time}", Common.convertInt2Time(reader.GetInt32(9)).ToString("yyy-MM-dd HH:mm:ss"));
                    submitter = reader.GetString(11);
                    role = JSON.GetValue(submitter, "role");
                    if (role == "")
                    {
                        role = "0";
                    }
                    name = JSON.GetValue(submitter, "name");
                    if (role == "1")
                    {
                        string[] nameParts = new string[] { JSON.GetValue(submitter, "username"), "(", JSON.GetValue(submitter, "userid"), ")", (name != "") ? ("<br />" + name) : "" };
                        name = string.Concat(nameParts);
                    }
                    else
                    {
                        name = name + "(" + JSON.GetValue(submitter, "userid") + ")";
                    }
                    role = role + "_" + department;
                    html = html.Replace("{$eldadex_name}", name).Replace("{$eldadex_role}", role).Replace("{$eldadex_attcount}", reader.GetInt32(12).ToString());
                    list = list + html;
                }
                reader.Close();
                string departments = sql.SingleColValue("select cconfig from [sys_config] where cname='support_department' and ctype=5");
                // Looks up the name of the signed-in admin, which the template shows for a new
                // reply.
                string submitterName = sql.SingleColValue("select name from [user_list] where uid=" + adminUid);
                sql.CloseConnection();
                stringBuilder.Replace("{$eldadex_departments}", departments).Replace("{$eldadex_list}", list).Replace("{$eldadex_submitterName}", submitterName);
                // The upload action name also picks which allowed file extensions getUploadConfig
                // returns.
                string uploadAction = "attachment";
                stringBuilder.Replace("{$eldadex_upload_action}", uploadAction).Replace("{$eldadex_file_exts}", SiteHelper.getUploadConfig(uploadAction, "exts"));
            }
            return stringBuilder.ToString();
        }
    }
}
