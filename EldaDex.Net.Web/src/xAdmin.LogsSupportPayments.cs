/*
 * Builds four admin pages from HTML templates: a paged log list with single-row delete, a bulk
 * notice sender, a support settings editor, and a paged payment list with audited delete. Each
 * method loads its template with SiteHelper.readTP, opens an MsSQL connection only around its
 * queries, and fills {$eldadex_...} placeholders. The listing pages share one pattern. A where
 * clause is grown from a "1=1" seed, rows are counted, the page number is clamped, and 10 rows are
 * fetched through the paged ExecuteSqlRs overload in descending key order. Mutating branches
 * report through Common.responseMsg with "0" for success or "-1|message" for a refusal.
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Web;
using System.Security.Cryptography;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xAdmin
    {
        /// <summary>
        /// Renders the log_list page. An "at=del" query first removes one row by lid; the listing
        /// then filters on uid, vid, lstatus and a keyword. For every numeric filter "0" means "not
        /// set", so a value of 0 can never be searched for.
        /// </summary>
        private static string BuildLogListPage(string action, NameValueCollection query, NameValueCollection form)
        {
            StringBuilder htmlstr = new StringBuilder(SiteHelper.readTP("admin_system", action));
            MsSQL db = new MsSQL(SiteHelper.mCode());
            string lid;
            if (query["at"] == "del")
            {
                // Round-tripping through int.Parse normalises the id, so "007" becomes "7".
                // Anything non-numeric becomes "0", which skips the delete.
                lid = Common.IsNum(query["id"]) ? int.Parse(query["id"]).ToString() : "0";
                db.OpenConnection(SiteHelper.connString());
                if (lid != "0")
                {
                    db.ExecuteSql("delete from [log_list] where lid=" + lid);
                }
                db.CloseConnection();
                // Success "0" is reported even when no row matched, because a missing or zero id
                // skips the delete without an error.
                Common.responseMsg("0");
            }

            StringBuilder rows = new StringBuilder();

            // Defaults to page 1. Out-of-range values are corrected only once the total count is
            // known.
            int page = Common.IsNum(query["page"]) ? int.Parse(query["page"]) : 1;
            // The "1=1" seed lets each filter be appended uniformly as " and ...", and still
            // leaves a valid where clause when no filter is set.
            string strwhere = "1=1";
            int pagecount = 1;
            string uid = Common.IsNum(query["uid"]) ? int.Parse(query["uid"]).ToString() : "0";
            string vid = Common.IsNum(query["vid"]) ? int.Parse(query["vid"]).ToString() : "0";
            string lstatus = Common.IsNum(query["lstatus"]) ? int.Parse(query["lstatus"]).ToString() : "0";
            // The keyword is matched anywhere inside ldes through a like '%kw%' pattern.
            string keyword = Common.ConvertString(query["kw"]);

            if (uid != "0")
            {
                strwhere = strwhere + " and uid=" + uid;
            }
            if (vid != "0")
            {
                strwhere = strwhere + " and vid=" + vid;
            }
            if (keyword != "")
            {
                strwhere = strwhere + " and ldes like '%" + keyword + "%'";
            }
            if (lstatus != "0")
            {
                strwhere = strwhere + " and lstatus=" + lstatus;
            }
            db.OpenConnection(SiteHelper.connString());
            // The count uses the same where clause as the page fetch, so the total and page-count
            // placeholders agree with the rows shown.
            int tcount = int.Parse(db.SingleColValue("select count(lid) from [log_list] where " + strwhere));
            if (tcount > 0)
            {
                // Ceiling division gives the page count. For 25 rows, (25+9)/10 = 3; for exactly
                // 10 rows the branch is skipped and pagecount keeps its default of 1.
                int pagesize = 10;
                if (tcount > pagesize)
                    pagecount = (tcount + pagesize - 1) / pagesize;
                // Clamps the requested page into 1..pagecount. For example, page 0 becomes 1, and
                // page 7 with 3 pages becomes 3.
                if (page < 1)
                    page = 1;
                else if (page > pagecount)
                    page = pagecount;

                // The column list fixes the reader ordinals used below: 0 lid, 1 uid, 2 vid, 3
                // ldes, 4 lstatus, 5 ltime. Changing its order means changing every Get call in
                // the loop.
                SqlDataReader odr = db.ExecuteSqlRs(pagesize, page, "lid,uid,vid,ldes,lstatus,ltime", "log_list", strwhere, "lid", "desc");

                while (odr.Read())
                {
                    // lid is reused here as the current row id, which becomes the tr element id
                    // (for example tr42).
                    lid = odr.GetInt32(0).ToString();
                    rows.Append("<tr id=\"tr" + lid + "\"><td class=\"ct\" name=\"id\">" + lid + "</td><td class=\"ct\" name=\"uid\">" + odr.GetInt32(1).ToString() + "</td><td class=\"ct\" name=\"vid\">" + odr.GetInt32(2).ToString() + "</td><td class=\"ct\" name=\"des\">" + odr.GetString(3) + "</td><td class=\"ct\" name=\"status\">" + odr.GetInt32(4).ToString() + "</td><td>" + odr.GetDateTime(5).ToString("yyyy-MM-dd HH:mm") + "</td><td class=\"ct\" name=\"mbtn\"></td></tr>");
                }

                odr.Close();
            }
            // The connection is closed only after the reader has been closed, so the reader is
            // never left on a closed connection.
            db.CloseConnection();

            // The paging URL repeats every active filter, so moving between pages keeps the same
            // search. The literal $page is handed to getPageString together with the current page
            // and the page count.
            htmlstr.Replace("{$eldadex_list}", rows.ToString())
                .Replace("{$eldadex_tc}", tcount.ToString())
                .Replace("{$eldadex_pc}", pagecount.ToString())
                .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + action + "&uid=" + uid + "&vid=" + vid + "&lstatus=" + lstatus + "&kw=" + keyword + "&page=$page", page, pagecount));
            return htmlstr.ToString();
        }

        /// <summary>
        /// On GET this only shows the SMS balance. On POST it gathers recipients from explicit ids,
        /// from service-plan ids (pids) and from user types, merging them into one comma list
        /// without repeats. It then narrows them by service count and reseller flags. Finally it
        /// builds a single SQL batch of ticket inserts, message calls and batched SMS sends,
        /// executed in one call.
        /// </summary>
        private static string BuildBulkNoticePage(string action, NameValueCollection query, NameValueCollection form)
        {
            MsSQL db = new MsSQL(SiteHelper.mCode());
            StringBuilder htmlstr = new StringBuilder(SiteHelper.readTP("admin_customer_support", action));
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                // Splitting with RemoveEmptyEntries and rejoining strips stray commas, so ",3,,5,"
                // becomes "3,5". The same cleanup is applied to the user types and explicit ids.
                string pid = string.Join(",", Common.ConvertString(form["pids"]).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                string utype = string.Join(",", Common.ConvertString(form["utypes"]).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                string uid = string.Join(",", Common.ConvertString(form["uids"]).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                string ruser = form["ruser"] == "1" ? "1" : "0";
                // uservice "1" (the default) keeps only users with vcount>0, and "2" keeps only
                // vcount=0. Any other number applies no service filter.
                string uservice = Common.IsNum(form["uservice"]) ? int.Parse(form["uservice"]).ToString() : "1";
                if (uid != "")
                {
                    // Removing the commas and testing for a number validates the whole list at
                    // once: "12,34" is checked as "1234". Explicit entries may also be mobile
                    // numbers, which are re-added later through isMPNumber.
                    if (!Common.IsNum(uid.Replace(",", "")))
                    {
                        Common.responseMsg("-1|Invalid user ID or number");
                    }
                }
                else
                {
                    // "0" acts as the list head, so ids gathered below can always be appended as
                    // ",id".
                    uid = "0";
                }
                // ntype lists the channels to use. Channel 0 inserts a ticket, 1 calls
                // sendMessages with the mail_bulk template, and 2 sends SMS.
                string ntype = form["ntype"] == null ? "0" : Common.ConvertString(form["ntype"]);
                string ntitle = Common.ConvertString(form["ntitle"]);
                string ncontent = Common.ConvertString(form["ncontent"]);
                // At least one recipient source is required. This test runs before any defaults
                // are applied.
                if (uid == "0" && pid == "" && utype == "")
                {
                    Common.responseMsg("-1|Please select a collection of users");
                }
                if (ntitle == "")
                {
                    ntitle = "Notice title!";
                }
                if (ncontent == "")
                {
                    Common.responseMsg("-1|Invalid notice content");
                }
                // Title and content are cut to 100 and 4000 characters, the lengths every later
                // use relies on.
                if (ntitle.Length > 100)
                    ntitle = ntitle.Substring(0, 100);
                if (ncontent.Length > 4000)
                    ncontent = ncontent.Substring(0, 4000);

                // Wrapping in commas lets IndexOf match whole items. "0,2" becomes ",0,2,", which
                // contains ",0," and ",2," but not ",1,".
                ntype = "," + ntype + ",";

                db.OpenConnection(SiteHelper.connString());

                if (pid != "")
                {
                    // "-1" selects every service row through an empty where clause, and a numeric
                    // list filters by pid. Anything else becomes "where 1=0", which matches
                    // nothing.
                    if (pid == "-1")
                        pid = "";
                    else if (Common.IsNum(pid.Replace(",", "")))
                        pid = "where pid in (" + pid + ")";
                    else
                        pid = "where 1=0";
                    SqlDataReader odr = db.ExecuteSqlRs("select distinct(uid) from [service_list] " + pid);
                    while (odr.Read())
                    {
                        string tuid = odr.GetInt32(0).ToString();
                        // Appending a comma and searching for ",id," matches whole items only.
                        // With uid "0,12", the text "0,12," contains ",12," so 12 is not added
                        // again, while ",1," is absent so 1 is added.
                        if ((uid + ",").IndexOf("," + tuid + ",") < 0)
                        {
                            uid += "," + tuid;
                        }
                    }
                    odr.Close();
                }

                if (utype != "")
                {
                    // Same "-1" / numeric / "where 1=0" handling as for service plans, applied to
                    // user_list.utype.
                    if (utype == "-1")
                        utype = "";
                    else if (Common.IsNum(utype.Replace(",", "")))
                        utype = "where utype in (" + utype + ")";
                    else
                        utype = "where 1=0";
                    SqlDataReader odr = db.ExecuteSqlRs("select uid from [user_list] " + utype);
                    while (odr.Read())
                    {
                        string tuid = odr.GetInt32(0).ToString();
                        if ((uid + ",").IndexOf("," + tuid + ",") < 0)
                        {
                            uid += "," + tuid;
                        }
                    }
                    odr.Close();
                }

                string sql = string.Empty;

                if (uid != "")
                {
                    // The original list is kept, because mobile numbers in it will not come back
                    // from the user_list query and must be re-appended afterwards.
                    string[] uids = uid.Split(',');

                    if (uservice == "1")
                    {
                        sql += " and vcount>0";
                    }
                    else if (uservice == "2")
                    {
                        sql += " and vcount=0";
                    }

                    // ruser "1" keeps only rows with reseller=0.
                    if (ruser == "1")
                        sql += " and reseller=0";

                    // Re-querying keeps only ids that exist in user_list and pass the service and
                    // reseller filters. The list is then rebuilt from the "0" head.
                    SqlDataReader odr = db.ExecuteSqlRs("select uid from [user_list] where uid in (" + uid + ")" + sql);
                    uid = "0";
                    while (odr.Read())
                    {
                        uid += "," + odr.GetInt32(0).ToString();
                    }
                    odr.Close();

                    for (int i = 0; i < uids.Length; i++)
                    {
                        if (SiteHelper.isMPNumber(uids[i])) uid += "," + uids[i];
                    }
                }
                // A lone "0" means nobody qualified, and the empty string skips all sending.
                if (uid == "0") uid = "";
                if (uid != "")
                {
                    string[] uids = uid.Split(',');
                    int ucount = uids.Length;

                    int mobileCount = 0;
                    string mobileNumbers = string.Empty;
                    string smscontent = ncontent;
                    // SMS bodies are cut to 72 characters, while tickets and messages use the full
                    // content.
                    if (smscontent.Length > 72) smscontent = smscontent.Substring(0, 72);
                    // When the sms config reads "0", the SMS channel is skipped entirely.
                    string smsBalance = SiteHelper.readConfig("sms");
                    sql = "";
                    string notifyEmail = string.Empty;
                    string subject = string.Empty;
                    string html = string.Empty;
                    string emailinfo = string.Empty;
                    // The mail_bulk row supplies the subject (sname), sender settings as JSON
                    // (cvalue: sendername, ishtml) and the body (cconfig). If the row is missing,
                    // all three stay empty.
                    SqlDataReader odr = db.ExecuteSqlRs("select sname,cvalue,cconfig from [sys_config] where cname='mail_bulk' and ctype=9");
                    if (odr.Read())
                    {
                        subject = odr.GetString(0);
                        emailinfo = odr.GetString(1);
                        html = odr.GetString(2);
                    }
                    odr.Close();

                    for (int i = 0; i < ucount; i++)
                    {
                        if (Common.IsNum(uids[i]))
                        {
                            // Tickets and channel-1 messages go only to real user ids, never to
                            // the "0" head or to raw mobile numbers.
                            if (!SiteHelper.isMPNumber(uids[i]) && uids[i] != "0")
                            {
                                // Each user gets its own ticket row in the batch. rtime is the
                                // current time converted by Common.convertTime2Int.
                                if (ntype.IndexOf(",0,") > -1)
                                    sql += "insert into [ticket_list] (ttid,uid,vid,ttype,ttitle,tcontent,tstatus,email,rtime) values (0," + uids[i] + ",0,3,'" + ntitle + "','" + ncontent + "',5,1," + Common.convertTime2Int(DateTime.Now) + ");";
                                // sendMessages returns SQL text that joins the same batch, so
                                // nothing is sent until the final ExecuteSql. The placeholders use
                                // a full-width dollar sign, so the stored template must use that
                                // same character.
                                if (ntype.IndexOf(",1,") > -1)
                                    sql += SiteHelper.sendMessages(true, uids[i], "0", subject.Replace("{＄bulk_mail_title}",ntitle),
                                        html.Replace("{＄bulk_mail_content}",ncontent),
                                        "", "1", JSON.GetValue(emailinfo, "sendername"), JSON.GetValue(emailinfo, "ishtml") == "1");
                            }
                            if (ntype.IndexOf(",2,") > -1 && smsBalance != "0")
                            {
                                // User ids are replaced in place by their tel value, so the check
                                // below sees a phone number.
                                if (!SiteHelper.isMPNumber(uids[i]))
                                    uids[i] = db.SingleColValue("select tel from [user_list] where uid=" + uids[i]);
                                if (SiteHelper.isMPNumber(uids[i]))
                                {
                                    mobileNumbers = mobileNumbers + "," + uids[i];
                                    mobileCount++;
                                }
                                // A batch is flushed when it passes 328 numbers or at the last
                                // list entry. For 700 numbers this yields batches of 329, 329 and
                                // 42.
                                if (mobileCount > 328 || i >= ucount - 1)
                                {
                                    if (mobileNumbers != "")
                                    {
                                        // Drops the leading comma left by the ",number" appends.
                                        mobileNumbers = mobileNumbers.Substring(1);
                                        sql += SiteHelper.sendMessages(true, "0", "0", smscontent, mobileNumbers, "", "101", "", false);
                                    }
                                    mobileNumbers = "";
                                    mobileCount = 0;
                                }
                            }
                        }
                    }
                    if (sql != string.Empty)
                        db.ExecuteSql(sql);
                }
                db.CloseConnection();
                Common.responseMsg("0");
            }
            else
            {
                // GET only needs the current SMS balance in the template.
                string smsBalance = SiteHelper.readConfig("sms");
                htmlstr.Replace("{$eldadex_smsc}", smsBalance);
            }
            return htmlstr.ToString();
        }

        /// <summary>
        /// A POST with "at" chooses which sys_config row to overwrite: the department form, the
        /// ticket settings form, or the quick-reply groups. Rendering lists the users whose group
        /// has uttype 10 as JSON for the template.
        /// </summary>
        private static string BuildSupportSettingsPage(string action, NameValueCollection query, NameValueCollection form)
        {
            MsSQL db = new MsSQL(SiteHelper.mCode());
            StringBuilder htmlstr = new StringBuilder(SiteHelper.readTP("admin_customer_support", action));

            string at = query["at"];

            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                db.OpenConnection(SiteHelper.connString());
                if (at == "mdepartment")
                {
                    // The whole posted form is stored as JSON. Any &quot; produced during
                    // conversion is turned back into a plain quote so the stored text stays JSON.
                    db.ExecuteSql("update [sys_config] set cconfig='" + Common.ConvertString(JSON.Serialize(form)).Replace("&quot;","\"") + "' where cname='support_department' and ctype=5");
                }
                else if (at == "mticketsetting")
                {
                    db.ExecuteSql("update [sys_config] set cconfig='" + Common.ConvertString(JSON.Serialize(form)).Replace("&quot;", "\"") + "' where cname='support_ticket_setting' and ctype=5");
                }
                else if (at == "quickreply")
                {
                    // qgids gives the group ids in display order. Each group's position in this
                    // list becomes its corder.
                    string qgids = Common.ConvertString(form["qgids"]);
                    if (qgids != "")
                    {
                        string[] qgids_array = qgids.Split(',');
                        string qgname = string.Empty;
                        string qgcontent = string.Empty;
                        string exesql = string.Empty;
                        for (int i = 0; i < qgids_array.Length; i++)
                        {
                            if (!Common.IsNum(qgids_array[i]))
                                continue;
                            // Fields named qtitle_{gid}_{n} pair with qtext_{gid}_{n}, with the
                            // title as key and the text as value. For example, qtitle_7_2="Hello"
                            // with qtext_7_2="Hi" yields {"Hello":"Hi"} for group 7, and a
                            // repeated title overwrites the earlier text.
                            NameValueCollection quickReplies = new NameValueCollection();
                            foreach (string key in form.AllKeys)
                            {
                                if (key.StartsWith("qtitle_" + qgids_array[i] + "_"))
                                {
                                    quickReplies[Common.ConvertString(form[key])] = Common.ConvertString(form[key.Replace("qtitle", "qtext")]);
                                }
                            }
                            qgname = Common.ConvertString(form["qgname_" + qgids_array[i]]);
                            if (qgname.Length > 50)
                                qgname = qgname.Substring(0, 50);
                            qgcontent = JSON.Serialize(quickReplies);
                            // A group whose serialised replies exceed 4000 characters is reported
                            // by name.
                            if (qgcontent.Length > 4000)
                                SiteHelper.responseMsg("content is too long|" + qgname, true, db);
                            // Each group's row is matched by cid and ctype=5. All groups are
                            // updated in one batch after the loop.
                            exesql += "update [sys_config] set sname='" + qgname + "',cconfig='" + qgcontent + "',corder=" + i + " where cid=" + qgids_array[i] + " and ctype=5;";
                        }
                        if (exesql != string.Empty)
                            db.ExecuteSql(exesql);
                    }
                }
                db.CloseConnection();
                Common.responseMsg("0");
            }

            db.OpenConnection(SiteHelper.connString());
            // Administrators are the users whose group has uttype 10. Their uid, uname, name and
            // umail reach the template as JSON.
            SqlDataReader reader = db.ExecuteSqlRs("select uid,uname,name,umail from [user_list] where utype in (select utype from [utype_list] where uttype=10)");
            string admins = JSON.SqlDataReaderToJson(reader);
            reader.Close();
            db.CloseConnection();
            return htmlstr.Replace("{$eldadex_admins}", admins).ToString();
        }

        /// <summary>
        /// Lists pay_list rows with pstatus=1, filtered by id, uid, a description keyword and an
        /// inclusive ptime range. "at=del" deletes one row and records the removal, with the
        /// deleted description, through InsertTrackerLog.
        /// </summary>
        private static string BuildPaymentListPage(string action, string adminUid, NameValueCollection query, NameValueCollection form)
        {
            StringBuilder htmlstr = new StringBuilder(SiteHelper.readTP("admin_finance", action));
            StringBuilder rows = new StringBuilder();

            int page = Common.IsNum(query["page"]) ? int.Parse(query["page"]) : 1;
            string strwhere = "1=1";
            int pagecount = 1;
            // Payment ids are parsed as long, matching the GetInt64 read of the id column below.
            string lid = Common.IsNum(query["lid"]) ? long.Parse(query["lid"]).ToString() : "0";
            string uid = Common.IsNum(query["uid"]) ? int.Parse(query["uid"]).ToString() : "0";
            string pkeyword = Common.ConvertString(query["pkw"]);
            string stime = Common.ConvertString(query["stime"]);
            string etime = Common.ConvertString(query["etime"]);

            if (lid != "0")
            {
                strwhere = strwhere + " and id=" + lid;
            }
            if (uid != "0")
            {
                strwhere = strwhere + " and uid=" + uid;
            }
            if (pkeyword != "")
            {
                strwhere = strwhere + " and pdes like '%" + pkeyword + "%'";
            }
            // Date bounds are applied only when Common.isDateTime accepts the text. Both bounds
            // are inclusive.
            if (Common.isDateTime(stime))
            {
                strwhere = strwhere + " and ptime>='" + stime + "'";
            }
            if (Common.isDateTime(etime))
            {
                strwhere = strwhere + " and ptime<='" + etime + "'";
            }
            // pstatus=1 is always added, so even a lookup by id shows only rows with that status.
            strwhere += " and pstatus=1";
            MsSQL db = new MsSQL(SiteHelper.mCode());
            db.OpenConnection(SiteHelper.connString());

            string at = query["at"];
            if (at == "del")
            {
                string id = Common.IsNum(query["id"]) ? long.Parse(query["id"]).ToString() : "0";
                db.OpenConnection(SiteHelper.connString());
                if (id != "0")
                {
                    // The description is read before the delete so the tracker entry can quote it.
                    string pdes = db.SingleColValue("select pdes from [pay_list] where id=" + id);
                    db.ExecuteSql("delete from [pay_list] where id=" + id);
                    InsertTrackerLog(adminUid, "0", "Remove Payment Log [#" + id + "]: " + pdes, db);
                }
                db.CloseConnection();
                Common.responseMsg("0");
            }

            int tcount = int.Parse(db.SingleColValue("select count(pid) from [pay_list] where " + strwhere));
            if (tcount > 0)
            {
                int pagesize = 10;
                if (tcount > pagesize)
                    pagecount = (tcount + pagesize - 1) / pagesize;
                if (page < 1)
                    page = 1;
                else if (page > pagecount)
                    page = pagecount;

                // Reader ordinals follow this list: 0 id, 1 uid, 2 amount, 3 pdes, 4 ptime, 5
                // pbalance. Paging orders by pid.
                SqlDataReader odr = db.ExecuteSqlRs(pagesize, page, "id,uid,amount,pdes,ptime,pbalance", "pay_list", strwhere, "pid", "desc");

                while (odr.Read())
                {
                    // The cells are not in column order: balance ({5}) is shown before the
                    // description ({3}). Amounts are formatted with two decimals, for example 12.5
                    // as 12.50.
                    rows.Append(string.Format("<tr id=\"tr{0}\"><td>{0}</td><td class=\"ct\" name=\"uid\">{1}</td><td class=\"ct\" name=\"amount\">{2}</td><td class=\"ct\" name=\"balance\">{5}</td><td class=\"ct\" name=\"des\">{3}</td><td>{4}</td><td class=\"ct\" name=\"mbtn\"></td></tr>", odr.GetInt64(0).ToString(), odr.GetInt32(1).ToString(), odr.GetDouble(2).ToString("0.00"), odr.GetString(3), odr.GetDateTime(4).ToString("yyyy-MM-dd HH:mm"), odr.GetDouble(5).ToString("0.00")));
                }

                odr.Close();
            }
            db.CloseConnection();

            // The paging links carry lid, uid, keyword and both dates so every page keeps the same
            // filter.
            htmlstr.Replace("{$eldadex_list}", rows.ToString())
                .Replace("{$eldadex_pc}", pagecount.ToString())
                .Replace("{$eldadex_tc}", tcount.ToString())
                .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + action + "&lid=" + lid + "&uid=" + uid + "&pkw=" + pkeyword + "&stime=" + stime + "&etime=" + etime + "&page=$page", page, pagecount));


            return htmlstr.ToString();
        }
    }
}
