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
        private static string BuildLogListPage(string type, NameValueCollection pagedata, NameValueCollection postdata)
        {
            StringBuilder htmlstr = new StringBuilder(SiteHelper.readTP("admin_system", type));
            MsSQL db = new MsSQL(SiteHelper.mCode());
            string atype;
            if (pagedata["at"] == "del")
            {
                atype = Common.IsNum(pagedata["id"]) ? int.Parse(pagedata["id"]).ToString() : "0";
                db.OpenConnection(SiteHelper.connString());
                if (atype != "0")
                {
                    db.ExecuteSql("delete from [log_list] where lid=" + atype);
                }
                db.CloseConnection();
                Common.responseMsg("0");
            }

            StringBuilder html_view = new StringBuilder();

            int i_page = Common.IsNum(pagedata["page"]) ? int.Parse(pagedata["page"]) : 1;
            string strwhere = "1=1";
            int pagecount = 1;
            string uid = Common.IsNum(pagedata["uid"]) ? int.Parse(pagedata["uid"]).ToString() : "0";
            string vid = Common.IsNum(pagedata["vid"]) ? int.Parse(pagedata["vid"]).ToString() : "0";
            string lstatus = Common.IsNum(pagedata["lstatus"]) ? int.Parse(pagedata["lstatus"]).ToString() : "0";
            string keyword = Common.ConvertString(pagedata["kw"]);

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
            int tcount = int.Parse(db.SingleColValue("select count(lid) from [log_list] where " + strwhere));
            if (tcount > 0)
            {
                int pagesize = 10;
                if (tcount > pagesize)
                    pagecount = (tcount + pagesize - 1) / pagesize;
                if (i_page < 1)
                    i_page = 1;
                else if (i_page > pagecount)
                    i_page = pagecount;

                SqlDataReader odr = db.ExecuteSqlRs(pagesize, i_page, "lid,uid,vid,ldes,lstatus,ltime", "log_list", strwhere, "lid", "desc");

                while (odr.Read())
                {
                    atype = odr.GetInt32(0).ToString();
                    html_view.Append("<tr id=\"tr" + atype + "\"><td class=\"ct\" name=\"id\">" + atype + "</td><td class=\"ct\" name=\"uid\">" + odr.GetInt32(1).ToString() + "</td><td class=\"ct\" name=\"vid\">" + odr.GetInt32(2).ToString() + "</td><td class=\"ct\" name=\"des\">" + odr.GetString(3) + "</td><td class=\"ct\" name=\"status\">" + odr.GetInt32(4).ToString() + "</td><td>" + odr.GetDateTime(5).ToString("yyyy-MM-dd HH:mm") + "</td><td class=\"ct\" name=\"mbtn\"></td></tr>");
                }

                odr.Close();
            }
            db.CloseConnection();

            htmlstr.Replace("{$eldadex_list}", html_view.ToString())
                .Replace("{$eldadex_tc}", tcount.ToString())
                .Replace("{$eldadex_pc}", pagecount.ToString())
                .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + type + "&uid=" + uid + "&vid=" + vid + "&lstatus=" + lstatus + "&kw=" + keyword + "&page=$page", i_page, pagecount));
            return htmlstr.ToString();
        }

        private static string BuildBulkNoticePage(string type, NameValueCollection pagedata, NameValueCollection postdata)
        {
            MsSQL db = new MsSQL(SiteHelper.mCode());
            StringBuilder htmlstr = new StringBuilder(SiteHelper.readTP("admin_customer_support", type));
            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                string pid = string.Join(",", Common.ConvertString(postdata["pids"]).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                string utype = string.Join(",", Common.ConvertString(postdata["utypes"]).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                string uid = string.Join(",", Common.ConvertString(postdata["uids"]).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                string ruser = postdata["ruser"] == "1" ? "1" : "0";
                string uservice = Common.IsNum(postdata["uservice"]) ? int.Parse(postdata["uservice"]).ToString() : "1";
                if (uid != "")
                {
                    if (!Common.IsNum(uid.Replace(",", "")))
                    {
                        Common.responseMsg("-1|Invalid user ID or number");
                    }
                }
                else
                {
                    uid = "0";
                }
                string ntype = postdata["ntype"] == null ? "0" : Common.ConvertString(postdata["ntype"]);
                string ntitle = Common.ConvertString(postdata["ntitle"]);
                string ncontent = Common.ConvertString(postdata["ncontent"]);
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
                if (ntitle.Length > 100)
                    ntitle = ntitle.Substring(0, 100);
                if (ncontent.Length > 4000)
                    ncontent = ncontent.Substring(0, 4000);

                ntype = "," + ntype + ",";

                db.OpenConnection(SiteHelper.connString());

                if (pid != "")
                {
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
                        if ((uid + ",").IndexOf("," + tuid + ",") < 0)
                        {
                            uid += "," + tuid;
                        }
                    }
                    odr.Close();
                }

                if (utype != "")
                {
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

                string exesql = string.Empty;

                if (uid != "")
                {
                    string[] uid_array = uid.Split(',');

                    if (uservice == "1")
                    {
                        exesql += " and vcount>0";
                    }
                    else if (uservice == "2")
                    {
                        exesql += " and vcount=0";
                    }

                    if (ruser == "1")
                        exesql += " and reseller=0";

                    SqlDataReader odr = db.ExecuteSqlRs("select uid from [user_list] where uid in (" + uid + ")" + exesql);
                    uid = "0";
                    while (odr.Read())
                    {
                        uid += "," + odr.GetInt32(0).ToString();
                    }
                    odr.Close();

                    for (int i = 0; i < uid_array.Length; i++)
                    {
                        if (SiteHelper.isMPNumber(uid_array[i])) uid += "," + uid_array[i];
                    }
                }
                if (uid == "0") uid = "";
                if (uid != "")
                {
                    string[] uid_array = uid.Split(',');
                    int ucount = uid_array.Length;

                    int num = 0;
                    string onums = string.Empty;
                    string smscontent = ncontent;
                    if (smscontent.Length > 72) smscontent = smscontent.Substring(0, 72);
                    string IsNotifySMS = SiteHelper.readConfig("sms");
                    exesql = "";
                    string notifyEmail = string.Empty;
                    string subject = string.Empty;
                    string html = string.Empty;
                    string emailinfo = string.Empty;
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
                        if (Common.IsNum(uid_array[i]))
                        {
                            if (!SiteHelper.isMPNumber(uid_array[i]) && uid_array[i] != "0")
                            {
                                if (ntype.IndexOf(",0,") > -1)
                                    exesql += "insert into [ticket_list] (ttid,uid,vid,ttype,ttitle,tcontent,tstatus,email,rtime) values (0," + uid_array[i] + ",0,3,'" + ntitle + "','" + ncontent + "',5,1," + Common.convertTime2Int(DateTime.Now) + ");";
                                if (ntype.IndexOf(",1,") > -1)
                                    exesql += SiteHelper.sendMessages(true, uid_array[i], "0", subject.Replace("{＄bulk_mail_title}",ntitle),
                                        html.Replace("{＄bulk_mail_content}",ncontent),
                                        "", "1", JSON.GetValue(emailinfo, "sendername"), JSON.GetValue(emailinfo, "ishtml") == "1");
                            }
                            if (ntype.IndexOf(",2,") > -1 && IsNotifySMS != "0")
                            {
                                if (!SiteHelper.isMPNumber(uid_array[i]))
                                    uid_array[i] = db.SingleColValue("select tel from [user_list] where uid=" + uid_array[i]);
                                if (SiteHelper.isMPNumber(uid_array[i]))
                                {
                                    onums = onums + "," + uid_array[i];
                                    num++;
                                }
                                if (num > 328 || i >= ucount - 1)
                                {
                                    if (onums != "")
                                    {
                                        onums = onums.Substring(1);
                                        exesql += SiteHelper.sendMessages(true, "0", "0", smscontent, onums, "", "101", "", false);
                                    }
                                    onums = "";
                                    num = 0;
                                }
                            }
                        }
                    }
                    if (exesql != string.Empty)
                        db.ExecuteSql(exesql);
                }
                db.CloseConnection();
                Common.responseMsg("0");
            }
            else
            {
                string IsNotifySMS2 = SiteHelper.readConfig("sms");
                htmlstr.Replace("{$eldadex_smsc}", IsNotifySMS2);
            }
            return htmlstr.ToString();
        }

        private static string BuildSupportSettingsPage(string type, NameValueCollection pagedata, NameValueCollection postdata)
        {
            MsSQL db = new MsSQL(SiteHelper.mCode());
            StringBuilder htmlstr = new StringBuilder(SiteHelper.readTP("admin_customer_support", type));

            string at = pagedata["at"];

            if (HttpContext.Current.Request.HttpMethod == "POST")
            {
                db.OpenConnection(SiteHelper.connString());
                if (at == "mdepartment")
                {
                    db.ExecuteSql("update [sys_config] set cconfig='" + Common.ConvertString(JSON.Serialize(postdata)).Replace("&quot;","\"") + "' where cname='support_department' and ctype=5");
                }
                else if (at == "mticketsetting")
                {
                    db.ExecuteSql("update [sys_config] set cconfig='" + Common.ConvertString(JSON.Serialize(postdata)).Replace("&quot;", "\"") + "' where cname='support_ticket_setting' and ctype=5");
                }
                else if (at == "quickreply")
                {
                    string qgids = Common.ConvertString(postdata["qgids"]);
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
                            NameValueCollection tempnvc = new NameValueCollection();
                            foreach (string key in postdata.AllKeys)
                            {
                                if (key.StartsWith("qtitle_" + qgids_array[i] + "_"))
                                {
                                    tempnvc[Common.ConvertString(postdata[key])] = Common.ConvertString(postdata[key.Replace("qtitle", "qtext")]);
                                }
                            }
                            qgname = Common.ConvertString(postdata["qgname_" + qgids_array[i]]);
                            if (qgname.Length > 50)
                                qgname = qgname.Substring(0, 50);
                            qgcontent = JSON.Serialize(tempnvc);
                            if (qgcontent.Length > 4000)
                                SiteHelper.responseMsg("content is too long|" + qgname, true, db);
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
            SqlDataReader uodr = db.ExecuteSqlRs("select uid,uname,name,umail from [user_list] where utype in (select utype from [utype_list] where uttype=10)");
            string jmanger = JSON.SqlDataReaderToJson(uodr);
            uodr.Close();
            db.CloseConnection();
            return htmlstr.Replace("{$eldadex_admins}", jmanger).ToString();
        }

        private static string BuildPaymentListPage(string type, string userid, NameValueCollection pagedata, NameValueCollection postdata)
        {
            StringBuilder htmlstr = new StringBuilder(SiteHelper.readTP("admin_finance", type));
            StringBuilder html_view = new StringBuilder();

            int i_page = Common.IsNum(pagedata["page"]) ? int.Parse(pagedata["page"]) : 1;
            string strwhere = "1=1";
            int pagecount = 1;
            string lid = Common.IsNum(pagedata["lid"]) ? long.Parse(pagedata["lid"]).ToString() : "0";
            string uid = Common.IsNum(pagedata["uid"]) ? int.Parse(pagedata["uid"]).ToString() : "0";
            string pkeyword = Common.ConvertString(pagedata["pkw"]);
            string stime = Common.ConvertString(pagedata["stime"]);
            string etime = Common.ConvertString(pagedata["etime"]);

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
            if (Common.isDateTime(stime))
            {
                strwhere = strwhere + " and ptime>='" + stime + "'";
            }
            if (Common.isDateTime(etime))
            {
                strwhere = strwhere + " and ptime<='" + etime + "'";
            }
            strwhere += " and pstatus=1";
            MsSQL db = new MsSQL(SiteHelper.mCode());
            db.OpenConnection(SiteHelper.connString());

            string at = pagedata["at"];
            if (at == "del")
            {
                string id = Common.IsNum(pagedata["id"]) ? long.Parse(pagedata["id"]).ToString() : "0";
                db.OpenConnection(SiteHelper.connString());
                if (id != "0")
                {
                    string pdes = db.SingleColValue("select pdes from [pay_list] where id=" + id);
                    db.ExecuteSql("delete from [pay_list] where id=" + id);
                    InsertTrackerLog(userid, "0", "Remove Payment Log [#" + id + "]: " + pdes, db);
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
                if (i_page < 1)
                    i_page = 1;
                else if (i_page > pagecount)
                    i_page = pagecount;

                SqlDataReader odr = db.ExecuteSqlRs(pagesize, i_page, "id,uid,amount,pdes,ptime,pbalance", "pay_list", strwhere, "pid", "desc");

                while (odr.Read())
                {
                    html_view.Append(string.Format("<tr id=\"tr{0}\"><td>{0}</td><td class=\"ct\" name=\"uid\">{1}</td><td class=\"ct\" name=\"amount\">{2}</td><td class=\"ct\" name=\"balance\">{5}</td><td class=\"ct\" name=\"des\">{3}</td><td>{4}</td><td class=\"ct\" name=\"mbtn\"></td></tr>", odr.GetInt64(0).ToString(), odr.GetInt32(1).ToString(), odr.GetDouble(2).ToString("0.00"), odr.GetString(3), odr.GetDateTime(4).ToString("yyyy-MM-dd HH:mm"), odr.GetDouble(5).ToString("0.00")));
                }

                odr.Close();
            }
            db.CloseConnection();

            htmlstr.Replace("{$eldadex_list}", html_view.ToString())
                .Replace("{$eldadex_pc}", pagecount.ToString())
                .Replace("{$eldadex_tc}", tcount.ToString())
                .Replace("{$eldadex_pages}", SiteHelper.getPageString("?c=" + type + "&lid=" + lid + "&uid=" + uid + "&pkw=" + pkeyword + "&stime=" + stime + "&etime=" + etime + "&page=$page", i_page, pagecount));


            return htmlstr.ToString();
        }
    }
}
