/*
 * Answers AJAX read requests for a service and billing site, and saves short labels on service
 * rows. HandleAction reads the query string, opens one database connection and passes the values
 * to getAjax, then writes whatever string comes back to the response. getAjax turns id into a
 * number and runs p1 and p2 through Common.ConvertString. It then picks a case by action name,
 * builds a WHERE clause and runs a single select, returning JSON rows, a pipe-separated string, or
 * "" when a check fails. Many cases act only when the admin flag is on; the others limit rows to
 * the session's uid, or to users whose reseller is that uid. SaveInline handles the label edits
 * sent by POST.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using EldaDex.Net.Lib;
using System.Web;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Data.SqlClient;

namespace EldaDex.Net.Web
{
    public class Ajax
    {
        static string key = SiteHelper.enkey;
        static Encryption en = new Encryption(SiteHelper.mCode());

        /// <summary>
        /// Public entry point that only forwards the name. An empty string makes HandleAction take
        /// the action from the "dt" query value, so one endpoint serves callers that name the
        /// action either way.
        /// </summary>
        public static void Action(string action)
        {
            HandleAction(action);
        }
        private static void HandleAction(string action)
        {
            // uid is the signed-in user's id as SiteHelper.getUCS returns it. Later cases compare
            // it with owner columns as strings, so "5" and "05" would count as different users.
            string uid = SiteHelper.getUCS("uss", 1);
            NameValueCollection query = HttpContext.Current.Request.QueryString;

            bool isadmin = SiteHelper.isAdmin();
            bool isReseller = SiteHelper.isReseller();
            // The admin view is requested by the caller through a=true, and isadmin then decides
            // whether that request is honoured. A non-admin who asks for it is answered with the
            // [001] message.
            bool adminon = query["a"] == "true";
            if (adminon && !isadmin)
                Common.responseMsg("Ajax Failed[001]");

            string result = string.Empty;

            // Callers that pass "" get the action name from the "dt" query value instead.
            if (action == "")
                action = query["dt"];

            string id = query["id"];
            string p1 = query["p1"];
            string p2 = query["p2"];
            // the "sql_" form of the income count carries SQL built by the code (admin service list), never by a request
            if (p2 != null && p2.Split('_')[0] == "sql")
                p2 = "";

            // One connection serves the whole request. getAjax uses it but never opens or closes
            // it.
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            msSQL.OpenConnection(SiteHelper.connString());
            // The finally block closes the connection even when a query or a parse inside getAjax
            // throws. In that case no response message is written here.
            try
            {
                result = getAjax(action, uid, isadmin, adminon, isReseller, id, p1, p2, msSQL);
            }
            finally
            {
                msSQL.CloseConnection();
            }

            Common.responseMsg(result);
        }

        public static string getAjax(string action, string uid, bool isadmin, bool adminon,bool isReseller, string id, string p1, string p2, MsSQL msSQL)
        {
            string result = "";

            string fields = "";
            string order = "";

            // Any non-numeric id becomes "0", which the cases below read as "no id given". Some
            // cases treat "-1" or a leading minus as a mode rather than a row id.
            id = Common.IsNum(id) ? id : "0";
            // After their request values have been used, p1 and p2 are also reused as scratch
            // variables in several cases (count, income, couponcode, attachment).
            p1 = Common.ConvertString(p1);
            p2 = Common.ConvertString(p2);

            // Collects the fields of a matched coupon so couponcode can serialise them at the end.
            NameValueCollection rows = new NameValueCollection();

            switch (action)
            {
                #region count
                // Admin-only totals; each sub-case returns plain numbers rather than JSON rows.
                case "count":
                    switch (p1)
                    {
                        // Adds up fvalue over every user_field row with ftype 2 for coupon id,
                        // treating a non-numeric value as 0. For example, rows "3", "x" and "2"
                        // give "5". Because result starts at "0", a coupon with no rows returns
                        // "0".
                        case "couponcode":
                            if (adminon)
                            {
                                result = "0";
                                SqlDataReader dr = msSQL.ExecuteSqlRs("select fvalue from [user_field] where ftype=2 and fsid=" + id);
                                while (dr.Read())
                                {
                                    p1 = dr.GetString(0);
                                    if (!Common.IsNum(p1))
                                        p1 = "0";
                                    int count = int.Parse(result) + int.Parse(p1);
                                    result = count.ToString();
                                }
                                dr.Close();
                            }
                            break;
                        // Returns "count|sum of total|commision_total|commision_withdrew" for the
                        // users referred by id, for example "3|120.5|10|4".
                        case "referral":
                            if (adminon)
                            {
                                string result_temp = "0";
                                // The sum is queried only when the count is not "0". A user with
                                // no referrals therefore gets "0|0" for the first two parts.
                                result = msSQL.SingleColValue("select count(uid) from [user_list] where referral=" + id);
                                if (result != "0")
                                    result_temp = msSQL.SingleColValue("select sum(total) from [user_list] where referral=" + id);
                                result = result + "|" + result_temp;

                                // Commission totals are stored as user_field rows with ftype 0,
                                // keyed by fname. A missing or non-numeric value is reported as 0.
                                result_temp = msSQL.SingleColValue("select fvalue from [user_field] where uid=" + id + " and ftype=0 and fname='commision_total'");
                                if (!Common.IsNum(result_temp))
                                    result_temp = "0";
                                result = result + "|" + result_temp;

                                result_temp = msSQL.SingleColValue("select fvalue from [user_field] where uid=" + id + " and ftype=0 and fname='commision_withdrew'");
                                if (!Common.IsNum(result_temp))
                                    result_temp = "0";
                                result = result + "|" + result_temp;
                            }
                            break;
                        case "income":
                            if (adminon)
                            {
                                // result first holds the WHERE clause chosen by p2's first part;
                                // it is overwritten with the five totals at the end.
                                var param = p2.Split('_');
                                switch (param[0])
                                {
                                    case "service":
                                        result = "serviceid=" + id;
                                        break;
                                    // The filter is built in steps where each later rule wins. It
                                    // starts as pid=id; id "0" gives all rows ("1=1"); a negative
                                    // id gives stype, so "-3" becomes "stype=3".
                                    case "product":
                                        result = "pid=" + id;
                                        if (id == "0")
                                            result = "1=1";

                                        if (int.Parse(id) < 0)
                                            result = "stype=" + id.Substring(1);

                                        // Optional bounds are exclusive. For example, p2
                                        // "product_100_200" with id 7 gives "pid=7 and ctime>100
                                        // and ctime<200", and a non-numeric bound becomes 0.
                                        if (param.Length > 1)
                                        {
                                            if (!Common.IsNum(param[1]))
                                                param[1] = "0";
                                            result = result + " and ctime>" + param[1];
                                        }
                                        if (param.Length > 2)
                                        {
                                            if (!Common.IsNum(param[2]))
                                                param[2] = "0";
                                            result = result + " and ctime<" + param[2];
                                        }
                                        break;
                                    case "sql":
                                        // Reverses the encoding of the embedded subquery. "$"
                                        // becomes "_", which lets the text travel inside an
                                        // underscore-split p2, and the starred keywords get their
                                        // plain spelling back.
                                        result = "serviceid in (" + Common.UnConvertString(param[1]).Replace("$", "_").Replace("selec*t", "select").Replace("fro*m", "from").Replace("wher*e", "where") + ")";
                                        break;
                                }

                                // Slots are [0] gross amount, [1] net amount, [2] net for rows not
                                // started yet, [3] net for rows running now, and [4] net for ended
                                // rows. An unknown mode leaves the filter "", so every slot stays
                                // 0.
                                double[] income = { 0, 0, 0, 0, 0 };
                                if (result != "")
                                {
                                    SqlDataReader dr = msSQL.ExecuteSqlRs("select amount,stime,etime,cconfig,ctime from [consumer_list] where " + result);
                                    while (dr.Read())
                                    {
                                        double amount = dr.GetDouble(0);
                                        income[0] += amount;

                                        // p2 now holds the row's cconfig JSON, from which both
                                        // revenue shares are read.
                                        p2 = dr.GetString(3);

                                        // Only numeric shares are subtracted. For example, amount
                                        // 100 with reseller_revenue 20 and referral_revenue 5 adds
                                        // 100 to [0] and 75 to [1] and to one time bucket.
                                        p1 = JSON.GetValue(p2, "reseller_revenue");
                                        if (Common.IsNum(p1))
                                            amount = amount - double.Parse(p1);

                                        p1 = JSON.GetValue(p2, "referral_revenue");
                                        if (Common.IsNum(p1))
                                            amount = amount - double.Parse(p1);

                                        income[1] += amount;

                                        // stime and etime are integer times compared with
                                        // Common.convertTime2Int of now, which is recomputed for
                                        // each comparison. A row whose stime or etime equals that
                                        // value exactly falls in no bucket, so [2]+[3]+[4] can be
                                        // less than [1].
                                        if (dr.GetInt32(1) > Common.convertTime2Int(DateTime.Now))
                                        {
                                            income[2] += amount;
                                        }
                                        else if (dr.GetInt32(1) < Common.convertTime2Int(DateTime.Now) && dr.GetInt32(2) > Common.convertTime2Int(DateTime.Now))
                                        {
                                            income[3] += amount;
                                        }
                                        else if (dr.GetInt32(2) < Common.convertTime2Int(DateTime.Now))
                                        {
                                            income[4] += amount;
                                        }
                                    }
                                    dr.Close();
                                }
                                // Output is five values with two decimals, for example
                                // "100.00|75.00|0.00|75.00|0.00".
                                result = income[0].ToString("0.00") + "|" + income[1].ToString("0.00") + "|" + income[2].ToString("0.00") + "|" + income[3].ToString("0.00") + "|" + income[4].ToString("0.00");
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                #endregion
                #region config
                case "config":
                    if (adminon)
                    {
                        // Later rules override earlier ones. A name in p1 replaces the cid filter
                        // and fixes ctype 0; a numeric p2 sets ctype and keeps the name, so p1
                        // "site" with p2 "3" gives "cname='site' and ctype=3".
                        order = "cid=" + id;
                        if (p1 != "")
                            order = "cname='" + p1.Replace("'", "''") + "' and ctype=0";
                        if (Common.IsNum(p2))
                        {
                            order = "ctype=" + p2;
                            if (p1 != "")
                                order = "cname='" + p1.Replace("'", "''") + "' and " + order;
                        }
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select * from [sys_config] where " + order + " order by corder asc,cid asc");
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region report
                case "report":
                    if (adminon)
                    {
                        // Each filter replaces the previous one, so a numeric p2 (rtime) wins over
                        // p1 (rtype), which wins over id.
                        order = "rid=" + id;
                        if (Common.IsNum(p1))
                            order = "rtype=" + p1;
                        if (Common.IsNum(p2))
                            order = "rtime=" + p2;
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select * from [report_list] where " + order + " order by rid asc");
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region ptlist
                case "ptlist":
                    if (adminon)
                    {
                        // Admins see every column including hidden types. Everyone else gets only
                        // rows with pthidden=0; for example id 4 gives "where ptid=4 and
                        // pthidden=0".
                        fields = "id,ptid,ptname,ptename,ptorder,pthidden,ptconfig";
                        if (id != "0")
                            order = "where ptid=" + id;
                    }
                    else
                    {
                        fields = "id,ptid,ptname,ptename";
                        order = "where";
                        if (id != "0")
                            order = order + " ptid=" + id + " and";
                        order = order + " pthidden=0";
                    }
                    if (fields != "")
                    {
                        // An empty p2 sorts by ptorder; any other value sorts by ptid.
                        p2 = p2 == "" ? "ptorder asc" : "ptid asc";
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [product_type] " + order + " order by " + p2);
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region pglist
                case "pglist":
                    if (adminon)
                    {
                        // The roles of id and p1 are swapped between branches. For admins id
                        // filters pgtype and p1 filters pgid; for others id is pgid and p1 is
                        // pgtype, where "0" means no type filter.
                        fields = "pgid,pgname,pgtype,pgdes,pcount,pgorder,pgpublic";
                        if (id != "0")
                            order = "where pgtype=" + id;
                        else if (Common.IsNum(p1))
                            order = "where pgid=" + p1;
                    }
                    else
                    {
                        fields = "pgid,pgname,pgdes,pgpublic";
                        order = "where 1=1";

                        if (id != "0")
                            order = order + " and pgid=" + id;

                        if (Common.IsNum(p1) && p1 != "0")
                            order = order + " and pgtype=" + p1;
                    }
                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [product_group] " + order + " order by pgorder asc");
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region product
                case "product":
                    if (adminon)
                    {
                        fields = "pid,pgid,pname,pdes,pstock,psales,porder,phidden,pprice,pconfig,pupgrade,ptsales,pmsales,pysales,module,psconfig";
                        // id "-1" is list mode. p1 "all" lists every product, "order" gives the
                        // top 20 by a sales column, a numeric p1 picks a group type, and a numeric
                        // p2 picks one group. If none of these match, order stays "" and all
                        // products come back unsorted.
                        if (id == "-1")
                        {
                            if (p1 == "all")
                            {
                                order = "order by porder asc";
                            }
                            else if (p1 == "order")
                            {
                                fields = "top 20 pid,pname,pstock,psales,ptsales,pmsales,pysales";
                                // p2 carries "type_column". For example "3_psales" gives type 3
                                // and a descending sort on psales, restricted to groups of that
                                // type.
                                p1 = p2.Substring(0, p2.IndexOf("_"));
                                p2 = p2.Substring(p2.IndexOf("_") + 1);
                                if (Common.IsNum(p1) && p1 != "0")
                                    order = "where pgid in (select pgid from [product_group] where pgtype=" + p1 + ")";
                                // The sort column is used only when Common.CheckChar accepts it;
                                // otherwise the sort falls back to pid.
                                if (!Common.CheckChar(p2))
                                    p2 = "pid";
                                order = order + " order by " + p2 + " desc";
                            }
                            else if (Common.IsNum(p1))
                            {
                                order = "where pgid in (select pgid from [product_group] where pgtype=" + p1 + ") order by porder asc";
                            }
                            else if (Common.IsNum(p2))
                            {
                                order = "where pgid=" + p2 + " order by porder asc";
                            }
                        }
                        else
                        {
                            order = "where pid=" + id;
                        }
                    }
                    else
                    {
                        // Non-admin list mode reads group p1 (default 0) and takes an optional row
                        // limit from a numeric p2, so p2 "5" prefixes "top 5". Single mode hides
                        // out-of-stock products unless p1 is "ncstock"; for example pid 9 gives
                        // "where pid=9 and pstock<>0".
                        fields = "pid,pgid,pname,pstock,pdes,phidden,pprice,pconfig,pupgrade,psconfig";
                        if (id == "-1")
                        {
                            if (!Common.IsNum(p1))
                                p1 = "0";
                            if (Common.IsNum(p2))
                                fields = "top " + p2 + " " + fields;
                            order = "where pgid=" + p1 + " order by porder asc";
                        }
                        else
                        {
                            order = "where pid=" + id + (p1 == "ncstock" ? "" : " and pstock<>0");
                        }
                    }
                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [product_list] " + order);
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region service
                case "service":
                    if (adminon)
                    {
                        // Admins must give an id; with id "0" fields is cleared and nothing is
                        // returned. p2 "ssid" or "uid" together with a numeric stype in p1 changes
                        // what id matches; otherwise id is the sid.
                        fields = "*";
                        if (id != "0")
                        {
                            if (p2 == "ssid" && Common.IsNum(p1))
                            {
                                order = "where stype=" + p1 + " and ssid=" + id;
                            }
                            else if (p2 == "uid" && Common.IsNum(p1))
                            {
                                order = "where stype=" + p1 + " and uid=" + id + " order by sid desc";
                            }
                            else
                            {
                                order = "where sid=" + id;
                            }
                        }
                        else
                        {
                            fields = "";
                        }
                    }
                    else
                    {
                        // A non-admin with a numeric p1 gets their own services of that stype,
                        // newest first.
                        fields = "sid,uid,pid,stype,ssid,sfprice,sprice,spmothod,spcycle,ctime,stime,etime,sstatus,autorenew,sdes,sconfig,sname,checktime,strial,ssetting";
                        if (Common.IsNum(p1))
                        {
                            order = "where uid=" + uid + " and stype=" + p1 + " order by sid desc";
                        }
                        else
                        {
                            // For a single sid, the row is returned only if it belongs to uid, or
                            // the caller is an admin, or the caller is the reseller recorded on
                            // the owner's user row. When the sid does not exist, suid is null, the
                            // check is skipped, and the select simply finds no row.
                            string suid = msSQL.SingleColValue("select uid from [service_list] where sid=" + id);
                            if (suid != null)
                            {
                                if (uid != suid && isadmin == false)
                                {
                                    if (isReseller)
                                    {
                                        if (uid != msSQL.SingleColValue("select reseller from [user_list] where uid=" + suid))
                                            fields = "";
                                    }
                                    else
                                    {
                                        fields = "";
                                    }
                                }
                            }
                            order = "where sid=" + id;
                        }
                    }
                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [service_list] " + order);
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region consumer
                case "consumer":
                    if (adminon)
                    {
                        // p1 names the column to match against id and must pass Common.CheckChar,
                        // otherwise uid is used. For example p1 "serviceid" with id 12 gives
                        // "where serviceid=12 order by cid desc".
                        fields = "cid,serviceid,amount,stime,etime,cdes,cconfig,ctime";
                        if (!Common.CheckChar(p1))
                            p1 = "uid";
                        order = "where " + p1 + "=" + id + " order by cid desc";
                    }
                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [consumer_list] " + order);
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region news
                case "news":
                    // At least one filter is required or nothing is returned. A numeric p1 (ntype)
                    // replaces the id filter rather than adding to it, and non-admins see only
                    // rows with nstatus=0.
                    if (id != "0")
                        order = " and nid=" + id;
                    if (Common.IsNum(p1))
                        order = " and ntype=" + p1;
                    if (order != "")
                    {
                        order = "where 1=1" + order;
                        if (adminon)
                        {
                            fields = "*";
                        }
                        else
                        {
                            fields = "nid,ntitle,ncontent,ntime,ntype,nclick";
                            order = order + " and nstatus=0";
                        }
                        if (fields != "")
                        {
                            SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [news_list] " + order + " order by ntime desc");
                            result = JSON.SqlDataReaderToJson(dr);
                            dr.Close();
                        }
                    }
                    break;
                #endregion
                #region utype
                case "utype":
                    if (adminon)
                    {
                        fields = "utype,tname,tprice,tbalance,uttype,utconfig,utorder";
                        // p2 "uttype" with a numeric p1 lists one user-group type. id "-1" lists
                        // every group; any other id, including the default "0", selects one utype.
                        if (p2 == "uttype" && Common.IsNum(p1))
                            order = " where uttype=" + p1;
                        else if (id != "-1")
                            order = " where utype=" + id;
                    }
                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [utype_list] " + order + " order by utorder asc");
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region cglist
                case "cglist":
                    if (adminon)
                    {
                        {
                            // Lists every coupon group's id and name, for admins only.
                            SqlDataReader dr = msSQL.ExecuteSqlRs("select gid,gname from [coupon_group]");
                            result = JSON.SqlDataReaderToJson(dr);
                            dr.Close();
                        }
                    }
                    break;
                #endregion
                #region coupon
                case "coupon":
                    if (adminon)
                    {
                        // A single coupon by cid for admins; for others fields stays "" and the
                        // reply is empty.
                        fields = "*";
                        order = " where cid=" + id;
                    }
                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [coupon_code] " + order);
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region couponcode
                case "couponcode":
                    {
                        // p1 is the code, and p2 packs the context as underscore-separated parts.
                        // param[0] is the use (order, renew or upgrade), param[1] the product id,
                        // and param[2] and param[3] are compared with the coupon's cycle rules.
                        // param[4] is checked against the allowed user groups and param[5] is the
                        // amount. Every rejection returns "-1|message"; success returns "0|" plus
                        // JSON.
                        var param = p2.Split('_');

                        // Commas are stripped from the use so it can only match a whole entry.
                        // "order" matches ",order,"; "order,renew" becomes "orderrenew" and is
                        // rejected.
                        if(",order,renew,upgrade,".IndexOf("," + param[0].Replace(",", "") + ",") < 0){
                            result = "-1|Invalid coupon code";
                            return result;
                        }

                        if (!Common.IsNum(param[1]))
                            param[1] = "0";

                        // The product's psconfig is read first so its nodiscount flag can zero the
                        // discount of any coupon.
                        string psconfig = msSQL.SingleColValue("select psconfig from [product_list] where pid=" + param[1]);
                        // Only the first row with this code is read, and an unknown code leaves
                        // rows empty.
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select cid,ctype,climit,discount,edate,cdes,cconfig from [coupon_code] where code='" + p1.Replace("'", "''") + "'");
                        if (dr.Read())
                        {
                            rows["cid"] = dr.GetInt32(0) + "";
                            rows["ctype"] = dr.GetInt32(1) + "";
                            rows["climit"] = dr.GetInt32(2) + "";
                            rows["discount"] = dr.GetDouble(3) + "";
                            if (JSON.GetValue(psconfig, "nodiscount") == "1")
                                rows["discount"] = "0";
                            rows["edate"] = dr.GetDateTime(4) + "";
                            rows["cdes"] = dr.GetString(5);
                            rows["cconfig"] = dr.GetString(6);
                        }
                        dr.Close();

                        if (rows.Count < 1)
                        {
                            result = "-1|Invalid coupon code";
                            return result;
                        }

                        if (rows["ctype"] == "2")
                        {
                            if (param[2] != "1" || param[3] != "1")
                            {
                                result = "-1|The coupon code is only use for monthly payment";
                                return result;
                            }
                        }

                        // A climit of exactly "0" rejects the code; any other value passes this
                        // check.
                        if (rows["climit"] == "0")
                        {
                            result = "-1|Exceeds the limit";
                            return result;
                        }
                        if (DateTime.Now > DateTime.Parse(rows["edate"]))
                        {
                            result = "-1|The coupon code is expired";
                            return result;
                        }

                        // The cycle limit is read here but checked after the product and group
                        // lists. A non-numeric value becomes "-1", which means no limit.
                        p1 = JSON.GetValue(rows["cconfig"], "limit_cycle");
                        if (!Common.IsNum(p1))
                            p1 = "-1";

                        // A pids value of "-1" allows every product. Otherwise commas are added
                        // around the list so only whole ids match; for example pids "3,7" accepts
                        // product 7 but not 37.
                        if (JSON.GetValue(rows["cconfig"], "pids") != "-1" && ("," + JSON.GetValue(rows["cconfig"], "pids") + ",").IndexOf("," + param[1] + ",") < 0)
                        {
                            result = "-1|Current product is not allowed to use the coupon code";
                            return result;
                        }
                        if (JSON.GetValue(rows["cconfig"], "utypes") != "-1" && ("," + JSON.GetValue(rows["cconfig"], "utypes") + ",").IndexOf("," + param[4] + ",") < 0)
                        {
                            result = "-1|Your user group is not allowed to use the coupon code";
                            return result;
                        }

                        // The required cycle is appended after the message. For example
                        // limit_cycle 12 with param[3] "1" returns "...only use for 12 months
                        // payment|12".
                        if (p1 != "-1" && p1 != param[3])
                        {
                            result = "-1|The coupon code is only use for " + p1 + " months payment|" + p1;
                            return result;
                        }

                        // A missing limit_amount is set equal to the amount, so it always passes.
                        // The code is rejected only when the amount is above 0 and the limit is
                        // greater; limit 100 with amount 50 returns "...|100", and amount 0 skips
                        // the check.
                        p1 = JSON.GetValue(rows["cconfig"], "limit_amount");
                        p2 = !Common.IsNum(param[5]) ? "0" : param[5];
                        if (!Common.IsNum(p1))
                            p1 = p2;
                        if (double.Parse(p2) > 0 && double.Parse(p1) > double.Parse(p2))
                        {
                            result = "-1|The coupon code is only use for amount more than|" + p1;
                            return result;
                        }

                        // Each use needs its own flag to be exactly "1"; a missing flag rejects
                        // that use.
                        if (param[0] == "order" && JSON.GetValue(rows["cconfig"], "limit_order") != "1")
                        {
                            result = "-1|The coupon code can not be used to order new services";
                            return result;
                        }
                        if (param[0] == "renew" && JSON.GetValue(rows["cconfig"], "limit_renew") != "1")
                        {
                            result = "-1|The coupon code can not be used to renew services";
                            return result;
                        }
                        if (param[0] == "upgrade" && JSON.GetValue(rows["cconfig"], "limit_upgrade") != "1")
                        {
                            result = "-1|The coupon code can not be used to upgrade services";
                            return result;
                        }

                        p2 = JSON.GetValue(rows["cconfig"], "limit_per_user");
                        if (!Common.IsNum(p2))
                            p2 = "-1";

                        // Use per user is counted in user_field rows with ftype 2 and fsid set to
                        // the coupon id, the same rows the couponcode count adds up. A limit of 1
                        // with a stored count of "1" is rejected because 1<=1.
                        if (p2 != "-1")
                        {
                            p1 = msSQL.SingleColValue("select fvalue from [user_field] where uid=" + uid + " and ftype=2 and fsid=" + rows["cid"]);
                            if (!Common.IsNum(p1))
                                p1 = "0";

                            if (int.Parse(p2) <= int.Parse(p1))
                            {
                                result = "-1|Exceeds the per user limit|" + p2;
                                return result;
                            }
                        }

                        // The expiry and config are removed so the reply carries only cid, ctype,
                        // climit, discount and cdes.
                        rows.Remove("edate");
                        rows.Remove("cconfig");

                        result = "0|"+JSON.Serialize(rows);
                    }
                    break;
                #endregion
                #region gift_card
                case "gift_card":
                    // fields is always "*" here. Admins look up one card by gid; others get their
                    // own cards, newest first.
                    fields = "*";
                    if (adminon)
                        order = "where gid=" + id;
                    else
                        order = "where guid=" + uid + " order by gid desc";
                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [gift_card] " + order);
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region attachment
                case "attachment":
                    if (id != "0" && p1 == "")
                    {
                        order = "where aid=" + id;
                    }
                    else if (id == "0" || !Common.IsNum(p1))
                    {
                        result = "";
                        return result;
                    }
                    else
                    {
                        order = "where atype=" + p1 + " and asid=" + id;
                    }
                    if (adminon)
                    {
                        fields = "*";
                    }
                    else
                    {
                        // Non-admins get fewer columns, and access depends on the first matching
                        // row's atype and asid. When no row matches, id stays "0" and p1 keeps its
                        // request value.
                        fields = "aid,atype,asid,aname,atime,extfield1,extfield2,extfield3";
                        id = "0";
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select top 1 atype,asid from [attachment_list] " + order);
                        if (dr.Read())
                        {
                            p1 = dr.GetInt32(0) + "";
                            id = dr.GetInt32(1) + "";
                        }
                        dr.Close();

                        // Only atype 1 is readable, and only when the ticket whose tid equals asid
                        // belongs to uid; every other type clears fields.
                        switch (p1)
                        {
                            case "1":
                                if(uid!=msSQL.SingleColValue("select uid from [ticket_list] where tid="+id))
                                    fields="";
                                break;
                            default:
                                fields = "";
                                break;
                        }
                    }
                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [attachment_list] " + order);
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region user
                case "user":
                    if (adminon)
                    {
                        // Admins get extra columns (apikey, cvdate, rvcount, dvcount) for any uid
                        // given in id.
                        fields = "uid,uname,name,umail,vcount,balance,total,currency,utype,tel,qq,logintime,regtime,referral,udes,apikey,cvdate,rvcount,dvcount,reseller,uconfig,sutype,reg_ip,login_ip,ustatus,extfield1,extfield2,extfield3,extfield4,extfield5,extfield6,extfield7,extfield8,extfield9,extfield10";
                        order = "where uid=" + id;
                    }
                    else
                    {
                        fields = "uid,uname,name,umail,vcount,balance,total,currency,utype,tel,qq,logintime,regtime,referral,udes,reseller,uconfig,sutype,reg_ip,login_ip,ustatus,extfield1,extfield2,extfield3,extfield4,extfield5,extfield6,extfield7,extfield8,extfield9,extfield10";
                        // Non-admins read their own row. With p2 "reseller" they can read user id
                        // instead, but only when that user's reseller is uid.
                        order = "where uid=" + uid;
                        if (p2 == "reseller")
                        {
                            order = "where uid=" + id + " and reseller=" + uid;
                        }
                    }
                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [user_list] " + order);
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region user_field
                case "user_field":
                    if (adminon)
                    {
                        // Admin filters: id picks fid, p1 is ftype (default 0), and a non-zero
                        // numeric p2 restricts fsid.
                        fields = "*";
                        order = "where 1=1";
                        if (id != "0")
                            order = "where fid=" + id;
                        if (!Common.IsNum(p1))
                            p1 = "0";
                        order = order + " and ftype=" + p1;
                        if (Common.IsNum(p2) && p2 != "0")
                            order = order + " and fsid=" + p2;
                    }
                    else
                    {
                        fields = "fid,ftype,fname,fvalue";
                        if (!Common.IsNum(p1))
                            p1 = "0";
                        // For non-admins a negative id selects by fid, so "-15" gives "where
                        // fid=15 and ftype=0". A positive id filters fsid, and "0" filters the
                        // caller's own uid. A non-empty p2 adds an fname match.
                        order = "ftype=" + p1;
                        if (id != "0")
                        {
                            if (double.Parse(id) < 0)
                                order = "where fid=" + id.Substring(1) + " and " + order;
                            else
                                order = "where " + order + " and fsid=" + id;
                        }
                        else
                            order = "where uid=" + uid + " and " + order;
                        if (p2 != "")
                            order = order + " and fname='" + p2.Replace("'", "''") + "'";

                        order = order + " order by fid asc";

                        // The owner is taken from the uid of the first matching row. The same rule
                        // as service applies: own rows, admin, or reseller of the owner; otherwise
                        // fields is cleared.
                        string fuid = msSQL.SingleColValue("select uid from [user_field] " + order);
                        if (fuid != null && uid != fuid && isadmin == false)
                        {
                            if (isReseller)
                            {
                                if (uid != msSQL.SingleColValue("select reseller from [user_list] where uid=" + fuid))
                                    fields = "";
                            }
                            else
                            {
                                fields = "";
                            }
                        }
                    }
                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [user_field] " + order);
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                #region reseller_config
                case "reseller_config":
                    fields = "rcid,uid,rctype,rcname,rcvalue,rcstatus";
                    // A non-admin must give at least one filter, and the rows are always limited
                    // to their own uid. For example p1 "2" gives "where uid=5 and rctype=2". For
                    // admins order stays "", so every row is returned.
                    if (!adminon)
                    {
                        if (id != "0")
                            order = order + " and rcid=" + id;
                        if (Common.IsNum(p1))
                            order = order + " and rctype=" + p1;
                        if (p2 != "")
                            order = order + " and rcname='" + p2.Replace("'", "''") + "'";
                        if (order != "")
                            order = "where uid=" + uid + order;
                        else
                            fields = "";
                    }

                    if (fields != "")
                    {
                        SqlDataReader dr = msSQL.ExecuteSqlRs("select " + fields + " from [reseller_config] " + order);
                        result = JSON.SqlDataReaderToJson(dr);
                        dr.Close();
                    }
                    break;
                #endregion
                default:
                    break;
            }
           

            // With rt=json an empty result becomes a one-element array with isEmpty, so JSON
            // callers always get an array. Results returned early never reach this line.
            if (result == "" && HttpContext.Current.Request.QueryString["rt"] == "json")
                result = "[{\"isEmpty\":\"true\"}]";

            return result;
        }

        /**************************
         * Inline Qucick Edit
         * **************************/
        public static void inlineSave()
        {
            SaveInline();
        }

        private static void SaveInline()
        {
            string uid = SiteHelper.getUCS("uss", 1);
            bool isadmin = SiteHelper.isAdmin();
            NameValueCollection form = HttpContext.Current.Request.Form;

            // The id is normalised through int.Parse, so "007" is stored as "7". A non-numeric id
            // stays "0" and no update runs.
            string id = Common.IsNum(form["id"]) ? int.Parse(form["id"]).ToString() : "0";
            string name = Common.ConvertString(form["name"]);
            string value = Common.ConvertString(form["value"]);

            // The reply is "0" on every path that reaches the end, whether or not a row changed.
            string result = "0";
            if (id != "0")
            {
                MsSQL msSQL = new MsSQL(SiteHelper.mCode());
                msSQL.OpenConnection(SiteHelper.connString());

                switch (name)
                {
                    case "slabel":
                        // Editing slabel needs the admin flag plus xAdmin.checkAdmin for
                        // "mservice"; otherwise SiteHelper.responseMsg sends the privilege
                        // message. The value is cut to 50 characters.
                        if (!isadmin || !xAdmin.checkAdmin(msSQL, false, "mservice", uid))
                            SiteHelper.responseMsg("No administrative privileges", true, msSQL);
                        if(value.Length>50)
                            value = value.Substring(0, 50);
                        msSQL.ExecuteSql("update [service_list] set slabel='" + value.Replace("'", "''") + "' where sid=" + id);
                        break;
                    case "sulabel":
                        // sulabel accepts up to 255 characters. For non-admins the update also
                        // requires uid to match, so an unmatched sid or another user's service
                        // changes nothing.
                        if (value.Length > 255)
                            value = value.Substring(0, 255);
                        msSQL.ExecuteSql("update [service_list] set sulabel='" + value.Replace("'", "''") + "' where sid=" + id + (isadmin?"":" and uid=" + uid));
                        break;
                }

                msSQL.CloseConnection();
            }

            Common.responseMsg(result);
        }

    }
}
