/*
 * Builds the admin statistics pages and refreshes the stored report snapshots behind them. One
 * static method reads the report kind from the r query value and an update flag, then loads the
 * matching template. For the user, finance and service kinds it can recompute figures from the
 * user, payment, service, product and consumer tables. Each snapshot is a Hashtable serialized to
 * JSON and written to report_list, keyed by rtype plus rtime (yyyyMM for monthly rows, 0 for the
 * user summary) or rsubtype (per product type). A matching row is updated; otherwise a new one is
 * inserted. Update requests answer through Common.responseMsg, while the product kind fills two
 * placeholders in the returned template.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web.UI;
using System.Web;
using System.Web.SessionState;
using System.Collections;
using System.Collections.Specialized;
using System.Security.Cryptography;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    public partial class xAdmin
    {
        #region "Product (Statistics)"
        /// <summary>
        /// Returns the template text for the requested report. Every branch except product returns
        /// it unchanged, and the product branch substitutes {$eldadex_pinfo1} and
        /// {$eldadex_pinfo2}. The database work happens only in the branch chosen by the r value,
        /// and within it mostly only when update has a recognised value.
        /// </summary>
        private static string BuildAdminReport(string action, NameValueCollection query, NameValueCollection form)
        {
            // When r is missing, report is null and none of the branches below match, so only the
            // template lookup runs.
            string report = query["r"];
            // Normalised to an empty string so the user and service branches can test for "no
            // update requested" with a single comparison.
            string update = query["update"] == null ? "" : query["update"];
            // The template is picked by the action joined to the operation name.
            StringBuilder page = new StringBuilder(SiteHelper.readTP("admin_finance", action + "_" + report));
            // Created here, but each branch opens its own connection with SiteHelper.connString()
            // before querying.
            MsSQL tDB = new MsSQL(SiteHelper.mCode());
            // Scratch strings reused with different meanings per branch: uid bounds in the user
            // report, an existing rid or a summed amount in finance, a rid in service, and query
            // results in product.
            string sFirstid = "0", sNextid = "0";
            string sum;
            // Captured once, then reassigned inside the monthly loops, so code after a loop sees
            // the last month processed rather than the current time.
            DateTime oTime = DateTime.Now;
            // Collects one snapshot's figures; it is replaced with a new Hashtable for each
            // monthly or per-type row so keys from an earlier row do not carry over.
            Hashtable figures = new Hashtable();
            #region "User"
            // Any non-empty update value rebuilds the user summary and the monthly user rows; an
            // empty value just returns the template.
            if (report == "user")
            {
                if (update != "")
                {
                    tDB.OpenConnection(SiteHelper.connString());
                    string sRid;
                    // update=1 deletes every rtype=1 row, summary and months alike. The summary
                    // lookup is then skipped and every month in the loop below finds no row, so
                    // all of them are inserted fresh.
                    if (update == "1")
                    {
                        tDB.ExecuteSql("delete from [report_list] where rtype=1");
                        sRid = null;
                    }
                    else
                    {
                        // The summary row is the one with rtime=0; monthly rows carry yyyyMM in
                        // rtime, so they never match this lookup.
                        sRid = tDB.SingleColValue("select top 1 rid from [report_list] where rtype=1 and rtime=0");
                    }
                    figures["count"] = tDB.SingleColValue("select count(uid) from [user_list]");
                    figures["amount"] = tDB.SingleColValue("select sum(total) from [user_list]");
                    figures["active_count"] = tDB.SingleColValue("select count(uid) from [user_list] where vcount>0");

                    figures["reseller_count"] = tDB.SingleColValue("select count(uid) from [user_list] where reseller>0");
                    figures["referral_count"] = tDB.SingleColValue("select count(uid) from [user_list] where referral>0");

                    // The cutoff is midnight of the current day as a string literal with a strict
                    // greater-than, so today's counts cover everything after midnight.
                    figures["today_reg"] = tDB.SingleColValue("select count(uid) from [user_list] where regtime>'" + oTime.ToString("yyyy-MM-dd 00:00:00") + "'");
                    figures["today_login"] = tDB.SingleColValue("select count(uid) from [user_list] where logintime>'" + oTime.ToString("yyyy-MM-dd 00:00:00") + "'");
                    // Stored so the page can show when the summary was last rebuilt.
                    figures["update"] = oTime.ToString("yyyy-MM-dd HH:mm:ss");
                    if (sRid == null)
                        tDB.ExecuteSql("insert into [report_list] (rtype,rtime,rconfig) values (1,0,'" + JSON.Serialize(figures) + "')");
                    else
                        tDB.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + sRid);


                    // Walks 19 months, from 18 months before the current one (i=-18) up to the
                    // current month (i=0).
                    for (int i = -18; i < 1; i++)
                    {
                        oTime = DateTime.Now.AddMonths(i);
                        sRid = tDB.SingleColValue("select rid from [report_list] where rtype=1 and rtime=" + oTime.ToString("yyyyMM"));
                        // Months two or more back that already have a row are left alone. The
                        // previous month (i=-1) and the current month (i=0) are recomputed on
                        // every run, and older months are only filled in when missing.
                        if (sRid != null && i <= -2)
                            continue;
                        // Finds the lowest and highest uid registered in that month. The literal 1
                        // in the format pins the day to the first, giving a window from the start
                        // of this month to the start of the next.
                        using (SqlDataReader oRs = tDB.ExecuteSqlRs("select min(uid),max(uid) from [user_list] where regtime>'" + oTime.ToString("yyyy-MM-1 00:00:00") + "' and regtime<'" + oTime.AddMonths(1).ToString("yyyy-MM-1 00:00:00") + "'"))
                        {
                            if (oRs.Read())
                            {
                                // MIN over no rows is NULL, so a month with no registrations is
                                // skipped and gets no report_list row.
                                if (oRs.IsDBNull(0))
                                {
                                    oRs.Close(); continue;
                                }
                                // The bounds are widened by one so the strict comparisons below
                                // include both ends. For example, min 100 and max 250 give
                                // sFirstid 99 and sNextid 251, covering uids 100 through 250.
                                // Every per-month figure counts users by this uid span, not by
                                // regtime.
                                sFirstid = (oRs.GetInt32(0) - 1).ToString();
                                sNextid = (oRs.GetInt32(1) + 1).ToString();
                            }
                        }

                        figures = new Hashtable();
                        // Cumulative: every user with a uid up to the end of this month's span,
                        // not just the month's registrations.
                        figures["count"] = tDB.SingleColValue("select count(uid) from [user_list] where uid<" + sNextid);
                        figures["active_count"] = tDB.SingleColValue("select count(uid) from [user_list]  where uid<" + sNextid + " and vcount>0");

                        // Only the users inside this month's uid span.
                        figures["month_count"] = tDB.SingleColValue("select count(uid) from [user_list] where uid>" + sFirstid + " and uid<" + sNextid);
                        figures["month_active_count"] = tDB.SingleColValue("select count(uid) from [user_list]  where uid>" + sFirstid + " and uid<" + sNextid + " and vcount>0");
                        sum = tDB.SingleColValue("select sum(total) from [user_list] where uid>" + sFirstid + " and uid<" + sNextid);
                        // Falls back to "0" when the sum is not numeric, as when no rows match, so
                        // the stored JSON always holds a number.
                        if (!Common.IsNum(sum)) sum = "0";
                        figures["month_amount"] = sum;

                        figures["reseller_count"] = tDB.SingleColValue("select count(uid) from [user_list] where uid>" + sFirstid + " and uid<" + sNextid + " and reseller>0");
                        figures["reseller_active_count"] = tDB.SingleColValue("select count(uid) from [user_list] where uid>" + sFirstid + " and uid<" + sNextid + " and vcount>0 and reseller>0");
                        sum = tDB.SingleColValue("select sum(total) from [user_list] where uid>" + sFirstid + " and uid<" + sNextid + " and reseller>0");
                        if (!Common.IsNum(sum)) sum = "0";
                        figures["reseller_amount"] = sum;

                        figures["referral_count"] = tDB.SingleColValue("select count(uid) from [user_list] where uid>" + sFirstid + " and uid<" + sNextid + " and referral>0");
                        figures["referral_active_count"] = tDB.SingleColValue("select count(uid) from [user_list] where uid>" + sFirstid + " and uid<" + sNextid + " and vcount>0 and referral>0");
                        sum = tDB.SingleColValue("select sum(total) from [user_list] where uid>" + sFirstid + " and uid<" + sNextid + " and referral>0");
                        if (!Common.IsNum(sum)) sum = "0";
                        figures["referral_amount"] = sum;

                        figures["month"] = oTime.ToString("yyyy-MM");
                        // sRid was set by the lookup for this month at the top of the iteration,
                        // so it decides insert versus update with rtime set to yyyyMM.
                        if (sRid == null)
                            tDB.ExecuteSql("insert into [report_list] (rtype,rtime,rconfig) values (1," + oTime.ToString("yyyyMM") + ",'" + JSON.Serialize(figures) + "')");
                        else
                            tDB.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + sRid);

                    }

                    // The acknowledgement sent back for a user refresh is the text "0".
                    tDB.CloseConnection();
                    Common.responseMsg("0");
                }
            }
            #endregion
            #region "Finance"
            else if (report == "finance")
            {
                string sPList = string.Empty;
                // Unlike the user and service branches, the connection is opened for every update
                // value, including the template-only case.
                tDB.OpenConnection(SiteHelper.connString());
                // update=0 only returns the live figures as JSON and stores nothing. update=2
                // first clears all finance snapshots. Any other value closes the connection
                // again and returns the template.
                if (update == "0")
                {
                    // Prepaid totals count payments with pstatus above 0 and ptype 5, 6 or 7, from
                    // midnight today. The next two queries widen the start to the first of the
                    // month and the first of the year.
                    sum = tDB.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + oTime.ToString("yyyy/MM/dd 00:00:00") + "' and ptype in (5,6,7)");
                    if (!Common.IsNum(sum)) sum = "0";
                    figures["prepaid_today"] = sum;
                    sum = tDB.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + oTime.ToString("yyyy/MM/01 00:00:00") + "' and ptype in (5,6,7)");
                    if (!Common.IsNum(sum)) sum = "0";
                    figures["prepaid_month"] = sum;
                    sum = tDB.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + oTime.ToString("yyyy/01/01 00:00:00") + "' and ptype in (5,6,7)");
                    if (!Common.IsNum(sum)) sum = "0";
                    figures["prepaid_year"] = sum;
                    // Each date is formatted and parsed back to drop the time of day, then
                    // converted with Common.convertTime2Int. The result is a
                    // "product_<start>_<end>" range covering today; the next call uses the current
                    // month.
                    figures["income_today"] = Ajax.getAjax("count", "0", true, true, false, "0", "income", "product_" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy-MM-dd 00:00:00"))).ToString() + "_" + Common.convertTime2Int(DateTime.Parse(oTime.AddDays(1).ToString("yyyy-MM-dd 00:00:00"))).ToString(), tDB);
                    figures["income_month"] = Ajax.getAjax("count", "0", true, true, false, "0", "income", "product_" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy-MM-01 00:00:00"))).ToString() + "_" + Common.convertTime2Int(DateTime.Parse(oTime.AddMonths(1).ToString("yyyy-MM-01 00:00:00"))).ToString(), tDB);
                    tDB.CloseConnection();
                    Common.responseMsg(JSON.Serialize(figures));
                }
                else if (update == "1" || update == "2")
                {
                    int i;
                    if (update == "2")
                        tDB.ExecuteSql("delete from [report_list] where rtype=2");
                    // The id list is seeded with "0", so sPClass always starts with "0". For
                    // example, config ids 3 and 8 give "0,3,8" and the array ["0","3","8"].
                    using (SqlDataReader oRs = tDB.ExecuteSqlRs("select cid from [sys_config] where ctype=1"))
                    {
                        sPList = "0";
                        while (oRs.Read())
                        {
                            sPList += "," + oRs.GetInt32(0).ToString();
                        }
                    }
                    string[] sPClass = sPList.Split(',');
                    // Also seeded with "0" and ordered by ptorder. The per-type income loop starts
                    // at index 1 to skip that seed.
                    using (SqlDataReader oRs = tDB.ExecuteSqlRs("select ptid from [product_type] order by ptorder asc"))
                    {
                        sPList = "0";
                        while (oRs.Read())
                        {
                            sPList += "," + oRs.GetInt32(0).ToString();
                        }
                    }
                    string[] sPType = sPList.Split(',');
                    // Same 19-month window and skip rule as the user report, with sNextid holding
                    // the existing rid for the month.
                    for (i = -18; i < 1; i++)
                    {
                        oTime = DateTime.Now.AddMonths(i);
                        sNextid = tDB.SingleColValue("select rid from [report_list] where rtype=2 and rtime=" + oTime.ToString("yyyyMM"));
                        if (sNextid != null && i <= -2)
                            continue;
                        figures = new Hashtable();
                        // Each monthly sum uses a strict window from the first of the month to the
                        // first of the next month. A non-numeric result becomes "0".
                        sFirstid = tDB.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + oTime.ToString("yyyy/MM/01 00:00:00") + "' and ptime<'" + oTime.AddMonths(1).ToString("yyyy/MM/01 00:00:00") + "' and ptype in (5,6,7)");
                        if (!Common.IsNum(sFirstid)) sFirstid = "0";
                        figures["prepaid"] = sFirstid;
                        // The manual and card figures split out ptype 5 and ptype 7 from the
                        // combined prepaid total above.
                        sFirstid = tDB.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + oTime.ToString("yyyy/MM/01 00:00:00") + "' and ptime<'" + oTime.AddMonths(1).ToString("yyyy/MM/01 00:00:00") + "' and ptype=5");
                        if (!Common.IsNum(sFirstid)) sFirstid = "0";
                        figures["prepaid_manual"] = sFirstid;
                        sFirstid = tDB.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + oTime.ToString("yyyy/MM/01 00:00:00") + "' and ptime<'" + oTime.AddMonths(1).ToString("yyyy/MM/01 00:00:00") + "' and ptype=7");
                        if (!Common.IsNum(sFirstid)) sFirstid = "0";
                        figures["prepaid_card"] = sFirstid;

                        // ptype 6 payments are broken down by pmid, one key prepaid_<cid> per
                        // config id, including prepaid_0 for the "0" seed.
                        for (int p = 0; p < sPClass.Length; p++)
                        {
                            sFirstid = tDB.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + oTime.ToString("yyyy/MM/01 00:00:00") + "' and ptime<'" + oTime.AddMonths(1).ToString("yyyy/MM/01 00:00:00") + "' and ptype=6 and pmid=" + sPClass[p]);
                            if (!Common.IsNum(sFirstid)) sFirstid = "0";
                            figures["prepaid_" + sPClass[p]] = sFirstid;
                        }
                        // Whole-month income is requested with "0" as the selector. The loop below
                        // requests each product type with "-" plus its ptid, stored under
                        // income_<ptid>.
                        figures["income"] = Ajax.getAjax("count", "0", true, true, false, "0", "income", "product_" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy-MM-01 00:00:00"))).ToString() + "_" + Common.convertTime2Int(DateTime.Parse(oTime.AddMonths(1).ToString("yyyy-MM-01 00:00:00"))).ToString(), tDB);
                        for (int t = 1; t < sPType.Length; t++)
                        {
                            figures["income_" + sPType[t]] = Ajax.getAjax("count", "0", true, true, false, "-" + sPType[t], "income", "product_" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy-MM-01 00:00:00"))).ToString() + "_" + Common.convertTime2Int(DateTime.Parse(oTime.AddMonths(1).ToString("yyyy-MM-01 00:00:00"))).ToString(), tDB);
                        }
                        figures["month"] = oTime.ToString("yyyy-MM");
                        // No existing row for the month means insert with rtime yyyyMM; otherwise
                        // the row found earlier is overwritten.
                        if (sNextid == null)
                            tDB.ExecuteSql("insert into [report_list] (rtype,rtime,rconfig) values (2," + oTime.ToString("yyyyMM") + ",'" + JSON.Serialize(figures) + "')");
                        else
                            tDB.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + sNextid);
                    }
                    tDB.CloseConnection();
                    Common.responseMsg("0");
                }
                tDB.CloseConnection();
            }
            #endregion
            #region "Service"
            else if (report == "service")
            {
                if (update != "")
                {
                    tDB.OpenConnection(SiteHelper.connString());
                    string sPList;
                    string[] sPType;
                    // Product type ids ordered by ptid and seeded with "0". In update 3, index 0
                    // stands for all types; in update 4, the loop starts at 1.
                    using (SqlDataReader oRs = tDB.ExecuteSqlRs("select ptid from [product_type] order by ptid asc"))
                    {
                        sPList = "0";
                        while (oRs.Read())
                        {
                            sPList += "," + oRs.GetInt32(0).ToString();
                        }
                    }
                    sPType = sPList.Split(',');
                    // update=3 writes rtype=3 rows, one per index: rsubtype 0 covers every
                    // service, and each other rsubtype is one stype.
                    if (update == "3")
                    {
                        for (int i = 0; i < sPType.Length; i++)
                        {
                            figures = new Hashtable();
                            // If several rows exist for a subtype, the one with the lowest rid is
                            // the one updated.
                            sFirstid = tDB.SingleColValue("select top 1 rid from [report_list] where rtype=3 and rsubtype=" + sPType[i] + " order by rid asc");
                            // Only the all-types row (i=0) records the refresh time.
                            if (i == 0)
                                figures["update"] = oTime.ToString("yyyy-MM-dd HH:mm:ss");
                            // At i=0 the where clause is omitted (or reduced to the sstatus test),
                            // so the counts span all service types.
                            figures["count"] = tDB.SingleColValue("select count(sid) from [service_list] " + (i > 0 ? "where stype=" + sPType[i] : ""));
                            figures["count_0"] = tDB.SingleColValue("select count(sid) from [service_list] where " + (i > 0 ? "stype=" + sPType[i] + " and " : "") + "sstatus=0");
                            figures["count_3"] = tDB.SingleColValue("select count(sid) from [service_list] where " + (i > 0 ? "stype=" + sPType[i] + " and " : "") + "sstatus=3");
                            figures["count_4"] = tDB.SingleColValue("select count(sid) from [service_list] where " + (i > 0 ? "stype=" + sPType[i] + " and " : "") + "sstatus=4");
                            if (sFirstid == null)
                                tDB.ExecuteSql("insert into [report_list] (rtype,rsubtype,rconfig) values (3," + sPType[i] + ",'" + JSON.Serialize(figures) + "')");
                            else
                                tDB.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + sFirstid);
                        }
                    }
                    else if (update == "4")
                    {
                        // Three batched updates refresh each product's sales counters from
                        // service_list by ctime as an integer timestamp. ptsales counts since
                        // midnight today, pmsales since the first of the month and pysales since
                        // the first of the year. psales itself is not recomputed here.
                        tDB.ExecuteSql("update [product_list] set ptsales=(select count(sid) from [service_list] where [service_list].pid=[product_list].pid and ctime>" + Common.convertTime2Int(oTime.Date) + ");update [product_list] set pmsales=(select count(sid) from [service_list] where [service_list].pid=[product_list].pid and ctime>" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy/MM/01 00:00:00"))) + ");update [product_list] set pysales=(select count(sid) from [service_list] where [service_list].pid=[product_list].pid and ctime>" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy/01/01 00:00:00"))) + ");");
                        // The overall product row is rtype=4 with rsubtype 0. It is the only
                        // rtype=4 row that gets an update timestamp.
                        string sSign = tDB.SingleColValue("select top 1 rid from [report_list] where rtype=4 and rsubtype=0 order by rid asc");
                        figures["update"] = oTime.ToString("yyyy-MM-dd HH:mm:ss");
                        figures["count"] = tDB.SingleColValue("select count(pid) from [product_list]");
                        figures["sales"] = tDB.SingleColValue("select sum(psales) from [product_list]");
                        figures["today_sales"] = tDB.SingleColValue("select sum(ptsales) from [product_list]");
                        // Amounts come from consumer_list by ctime and are stored as returned,
                        // without the numeric fallback used elsewhere.
                        figures["today_amount"] = tDB.SingleColValue("select sum(amount) from [consumer_list] where ctime>" + Common.convertTime2Int(oTime.Date));
                        figures["month_sales"] = tDB.SingleColValue("select sum(pmsales) from [product_list]");
                        figures["month_amount"] = tDB.SingleColValue("select sum(amount) from [consumer_list] where ctime>" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy/MM/01 00:00:00"))));
                        figures["year_sales"] = tDB.SingleColValue("select sum(pysales) from [product_list]");
                        figures["year_amount"] = tDB.SingleColValue("select sum(amount) from [consumer_list] where ctime>" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy/01/01 00:00:00"))));
                        if (sSign == null)
                            tDB.ExecuteSql("insert into [report_list] (rtype,rsubtype,rconfig) values (4,0,'" + JSON.Serialize(figures) + "')");
                        else
                            tDB.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + sSign);
                        // One row per product type, starting at 1 to skip the "0" seed. Sales
                        // counts cover products whose group has that pgtype, and amounts filter
                        // consumer_list by stype.
                        for (int i = 1; i < sPType.Length; i++)
                        {
                            figures = new Hashtable();
                            sSign = tDB.SingleColValue("select top 1 rid from [report_list] where rtype=4 and rsubtype=" + sPType[i] + " order by rid asc");
                            figures["count"] = tDB.SingleColValue("select count(pid) from [product_list] where pgid in (select pgid from [product_group] where pgtype=" + sPType[i] + ")");
                            figures["sales"] = tDB.SingleColValue("select sum(psales) from [product_list] where pgid in (select pgid from [product_group] where pgtype=" + sPType[i] + ")");
                            figures["today_sales"] = tDB.SingleColValue("select sum(ptsales) from [product_list] where pgid in (select pgid from [product_group] where pgtype=" + sPType[i] + ")");
                            figures["today_amount"] = tDB.SingleColValue("select sum(amount) from [consumer_list] where stype=" + sPType[i] + " and ctime>" + Common.convertTime2Int(oTime.Date));
                            figures["month_sales"] = tDB.SingleColValue("select sum(pmsales) from [product_list] where pgid in (select pgid from [product_group] where pgtype=" + sPType[i] + ")");
                            figures["month_amount"] = tDB.SingleColValue("select sum(amount) from [consumer_list] where stype=" + sPType[i] + " and ctime>" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy/MM/01 00:00:00"))));
                            figures["year_sales"] = tDB.SingleColValue("select sum(pysales) from [product_list] where pgid in (select pgid from [product_group] where pgtype=" + sPType[i] + ")");
                            figures["year_amount"] = tDB.SingleColValue("select sum(amount) from [consumer_list] where stype=" + sPType[i] + " and ctime>" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy/01/01 00:00:00"))));
                            if (sSign == null)
                                tDB.ExecuteSql("insert into [report_list] (rtype,rsubtype,rconfig) values (4," + sPType[i] + ",'" + JSON.Serialize(figures) + "')");
                            else
                                tDB.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + sSign);
                        }
                    }
                    // Reached for any non-empty update. A value other than 3 or 4 only loads the
                    // type list, then acknowledges with "0".
                    tDB.CloseConnection();
                    Common.responseMsg("0");
                }
            }
            #endregion
            #region "Product"
            else if (report == "product")
            {
                // A missing or non-numeric id becomes "0"; otherwise the value is re-rendered
                // through int.Parse, so the query text is the parsed integer.
                string productId = query["id"] != null && Common.IsNum(query["id"]) ? int.Parse(query["id"]).ToString() : "0";
                string sPList = string.Empty;
                string productInfo = string.Empty;
                tDB.OpenConnection(SiteHelper.connString());
                if (update == "0")
                {
                    // Twelve months, from the current month (i=0) back to eleven months earlier.
                    for (int i = 0; i < 12; i++)
                    {
                        oTime = DateTime.Now.AddMonths(-i);
                        sFirstid = Ajax.getAjax("count", "0", true, true, false, productId, "income", "product_" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy-MM-01 00:00:00"))).ToString() + "_" + Common.convertTime2Int(DateTime.Parse(oTime.AddMonths(1).ToString("yyyy-MM-01 00:00:00"))).ToString(), tDB);
                        // A result without a pipe is replaced by five zero fields, so every month
                        // has the same field count.
                        if (sFirstid.IndexOf("|") < 0)
                            sFirstid = "0|0|0|0|0";
                        // Prepends the month's service count for the product, giving count|income
                        // fields.
                        sFirstid = tDB.SingleColValue("select count(sid) from [service_list] where pid=" + productId + " and ctime>" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy-MM-01 00:00:00"))) + " and ctime<" + Common.convertTime2Int(DateTime.Parse(oTime.AddMonths(1).ToString("yyyy-MM-01 00:00:00")))) + "|" + sFirstid;
                        // Each entry is ";yyyy-MM|count|..." and sPList starts empty, so the
                        // response begins with a semicolon and lists months newest first.
                        sPList += ";" + oTime.ToString("yyyy-MM") + "|" + sFirstid;
                    }
                    tDB.CloseConnection();
                    Common.responseMsg(sPList);
                }
                else
                {
                    // An empty result means the product lookup found nothing, which is reported
                    // through Common.ShowMessage.
                    sPList = Ajax.getAjax("product", "0", true, true, false, productId, "", "", tDB);
                    if (sPList == "")
                    {
                        tDB.CloseConnection();
                        Common.ShowMessage("Product not found!", "back", "", true);
                    }
                    page.Replace("{$eldadex_pinfo1}", sPList);
                    // Total services for the product; "0" selects the all-zero figures below,
                    // which also keeps the rate from dividing by zero.
                    sFirstid = tDB.SingleColValue("select count(sid) from [service_list] where pid=" + productId);
                    if (sFirstid != "0")
                    {
                        // Share of the product's services whose sstatus is not 4, as a percentage
                        // with two decimals. For example, 40 services with 6 at sstatus 4 give
                        // (40-6)/40*100 = 85.00.
                        sFirstid = ((double.Parse(sFirstid) - int.Parse(tDB.SingleColValue("select count(sid) from [service_list] where pid=" + productId + " and sstatus=4"))) / double.Parse(sFirstid) * 100).ToString("0.00");
                        figures["keeprate"] = sFirstid;
                        // Counts distinct users holding any service of this product; the next two
                        // narrow that set to resellers and referrals.
                        figures["user_count"] = tDB.SingleColValue("select count(uid) from [user_list] where uid in (select uid from [service_list] where pid=" + productId + ")");
                        figures["user_reseller"] = tDB.SingleColValue("select count(uid) from [user_list] where uid in (select uid from [service_list] where pid=" + productId + ") and reseller>0");
                        figures["user_referral"] = tDB.SingleColValue("select count(uid) from [user_list] where uid in (select uid from [service_list] where pid=" + productId + ") and referral>0");
                        // oTime is still the time captured at entry here, because the monthly loop
                        // that reassigns it runs only when update is 0. The cutoffs are midnight
                        // today, the first of the month and the first of the year.
                        sFirstid = tDB.SingleColValue("select sum(amount) from [consumer_list] where pid=" + productId + " and ctime>" + Common.convertTime2Int(oTime.Date));
                        if (!Common.IsNum(sFirstid)) sFirstid = "0";
                        figures["amount_today"] = sFirstid;
                        sFirstid = tDB.SingleColValue("select sum(amount) from [consumer_list] where pid=" + productId + " and ctime> " + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy/MM/01 00:00:00"))));
                        if (!Common.IsNum(sFirstid)) sFirstid = "0";
                        figures["amount_month"] = sFirstid;
                        sFirstid = tDB.SingleColValue("select sum(amount) from [consumer_list] where pid=" + productId + " and ctime>" + Common.convertTime2Int(DateTime.Parse(oTime.ToString("yyyy/01/01 00:00:00"))));
                        if (!Common.IsNum(sFirstid)) sFirstid = "0";
                        figures["amount_year"] = sFirstid;
                        sFirstid = tDB.SingleColValue("select sum(amount) from [consumer_list] where pid=" + productId);
                        if (!Common.IsNum(sFirstid)) sFirstid = "0";
                        figures["amount"] = sFirstid;
                    }
                    else
                    {
                        // The same keys are written with "0" so the page's JSON always carries
                        // every field whether or not the product has services.
                        figures["keeprate"] = "0";
                        figures["user_count"] = "0";
                        figures["user_reseller"] = "0";
                        figures["user_referral"] = "0";
                        figures["amount_month"] = "0";
                        figures["amount_today"] = "0";
                        figures["amount_year"] = "0";
                        figures["amount"] = "0";
                    }

                    // The figures go into the page as JSON under {$eldadex_pinfo2}, alongside the
                    // product data placed in {$eldadex_pinfo1}.
                    productInfo = JSON.Serialize(figures);
                    page.Replace("{$eldadex_pinfo2}", productInfo);
                    tDB.CloseConnection();
                }
            }
            #endregion
            // For the user, finance and service kinds, the template is returned as loaded, since
            // no placeholders are replaced there.
            return page.ToString();
        }
        #endregion
    }
}
