/*
 * Builds the user-centre pages for payment history and support tickets by reading paged rows from
 * SQL Server through the MsSQL helper and turning them into HTML rows or filled templates. Payment
 * history returns a "№"-separated string of total, page count, clamped page and rows. Ticket
 * submission validates the request values and checks the captcha for ordinary users. It then
 * raises per-user message counters in SiteHelper.WebCache and runs one batched update/insert. The
 * list page clears the current user's counter, and the detail page renders a ticket with its
 * replies or sets its status to 4. Each method opens and closes its own connection, and early
 * exits close it before returning.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Data.SqlClient;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xUser
    {
        private static string BuildPaymentHistory(NameValueCollection parameters)
        {
            // int.Parse throws on a missing or non-numeric page before any connection is opened.
            int page = int.Parse(parameters["page"]);
            long parsedUserId;
            // Turning the parsed long back into text means only a number reaches the SQL text; a
            // uid that fails to parse falls back to "0".
            string userId = long.TryParse(parameters["uid"], out parsedUserId) ? parsedUserId.ToString() : "0";
            string rows = string.Empty;
            MsSQL db = new MsSQL(SiteHelper.mCode());
            db.OpenConnection(SiteHelper.connString());
            // Only rows with pstatus above zero are counted, and the same filter is passed to the
            // paged query below, so the totals and the pages agree.
            int total = int.Parse(db.SingleColValue("select count(pid) from [pay_list] where uid=" + userId + " and pstatus>0"));
            // pageCount stays 1 when there are ten rows or fewer, including zero rows, so the
            // reply never reports zero pages.
            int pageCount = 1;
            if (total > 0)
            {
                int pageSize = 10;
                if (total > pageSize)
                {
                    // Ceiling division: 23 rows gives (23 + 9) / 10 = 3 pages.
                    pageCount = (total + pageSize - 1) / pageSize;
                }
                // The page is clamped only when rows exist; with no rows the requested page is
                // echoed back unchanged.
                if (page < 1)
                {
                    page = 1;
                }
                else if (page > pageCount)
                {
                    page = pageCount;
                }
                // Paged read of 10 rows for the clamped page, newest pid first; the column list
                // fixes the reader indexes used below.
                SqlDataReader reader = db.ExecuteSqlRs(pageSize, page, "id,amount,pdes,ptime,pbalance", "pay_list", "uid=" + userId + " and pstatus>0", "pid", "desc");
                while (reader.Read())
                {
                    // The placeholders are not in column order: {4} (balance) fills the third
                    // cell, {2} the description, and {3} the time in default DateTime formatting;
                    // both amounts get two decimals.
                    rows += string.Format("<tr><td class=\"ct\" name=\"id\">{0}</td><td class=\"ct\" name=\"amount\">{1}</td><td class=\"ct\" name=\"balance\">{4}</td><td class=\"ct\" name=\"des\">{2}</td><td>{3}</td></tr>", new object[]
                    {
                        reader.GetInt64(0),
                        reader.GetDouble(1).ToString("0.00"),
                        reader.GetString(2),
                        reader.GetDateTime(3),
                        reader.GetDouble(4).ToString("0.00")
                    });
                }
                // The reader is closed before CloseConnection so the connection is released with
                // no open result set.
                reader.Close();
            }
            db.CloseConnection();
            // Example: 23 rows viewed on page 2 give "23№3№2№<tr>…</tr>…", which the caller splits
            // on "№".
            return total.ToString() + "№" + pageCount + "№" + page + "№" + rows;
        }

        /// <summary>
        /// 用户中心-保存工单
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private static string SubmitTicket(NameValueCollection parameters)
        {
            // The connection is opened only after the length checks, so failing validation does no
            // database work.
            MsSQL db = new MsSQL(SiteHelper.mCode());
            // Only the exact string "true" selects the staff path, which takes status, ticket id
            // and type from the request and records role 2.
            bool isAdmin = parameters["isadmin"] == "true";
            // Upper-cased so that it can be compared with the session value further down.
            string checkCode = Common.ConvertString(parameters["vcode_graph"]).ToUpper();
            string adminUserId = !Common.IsNum(parameters["adminuid"]) ? "0" : parameters["adminuid"];
            string userName = Common.ConvertString(parameters["username"]);
            string submitterName = Common.ConvertString(parameters["submittername"]);
            // ticketId changes only on the admin path, so an ordinary user's submission always
            // ends in an insert.
            string ticketId = "0";
            string status = "0";      // 工单状态
            string ticketType = "0";
            string userId;
            if (Common.IsNum(parameters["userid"]))
            {
                // The int.Parse round trip normalises the number, so "007" becomes "7" before it
                // is placed in SQL.
                userId = int.Parse(parameters["userid"]).ToString();
            }
            else
            {
                userId = "0";
            }
            string serviceId;
            if (Common.IsNum(parameters["serviceid"]))
            {
                serviceId = int.Parse(parameters["serviceid"]).ToString();
            }
            else
            {
                serviceId = "0";
            }
            string department;
            if (Common.IsNum(parameters["tdepartment"]))
            {
                department = int.Parse(parameters["tdepartment"]).ToString();
            }
            else
            {
                department = "0";
            }
            string parentId;
            if (Common.IsNum(parameters["ttid"]))
            {
                parentId = int.Parse(parameters["ttid"]).ToString();
            }
            else
            {
                parentId = "0";
            }
            // Tags are stripped before ConvertString runs, so "<b>hi</b>" becomes "hi" and the
            // length checks measure the cleaned text.
            string content = parameters["content"] == null ? "" : parameters["content"];
            content = Regex.Replace(content, "<[^>]*>", string.Empty);
            content = Common.ConvertString(content);
            string title = Common.ConvertString(parameters["title"]);
            string sendEmail = parameters["email"] == "1" ? "1" : "0";
            // A reply always gets the title "Re:" plus the parent id, so the title the user
            // entered is ignored and the title is never empty.
            if (parentId != "0")
            {
                title = "Re:" + parentId;
            }
            // The checks run in order: empty title or content, title length from 1 to 50, then
            // content of at most 1000 characters.
            if (title == "" || content == "")
            {
                SiteHelper.responseMsg("The title or content can not be empty", true, null);
            }
            if (title.Length < 1 || title.Length > 50)
            {
                SiteHelper.responseMsg("Title length must be between 1 to 50 characters", true, null);
            }
            if (content.Length > 1000)
            {
                SiteHelper.responseMsg("Content can not be longer than 1000 characters", true, null);
            }
            db.OpenConnection(SiteHelper.connString());
            // The user's type config is found through a subquery on user_list; its tk_checkcode
            // value "1" makes the captcha required for ordinary users.
            string userTypeConfig = db.SingleColValue("select utconfig from [utype_list] where utype=(select utype from [user_list] where uid=" + userId + ")");
            string needCheckCode = JSON.GetValue(userTypeConfig, "tk_checkcode");
            // The ticket settings JSON is read once here; the reply path uses its closereply flag.
            string ticketSetting = db.SingleColValue("select cconfig from [sys_config] where cname='support_ticket_setting' and ctype=5");
            // This table is serialised to JSON and stored in the submitter column when a row is
            // inserted.
            Hashtable submitter = new Hashtable();
            string submitterId = userId;
            string role = "1";
            // The same session key is used for the captcha comparison and for the removal after a
            // successful save.
            string checkCodeKey = "is_vcode_graph_ticket_exKey";
            if (isAdmin)
            {
                if (Common.IsNum(parameters["tstatus"]))
                {
                    status = int.Parse(parameters["tstatus"]).ToString();
                }
                else
                {
                    // An admin request without a numeric tstatus saves the ticket with status 5.
                    status = "5";
                }
                if (Common.IsNum(parameters["ticketid"]))
                {
                    ticketId = int.Parse(parameters["ticketid"]).ToString();
                }
                else
                {
                    ticketId = "0";
                }
                if (Common.IsNum(parameters["ttype"]))
                {
                    ticketType = int.Parse(parameters["ttype"]).ToString();
                }
                else
                {
                    ticketType = "0";
                }
                role = "2";
                // On the admin path the staff account named by adminuid becomes the submitter,
                // while userId still identifies the ticket owner.
                submitterId = adminUserId;
                // The owner's "is_msg_" counter is raised by one, and BuildTicketList removes that
                // key when the owner views the list.
                int msgCount = (SiteHelper.WebCache["is_msg_" + userId] == null) ? 0 : int.Parse(SiteHelper.WebCache["is_msg_" + userId].ToString());
                SiteHelper.WebCache["is_msg_" + userId] = (msgCount + 1).ToString();
            }
            else
            {
                if (needCheckCode == "1")
                {
                    // A missing session value becomes "", which is always rejected, so the captcha
                    // fails unless a code was stored in the session first.
                    string sessionCode = (HttpContext.Current.Session[checkCodeKey] == null) ? "" : HttpContext.Current.Session[checkCodeKey].ToString();
                    if (checkCode == "" || sessionCode == "" || checkCode != sessionCode)
                    {
                        SiteHelper.responseMsg("Invalid_checkCode", true, db);
                    }
                }
                // The department config maps "dpmember_" plus the department number to a
                // comma-separated list of member ids.
                string departmentConfig = db.SingleColValue("select cconfig from [sys_config] where cname='support_department' and ctype=5");
                if (departmentConfig != "")
                {
                    string members = JSON.GetValue(departmentConfig, "dpmember_" + department);
                    string[] memberIds = members.Split(new char[]
                    {
                        ','
                    });
                    // Splitting "" yields a single empty entry, so this check skips departments
                    // that have no members.
                    if (memberIds[0] != "")
                    {
                        for (int i = 0; i < memberIds.Length; i++)
                        {
                            // Example: members "3,7" raise the counters is_msg_3 and is_msg_7 by
                            // one each.
                            int memberMsgCount = (SiteHelper.WebCache["is_msg_" + memberIds[i]] == null) ? 0 : int.Parse(SiteHelper.WebCache["is_msg_" + memberIds[i]].ToString());
                            SiteHelper.WebCache["is_msg_" + memberIds[i]] = (memberMsgCount + 1).ToString();
                        }
                    }
                }
            }
            submitter["username"] = userName;
            submitter["role"] = role;
            submitter["userid"] = submitterId;
            // A staff-supplied name wins; otherwise the stored name of submitterId is used, with
            // single quotes doubled because the serialised JSON is placed inside a quoted SQL
            // literal.
            if (isAdmin && submitterName != "")
            {
                submitter["name"] = submitterName;
            }
            else
            {
                string storedName = db.SingleColValue("select name from [user_list] where uid=" + submitterId);
                submitter["name"] = storedName == null ? null : storedName.Replace("'", "''");
            }
            // 查询是否有这个账户
            if (db.SingleColValue("select uid from [user_list] where uid=" + userId) == null)
            {
                // The existence check uses the ticket owner's userId, not the submitter's id.
                db.CloseConnection();
                return "-1|" + "Invalid user id";
            }
            string sqlText = string.Empty;
            // Reply path: the parent ticket must exist and belong to the same user.
            if (parentId != "0")
            {
                string submitterJson = null; // 提交人
                int currentStatus = 0;       // 工单状态
                // Filtering on uid as well as tid means another user's ticket id gives no row, so
                // submitterJson stays null.
                SqlDataReader reader = db.ExecuteSqlRs("select tstatus,submitter from [ticket_list] where tid=" + parentId + " and uid=" + userId);
                if (reader.Read())
                {
                    currentStatus = reader.GetInt32(0);
                    // The stored submitter JSON is quote-doubled so it can be written back
                    // unchanged inside the update.
                    submitterJson = reader.GetString(1).Replace("'", "''");
                }
                reader.Close();
                if (submitterJson == null)
                {
                    db.CloseConnection();
                    return "-1|" + "Invalid ticket id";
                }
                Hashtable submitterTable = new Hashtable();
                // Only a staff reply that carries a name changes the parent's submitter JSON, by
                // adding a "staff" key that the list page shows in its staff column.
                if (isAdmin)
                {
                    if (submitterName != "")
                    {
                        if (submitterJson != "")
                        {
                            submitterTable = (Hashtable)JSON.Deserialize(submitterJson);
                        }
                        submitterTable["staff"] = submitterName;
                        submitterJson = JSON.Serialize(submitterTable);
                    }
                }
                else
                {
                    string closeReply = JSON.GetValue(ticketSetting, "closereply");
                    // When closereply is "1", a user cannot reply to a parent whose status is 4.
                    if (closeReply == "1" && currentStatus == 4)
                    {
                        db.CloseConnection();
                        return "-1|" + "The ticket has been closed";
                    }
                    // A parent in status 1 keeps it; any other status becomes 2, so a parent in
                    // status 3 moves to 2.
                    if (currentStatus == 1)
                    {
                        status = currentStatus.ToString();
                    }
                    else
                    {
                        status = "2";
                    }
                }
                // The parent update (status, rtime as an integer time, submitter) starts the
                // batch; the reply row itself is added by the insert below.
                sqlText = string.Concat(new string[]
                {
                    sqlText,
                    "update [ticket_list] set tstatus=",
                    status,
                    ",rtime=",
                    Common.convertTime2Int(DateTime.Now).ToString(),
                    ",submitter='",
                    submitterJson,
                    "' where tid=",
                    parentId,
                    ";"
                });
            }
            else
            {
                // A new top-level ticket that names a service must point to a service owned by the
                // same user; serviceId "0" skips this check.
                if (serviceId != "0" && db.SingleColValue("select sid from [service_list] where sid=" + serviceId + " and uid=" + userId) == null)
                {
                    db.CloseConnection();
                    return "-1|" + "Invalid service id";
                }
            }
            // Staff passing a ticketid edit that row instead of inserting one; on a reply this
            // follows the parent update in the same batch.
            if (ticketId != "0")
            {
                sqlText = string.Concat(new string[]
                {
                    sqlText,
                    "update [ticket_list] set uid=",
                    userId,
                    ",vid=",
                    serviceId,
                    ",ttype=",
                    ticketType,
                    ",ttitle='",
                    title,
                    "',tcontent='",
                    content,
                    "',tstatus=",
                    status,
                    ",tdepartment=",
                    department,
                    " where tid=",
                    ticketId,
                    ";"
                });
            }
            else
            {
                // ttid holds parentId, so top-level tickets have ttid 0, and the list and detail
                // queries filter on that.
                sqlText = string.Concat(new string[]
                {
                    sqlText,
                    "insert into [ticket_list] (ttid,uid,vid,ttype,ttitle,tcontent,tstatus,email,tdepartment,rtime,submitter) values (",
                    parentId,
                    ",",
                    userId,
                    ",",
                    serviceId,
                    ",",
                    ticketType,
                    ",'",
                    title,
                    "','",
                    content,
                    "',",
                    status,
                    ",",
                    sendEmail,
                    ",",
                    department,
                    ",",
                    Common.convertTime2Int(DateTime.Now).ToString(),
                    ",'",
                    JSON.Serialize(submitter),
                    "');"
                });
            }
            // The whole batch runs in a single call, with the parent update ahead of the insert or
            // edit.
            db.ExecuteSql(sqlText);
            db.CloseConnection();
            // The captcha session value is removed only after a successful save, so each code
            // serves one ticket.
            HttpContext.Current.Session.Remove(checkCodeKey);
            // "0" means success; the early exits return "-1|" followed by a message.
            return "0";
        }

        /// <summary>
        /// 用户中心-工单
        /// </summary>
        /// <param name="action">操作名称</param>
        /// <param name="query">$_GET</param>
        /// <param name="form">$_POST</param>
        private static string BuildTicketList(string action, NameValueCollection query, NameValueCollection form)
        {
            string userId = SiteHelper.getUCS("uss", 1);
            StringBuilder template = null;
            // at=save forwards the posted ticket; any other value renders the list template.
            string operation = query["at"];
            if (operation == "save")
            {
                // A new collection is built so that only the listed form fields reach the save
                // action, with isadmin fixed to "false" and userid taken from the session rather
                // than the form.
                NameValueCollection ticketArgs = new NameValueCollection();
                ticketArgs["isadmin"] = "false";
                ticketArgs["username"] = SiteHelper.UName();
                ticketArgs["userid"] = userId;
                ticketArgs["serviceid"] = form["serviceid"];
                ticketArgs["tdepartment"] = form["tdepartment"];
                ticketArgs["ttid"] = form["ttid"];
                ticketArgs["content"] = form["content"];
                ticketArgs["title"] = form["title"];
                ticketArgs["vcode_graph"] = form["vcode_graph"];
                Common.responseMsg(Action("saveticket", ticketArgs));
            }
            else
            {
                template = new StringBuilder(SiteHelper.readTP("user", action));
                // 取出Get参数里的分页
                int page = !Common.IsNum(query["page"]) ? 1 : int.Parse(query["page"]);
                // "-1" means no status filter was requested.
                string status;
                if (Common.IsNum(query["tstatus"]))
                {
                    status = int.Parse(query["tstatus"]).ToString();
                }
                else
                {
                    status = "-1";
                }
                string rows = string.Empty;
                int pageCount = 1;
                MsSQL db = new MsSQL(SiteHelper.mCode());
                db.OpenConnection(SiteHelper.connString());
                // ttid=0 limits the list to top-level tickets and leaves out replies.
                string where = "ttid=0 and uid=" + userId;
                // With no filter, statuses 0, 1, 2, 3 and 5 are shown, so tickets in status 4
                // appear only when asked for explicitly.
                if (status != "-1")
                {
                    where = where + " and tstatus=" + status;
                }
                else
                {
                    where += " and tstatus in (0,1,2,3,5)";
                }
                // The count and the paged read use the same where clause, so the page count
                // matches the rows that can be paged.
                int total = int.Parse(db.SingleColValue("select count(tid) from [ticket_list] where " + where));
                // Viewing the list clears the counter that SubmitTicket raises for this user.
                SiteHelper.WebCache.Remove("is_msg_" + userId);
                if (total > 0)
                {
                    int pageSize = 10;
                    if (total > pageSize)
                    {
                        // Ceiling division, as in the payment history: 11 tickets give 2 pages.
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
                    // The column order here fixes the reader indexes used in the row format below.
                    SqlDataReader reader = db.ExecuteSqlRs(pageSize, page, "tid,uid,vid,ttype,ttitle,ttime,tstatus,tdepartment,rtime,submitter", "ticket_list", where, "tid", "desc");
                    while (reader.Read())
                    {
                        // {1} and {3} are passed but not shown; the time cell joins the creation
                        // time and the rtime integer time with "_", and the staff cell reads the
                        // "staff" key of the submitter JSON.
                        rows += string.Format("<tr id=\"tr{0}\"><td class=\"ct\" name=\"id\">{0}</td><td class=\"ct\" name=\"serviceid\">{2}</td><td class=\"ct\" name=\"title\">{4}</td><td class=\"ct\" name=\"status\">{6}</td><td class=\"ct\" name=\"department\">{7}</td><td class=\"ct\" name=\"staff\">{9}</td><td class=\"ct\" name=\"time\">{5}_{8}</td></tr>", new object[]
                        {
                            reader.GetInt32(0).ToString(),
                            reader.GetInt32(1).ToString(),
                            reader.GetInt32(2).ToString(),
                            reader.GetInt32(3).ToString(),
                            reader.GetString(4),
                            reader.GetDateTime(5).ToString("yyyy-MM-dd HH:mm"),
                            reader.GetInt32(6).ToString(),
                            reader.GetInt32(7).ToString(),
                            Common.convertInt2Time(reader.GetInt32(8)).ToString("yyyy-MM-dd HH:mm:ss"),
                            JSON.GetValue(reader.GetString(9), "staff")
                        });
                    }
                    reader.Close();
                }
                string departments = db.SingleColValue("select cconfig from [sys_config] where cname='support_department' and ctype=5");
                db.CloseConnection();
                if (departments != "")
                {
                    // Every "dpmember_" entry is removed so that member id lists are not written
                    // into the page, leaving the rest of the department config.
                    while (departments.IndexOf("dpmember_") > -1)
                    {
                        departments = JSON.RemoveElement(departments, "dpmember_");
                    }
                }
                // The pager link keeps the current tstatus filter; getPageString receives the
                // "$page" pattern together with the clamped page and the page count.
                template.Replace("{$eldadex_list}", rows).Replace("{$eldadex_action}", action).Replace("{$eldadex_departments}", departments).Replace("{$eldadex_tc}", total.ToString()).Replace("{$eldadex_pc}", pageCount.ToString()).Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + action + "&tstatus=" + status + "&page=$page", page, pageCount));
            }
            return template.ToString();
        }

        /// <summary>
        /// 用户中心-工单详情
        /// </summary>
        /// <param name="action">操作名称</param>
        /// <param name="query"> $_GET</param>
        private static string BuildTicketDetail(string action, NameValueCollection query)
        {
            // The session user id limits both the status change and the detail query to this
            // user's tickets.
            string userId = SiteHelper.getUCS("uss", 1);
            // 模板
            StringBuilder template = null;
            // 工单ID
            string ticketId;
            if (Common.IsNum(query["id"]))
            {
                ticketId = int.Parse(query["id"]).ToString();
            }
            else
            {
                ticketId = "0";
            }
            // 工单状态
            string status;
            // Without a numeric tstatus the status defaults to 4.
            if (Common.IsNum(query["tstatus"]))
            {
                status = int.Parse(query["tstatus"]).ToString();
            }
            else
            {
                status = "4";
            }
            string operation = query["at"];
            MsSQL db = new MsSQL(SiteHelper.mCode());
            // tk节点
            string tk_node = string.Empty;
            // setstatus forces any requested status to 4, so a user can only move a ticket to
            // status 4.
            if (operation == "setstatus")
            {
                if (status != "4")
                {
                    status = "4";
                }
                db.OpenConnection(SiteHelper.connString());
                // The uid condition means the update does nothing when the ticket belongs to
                // someone else; rtime is stamped with the current integer time.
                db.ExecuteSql("update [ticket_list] set tstatus=" + status + ",rtime=" + Common.convertTime2Int(DateTime.Now).ToString() + " where tid=" + ticketId + " and uid=" + userId);
                db.CloseConnection();
                Common.responseMsg("0");
            }
            else
            {
                // 创建模板
                template = new StringBuilder(SiteHelper.readTP("user", action));
                // 默认节点
                string nodeTemplate = SiteHelper.readTP("user", "tknode");
                // 服务ID
                string serviceId = "0";
                string list = string.Empty;
                string submitter = string.Empty;
                // 工单状态
                string ticketStatus = "0";
                // 工单部门
                string department = string.Empty;
                string name = string.Empty;
                // 工单标题
                string title = string.Empty;
                // 工单内容
                string content = string.Empty;
                db.OpenConnection(SiteHelper.connString());
                // Only a top-level ticket (ttid=0) owned by the session user is loaded.
                SqlDataReader reader = db.ExecuteSqlRs("select uid,vid,ttype,ttitle,tcontent,ttime,tstatus,tdepartment,rtime,tnote,submitter,attcount from [ticket_list] where tid=" + ticketId + " and ttid=0 and uid=" + userId);
                if (reader.Read())
                {
                    // UID
                    userId = reader.GetInt32(0).ToString();
                    // VID
                    serviceId = reader.GetInt32(1).ToString();
                    title = reader.GetString(3);
                    // Ticket content goes through SiteHelper.formatTkContent together with the
                    // action name before it is placed in the node.
                    content = SiteHelper.formatTkContent(action, reader.GetString(4));
                    // tk节点保存工单详情
                    tk_node = nodeTemplate.Replace("{$eldadex_id}", ticketId).Replace("{$eldadex_content}", content).Replace("{$eldadex_time}", reader.GetDateTime(5).ToString("yyy-MM-dd HH:mm:ss"));
                    // 工单状态
                    ticketStatus = reader.GetInt32(6).ToString();
                    // 工单部门
                    department = reader.GetInt32(7).ToString();
                    // Line breaks in tnote are turned into "<br />" for HTML display.
                    template.Replace("{$eldadex_title}", title).Replace("{$eldadex_tnote}", reader.GetString(9).Replace("\r\n", "<br />"));
                    submitter = reader.GetString(10);
                    // A missing role is treated as "0"; for role 1 the name shown is
                    // username(userid), with any stored name added after a line break.
                    string role = JSON.GetValue(submitter, "role");
                    if (role == "")
                    {
                        role = "0";
                    }
                    name = JSON.GetValue(submitter, "name");
                    if (role == "1")
                    {
                        name = JSON.GetValue(submitter, "username") + "(" + JSON.GetValue(submitter, "userid") + ")" + ((name != "") ? ("<br />" + name) : "");
                    }
                    // The role is joined with the department number, so role 1 in department 3
                    // gives "1_3".
                    role = role + "_" + department;
                    tk_node = tk_node.Replace("{$eldadex_name}", name).Replace("{$eldadex_role}", role).Replace("{$eldadex_attcount}", reader.GetInt32(11).ToString());
                    list += tk_node;
                }
                reader.Close();
                // An empty list means no matching ticket row was read, and the not-found message
                // is shown.
                if (list == string.Empty)
                {
                    db.CloseConnection();
                    Common.ShowMessage("Ticket not found!", "back", "", true);
                }
                string services = "";
                // Service data is fetched only when the ticket names a service, using the same
                // open connection; an empty result becomes "[{}]".
                if (serviceId != "0")
                {
                    services = Ajax.getAjax("service", userId, true, true, false, serviceId, "", "", db);
                }
                if (services == "")
                {
                    services = "[{}]";
                }
                // These placeholders are filled before the reply loop because that loop reuses
                // ticketId, userId and serviceId for each reply.
                template.Replace("{$eldadex_services}", services).Replace("{$eldadex_ticketid}", ticketId).Replace("{$eldadex_userid}", userId).Replace("{$eldadex_serviceid}", serviceId).Replace("{$eldadex_tdepartment}", department).Replace("{$eldadex_tstatus}", ticketStatus);
                string ticketSetting = db.SingleColValue("select cconfig from [sys_config] where cname='support_ticket_setting' and ctype=5");
                string order = JSON.GetValue(ticketSetting, "order");
                // order "1" lists the newest replies first; any other value lists the oldest
                // first.
                if (order == "1")
                {
                    order = "desc";
                }
                else
                {
                    order = "asc";
                }
                string closeReply = JSON.GetValue(ticketSetting, "closereply");
                // Replies are selected by ttid equal to this ticket's id, and the ownership check
                // on the parent already limits which replies are reachable.
                SqlDataReader replyReader = db.ExecuteSqlRs("select tid,uid,vid,ttype,ttitle,tcontent,ttime,tstatus,tdepartment,rtime,tnote,submitter,attcount from [ticket_list] where ttid=" + ticketId + " order by tid " + order);
                while (replyReader.Read())
                {
                    // 回复ID
                    ticketId = replyReader.GetInt32(0).ToString();
                    // 回复UID
                    userId = replyReader.GetInt32(1).ToString();
                    serviceId = replyReader.GetInt32(2).ToString();
                    title = replyReader.GetString(4);
                    // 回复内容
                    content = SiteHelper.formatTkContent(action, replyReader.GetString(5));
                    template.Replace("{$eldadex_title}", title);
                    // 回复部门
                    department = replyReader.GetInt32(8).ToString();
                    // The reply time comes from the integer rtime column, while the top-level node
                    // uses the ttime datetime column.
                    tk_node = nodeTemplate.Replace("{$eldadex_id}", ticketId).Replace("{$eldadex_content}", content).Replace("{$eldadex_time}", Common.convertInt2Time(replyReader.GetInt32(9)).ToString("yyy-MM-dd HH:mm:ss"));
                    submitter = replyReader.GetString(11);
                    string replyRole = JSON.GetValue(submitter, "role");
                    if (replyRole == "")
                    {
                        replyRole = "0";
                    }
                    name = JSON.GetValue(submitter, "name");
                    if (replyRole == "1")
                    {
                        name = JSON.GetValue(submitter, "username") + "(" + JSON.GetValue(submitter, "userid") + ")" + ((name != "") ? ("<br />" + name) : "");
                    }
                    replyRole = replyRole + "_" + department;
                    tk_node = tk_node.Replace("{$eldadex_name}", name).Replace("{$eldadex_role}", replyRole).Replace("{$eldadex_attcount}", replyReader.GetInt32(12).ToString());
                    // 回复节点
                    list += tk_node;
                }
                replyReader.Close();
                // Read again here because the department config is needed after the reply loop,
                // just before the connection is closed.
                string departments = db.SingleColValue("select cconfig from [sys_config] where cname='support_department' and ctype=5");
                db.CloseConnection();
                if (departments != "")
                {
                    while (departments.IndexOf("dpmember_") > -1)
                    {
                        departments = JSON.RemoveElement(departments, "dpmember_");
                    }
                }
                // closeReply is passed to the template so that the page can use the same
                // closereply setting as SubmitTicket.
                template.Replace("{$eldadex_closeReply}", closeReply).Replace("{$eldadex_departments}", departments).Replace("{$eldadex_list}", list);
                string uploadAction = "attachment";
                // The upload action "attachment" is used both as the placeholder value and as the
                // key for the allowed file extensions.
                template.Replace("{$eldadex_upload_action}", uploadAction).Replace("{$eldadex_file_exts}", SiteHelper.getUploadConfig(uploadAction, "exts"));
            }
            return template.ToString();
        }
    }
}
