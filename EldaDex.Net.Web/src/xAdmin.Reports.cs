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
        /// Dispatches on "r" (user, finance, service, product) and "update". Every branch except
        /// product answers through Common.responseMsg, and the template then comes back with no
        /// placeholders filled.
        /// </summary>
        private static string BuildAdminReport(string action, NameValueCollection query, NameValueCollection form)
        {
            string report = query["r"];
            string update = query["update"] == null ? "" : query["update"];
            // The template is picked by the action joined to the report name.
            StringBuilder page = new StringBuilder(SiteHelper.readTP("admin_finance", action + "_" + report));
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            // These two also serve as scratch values for rids and sums in the other branches.
            string firstId = "0", nextId = "0";
            string sum;
            DateTime time = DateTime.Now;
            Hashtable figures = new Hashtable();
            #region "User"
            if (report == "user")
            {
                if (update != "")
                {
                    msSQL.OpenConnection(SiteHelper.connString());
                    string rid;
                    if (update == "1")
                    {
                        // update=1 drops every user snapshot, the monthly rows included, so the
                        // loop below rebuilds the whole nineteen-month history. Other values reuse
                        // the live row, which has rtime 0.
                        msSQL.ExecuteSql("delete from [report_list] where rtype=1");
                        rid = null;
                    }
                    else
                    {
                        rid = msSQL.SingleColValue("select top 1 rid from [report_list] where rtype=1 and rtime=0");
                    }
                    figures["count"] = msSQL.SingleColValue("select count(uid) from [user_list]");
                    figures["amount"] = msSQL.SingleColValue("select sum(total) from [user_list]");
                    figures["active_count"] = msSQL.SingleColValue("select count(uid) from [user_list] where vcount>0");

                    figures["reseller_count"] = msSQL.SingleColValue("select count(uid) from [user_list] where reseller>0");
                    figures["referral_count"] = msSQL.SingleColValue("select count(uid) from [user_list] where referral>0");

                    figures["today_reg"] = msSQL.SingleColValue("select count(uid) from [user_list] where regtime>'" + time.ToString("yyyy-MM-dd 00:00:00") + "'");
                    figures["today_login"] = msSQL.SingleColValue("select count(uid) from [user_list] where logintime>'" + time.ToString("yyyy-MM-dd 00:00:00") + "'");
                    figures["update"] = time.ToString("yyyy-MM-dd HH:mm:ss");
                    // The rtime 0 row holds the live totals. Monthly rows use yyyyMM as rtime.
                    if (rid == null)
                        msSQL.ExecuteSql("insert into [report_list] (rtype,rtime,rconfig) values (1,0,'" + JSON.Serialize(figures) + "')");
                    else
                        msSQL.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + rid);


                    // Nineteen months, from eighteen months back through the current one. Months
                    // up to two back that already have a row are kept as stored. The previous and
                    // current month are always recomputed because their figures can still change.
                    for (int i = -18; i < 1; i++)
                    {
                        time = DateTime.Now.AddMonths(i);
                        rid = msSQL.SingleColValue("select rid from [report_list] where rtype=1 and rtime=" + time.ToString("yyyyMM"));
                        if (rid != null && i <= -2)
                            continue;
                        // Month window by uid: take the lowest and highest uid registered in the
                        // month, then widen by one on each side so the strict "uid>first and
                        // uid<next" filters below include both ends. For example, uids 120 to 185
                        // give firstId 119 and nextId 186. All later counts for the month depend
                        // on uids rising with registration time.
                        using (SqlDataReader reader = msSQL.ExecuteSqlRs("select min(uid),max(uid) from [user_list] where regtime>'" + time.ToString("yyyy-MM-1 00:00:00") + "' and regtime<'" + time.AddMonths(1).ToString("yyyy-MM-1 00:00:00") + "'"))
                        {
                            if (reader.Read())
                            {
                                // No user registered in this month, so no snapshot row is written
                                // or refreshed for it.
                                if (reader.IsDBNull(0))
                                {
                                    reader.Close(); continue;
                                }
                                firstId = (reader.GetInt32(0) - 1).ToString();
                                nextId = (reader.GetInt32(1) + 1).ToString();
                            }
                        }

                        figures = new Hashtable();
                        // Running total up to the end of the month: every uid below the month's
                        // upper bound, not just that month's registrations.
                        figures["count"] = msSQL.SingleColValue("select count(uid) from [user_list] where uid<" + nextId);
                        figures["active_count"] = msSQL.SingleColValue("select count(uid) from [user_list]  where uid<" + nextId + " and vcount>0");

                        figures["month_count"] = msSQL.SingleColValue("select count(uid) from [user_list] where uid>" + firstId + " and uid<" + nextId);
                        figures["month_active_count"] = msSQL.SingleColValue("select count(uid) from [user_list]  where uid>" + firstId + " and uid<" + nextId + " and vcount>0");
                        sum = msSQL.SingleColValue("select sum(total) from [user_list] where uid>" + firstId + " and uid<" + nextId);
                        // A sum over no rows comes back non-numeric and is stored as "0". The
                        // counts always return a number.
                        if (!Common.IsNum(sum)) sum = "0";
                        figures["month_amount"] = sum;

                        figures["reseller_count"] = msSQL.SingleColValue("select count(uid) from [user_list] where uid>" + firstId + " and uid<" + nextId + " and reseller>0");
                        figures["reseller_active_count"] = msSQL.SingleColValue("select count(uid) from [user_list] where uid>" + firstId + " and uid<" + nextId + " and vcount>0 and reseller>0");
                        sum = msSQL.SingleColValue("select sum(total) from [user_list] where uid>" + firstId + " and uid<" + nextId + " and reseller>0");
                        if (!Common.IsNum(sum)) sum = "0";
                        figures["reseller_amount"] = sum;

                        figures["referral_count"] = msSQL.SingleColValue("select count(uid) from [user_list] where uid>" + firstId + " and uid<" + nextId + " and referral>0");
                        figures["referral_active_count"] = msSQL.SingleColValue("select count(uid) from [user_list] where uid>" + firstId + " and uid<" + nextId + " and vcount>0 and referral>0");
                        sum = msSQL.SingleColValue("select sum(total) from [user_list] where uid>" + firstId + " and uid<" + nextId + " and referral>0");
                        if (!Common.IsNum(sum)) sum = "0";
                        figures["referral_amount"] = sum;

                        figures["month"] = time.ToString("yyyy-MM");
                        if (rid == null)
                            msSQL.ExecuteSql("insert into [report_list] (rtype,rtime,rconfig) values (1," + time.ToString("yyyyMM") + ",'" + JSON.Serialize(figures) + "')");
                        else
                            msSQL.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + rid);

                    }

                    msSQL.CloseConnection();
                    Common.responseMsg("0");
                }
            }
            #endregion
            #region "Finance"
            else if (report == "finance")
            {
                string idList = string.Empty;
                msSQL.OpenConnection(SiteHelper.connString());
                // update=0 only returns the live figures as JSON and stores nothing. update=2
                // first clears all finance snapshots. Any other value closes the connection
                // again and returns the template.
                if (update == "0")
                {
                    sum = msSQL.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + time.ToString("yyyy/MM/dd 00:00:00") + "' and ptype in (5,6,7)");
                    if (!Common.IsNum(sum)) sum = "0";
                    figures["prepaid_today"] = sum;
                    sum = msSQL.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + time.ToString("yyyy/MM/01 00:00:00") + "' and ptype in (5,6,7)");
                    if (!Common.IsNum(sum)) sum = "0";
                    figures["prepaid_month"] = sum;
                    sum = msSQL.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + time.ToString("yyyy/01/01 00:00:00") + "' and ptype in (5,6,7)");
                    if (!Common.IsNum(sum)) sum = "0";
                    figures["prepaid_year"] = sum;
                    // Income ranges are passed as integer times, from the start of the day or
                    // month up to the start of the next one. Re-parsing the formatted text drops
                    // the time of day.
                    figures["income_today"] = Ajax.getAjax("count", "0", true, true, false, "0", "income", "product_" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy-MM-dd 00:00:00"))).ToString() + "_" + Common.convertTime2Int(DateTime.Parse(time.AddDays(1).ToString("yyyy-MM-dd 00:00:00"))).ToString(), msSQL);
                    figures["income_month"] = Ajax.getAjax("count", "0", true, true, false, "0", "income", "product_" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy-MM-01 00:00:00"))).ToString() + "_" + Common.convertTime2Int(DateTime.Parse(time.AddMonths(1).ToString("yyyy-MM-01 00:00:00"))).ToString(), msSQL);
                    msSQL.CloseConnection();
                    Common.responseMsg(JSON.Serialize(figures));
                }
                else if (update == "1" || update == "2")
                {
                    int i;
                    if (update == "2")
                        msSQL.ExecuteSql("delete from [report_list] where rtype=2");
                    using (SqlDataReader reader = msSQL.ExecuteSqlRs("select cid from [sys_config] where ctype=1"))
                    {
                        // A leading "0" is added before the config class ids. The prepaid loop
                        // below starts at index 0, so it also stores a prepaid_0 entry for pmid=0.
                        idList = "0";
                        while (reader.Read())
                        {
                            idList += "," + reader.GetInt32(0).ToString();
                        }
                    }
                    string[] paymentModuleIds = idList.Split(',');
                    using (SqlDataReader reader = msSQL.ExecuteSqlRs("select ptid from [product_type] order by ptorder asc"))
                    {
                        idList = "0";
                        while (reader.Read())
                        {
                            idList += "," + reader.GetInt32(0).ToString();
                        }
                    }
                    string[] typeIds = idList.Split(',');
                    for (i = -18; i < 1; i++)
                    {
                        time = DateTime.Now.AddMonths(i);
                        nextId = msSQL.SingleColValue("select rid from [report_list] where rtype=2 and rtime=" + time.ToString("yyyyMM"));
                        if (nextId != null && i <= -2)
                            continue;
                        figures = new Hashtable();
                        // Prepayments are ptype 5, 6 and 7 with pstatus above zero, counted for
                        // the month from its first day up to the first day of the next month. Type
                        // 5 is stored as prepaid_manual and type 7 as prepaid_card. Type 6 is
                        // split by pmid in the loop below.
                        firstId = msSQL.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + time.ToString("yyyy/MM/01 00:00:00") + "' and ptime<'" + time.AddMonths(1).ToString("yyyy/MM/01 00:00:00") + "' and ptype in (5,6,7)");
                        if (!Common.IsNum(firstId)) firstId = "0";
                        figures["prepaid"] = firstId;
                        firstId = msSQL.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + time.ToString("yyyy/MM/01 00:00:00") + "' and ptime<'" + time.AddMonths(1).ToString("yyyy/MM/01 00:00:00") + "' and ptype=5");
                        if (!Common.IsNum(firstId)) firstId = "0";
                        figures["prepaid_manual"] = firstId;
                        firstId = msSQL.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + time.ToString("yyyy/MM/01 00:00:00") + "' and ptime<'" + time.AddMonths(1).ToString("yyyy/MM/01 00:00:00") + "' and ptype=7");
                        if (!Common.IsNum(firstId)) firstId = "0";
                        figures["prepaid_card"] = firstId;

                        for (int p = 0; p < paymentModuleIds.Length; p++)
                        {
                            firstId = msSQL.SingleColValue("select sum(amount) from [pay_list] where pstatus>0 and ptime>'" + time.ToString("yyyy/MM/01 00:00:00") + "' and ptime<'" + time.AddMonths(1).ToString("yyyy/MM/01 00:00:00") + "' and ptype=6 and pmid=" + paymentModuleIds[p]);
                            if (!Common.IsNum(firstId)) firstId = "0";
                            figures["prepaid_" + paymentModuleIds[p]] = firstId;
                        }
                        figures["income"] = Ajax.getAjax("count", "0", true, true, false, "0", "income", "product_" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy-MM-01 00:00:00"))).ToString() + "_" + Common.convertTime2Int(DateTime.Parse(time.AddMonths(1).ToString("yyyy-MM-01 00:00:00"))).ToString(), msSQL);
                        // Starts at 1 to skip the leading "0". The total across all types is
                        // already stored as "income" above.
                        for (int t = 1; t < typeIds.Length; t++)
                        {
                            // The type id is passed with a leading minus, while the product branch
                            // passes a plain product id in the same position.
                            figures["income_" + typeIds[t]] = Ajax.getAjax("count", "0", true, true, false, "-" + typeIds[t], "income", "product_" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy-MM-01 00:00:00"))).ToString() + "_" + Common.convertTime2Int(DateTime.Parse(time.AddMonths(1).ToString("yyyy-MM-01 00:00:00"))).ToString(), msSQL);
                        }
                        figures["month"] = time.ToString("yyyy-MM");
                        if (nextId == null)
                            msSQL.ExecuteSql("insert into [report_list] (rtype,rtime,rconfig) values (2," + time.ToString("yyyyMM") + ",'" + JSON.Serialize(figures) + "')");
                        else
                            msSQL.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + nextId);
                    }
                    msSQL.CloseConnection();
                    Common.responseMsg("0");
                }
                msSQL.CloseConnection();
            }
            #endregion
            #region "Service"
            else if (report == "service")
            {
                // Any update value other than 3 or 4 still opens the connection and answers "0"
                // without writing anything.
                if (update != "")
                {
                    msSQL.OpenConnection(SiteHelper.connString());
                    string idList;
                    string[] typeIds;
                    // Types are listed by ptid here, while the finance branch lists them by
                    // ptorder.
                    using (SqlDataReader reader = msSQL.ExecuteSqlRs("select ptid from [product_type] order by ptid asc"))
                    {
                        idList = "0";
                        while (reader.Read())
                        {
                            idList += "," + reader.GetInt32(0).ToString();
                        }
                    }
                    typeIds = idList.Split(',');
                    if (update == "3")
                    {
                        for (int i = 0; i < typeIds.Length; i++)
                        {
                            figures = new Hashtable();
                            firstId = msSQL.SingleColValue("select top 1 rid from [report_list] where rtype=3 and rsubtype=" + typeIds[i] + " order by rid asc");
                            if (i == 0)
                                figures["update"] = time.ToString("yyyy-MM-dd HH:mm:ss");
                            // Index 0 is the leading "0" entry: it counts across all service types
                            // and is stored with rsubtype 0. Only this overall row carries the
                            // update time.
                            figures["count"] = msSQL.SingleColValue("select count(sid) from [service_list] " + (i > 0 ? "where stype=" + typeIds[i] : ""));
                            figures["count_0"] = msSQL.SingleColValue("select count(sid) from [service_list] where " + (i > 0 ? "stype=" + typeIds[i] + " and " : "") + "sstatus=0");
                            figures["count_3"] = msSQL.SingleColValue("select count(sid) from [service_list] where " + (i > 0 ? "stype=" + typeIds[i] + " and " : "") + "sstatus=3");
                            figures["count_4"] = msSQL.SingleColValue("select count(sid) from [service_list] where " + (i > 0 ? "stype=" + typeIds[i] + " and " : "") + "sstatus=4");
                            if (firstId == null)
                                msSQL.ExecuteSql("insert into [report_list] (rtype,rsubtype,rconfig) values (3," + typeIds[i] + ",'" + JSON.Serialize(figures) + "')");
                            else
                                msSQL.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + firstId);
                        }
                    }
                    else if (update == "4")
                    {
                        // The per-product day, month and year sales columns are rebuilt from
                        // service creation times first, because the summary sums read right below
                        // are taken from these columns.
                        msSQL.ExecuteSql("update [product_list] set ptsales=(select count(sid) from [service_list] where [service_list].pid=[product_list].pid and ctime>" + Common.convertTime2Int(time.Date) + ");update [product_list] set pmsales=(select count(sid) from [service_list] where [service_list].pid=[product_list].pid and ctime>" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy/MM/01 00:00:00"))) + ");update [product_list] set pysales=(select count(sid) from [service_list] where [service_list].pid=[product_list].pid and ctime>" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy/01/01 00:00:00"))) + ");");
                        string rid = msSQL.SingleColValue("select top 1 rid from [report_list] where rtype=4 and rsubtype=0 order by rid asc");
                        figures["update"] = time.ToString("yyyy-MM-dd HH:mm:ss");
                        figures["count"] = msSQL.SingleColValue("select count(pid) from [product_list]");
                        figures["sales"] = msSQL.SingleColValue("select sum(psales) from [product_list]");
                        figures["today_sales"] = msSQL.SingleColValue("select sum(ptsales) from [product_list]");
                        figures["today_amount"] = msSQL.SingleColValue("select sum(amount) from [consumer_list] where ctime>" + Common.convertTime2Int(time.Date));
                        figures["month_sales"] = msSQL.SingleColValue("select sum(pmsales) from [product_list]");
                        figures["month_amount"] = msSQL.SingleColValue("select sum(amount) from [consumer_list] where ctime>" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy/MM/01 00:00:00"))));
                        figures["year_sales"] = msSQL.SingleColValue("select sum(pysales) from [product_list]");
                        figures["year_amount"] = msSQL.SingleColValue("select sum(amount) from [consumer_list] where ctime>" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy/01/01 00:00:00"))));
                        if (rid == null)
                            msSQL.ExecuteSql("insert into [report_list] (rtype,rsubtype,rconfig) values (4,0,'" + JSON.Serialize(figures) + "')");
                        else
                            msSQL.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + rid);
                        // Row 4/0 above holds the totals over all products. Per-type rows start at
                        // index 1 to skip the leading "0". Sales are matched through
                        // product_group.pgtype, while amounts use consumer_list.stype.
                        for (int i = 1; i < typeIds.Length; i++)
                        {
                            figures = new Hashtable();
                            rid = msSQL.SingleColValue("select top 1 rid from [report_list] where rtype=4 and rsubtype=" + typeIds[i] + " order by rid asc");
                            figures["count"] = msSQL.SingleColValue("select count(pid) from [product_list] where pgid in (select pgid from [product_group] where pgtype=" + typeIds[i] + ")");
                            figures["sales"] = msSQL.SingleColValue("select sum(psales) from [product_list] where pgid in (select pgid from [product_group] where pgtype=" + typeIds[i] + ")");
                            figures["today_sales"] = msSQL.SingleColValue("select sum(ptsales) from [product_list] where pgid in (select pgid from [product_group] where pgtype=" + typeIds[i] + ")");
                            figures["today_amount"] = msSQL.SingleColValue("select sum(amount) from [consumer_list] where stype=" + typeIds[i] + " and ctime>" + Common.convertTime2Int(time.Date));
                            figures["month_sales"] = msSQL.SingleColValue("select sum(pmsales) from [product_list] where pgid in (select pgid from [product_group] where pgtype=" + typeIds[i] + ")");
                            figures["month_amount"] = msSQL.SingleColValue("select sum(amount) from [consumer_list] where stype=" + typeIds[i] + " and ctime>" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy/MM/01 00:00:00"))));
                            figures["year_sales"] = msSQL.SingleColValue("select sum(pysales) from [product_list] where pgid in (select pgid from [product_group] where pgtype=" + typeIds[i] + ")");
                            figures["year_amount"] = msSQL.SingleColValue("select sum(amount) from [consumer_list] where stype=" + typeIds[i] + " and ctime>" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy/01/01 00:00:00"))));
                            if (rid == null)
                                msSQL.ExecuteSql("insert into [report_list] (rtype,rsubtype,rconfig) values (4," + typeIds[i] + ",'" + JSON.Serialize(figures) + "')");
                            else
                                msSQL.ExecuteSql("update [report_list] set rconfig='" + JSON.Serialize(figures) + "' where rid=" + rid);
                        }
                    }
                    msSQL.CloseConnection();
                    Common.responseMsg("0");
                }
            }
            #endregion
            #region "Product"
            else if (report == "product")
            {
                // Only a numeric id is kept, re-rendered through int.Parse. Anything else becomes
                // "0".
                string productId = query["id"] != null && Common.IsNum(query["id"]) ? int.Parse(query["id"]).ToString() : "0";
                string idList = string.Empty;
                string productInfo = string.Empty;
                msSQL.OpenConnection(SiteHelper.connString());
                if (update == "0")
                {
                    // Twelve months, from the current one back to eleven months ago.
                    for (int i = 0; i < 12; i++)
                    {
                        time = DateTime.Now.AddMonths(-i);
                        firstId = Ajax.getAjax("count", "0", true, true, false, productId, "income", "product_" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy-MM-01 00:00:00"))).ToString() + "_" + Common.convertTime2Int(DateTime.Parse(time.AddMonths(1).ToString("yyyy-MM-01 00:00:00"))).ToString(), msSQL);
                        // A result without '|' is replaced by five zero fields, so every month
                        // entry has the same number of fields for the page.
                        if (firstId.IndexOf("|") < 0)
                            firstId = "0|0|0|0|0";
                        firstId = msSQL.SingleColValue("select count(sid) from [service_list] where pid=" + productId + " and ctime>" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy-MM-01 00:00:00"))) + " and ctime<" + Common.convertTime2Int(DateTime.Parse(time.AddMonths(1).ToString("yyyy-MM-01 00:00:00")))) + "|" + firstId;
                        // Each entry is ";yyyy-MM|service count|income fields", newest month
                        // first. The list therefore starts with ';'.
                        idList += ";" + time.ToString("yyyy-MM") + "|" + firstId;
                    }
                    msSQL.CloseConnection();
                    Common.responseMsg(idList);
                }
                else
                {
                    idList = Ajax.getAjax("product", "0", true, true, false, productId, "", "", msSQL);
                    // An empty result means no product with this id.
                    if (idList == "")
                    {
                        msSQL.CloseConnection();
                        Common.ShowMessage("Product not found!", "back", "", true);
                    }
                    page.Replace("{$eldadex_pinfo1}", idList);
                    firstId = msSQL.SingleColValue("select count(sid) from [service_list] where pid=" + productId);
                    // The string "0" means the product has no services. The fixed zeros below keep
                    // the same keys for the template.
                    if (firstId != "0")
                    {
                        // Keep rate is the share of the product's services not in sstatus 4, as a
                        // percentage with two decimals. For example, 40 services with 6 in status
                        // 4 give (40-6)/40*100 = 85.00. The check above keeps the total from being
                        // zero here.
                        firstId = ((double.Parse(firstId) - int.Parse(msSQL.SingleColValue("select count(sid) from [service_list] where pid=" + productId + " and sstatus=4"))) / double.Parse(firstId) * 100).ToString("0.00");
                        figures["keeprate"] = firstId;
                        figures["user_count"] = msSQL.SingleColValue("select count(uid) from [user_list] where uid in (select uid from [service_list] where pid=" + productId + ")");
                        figures["user_reseller"] = msSQL.SingleColValue("select count(uid) from [user_list] where uid in (select uid from [service_list] where pid=" + productId + ") and reseller>0");
                        figures["user_referral"] = msSQL.SingleColValue("select count(uid) from [user_list] where uid in (select uid from [service_list] where pid=" + productId + ") and referral>0");
                        // time is still the request time in this branch, since only the update=0
                        // branch moves it back by months.
                        firstId = msSQL.SingleColValue("select sum(amount) from [consumer_list] where pid=" + productId + " and ctime>" + Common.convertTime2Int(time.Date));
                        if (!Common.IsNum(firstId)) firstId = "0";
                        figures["amount_today"] = firstId;
                        firstId = msSQL.SingleColValue("select sum(amount) from [consumer_list] where pid=" + productId + " and ctime> " + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy/MM/01 00:00:00"))));
                        if (!Common.IsNum(firstId)) firstId = "0";
                        figures["amount_month"] = firstId;
                        firstId = msSQL.SingleColValue("select sum(amount) from [consumer_list] where pid=" + productId + " and ctime>" + Common.convertTime2Int(DateTime.Parse(time.ToString("yyyy/01/01 00:00:00"))));
                        if (!Common.IsNum(firstId)) firstId = "0";
                        figures["amount_year"] = firstId;
                        firstId = msSQL.SingleColValue("select sum(amount) from [consumer_list] where pid=" + productId);
                        if (!Common.IsNum(firstId)) firstId = "0";
                        figures["amount"] = firstId;
                    }
                    else
                    {
                        figures["keeprate"] = "0";
                        figures["user_count"] = "0";
                        figures["user_reseller"] = "0";
                        figures["user_referral"] = "0";
                        figures["amount_month"] = "0";
                        figures["amount_today"] = "0";
                        figures["amount_year"] = "0";
                        figures["amount"] = "0";
                    }

                    productInfo = JSON.Serialize(figures);
                    page.Replace("{$eldadex_pinfo2}", productInfo);
                    msSQL.CloseConnection();
                }
            }
            #endregion
            return page.ToString();
        }
        #endregion
    }
}
