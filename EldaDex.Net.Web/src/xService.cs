/*
 * Runs the billing life cycle of hosted services, and the scheduled jobs around it, against one
 * SQL Server database. Action sends add, renew, upgrade and del to methods that price a service
 * and ask xModules for the provisioning module's answer. They then charge or refund balances
 * through one batch of joined SQL run at the end. checkStatus, backgroundTask and sendMessages
 * first pass SiteHelper.checkIPs and write their progress to the response, and the first two call
 * back into Action for renew and del. Results are strings: "0" or "0|value" on success,
 * "-1|reason" on failure.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;

using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
    /// <summary>
    /// Holds no instance state: every member is static. Work is shared only through the database,
    /// the current request and the SiteHelper.WebCache flags that keep overlapping scheduled runs
    /// off the same service.
    /// </summary>
    public class xService
    {
		/// <summary>
		/// Routes one named action and returns its result string. The billing actions return "0..."
		/// or "-1|...". The three task actions return an empty string because they write to the
		/// response themselves, and an unknown action also yields an empty string. Only add
		/// receives the posted form, which it forwards to the provisioning module.
		/// </summary>
		public static string Action(string action,NameValueCollection sParam)
		{
			NameValueCollection queryString=HttpContext.Current.Request.QueryString;
			NameValueCollection formString=HttpContext.Current.Request.Form;
			string rs=string.Empty;
			switch(action)
			{
				case "del":
					rs=del(sParam);
					break;
				case "add":
					rs=add(sParam,formString);
					break;
				case "renew":
					rs=renew(sParam);
					break;
				case "upgrade":
					rs=upgrade(sParam);
					break;
				case "checkStatus":
					// Each scheduled task goes through SiteHelper.checkIPs with the "Task" scope
					// before doing any work. The billing actions skip this call; they are also
					// reached from inside this class, renew from checkAutoMatic and del from
					// backgroundTask.
					SiteHelper.checkIPs("Task");
					checkStatus();
					break;
				case "backgroundTask":
					SiteHelper.checkIPs("Task");
					backgroundTask();
					break;
				case "sendMessages":
					SiteHelper.checkIPs("Task");
					sendMessages();
					break;
            }
			return rs;
		}

		/// <summary>
		/// Works in two passes. The first turns unannounced tickets into queued messages through
		/// SiteHelper.sendMessages. The second drains up to numberofsend pending rows from
		/// mail_list, sends each one as mail or SMS, and records the outcome on the row and, on
		/// failure, in log_list.
		/// </summary>
		private static void sendMessages()
		{
			string subject=string.Empty;
            string message=string.Empty;
			string clientid=SiteHelper.readConfig("clientid");
			string hostkey=SiteHelper.readConfig("hostkey");
			string smsSetting=SiteHelper.readConfig("sms");
			string execSQL=string.Empty;
			MsSQL msSQL=new MsSQL(SiteHelper.mCode());
			msSQL.OpenConnection(SiteHelper.connString());
            // A second connection for lookups and updates issued while msSQL still has a data
            // reader open. An ADO.NET connection with an open reader cannot run another command
            // unless multiple active result sets are enabled.
            MsSQL innerSQL = new MsSQL(SiteHelper.mCode());
			innerSQL.OpenConnection(SiteHelper.connString());

			string subjectTpl=string.Empty,mailConfig=string.Empty,bodyTpl=string.Empty;
			// The mail_ticket template row supplies the subject template (sname), the mail
			// settings JSON (cvalue) and the body template (cconfig). If the row is missing, all
			// three stay empty and every ticket message in this pass is built from empty
			// templates.
			SqlDataReader sqlDataReader=msSQL.ExecuteSqlRs("select sname,cvalue,cconfig from [sys_config] where cname='mail_ticket' and ctype=9");
			if(sqlDataReader.Read())
			{
				subjectTpl=sqlDataReader.GetString(0);
				mailConfig=sqlDataReader.GetString(1);
				bodyTpl=sqlDataReader.GetString(2);
			}
			sqlDataReader.Close();

			string url=string.Empty;
			string memberIDs=string.Empty;
			string support_department=msSQL.SingleColValue("select cconfig from [sys_config] where cname='support_department' and ctype=5");
			// Only tickets whose email flag is still 0 are read. Each ticket read is set to 1 in
			// the batch below, so it is announced once whether or not anyone was actually
			// notified.
			sqlDataReader=msSQL.ExecuteSqlRs("select tid,ttid,uid,vid,ttype,ttitle,tcontent,tstatus,tdepartment from [ticket_list] where email=0");
			while(sqlDataReader.Read())
			{
				string tid=sqlDataReader.GetInt32(0).ToString();
				string ttid=sqlDataReader.GetInt32(1).ToString();
				string uid=sqlDataReader.GetInt32(2).ToString();
				string vid=sqlDataReader.GetInt32(3).ToString();
				subject=sqlDataReader.GetString(5);
				message=sqlDataReader.GetString(6).Replace("\r\n","<br />").Replace("％","%");
				string tstatus=sqlDataReader.GetInt32(7).ToString();
				string tdepartment=sqlDataReader.GetInt32(8).ToString();
				// A ttid of 0 marks a ticket that starts its own thread, so the thread number is
				// its own tid. A reply carries its thread's tid and borrows that ticket's title.
				// Example: ticket 42 titled Disk full gives "[#42]Disk full", and its reply with
				// tid 57 and ttid 42 gives "Re:[#42]Disk full".
				if(ttid=="0")
				{
					ttid=tid;
					subject="["+"#"+ttid+"]"+subject;
				}
				else
				{
					subject="Re:["+"#"+ttid+"]"+innerSQL.SingleColValue("select ttitle from [ticket_list] where tid="+ttid);
				}
				// The link keeps the {＄domain} tag instead of a host. The queued body goes through
				// SiteHelper.setMsgTags with a domain field in the second pass, once the site's or
				// reseller's domain is known. Only the inner query is URL-encoded, so
				// ?c=viewtk&id= travels as the single url parameter and the id follows it.
				url="http://{＄domain}/process.aspx?c=go&url="+HttpContext.Current.Server.UrlEncode("?c=viewtk&id=")+ttid;
				// The templates take {＄ticket_id}, {＄ticket_title}, {＄ticket_content} and
				// {＄ticket_url}. The thread-aware title built above becomes the ticket title, so
				// with the example above a subject template "Ticket {＄ticket_title}" yields
				// "Ticket Re:[#42]Disk full".
				subject=subjectTpl.Replace("{＄ticket_id}",ttid).Replace("{＄ticket_title}",subject);
				message=bodyTpl.Replace("{＄ticket_id}",ttid).Replace("{＄ticket_content}",message).Replace("{＄ticket_url}",url);
				// Statements are collected in execSQL and run once, after the reader closes,
				// because msSQL cannot execute while its own reader is open.
				execSQL+="update [ticket_list] set email=1 where tid="+tid+";";//更新为已发送

				// Statuses are matched with comma delimiters so that only whole values count:
				// ",0,2,".IndexOf(",2,") succeeds, while a status of 20 looks for ",20," and
				// fails. Statuses 0 and 2 go to department staff, and 1, 3, 4 and 5 go to the
				// ticket owner. Any other status queues nothing.
				if(",0,2,".IndexOf(","+tstatus+",")>-1)
				{
					// Staff are notified only when the department's dpsend_<department> setting is
					// exactly "0". Its dpmember_<department> value is a comma list of member ids.
					if(JSON.GetValue(support_department,"dpsend_"+tdepartment)=="0")
					{
						memberIDs=JSON.GetValue(support_department,"dpmember_"+tdepartment);
						string[] members=memberIDs.Split(',');
						// Splitting an empty member list yields one empty string rather than no
						// elements, so the first entry is checked before looping.
						if(members[0]!="")
						{
							// Staff copies point at the mviewtk route instead of viewtk, and every
							// member of the department gets the same rewritten body.
							message=message.Replace("viewtk","mviewtk");
							for(int i=0;i<members.Length;i++)
							{
								// SiteHelper.sendMessages returns SQL text, which is appended to
								// the batch, so the queue rows are written together with the
								// ticket flags. The type passed here is 2, which is below the 100
								// threshold the second pass uses to choose SMS.
								execSQL+=SiteHelper.sendMessages(true,members[i],vid,subject,message,"","2",JSON.GetValue(mailConfig,"sendername"),JSON.GetValue(mailConfig,"ishtml")=="1",null,null);
							}
						}
					}
				}
				else if(",1,3,4,5,".IndexOf(","+tstatus+",")>-1)
				{
					execSQL+=SiteHelper.sendMessages(true,uid,vid,subject,message,"","2",JSON.GetValue(mailConfig,"sendername"),JSON.GetValue(mailConfig,"ishtml")=="1",null,null);
				}
			}
			sqlDataReader.Close();
			// When no ticket was read, the batch is empty and no statement is sent.
			if(execSQL!=string.Empty)
				msSQL.ExecuteSql(execSQL);

			string idc_name=string.Empty,idc_homepage=string.Empty,idc_mail=string.Empty,domain=string.Empty;
			string mconfig=string.Empty,sendername=string.Empty;
			string smtp=SiteHelper.readConfig("smtp");
			string umail=string.Empty;
			// The send batch size and the timeout come from the smtp setting. A value that is not
			// numeric falls back to 5 messages per run and a timeout of 60.
			string numberofsend=JSON.GetValue(smtp,"numberofsend");
			string timeout=JSON.GetValue(smtp,"timeout");
			if(!Common.IsNum(numberofsend))
				numberofsend="5";
			if(!Common.IsNum(timeout))
				timeout="60";
			Networks networks=new Networks(SiteHelper.mCode());
			// Random.Next(1,11) excludes its upper bound, so the SMS gateway host number is picked
			// from 1 to 10 once per run and reused for every SMS in that run.
			string serverApi="https://vs"+new Random().Next(1,11).ToString()+".sms-gateway.example/app.aspx?c=sms";
			NameValueCollection smsStrings=new NameValueCollection();
			NameValueCollection mailStrings=new NameValueCollection();
			NameValueCollection formStrings=new NameValueCollection();

			// Only pending rows (mstatus 0) are read, at most numberofsend per run. With the
			// default that is 5, and the remaining rows wait for later runs.
			sqlDataReader=msSQL.ExecuteSqlRs("select top "+numberofsend+" mailid,uid,vid,subject,body,mtype,[to],mconfig from [mail_list] where mstatus=0");
			while(sqlDataReader.Read())
			{
				// Site branding is reloaded for every message because the reseller lookup further
				// down overwrites these variables. Without this reset, one reseller's name, mail
				// address and domain would carry over into the next customer's message.
				idc_name=SiteHelper.readConfig("idcname");
				idc_mail=SiteHelper.readConfig("idcmail");
				idc_homepage=SiteHelper.readConfig("homepage");
				domain=HttpContext.Current.Request.Url.Host;
				string smsSignature=JSON.GetValue(SiteHelper.readConfig("notification"),"sms_signature");

				string mailID=sqlDataReader.GetInt32(0).ToString();
				string user_id=sqlDataReader.GetInt32(1).ToString();
				string service_id=sqlDataReader.GetInt32(2).ToString();
				subject=sqlDataReader.GetString(3);
				message=Common.UnConvertString(sqlDataReader.GetString(4));
				int mtype=sqlDataReader.GetInt32(5);
				string to=sqlDataReader.GetString(6);
				mconfig=sqlDataReader.GetString(7);
				// The row is marked 1 before sending, so another run that selects pending rows
				// skips it. The final 2 or -1 is written after the send attempt.
				innerSQL.ExecuteSql("update [mail_list] set mstatus=1 where mailid="+mailID);
				string resellerID="0";
				// The host is cleared for each message. An empty host later means that no reseller
				// SMTP account was found and the site smtp settings must be used.
				mailStrings["host"]=string.Empty;
				umail="";
				// mobile stays "0" unless the user row supplies a number.
				string mobile="0";
				string result;
				formStrings=new NameValueCollection();
				// User fields are filled only for messages tied to a user; with user_id 0, the
				// user tags get no values in setMsgTags.
				if(user_id!="0")
				{
					SqlDataReader userReader=innerSQL.ExecuteSqlRs("select uname,name,umail,vcount,balance,total,tel,reseller from [user_list] where uid="+user_id);
					if(userReader.Read())
					{
						formStrings["user_id"]=user_id;
						formStrings["user_name"]=userReader.GetString(0);
						formStrings["nickname"]=userReader.GetString(1);
						umail=userReader.GetString(2);
						formStrings["user_mail"]=umail;
						formStrings["user_services"]=userReader.GetInt32(3).ToString();
						formStrings["user_balance"]=userReader.GetDouble(4).ToString("0.00");
						formStrings["user_spending"]=userReader.GetDouble(5).ToString("0.00");
						mobile=userReader.GetInt64(6).ToString();
						formStrings["user_mobile"]=mobile;
						resellerID=userReader.GetInt32(7).ToString();
					}
					userReader.Close();
				}
				// The reseller comes from the user account first. Failing that, it comes from a
				// resellerID in the message's own config, and it defaults to 0 when that value is
				// not numeric.
				if(resellerID=="0")
				{
					resellerID=JSON.GetValue(mconfig,"resellerID");
					if(!Common.IsNum(resellerID))
						resellerID="0";
				}
				if(resellerID!="0")
				{
					// resellerID is reused to hold the reseller's base_config JSON, which is null
					// when no such row exists. That JSON supplies the branding, the SMTP account
					// and the SMS signature used for this message.
					resellerID=innerSQL.SingleColValue("select rcvalue from [reseller_config] where uid="+resellerID+" and rctype=0 and rcname='base_config'");
					if(resellerID!=null)
					{
						domain=JSON.GetValue(resellerID,"domain");
						idc_name=JSON.GetValue(resellerID,"name");
						idc_mail=JSON.GetValue(resellerID,"email");
						idc_homepage=JSON.GetValue(resellerID,"homepage");
						mailStrings["host"]=JSON.GetValue(resellerID,"smtp_server");
						mailStrings["username"]=JSON.GetValue(resellerID,"smtp_account");
						mailStrings["password"]=JSON.GetValue(resellerID,"smtp_password");
						mailStrings["port"]=JSON.GetValue(resellerID,"smtp_port");
						// Both the reseller settings and the site settings store SSL as "1";
						// mailStrings carries it as "true" or "false".
						mailStrings["enablessl"]=JSON.GetValue(resellerID,"smtp_enablessl")=="1"?"true":"false";
						smsSignature=JSON.GetValue(resellerID,"sms_signature");
					}
				}
				// Service tags (price, due date and name) are available only when the message
				// names a service.
				if(service_id!="0")
				{
					SqlDataReader serviceReader=innerSQL.ExecuteSqlRs("select sprice,etime,sname from [service_list] where sid="+service_id);
					if(serviceReader.Read())
					{
						formStrings["service_id"]=service_id;
						formStrings["service_price"]=serviceReader.GetDouble(0).ToString("0.00");
						formStrings["due_date"]=Common.convertInt2Time(serviceReader.GetInt32(1)).ToString("yyyy-MM-dd HH:mm:ss");
						formStrings["service_name"]=serviceReader.GetString(2);
					}
					serviceReader.Close();
				}
				// A sender name set on the message wins; otherwise the reseller's or the site's
				// name is used.
				sendername=JSON.GetValue(mconfig,"sendername");
				if(sendername=="")
					sendername=idc_name;
				formStrings["idc_name"]=idc_name;
				formStrings["idc_homepage"]=idc_homepage;
				formStrings["idc_mail"]=idc_mail;
				formStrings["domain"]=domain;
				formStrings["sms_signature"]=smsSignature;
				// Tags in the subject and body are filled from formStrings. It holds only the user
				// and service fields found above plus the branding fields, so a message with no
				// user or service gets only the branding.
				subject=SiteHelper.setMsgTags(subject,formStrings);
				message=SiteHelper.setMsgTags(message,formStrings);
				execSQL=string.Empty;
				string mstatus="2";
				// Types above 100 are SMS. Type 101 stores the destination in the body and the
				// text in the subject, so the two are swapped before sending. Other SMS types with
				// no explicit destination fall back to the user's mobile number.
				if(mtype>100)
				{
                    if (mtype == 101)
                    {
                        to = message;
                        message = subject;
                    }
					else if (user_id != "0" && to == "")
						to = mobile;
					smsStrings["clientid"]=clientid;
					smsStrings["hostkey"]=hostkey;
					smsStrings["content"]=message;
					smsStrings["mobile"]=to;
					smsStrings["action"]="send";
					//send SMS
					result=networks.PostData(serverApi,smsStrings,"utf-8");
					// A reply that starts with "0|" means success, and the rest of the reply
					// replaces the stored sms setting. Any other reply is logged with its leading
					// "-1|" removed, and the message is marked -1.
					if(result.StartsWith("0|"))
					{
						smsSetting=result.Substring(2);
						// Single quotes are doubled because the value is placed inside a SQL
						// string literal.
						execSQL+="update [sys_config] set cvalue='"+smsSetting.Replace("'","''")+"' where cname='sms'";
					}
					else
					{
						result="SMS sender error:"+Common.ConvertString(result.Replace("-1|",""));
						// Log descriptions are cut to 255 characters, as before every log_list
						// insert in this class.
						if(result.Length>255)
							result=result.Substring(0,255);
						execSQL+="insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus) values (0,0,-1,0,'"+result+"',-1);";
						mstatus="-1";
					}
				}
				else//send Mail
				{
					// Mail with no explicit address goes to the user's own address when the
					// message belongs to a user.
					if(user_id!="0" && to=="")
						to=umail;
					// Only one leading line break is dropped.
					if(message.StartsWith("\r\n"))
						message=message.Substring(2);
					// An empty host means that no reseller SMTP account applied, so the site-wide
					// smtp setting supplies the host, account, port and SSL flag.
					if(mailStrings["host"]=="")
					{
						mailStrings["host"]=JSON.GetValue(smtp,"host");
						mailStrings["username"]=JSON.GetValue(smtp,"username");
						mailStrings["password"]=JSON.GetValue(smtp,"password");
						mailStrings["port"]=JSON.GetValue(smtp,"port");
						mailStrings["enablessl"]=JSON.GetValue(smtp,"enablessl")=="1"?"true":"false";
                    }
					mailStrings["ishtml"]=JSON.GetValue(mconfig,"ishtml");
					// Unless ishtml is exactly "true", a body that starts with < and ends with >
					// is turned into plain text. <br /> and </p> become line breaks, then all
					// remaining tags are removed. Example: "<p>Hi<br />there</p>" becomes "Hi", a
					// line break, "there" and a final line break.
					if (mailStrings["ishtml"]!="true" && message.StartsWith("<") && message.EndsWith(">"))
					{
						message=message.Replace("<br />","\r\n").Replace("</p>","\r\n");
						message=Regex.Replace(message,"<[^>]*>",string.Empty);
					}
					mailStrings["sendername"]=sendername;
					mailStrings["to"]=to;
					mailStrings["subject"]=subject;
					mailStrings["body"]=message;
					mailStrings["timeout"]=timeout;
					result=networks.sendMail(mailStrings);
					// networks.sendMail returns "0" on success. Otherwise its text, without a
					// leading "-1|", is logged together with the destination address.
					if(result!="0")
					{
						if(result.StartsWith("-1|"))
							result=result.Substring(3);
						result="Mail sender error:"+Common.ConvertString(to+" "+result);
						if(result.Length>255)
							result=result.Substring(0,255);
						execSQL+="insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus) values (0,0,-1,0,'"+result+"',-1);";
						mstatus="-1";
					}
                }
				// The final status is 2 for sent and -1 for failed. It runs in the same batch as
				// any log entry or sms-setting update for this message.
				execSQL+="update [mail_list] set mstatus="+mstatus+" where mailid="+mailID+";";
				innerSQL.ExecuteSql(execSQL);

				// One progress line per message is written to the task response.
				HttpContext.Current.Response.Write("Message["+mailID+"] send:"+result+"<br />");
            }
			sqlDataReader.Close();
			innerSQL.CloseConnection();
			msSQL.CloseConnection();
		}

        /// <summary>
        /// Prunes old support and queue data using three support_ticket_setting values:
        /// autoclean_all, autoclean_notice and autoclose. Each is a number of days, and 0 turns
        /// that step off. It then deletes old mail, tracker and unpaid payment rows, all in one
        /// batch at the end; attachment files are deleted from disk right away.
        /// </summary>
        private static void clearTicket(MsSQL msSQL)
        {
            string execSQL = "";
            string support_setting = msSQL.SingleColValue("select cconfig from [sys_config] where cname='support_ticket_setting' and ctype=5");
            string autoclean_all = JSON.GetValue(support_setting, "autoclean_all");
            if (!Common.IsNum(autoclean_all))
                autoclean_all = "0";
            // ticketIDs starts as the sentinel "0" and gains ",tid" for each match; Substring(2)
            // then drops the leading "0,". Example: tids 5 and 9 give "0,5,9", which becomes
            // "5,9". No match leaves "0" and skips the deletion.
            string ticketIDs = "0";
            if (autoclean_all != "0")
            {
                // Tickets whose last reply time rtime is older than autoclean_all days are purged.
                // DateTime.Now.AddDays with the negated day count gives the cut-off, which is then
                // converted to the integer time format.
                SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select tid from [ticket_list] where rtime<" + Common.convertTime2Int(DateTime.Now.AddDays(-int.Parse(autoclean_all))) + ";");
                while (sqlDataReader.Read())
                {
                    string tid = sqlDataReader.GetInt32(0).ToString();
                    ticketIDs += "," + tid;
                }
                sqlDataReader.Close();
                if (ticketIDs != "0")
                {
                    ticketIDs = ticketIDs.Substring(2);
                    string file_attach = string.Empty;
                    // Attachment files of type 1 that belong to those tickets, or to replies
                    // threaded under them, are deleted from disk first, while the rows that give
                    // their paths can still be read.
                    sqlDataReader = msSQL.ExecuteSqlRs("select aurl from [attachment_list] where atype=1 and asid in (select tid from [ticket_list] where tid in (" + ticketIDs + ") or ttid in (" + ticketIDs + "))");
                    while (sqlDataReader.Read())
                    {
                        file_attach = HttpContext.Current.Server.MapPath(sqlDataReader.GetString(0));
                        if (File.Exists(file_attach))
                            File.Delete(file_attach);
                    }
                    sqlDataReader.Close();
                    // Replies are removed together with their thread through ttid, so no reply
                    // rows are left without a thread.
                    execSQL+="delete from [attachment_list] where atype=1 and asid in (select tid from [ticket_list] where tid in (" + ticketIDs + ") or ttid in (" + ticketIDs + "));delete from [ticket_list] where tid in (" + ticketIDs + ") or ttid in (" + ticketIDs + ");";
                }
            }
            // Notice tickets (ttype above 0, such as those this class opens for orders and expiry)
            // default to 30 days of retention when the setting is not numeric.
            string autoclean_notice = JSON.GetValue(support_setting, "autoclean_notice");
            if (!Common.IsNum(autoclean_notice))
                autoclean_notice = "30";
            if (autoclean_notice != "0")
            {
                // Each old notice is deleted together with any replies to it.
                SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select tid from [ticket_list] where ttype>0 and ttime<@ttime", new SqlParameter("@ttime", DateTime.Now.AddDays(-int.Parse(autoclean_notice))));
                while (sqlDataReader.Read())
                {
                    string tid = sqlDataReader.GetInt32(0).ToString();
                    execSQL += "delete from [ticket_list] where tid=" + tid + " or ttid=" + tid + ";";
                }
                sqlDataReader.Close();
            }
            string autoclose = JSON.GetValue(support_setting, "autoclose");
            if (!Common.IsNum(autoclose))
                autoclose = "0";
            if (autoclose != "0")
            {
                // With autoclose set, tickets in status 3 whose last reply is older than that many
                // days move to status 4.
                execSQL += "update [ticket_list] set tstatus=4 where tstatus=3 and rtime<" + Common.convertTime2Int(DateTime.Now.AddDays(-int.Parse(autoclose))) + ";";

            }
            // Fixed retention that applies regardless of settings: mail_list rows of type 2 after
            // 3 days, all other mail_list rows after two months, is_tracker_list rows after three
            // months, and pay_list rows still at pstatus 0 after two months.
            execSQL += "delete from [mail_list] where mtime<" + Common.convertTime2Int(DateTime.Now.AddDays(-3)) + " and mtype=2;delete from [mail_list] where mtime<" + Common.convertTime2Int(DateTime.Now.AddMonths(-2)) + ";delete from [is_tracker_list] where ttime<" + Common.convertTime2Int(DateTime.Now.AddMonths(-3)) + ";delete from [pay_list] where pstatus=0 and ptime<@ptime;";
            msSQL.ExecuteSql(execSQL, new SqlParameter("@ptime", DateTime.Now.AddMonths(-2)));
        }

        /// <summary>
        /// Creates a service for user uid from product pid. It checks stock, account state and the
        /// billing cycle, then gets the service details and price from the provisioning module. It
        /// applies a coupon or a group or reseller discount and debits the balance. Finally it
        /// writes payment, consumption, reseller payout, trial and coupon records, plus department
        /// notice tickets. Returns "0|" plus the new service id, or "-1|reason".
        /// </summary>
        private static string add(NameValueCollection postParams, NameValueCollection formStrings)
		{
			// Ordering is refused while SiteHelper.ntpIsMatch reports a mismatch, since every due
			// date here is computed from the local clock.
			if(!SiteHelper.ntpIsMatch())
				return "-1|The system time does not match NTP";

			string uid=postParams["uid"];
			string pid=postParams["pid"];
			if(!Common.IsNum(uid) || !Common.IsNum(pid))
				return "-1|Invalid parameter";
			// cycle counts billing units; the unit itself comes from the product's time_cycle.
			int cycle=int.Parse(postParams["cycle"]);
			string couponCode=postParams["couponcode"];
			string operatorID=postParams["operatorID"];
			// When someone other than the customer places the order, " OperatorID:<id>" is
			// appended to the payment and consumption descriptions. Quotes are doubled because the
			// text ends up inside SQL literals.
			if(operatorID==uid)
				operatorID="";
			else
				operatorID=(" OperatorID:"+operatorID).Replace("'","''");
			// Only the exact string "true" requests a trial.
			bool trial=postParams["trial"]=="true";
			MsSQL msSQL=new MsSQL(SiteHelper.mCode());
			msSQL.OpenConnection(SiteHelper.connString());
			int stock=0;
			Hashtable priceConfig=new Hashtable();
			string accessControl=SiteHelper.readConfig("access_control");
			string moduleID="0";
			string pname=string.Empty;
			string pConfig=string.Empty;
			string pSConfig=string.Empty;
			string pUpgrade=string.Empty;
			string pgID="0";
			SqlDataReader sqlDataReader=msSQL.ExecuteSqlRs("select pgid,pname,pstock,pprice,pconfig,pupgrade,module,psconfig from [product_list] where pid="+pid);
			if(sqlDataReader.Read())
			{
				pgID=sqlDataReader.GetInt32(0).ToString();
				pname=sqlDataReader.GetString(1);
				stock=sqlDataReader.GetInt32(2);
				priceConfig=(Hashtable)JSON.Deserialize(sqlDataReader.GetString(3));
				pConfig=sqlDataReader.GetString(4);
				pUpgrade=sqlDataReader.GetString(5);
				moduleID=sqlDataReader.GetInt32(6).ToString();
				pSConfig=sqlDataReader.GetString(7);
			}
			sqlDataReader.Close();
			// A stock of 0 refuses the order. A missing product is refused the same way, because
			// stock keeps its initial 0. A negative stock acts as unlimited, since the sale
			// decrements stock only when it is above 0.
			if(stock==0)
			{
				msSQL.CloseConnection();
				return "-1|Outstock";
			}
			// pgType is the product group's type. It is stored as the service's stype and keys the
			// per-type discount settings utprice_<type> and gp_<type>.
			string pgType=msSQL.SingleColValue("select pgtype from [product_group] where pgid="+pgID);
			string serviceTypeName=msSQL.SingleColValue("select ptname from [product_type] where ptid="+pgType);
            if (serviceTypeName == null)
                serviceTypeName = "";
            NameValueCollection userData=new NameValueCollection();
			sqlDataReader=msSQL.ExecuteSqlRs("select uname,balance,currency,utype,reseller,sutype,ustatus from [user_list] where uid="+uid);
			// The user row is read without checking what Read returns, so uid must name an
			// existing user.
			sqlDataReader.Read();
			userData["user_id"]=uid;
			userData["user_name"]=sqlDataReader.GetString(0);
			double user_balance=double.Parse(sqlDataReader.GetDouble(1).ToString("0.00"));
			sqlDataReader.GetString(2);
			string utype=sqlDataReader.GetInt32(3).ToString();
			string resellerID=sqlDataReader.GetInt32(4).ToString();
			string sutype=sqlDataReader.GetInt32(5).ToString();
			string ustatus=sqlDataReader.GetInt32(6).ToString();
			sqlDataReader.Close();
			// When manual verification is required for orders, a user in status 1 is refused as
			// pending. Users in status 2 may never order.
			if(JSON.GetValue(accessControl,"verification_manual")=="1" && JSON.GetValue(accessControl,"verification_order")=="1" && ustatus=="1")
			{
				msSQL.CloseConnection();
				return "-1|Pending verification";
			}
			if(ustatus=="2")
			{
				msSQL.CloseConnection();
				return "-1|No permission to order";
			}
			int etime=0;
			string[] cycles,cyclePrices;
			// The product's pprice JSON holds parallel comma lists: cycle gives the allowed
			// lengths and cprice their prices, where a price of 0 disables that length. pmothod
			// selects the billing method: "1" is priced per cycle and "2" is a one-time purchase.
			cycles=priceConfig["cycle"].ToString().Split(',');
			cyclePrices=priceConfig["cprice"].ToString().Split(',');
			string time_cycle=JSON.GetValue(pSConfig,"time_cycle");
			if(!Common.IsNum(time_cycle))
				time_cycle="0";
			double price=-1;
			bool cycleFound=false;
			string pmethod=priceConfig["pmothod"].ToString();
			switch(pmethod)
			{
				case "1":
					// Example: cycle "1,3,12" and cprice "10,0,100". A requested cycle of 3 finds
					// price 0 and counts as not found. Cycle 12 gives price 100 and, with
					// time_cycle 0, a due date 12 months from now. time_cycle 1 counts days and 2
					// counts hours.
					for(int i=0;i<cycles.Length;i++)
					{
						cycleFound=(double.Parse(cyclePrices[i])>0 && cycle==int.Parse(cycles[i]));
						if(cycleFound==true)
						{
							price=double.Parse(cyclePrices[i]);
							switch(time_cycle)
							{
								case "1":
									etime=Common.convertTime2Int(DateTime.Now.AddDays(cycle));
									break;
								case "2":
									etime=Common.convertTime2Int(DateTime.Now.AddHours(cycle));
									break;
								default:
									etime=Common.convertTime2Int(DateTime.Now.AddMonths(cycle));
									break;
							}
							break;
						}
					}
					break;
				case "2":
					price=double.Parse(priceConfig["onetime"].ToString());
					// A one-time purchase gets a due date 20 years ahead and always counts as a
					// found cycle.
					etime=Common.convertTime2Int(DateTime.Now.AddYears(20));
					cycleFound=true;
					break;
			}
            string traily_use = "0";
			// A trial needs four things: allow_trial "1" and positive trial_hours on the product,
			// allow_trial "1" in the user group's utconfig, and no earlier trial record
			// (user_field type 3) for this product. Each refusal goes through
			// SiteHelper.responseMsg with the open connection instead of returning a string.
			if(trial)
			{
				bool allow_trial=JSON.GetValue(pSConfig,"allow_trial")=="1";
                traily_use = JSON.GetValue(pSConfig, "trial_hours");
				if(!Common.IsNum(traily_use))
                    traily_use="0";
				if(allow_trial!=true || double.Parse(traily_use)<=0)
					SiteHelper.responseMsg("Not allow trial",true,msSQL);
				Hashtable utConfig=(Hashtable)JSON.Deserialize(msSQL.SingleColValue("select utconfig from [utype_list] where utype="+utype));
				if(utConfig["allow_trial"]==null)
					utConfig["allow_trial"]="0";
				if(utConfig["allow_trial"].ToString()!="1")
					SiteHelper.responseMsg("Your current user group does not allow trial",true,msSQL);
                if (msSQL.SingleColValue("select fvalue from [user_field] where uid=" + uid + " and ftype=3 and fsid=" + pid) != null)
                    SiteHelper.responseMsg("Each customer can try once only", true, msSQL);
                // The trial length in hours replaces any cycle-based due date.
                etime = Common.convertTime2Int(DateTime.Now.AddHours(double.Parse(traily_use)));
			}

			string limitOrder=JSON.GetValue(pSConfig,"buylimit");
			if(!Common.IsNum(limitOrder))
				limitOrder="0";
			// buylimit caps how many services of this product one user may hold. Example: with
			// buylimit 2, a user who already has two such services is refused a third.
			if(limitOrder!="0" && double.Parse(limitOrder)<=int.Parse(msSQL.SingleColValue("select count(sid) from [service_list] where uid="+uid+" and pid="+pid)))
			{
				msSQL.CloseConnection();
				return "-1|Each customer is limited to|"+limitOrder;
			}
			string execSQL=string.Empty;
            NameValueCollection moduleStrings=new NameValueCollection();
            // Posted form fields are copied first, each through Common.ConvertString, so the fixed
            // keys set next override any form field of the same name.
            foreach (string skey in formStrings.AllKeys)
                moduleStrings[skey] = Common.ConvertString(formStrings[skey]);
			moduleStrings["action"]="order_service";
			moduleStrings["moduleID"]=moduleID;
			moduleStrings["userID"]=uid;
			moduleStrings["productID"]=pid;
			moduleStrings["billingMethod"]=pmethod;
			moduleStrings["billingCycle"]=cycle.ToString();
			moduleStrings["timeCycle"]=time_cycle;
			moduleStrings["basePrice"]=price.ToString();
			moduleStrings["productName"]=pname;
			moduleStrings["productConfig"]=pConfig;
			moduleStrings["productUpgrade"]=pUpgrade;
			moduleStrings["userData"]=Ajax.getAjax("user",uid,false,false,false,"","","module",msSQL);//传输包含产品使用的上下文信息
			// The module answers "-1|reason" to refuse, and that reply is returned unchanged.
			// Otherwise it answers with JSON that carries at least price, and optionally
			// renewalPrice, customCycles and serviceName.
			string returnStr=xModules.Action("getModuleResponse",moduleStrings);
			if(returnStr.StartsWith("-1|"))
			{
				msSQL.CloseConnection();
				return returnStr;
			}
			Hashtable serviceConfig=new Hashtable();
			try
			{
				serviceConfig=(Hashtable)JSON.Deserialize(returnStr);
			}
			catch(Exception err)
			{
				msSQL.CloseConnection();
				return "-1|"+err.Message;
            }
			// The cycle check waits for the module's answer because customCycles "1" lets the
			// module accept a length that the product's own table does not list.
			if(!cycleFound && JSON.GetValue(returnStr,"customCycles")!="1")		
			{
				msSQL.CloseConnection();
				return "-1|Invalid payment cycle";
            }
			if(!Common.IsNum(JSON.GetValue(returnStr,"price")))
			{
				msSQL.CloseConnection();
				return "-1|Module price error";
			}
			// The module's price, not the table price, is what gets charged; basePrice only tells
			// the module what the table said.
			double service_price=double.Parse(JSON.GetValue(returnStr,"price"));
			if(service_price<0)
			{
				msSQL.CloseConnection();
				return "-1|Payment is incorrect";
			}
			// The renewal price defaults to the first-period price unless the module gives a
			// numeric renewalPrice.
			double service_renew_price=service_price;
			if(Common.IsNum(JSON.GetValue(returnStr,"renewalPrice")))
				service_renew_price=double.Parse(JSON.GetValue(returnStr,"renewalPrice"));
			double discount=-1;
			double reseller_revenue=-1;
			string order_des="";
			string couponData="";
			int allowusetimes=0;
			// Coupon validation goes through Ajax.getAjax with the context key
			// order_<pid>_<method>_<cycle>_<utype>_<price>. Any reply that does not start with
			// "0|" is returned to the caller as the error.
			if(couponCode!="")
			{
				couponData=Ajax.getAjax("couponcode",uid,false,false,false,"0",couponCode,"order_"+pid+"_"+pmethod+"_"+cycle+"_"+utype+"_"+service_price.ToString("0.00"),msSQL);
				if(couponData.StartsWith("0|")!=true)
				{
					msSQL.CloseConnection();
					return couponData;
				}
				couponData=couponData.Substring(2);
				discount=double.Parse(JSON.GetValue(couponData,"discount"));
				order_des=("[Coupon Code:"+couponCode+"]").Replace("'","''")+JSON.GetValue(couponData,"cdes");
				// A discount of 1 or more is a fixed amount; one between 0 and 1 is a multiplier.
				// Example: price 50 with discount 5 becomes 45, and with 0.8 it becomes 40. Only
				// coupons of ctype "0" also reduce the renewal price.
				if(discount>=1)
					service_price-=discount;
				else if(discount>0 && discount<1)
					service_price*=discount;
				if(JSON.GetValue(couponData,"ctype")=="0")
				{
					if(discount>=1)
						service_renew_price-=discount;
					else if(discount>0 && discount<1)
						service_renew_price*=discount;
				}
				// climit is passed to setCoupon, which decrements the coupon's remaining uses only
				// when it is above 0.
				allowusetimes=int.Parse(JSON.GetValue(couponData,"climit"));
			}
			else
			{
				// Without a coupon, the customer's group rate comes from the utconfig key
				// utprice_<pgType>. It is a multiplier that defaults to 1.
				string defaultGroup="DefaultGroup";
				string defaultDiscount="1";
				sqlDataReader=msSQL.ExecuteSqlRs("select tname,utconfig from [utype_list] where utype="+utype);
				if(sqlDataReader.Read())
				{
					defaultGroup=sqlDataReader.GetString(0);
					defaultDiscount=sqlDataReader.GetString(1);
					defaultDiscount=JSON.GetValue(defaultDiscount,"utprice_"+pgType);//分类价格组设置
					if(!Common.IsNum(defaultDiscount))
						defaultDiscount="1";
				}
				sqlDataReader.Close();
				// For a reseller's customer, reseller_revenue first holds the reseller's own cost:
				// the undiscounted price times the reseller group's rate. The customer's rate
				// comes from the reseller's price group (reseller_config rctype 4, key
				// gp_<pgType>). If the customer has no reseller group (sutype 0), discount stays
				// -1 and no discount is applied below.
				if(resellerID!="0")
				{
					utype=msSQL.SingleColValue("select utype from [user_list] where uid="+resellerID);
					if(utype!=null)
					{
						defaultDiscount=msSQL.SingleColValue("select utconfig from [utype_list] where utype="+utype);
						defaultDiscount=JSON.GetValue(defaultDiscount,"utprice_"+pgType);//分类价格组设置
						if(!Common.IsNum(defaultDiscount))
							defaultDiscount="1";
						reseller_revenue=double.Parse(defaultDiscount);
						reseller_revenue=service_price*reseller_revenue;
						order_des="[Reseller"+resellerID+" Channel] ";
						if(sutype!="0")
						{
							defaultDiscount=msSQL.SingleColValue("select rcvalue from [reseller_config] where rcid="+sutype+" and uid="+resellerID+" and rctype=4");
							defaultDiscount=JSON.GetValue(defaultDiscount,"gp_"+pgType);//分类价格组设置
							if(!Common.IsNum(defaultDiscount))
								defaultDiscount="1";
							discount=double.Parse(defaultDiscount);
						}
					}
				}
				else 
				{
					discount=double.Parse(defaultDiscount);
					if(discount<1)
						order_des="["+defaultGroup+":Account Discount] ";
				}
				// nodiscount on the product forces the full price and cancels the reseller payout.
				if(JSON.GetValue(pSConfig,"nodiscount")=="1")
				{
					discount=1;
					reseller_revenue=-1;
				}
				// Example: discount 0.5 on price 80 appends "50% Off, original price:80, current
				// price:40" and halves the renewal price as well.
				if(discount>0)
				{
					if(discount<1)
						order_des+=(100-discount*100).ToString()+"% Off";
					order_des+=", original price:"+service_price.ToString();
					service_price*=discount;//轉換為實際價格
					service_renew_price*=discount;
					order_des+=", current price:"+service_price.ToString();
				}
			}
			// Both prices are rounded to two decimals by formatting and re-parsing. A fixed coupon
			// larger than the price leaves a negative value, which is refused next.
			service_renew_price=double.Parse(service_renew_price.ToString("0.00"));
			service_price=double.Parse(service_price.ToString("0.00"));
			if(service_renew_price<0 || service_price<0)
			{
				msSQL.CloseConnection();
				return "-1|Price configuration error";
            }
			// Times are stored as integers through Common.convertTime2Int.
			string ctime=Common.convertTime2Int(DateTime.Now).ToString();
			string name=serviceConfig["serviceName"]==null?"":Common.ConvertString(serviceConfig["serviceName"].ToString());
			if(name.Length>255)
				name=name.Substring(0,255);
			string sstatus=JSON.GetValue(pSConfig,"servicestatus");
			if(sstatus=="")
				sstatus="-1";
			// The [#$serviceID] placeholder is dropped from the service's own description. Once
			// the new id is known, it is turned into [#id] for the payment and consumption
			// records.
			order_des="Create "+serviceTypeName+" Service[#$serviceID]: "+order_des;
			// A trial is charged nothing, but its description still carries any discount text
			// computed above.
			if(trial)
			{
				service_price=0;
				order_des+=", "+traily_use+" hours trial";
			}
			// The balance check uses the final price, so a trial passes with any balance of zero
			// or more.
			if(user_balance<service_price)
			{
				msSQL.CloseConnection();
				return "-1|Lack of balance";
			}
			NameValueCollection configStrings = new NameValueCollection();
			configStrings["time_cycle"]=time_cycle;
			// The debit and the service insert run at once, apart from the later batch, because
			// the new service id is needed for the records that follow.
			msSQL.ExecuteSql("update [user_list] set vcount=vcount+1,balance=balance-"+service_price.ToString()+",total=total+"+service_price.ToString()+" where uid="+uid+";insert into [service_list] (uid,pid,stype,sfprice,sprice,spmothod,spcycle,ctime,stime,etime,sstatus,sdes,sconfig,sname,strial,ssetting) values ("+uid+","+pid+","+pgType+","+service_price.ToString()+","+service_renew_price.ToString()+","+pmethod+","+cycle.ToString()+","+ctime+","+ctime+","+etime.ToString()+","+sstatus+",'"+order_des.Replace("[#$serviceID]","")+"','"+JSON.Serialize(serviceConfig)+"','"+name+"',"+traily_use+",'"+JSON.Serialize(configStrings)+"');");
			// The new id is read back as this user's highest sid of the same type.
			string serviceID=msSQL.SingleColValue("select top 1 sid from [service_list] where uid="+uid+" and stype="+pgType+" order by sid desc");
			order_des=order_des.Replace("$serviceID",serviceID);
			string reseller_data=String.Empty;
			// The payout is the customer's final price minus the reseller's cost. Example: price
			// 100 and a reseller group rate of 0.7 give a cost of 70. With a customer rate of 0.9
			// the customer pays 90 and the reseller receives 20. Nothing is paid when the
			// difference is not positive.
			if(resellerID!="0" && reseller_revenue>0)
			{
				//计算下级转账
				reseller_revenue=service_price-reseller_revenue;
				if(reseller_revenue>0)
				{
					string reseller_balance=msSQL.SingleColValue("select balance from [user_list] where uid="+resellerID);
					if(reseller_balance==null)
						reseller_balance="0";
					Hashtable cConfig=new Hashtable();
					cConfig["reseller_revenue"]=reseller_revenue.ToString();
					reseller_data=JSON.Serialize(cConfig);
					// The payment log's pbalance is the reseller's balance as read now plus the
					// payout. The same amount is stored on the consumption record, so del can take
					// it back.
					execSQL+="update [user_list] set balance=balance+"+reseller_revenue.ToString()+" where uid="+resellerID+";insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values ("+SiteHelper.getPayLogID(resellerID)+","+resellerID+","+reseller_revenue.ToString()+",'Reseller service[#"+serviceID+"] revenue',1,2,"+(double.Parse(reseller_balance)+reseller_revenue)+");";
				}
			}
			order_des+=operatorID;
			// The consumption record spans from now to the due date, and del later prorates
			// refunds over that span. Stock is decremented only when it was positive.
			execSQL+="insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values ("+SiteHelper.getPayLogID(uid)+","+uid+",-"+service_price.ToString()+",'"+order_des+"',1,-1,"+(user_balance-service_price)+");insert into [consumer_list] (serviceid,amount,stime,etime,cdes,cconfig,ctime,pid,uid,stype) values ("+serviceID+","+service_price.ToString()+","+ctime+","+etime.ToString()+",'"+order_des+"','"+reseller_data+"',"+ctime+","+pid+","+uid+","+pgType+");update [product_list] set "+(stock>0?"pstock=pstock-1,":"")+"psales=psales+1 where pid="+pid+";";
			if(trial)
			{
				NameValueCollection trialStrings=new NameValueCollection();
				trialStrings["name"]=SiteHelper.UName();
				trialStrings["time"]=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				trialStrings["hours"]=traily_use;
				// The trial check above looks for this ftype 3 record, which limits each user to
				// one trial per product.
				execSQL+="insert into [user_field] (uid,ftype,fsid,fname,fvalue) values ("+uid+",3,"+pid+",'Product trial "+pid+"','"+JSON.Serialize(trialStrings)+"');";
			}
            // cid is present only when a coupon was accepted. Its usage is then recorded through
            // setCoupon in the same batch.
            string cid = JSON.GetValue(couponData, "cid");
            if (Common.IsNum(cid))
                execSQL += setCoupon(msSQL, uid, cid, couponCode, allowusetimes);
            msSQL.ExecuteSql(execSQL);

			userData["service_id"]=serviceID;
			userData["service_price"]=service_price.ToString();
			userData["due_date"]=Common.convertInt2Time(etime).ToString("yyyy-MM-dd HH:mm:ss");
			userData["service_name"]=name;
			string titleTpl=string.Empty,bodyTpl=string.Empty;
			// The order notice template (subject in sname, body in cconfig) is filled with the
			// user's fields and the new service's fields.
			sqlDataReader=msSQL.ExecuteSqlRs("select sname,cvalue,cconfig from [sys_config] where cname='mail_order_notice' and ctype=9");
			if(sqlDataReader.Read())
			{
				titleTpl=sqlDataReader.GetString(0);
				sqlDataReader.GetString(1);
				bodyTpl=Common.UnConvertString(sqlDataReader.GetString(2));
			}
			sqlDataReader.Close();
			titleTpl=SiteHelper.setMsgTags(titleTpl,userData);
			bodyTpl=SiteHelper.setMsgTags(bodyTpl,userData);
			string support_department=msSQL.SingleColValue("select cconfig from [sys_config] where cname='support_department' and ctype=5");
			if(support_department!="")
			{
				Hashtable departments=new Hashtable();
				departments=(Hashtable)JSON.Deserialize(support_department);
				// Every dponotice_<department> setting can open a notice ticket for that
				// department. A value of "2" always does; "1" does only when the product starts
				// services in status -2. Substring(10) skips the ten characters of "dponotice_" to
				// get the department id.
				foreach(string key in departments.Keys)
				{
					if(key.StartsWith("dponotice_"))
					{
						if((departments[key].ToString()=="1" && sstatus=="-2") || departments[key].ToString()=="2")
						{
                            msSQL.ExecuteSql("insert into [ticket_list] (uid,vid,ttype,ttitle,tcontent,tstatus,tdepartment,rtime) values (" + uid + "," + serviceID + ",1,'" + titleTpl + "','" + bodyTpl.Replace("'", "''") + "',0," + key.Substring(10) + "," + Common.convertTime2Int(DateTime.Now).ToString() + ");");
                        }
					}
				}
			}
			msSQL.CloseConnection();
			return "0|"+serviceID;
		}
        /// <summary>
        /// Returns SQL rather than a result. The SQL raises this user's use count for the coupon,
        /// kept in user_field type 2 under cid and created at 1 on first use. It also decrements
        /// the coupon's global climit when that limit is positive.
        /// </summary>
        private static string setCoupon(MsSQL msSQL, string uid, string cid, string couponCode, int climit)
        {
            string execSQL = string.Empty;
            string useCount = msSQL.SingleColValue("select fvalue from [user_field] where uid=" + uid + " and ftype=2 and fsid=" + cid);
            if (useCount == null)
                execSQL += "insert into [user_field] (uid,ftype,fsid,fname,fvalue) values (" + uid + ",2," + cid + ",'" + couponCode.Replace("'", "''") + "','1');";
            else
            {
                useCount=(int.Parse(useCount) + 1).ToString();
                execSQL += "update [user_field] set fvalue='" + useCount + "' where uid=" + uid + " and ftype=2 and fsid=" + cid + ";";
            }
            if (climit > 0)
                execSQL += "update [coupon_code] set climit=climit-1 where cid=" + cid + ";";
            return execSQL;
        }

        /// <summary>
        /// Extends service sID by cycle units after checking that the caller may act on it. It
        /// charges the stored renewal price, or the module's price when the cycle changes, then
        /// moves the due date and writes payment, consumption, reseller and coupon records. Last it
        /// informs the module through update_service. Returns the module's reply after a successful
        /// charge, or "-1|reason".
        /// </summary>
        private static string renew(NameValueCollection postParams)
		{
			string uid=postParams["uid"];
			// operatorID keeps the posted uid, which identifies the person acting; uid is then
			// replaced by the service's owner.
			string operatorID=uid;
			string sID=postParams["serviceid"];
			string cycle=postParams["cycle"];
			if(!Common.IsNum(uid) || !Common.IsNum(sID) || !Common.IsNum(cycle))
				return "-1|Service not found";
			string couponCode=postParams["couponcode"]==null?"":postParams["couponcode"];
			bool isadmin=postParams["isAdmin"]=="True";
			bool isreseller=postParams["isReseller"]=="True";
			MsSQL msSQL=new MsSQL(SiteHelper.mCode());
			msSQL.OpenConnection(SiteHelper.connString());
			// When the service row is missing, pID stays "0" and the permission step returns
			// Service not found, so these defaults are never charged.
			double service_set_price=10000;
			string pID="0";
			string stype="1";
			string ssid="0";
			string smethod="1";
			string scycle="1";
			int etime=0;
			string sStatus="0";
			string oldSConfig=string.Empty;
			string oldSSetting=string.Empty;
			int climit=0;
			DateTime sDueDate=DateTime.Now.AddMonths(-1);
			SqlDataReader sqlDataReader=msSQL.ExecuteSqlRs("select uid,pid,stype,ssid,sprice,spmothod,spcycle,etime,sstatus,sconfig,ssetting from [service_list] where sid="+sID);
			if(sqlDataReader.Read())
			{
				uid=sqlDataReader.GetInt32(0).ToString();
				pID=sqlDataReader.GetInt32(1).ToString();
				stype=sqlDataReader.GetInt32(2).ToString();
				ssid=sqlDataReader.GetInt32(3).ToString();
				service_set_price=sqlDataReader.GetDouble(4);
				smethod=sqlDataReader.GetInt32(5).ToString();
				scycle=sqlDataReader.GetInt32(6).ToString();
				etime=sqlDataReader.GetInt32(7);
				sDueDate=Common.convertInt2Time(etime);
				sStatus=sqlDataReader.GetInt32(8).ToString();
				oldSConfig=sqlDataReader.GetString(9);
				oldSSetting=sqlDataReader.GetString(10);
			}
			sqlDataReader.Close();

			sqlDataReader=msSQL.ExecuteSqlRs("select balance,currency,utype,reseller,sutype from [user_list] where uid="+uid);
			sqlDataReader.Read();
			double user_balance=double.Parse(sqlDataReader.GetDouble(0).ToString("0.00"));
			sqlDataReader.GetString(1);
			string utype=sqlDataReader.GetInt32(2).ToString();
			string resellerID=sqlDataReader.GetInt32(3).ToString();
			string sutype=sqlDataReader.GetInt32(4).ToString();
			sqlDataReader.Close();
			//判斷管理員 && 代理使用
			if(isadmin==true)
			{
				// Admins need the mservice right from xAdmin.checkAdmin, checked for the acting
				// operator. A failed check in any of these branches clears pID, so all of them end
				// in the same not-found reply.
				if(xAdmin.checkAdmin(msSQL,false,"mservice",operatorID)==false)
					pID="0";
			}
			else if(isreseller==true)
			{
				// A reseller may act on its own services or on those of its customers; anyone else
				// may act only on their own.
				if(uid!=operatorID && operatorID!=resellerID)
					pID="0";
			}
			else
			{
				if(uid!=operatorID)
					pID="0";
			}
			if(pID=="0")
			{
				msSQL.CloseConnection();
				return "-1|Service not found";
			}
			// Only spmothod 1 services can be renewed; one-time purchases cannot.
			if(smethod!="1")
			{
				msSQL.CloseConnection();
				return "-1|Service does not support renewals";
            }
			double price=0;
			Hashtable priceConfig=new Hashtable();
			string pConfig=string.Empty;
			string pUpgrade=string.Empty;
			string pSConfig=string.Empty;
			sqlDataReader=msSQL.ExecuteSqlRs("select pprice,pconfig,pupgrade,psconfig from [product_list] where pid="+pID);
			if(sqlDataReader.Read())
			{
				priceConfig=(Hashtable)JSON.Deserialize(sqlDataReader.GetString(0));
				pConfig=sqlDataReader.GetString(1);
				pUpgrade=sqlDataReader.GetString(2);
				pSConfig=sqlDataReader.GetString(3);
			}
			sqlDataReader.Close();
			string time_cycle=JSON.GetValue(pSConfig,"time_cycle");
			// Renewing for the same length keeps the time unit saved on the service. Changing the
			// length adopts the product's current unit.
			if(scycle==cycle)
				time_cycle=JSON.GetValue(oldSSetting,"time_cycle");
			if(!Common.IsNum(time_cycle))
				time_cycle="0";
			bool cycleFound=false;
			// Only a price table with more than one key is searched. The listed price of the
			// requested cycle becomes basePrice, or 0 when the cycle is not listed.
			if(priceConfig.Count>1)
			{
				string [] cycles=priceConfig["cycle"].ToString().Split(',');
				string [] cyclePrices=priceConfig["cprice"].ToString().Split(',');
				price=0;
				for(int i=0;i<cycles.Length;i++)
				{
					if(double.Parse(cyclePrices[i])>0 && cycle==cycles[i])
					{
						price=double.Parse(cyclePrices[i]);
						cycleFound=true;
						break;
					}
				}
			}
			NameValueCollection moduleStrings=new NameValueCollection();
			moduleStrings["action"]="renew_service";
			moduleStrings["userID"]=uid;
			moduleStrings["serviceID"]=sID;
			moduleStrings["ssid"]=ssid;
			moduleStrings["basePrice"]=price.ToString();
			moduleStrings["serviceConfig"]=oldSConfig;
			moduleStrings["billingMethod"]=smethod;
			moduleStrings["billingCycle"]=cycle.ToString();
			moduleStrings["timeCycle"]=time_cycle;
			moduleStrings["productID"]=pID;
			moduleStrings["productConfig"]=pConfig;
			moduleStrings["productUpgrade"]=pUpgrade;
			moduleStrings["userData"]=Ajax.getAjax("user",uid,false,false,false,"","","module",msSQL);//传输包含产品使用的上下文信息
			string returnStr=xModules.Action("getModuleResponse",moduleStrings);
			if(returnStr.StartsWith("-1|"))
			{
				msSQL.CloseConnection();
				return returnStr;
			}
			Hashtable serviceConfig=new Hashtable();
			try
			{
				serviceConfig=(Hashtable)JSON.Deserialize(returnStr);
			}
			catch(Exception err)
			{
				msSQL.CloseConnection();
				return "-1|"+err.Message;
			}
			if(!cycleFound && JSON.GetValue(returnStr,"customCycles")!="1")
			{
				msSQL.CloseConnection();
				return "-1|Invalid payment cycle";
			}
			// The charge starts at the service's stored renewal price and switches to the module's
			// price only when the cycle length changes. Example: a monthly service stored at 9 and
			// renewed monthly is charged 9, even if the module now says 10. Switching it to 12
			// months charges the module's price.
			double service_price=service_set_price;
			string modulePrice=serviceConfig["price"]==null?"":serviceConfig["price"].ToString();
			if(!Common.IsNum(modulePrice))
			{
				msSQL.CloseConnection();
				return "-1|Invalid module price";
			}
			price=double.Parse(modulePrice);
			if(scycle!=cycle)
				service_price=price;
			// The new due date counts from the old due date, not from now. Example: a monthly
			// service due on the 31st, renewed for 1 month, moves to the last day of the next
			// month, since AddMonths clamps the day to that month's length.
			switch(time_cycle)
			{
				case "1":
					sDueDate=sDueDate.AddDays(int.Parse(cycle));
					break;
				case "2":
					sDueDate=sDueDate.AddHours(int.Parse(cycle));
					break;
				default:
					sDueDate=sDueDate.AddMonths(int.Parse(cycle));
					break;
			}
			double discount=-1;
			double reseller_revenue=-1;
			string order_des="Service[#"+sID+"] Renewal.";
			string couponData="";
			// With a coupon, the discount applies to the module's price. For the same cycle, that
			// price replaces the stored one as the charge; for a new cycle, the module price
			// becomes the stored renewal price. Coupons of ctype "0" also make the discounted
			// charge the future renewal price.
			if(couponCode!="")
			{
				couponData=Ajax.getAjax("couponcode",uid,false,false,false,"0",couponCode,"renew_"+pID+"_"+smethod+"_"+cycle+"_"+utype+"_"+service_price.ToString("0.00"),msSQL);
				if(couponData.StartsWith("0|")!=true)
				{
					msSQL.CloseConnection();
					return couponData;
				}
				couponData=couponData.Substring(2);
				discount=double.Parse(JSON.GetValue(couponData,"discount"));
				order_des+="["+"Coupon Code:"+couponCode+"]"+JSON.GetValue(couponData,"cdes");
				if(scycle==cycle)
					service_price=price;
				else
					service_set_price=price;
				if(discount>=1)
					service_price-=discount;
				else if(discount>0 && discount<1)
					service_price*=discount;
				if(JSON.GetValue(couponData,"ctype")=="0")
					service_set_price=service_price;
                climit = int.Parse(JSON.GetValue(couponData, "climit"));
			}
			else
			{
				string defaultGroup="DefaultGroup";
				string defaultDiscount="1";
				sqlDataReader=msSQL.ExecuteSqlRs("select tname,utconfig from [utype_list] where utype="+utype);
				if(sqlDataReader.Read())
				{
					defaultGroup=sqlDataReader.GetString(0);
					defaultDiscount=sqlDataReader.GetString(1);
					//分类价格组设置
					defaultDiscount=JSON.GetValue(defaultDiscount,"utprice_"+stype);
					if(!Common.IsNum(defaultDiscount))
						defaultDiscount="1";
				}
				sqlDataReader.Close();
				if(resellerID!="0")
				{
					utype=msSQL.SingleColValue("select utype from [user_list] where uid="+resellerID);
					if(utype!=null)
					{
						defaultDiscount=msSQL.SingleColValue("select utconfig from [utype_list] where utype="+utype);
						//分类价格组设置
						defaultDiscount=JSON.GetValue(defaultDiscount,"utprice_"+stype);
						if(!Common.IsNum(defaultDiscount))
							defaultDiscount="1";
						reseller_revenue=double.Parse(defaultDiscount);
						// The reseller's cost is the module price times the reseller group's rate;
						// it is used below to compute the payout.
						reseller_revenue=price*reseller_revenue;
						order_des+="[Reseller"+resellerID+" Channel] ";
						if(sutype!="0")
						{
							defaultDiscount=msSQL.SingleColValue("select rcvalue from [reseller_config] where rcid="+sutype+" and uid="+resellerID+" and rctype=4");
							//分类价格组设置
							defaultDiscount=JSON.GetValue(defaultDiscount,"gp_"+stype);
							if(!Common.IsNum(defaultDiscount))
								defaultDiscount="1";
							discount=double.Parse(defaultDiscount);
						}
					}
				}
				else
				{
					discount=double.Parse(defaultDiscount);
					if(discount<1)
						order_des+="["+defaultGroup+":Account Discount] ";
				}
				if(JSON.GetValue(pSConfig,"nodiscount")=="1")
				{
					discount=1;
					reseller_revenue=-1;
				}
				// Group and reseller discounts are applied only on a cycle change; a same-length
				// renewal charges the stored renewal price as it is. Either way, the charge
				// becomes the new stored renewal price.
				if(scycle!=cycle && discount>0)
				{
					if(discount<1)
						order_des+=(100-discount*100).ToString()+"% Off";
					service_price*=discount;//轉換為實際價格
					order_des+=", price:"+service_set_price.ToString()+", current price:"+service_price.ToString();
				}
				service_set_price=service_price;
			}
			service_price=double.Parse(service_price.ToString("0.00"));
			service_set_price=double.Parse(service_set_price.ToString("0.00"));
			if(user_balance<service_price)
			{
				msSQL.CloseConnection();
				return "-1|Lack of balance";
			}
			else
			{
				if(order_des.Length>255)
					order_des=order_des.Substring(0,255);
				order_des=order_des.Replace("'","''");
				user_balance-=service_price;
				// A reminded (3) or expired (4) service becomes active again only if its new due
				// date lies in the future. Example: a service two months overdue that is renewed
				// for one month keeps its status.
				if(",3,4,".IndexOf(","+sStatus+",")>-1 && sDueDate>DateTime.Now)
					sStatus="0";
				Hashtable serviceSetting=new Hashtable();
				if(oldSSetting!="")
					serviceSetting=(Hashtable)JSON.Deserialize(oldSSetting);
				// The chosen time unit is saved with the service, so later same-length renewals
				// and del's refund arithmetic use it.
				serviceSetting["time_cycle"]=time_cycle;
				// checktime goes back to 0, which restarts the reminder counter, and strial is
				// cleared.
				string execSQL="update [user_list] set balance=balance-"+service_price.ToString()+",total=total+"+service_price.ToString()+" where uid="+uid+";update [service_list] set sprice="+service_set_price.ToString()+",spcycle="+cycle+",etime="+Common.convertTime2Int(sDueDate).ToString()+",sstatus="+sStatus+",checktime=0,strial=0,ssetting='"+JSON.Serialize(serviceSetting)+"' where sid="+sID+";";
				string reseller_data=String.Empty;
				if(resellerID!="0" && reseller_revenue>0)
				{
					//计算下级转账
					reseller_revenue=service_price-reseller_revenue;
					if(reseller_revenue>0)
					{
						string reseller_balance=msSQL.SingleColValue("select balance from [user_list] where uid="+resellerID);
						if(reseller_balance==null)
							reseller_balance="0";
						Hashtable cConfig=new Hashtable();
						cConfig["reseller_revenue"]=reseller_revenue.ToString();
						reseller_data=JSON.Serialize(cConfig);
						execSQL+="update [user_list] set balance=balance+"+reseller_revenue.ToString()+" where uid="+resellerID+";insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values ("+SiteHelper.getPayLogID(resellerID)+","+resellerID+","+reseller_revenue.ToString()+",'Reseller service[#"+sID+"] revenue',1,2,"+(double.Parse(reseller_balance)+reseller_revenue)+");";
					}
				}
				// The consumption record spans the old due date to the new one; del prorates it if
				// the service is removed early.
				execSQL+="insert into [consumer_list] (serviceid,amount,stime,etime,cdes,cconfig,ctime,pid,uid,stype) values ("+sID+","+service_price.ToString()+","+etime.ToString()+","+Common.convertTime2Int(sDueDate).ToString()+",'"+order_des+"','"+reseller_data+"',"+Common.convertTime2Int(DateTime.Now).ToString()+","+pID+","+uid+","+stype+");insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values ("+SiteHelper.getPayLogID(uid)+","+uid+",-"+service_price.ToString()+",'"+order_des+"',1,-1,"+user_balance+");";
                string cid = JSON.GetValue(couponData, "cid");
                if (Common.IsNum(cid))
                    execSQL += setCoupon(msSQL, uid, cid, couponCode, climit);
                string updateResult = "0";
				try
				{
					// The charge is committed before the module is informed. If update_service
					// then fails, the customer has still paid and the due date has still moved,
					// and checkAutoMatic recognises this by the changed etime.
					msSQL.ExecuteSql(execSQL);
					//send modules:update_service with query
					moduleStrings=new NameValueCollection();
					moduleStrings["action"]="update_service";
					moduleStrings["userID"]=uid;
					moduleStrings["productID"]=pID;
					moduleStrings["serviceID"]=sID;
					moduleStrings["ssid"]=ssid;
					moduleStrings["serviceStatus"]=sStatus;
					moduleStrings["serviceConfig"]=oldSConfig;
					moduleStrings["actionFrom"]="renew";
					moduleStrings["serviceData"]=Ajax.getAjax("service",uid,false,false,false,sID,"","",msSQL);//传输包含产品使用的上下文信息
					updateResult=xModules.Action("getModuleResponse",moduleStrings);//Optional step
				}
				catch(Exception err)
				{
					updateResult="-1|"+err.Message;
				}
				
				msSQL.CloseConnection();
				return updateResult;
			}
		}

		/// <summary>
		/// Charges for a change of service configuration. The module's config (passed in
		/// serviceConfig) gives the price for one billing unit and an optional adjustPrice. The
		/// charge is that price times the time left until the due date, and the stored renewal
		/// price rises by price times the cycle length. The due date stays the same. Returns "0" or
		/// "-1|reason".
		/// </summary>
		private static string upgrade(NameValueCollection postParams)
		{
			string userID=postParams["userID"];
			string uid=userID;
			string operatorID=postParams["operatorID"];
			// As in add, an operator other than the customer is recorded in the description as "
			// OperatorID:<id>".
			if(operatorID==userID)
				operatorID="";
			else
				operatorID=" OperatorID:"+operatorID;
			string couponCode=Common.ConvertString(postParams["couponCode"]);
			string sID=postParams["serviceID"];
			string productData=postParams["productData"];
			string serviceData=postParams["serviceData"];
			Hashtable serviceConfig=new Hashtable();
			try
			{
				serviceConfig=(Hashtable)JSON.Deserialize(postParams["serviceConfig"]);
			}
			catch(Exception err)
			{
				return "-1|Module service config Error:"+err.Message;
			}
			// A missing price or serviceName is reported through Common.responseMsg.
			if(serviceConfig["price"]==null)
				Common.responseMsg("-1|Price parameter is incorrect");
			if(serviceConfig["serviceName"]==null)
				Common.responseMsg("-1|serviceName parameter is incorrect");
			// noDiscount and description are module hints that are removed before the config is
			// stored. An empty noDiscount falls back to the product's nodiscount setting.
			string noDiscount=serviceConfig["noDiscount"]==null?"":serviceConfig["noDiscount"].ToString();
			string description=serviceConfig["description"]==null?"":serviceConfig["description"].ToString();
			string pID=JSON.GetValue(serviceData,"pid");
			string pgType=JSON.GetValue(serviceData,"stype");
			if(!Common.IsNum(uid) || !Common.IsNum(sID) || !Common.IsNum(pID) || !Common.IsNum(pgType))
				return "-1|Service not found";
			int sMethod=int.Parse(JSON.GetValue(serviceData,"spmothod"));
			int sCycle=int.Parse(JSON.GetValue(serviceData,"spcycle"));
			int sDueDate=int.Parse(JSON.GetValue(serviceData,"etime"));
			MsSQL msSQL=new MsSQL(SiteHelper.mCode());
			msSQL.OpenConnection(SiteHelper.connString());
			string pSConfig=msSQL.SingleColValue("select psconfig from [product_list] where pid="+pID);
			string time_cycle=JSON.GetValue(pSConfig,"time_cycle");
			if(!Common.IsNum(time_cycle))
				time_cycle="0";
			string timeUnit="";
			switch(time_cycle)
			{
				case "1":
					timeUnit="day";
					break;
				case "2":
					timeUnit="hour";
					break;
				default:
					timeUnit="month";
					break;
            }
			// remainTime is the time left until the due date, in the service's unit (month, day or
			// hour), as returned by SiteHelper.remainTime. It scales both the charge and the
			// reseller's cost.
			double remainTime=double.Parse(SiteHelper.remainTime(Common.convertInt2Time(sDueDate),timeUnit,0,3));
            SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select balance,utype,reseller,sutype from [user_list] where uid="+uid);
			sqlDataReader.Read();
			double user_balance=double.Parse(sqlDataReader.GetDouble(0).ToString("0.00"));
			string utype=sqlDataReader.GetInt32(1).ToString();
			string resellerID=sqlDataReader.GetInt32(2).ToString();
			string sutype=sqlDataReader.GetInt32(3).ToString();
			sqlDataReader.Close();
			if(noDiscount=="")
				noDiscount=JSON.GetValue(productData,"nodiscount");
			double price=double.Parse(serviceConfig["price"].ToString());
			double adjust_price=serviceConfig["adjustPrice"]==null?0:double.Parse(serviceConfig["adjustPrice"].ToString());
			double service_price=price;
			double service_set_price=double.Parse(JSON.GetValue(serviceData,"sprice"));
			double discount=-1;
			double reseller_revenue=-1;
			string order_des="Service[#"+sID+"] Upgrade.";
			string couponData="";
			int allowusetimes=0;
			if(couponCode!="")
			{
				couponData=Ajax.getAjax("couponcode",uid,false,false,false,"0",couponCode,"upgrade_"+pID+"_"+sMethod+"_"+sCycle+"_"+utype+"_"+service_price.ToString("0.00"),msSQL);
				// Unlike in add and renew, a rejected coupon does not stop the upgrade; the
				// upgrade is charged at the undiscounted price instead.
				if(couponData.StartsWith("0|"))
				{
					couponData=couponData.Substring(2);
					discount=double.Parse(JSON.GetValue(couponData,"discount"));
					// noDiscount "1" sets the coupon discount to 0, which matches neither discount
					// branch, so the price stays whole.
					if(noDiscount=="1")
						discount=0;
					order_des+="["+"CouponCode:"+couponCode+"]"+JSON.GetValue(couponData,"cdes");
					if(discount>=1)
					{
						// A fixed-amount coupon applies only when the price exceeds it; otherwise
						// the price stays whole.
						if(service_price>discount)
							service_price-=discount;
					}
					else if(discount>0 && discount<1)
						service_price*=discount;
					// Example: price 2 per unit, a 0.5 coupon, a cycle of 3 and 1.5 units left
					// give a charge of 2×0.5×1.5 = 1.5. A ctype "0" coupon raises the renewal
					// price by 1×3 = 3; any other coupon raises it by 2×3 = 6.
					if(JSON.GetValue(couponData,"ctype")=="0")
						service_set_price+=service_price*sCycle;
					else
						service_set_price+=price*sCycle;
					//再计算按天
					service_price*=remainTime;
					allowusetimes=int.Parse(JSON.GetValue(couponData,"climit"));
                }
                else
                {
					service_price*=remainTime;
					service_set_price+=price*sCycle;
				}
			}
			else
			{
				string defaultGroup="DefaultGroup";
				string defaultDiscount="1";
				sqlDataReader=msSQL.ExecuteSqlRs("select tname,utconfig from [utype_list] where utype="+utype);
				if(sqlDataReader.Read())
				{
					defaultGroup=sqlDataReader.GetString(0);
					defaultDiscount=sqlDataReader.GetString(1);
					//分类价格组设置
					defaultDiscount=JSON.GetValue(defaultDiscount,"utprice_"+pgType);
					if(!Common.IsNum(defaultDiscount))
						defaultDiscount="1";
				}
				sqlDataReader.Close();
				if(resellerID!="0")
				{
					utype=msSQL.SingleColValue("select utype from [user_list] where uid="+resellerID);
					if(utype!=null)
					{
						defaultDiscount=msSQL.SingleColValue("select utconfig from [utype_list] where utype="+utype);
						//分类价格组设置
						defaultDiscount=JSON.GetValue(defaultDiscount,"utprice_"+pgType);
						if(!Common.IsNum(defaultDiscount))
							defaultDiscount="1";
						reseller_revenue=double.Parse(defaultDiscount);
						// Here the reseller's cost already covers the remaining time: price times
						// the reseller rate times remainTime.
						reseller_revenue=service_price*reseller_revenue*remainTime;
						order_des+="[Reseller"+resellerID+" Channel] ";
						if(sutype!="0")
						{
							//分类价格组设置
							defaultDiscount=msSQL.SingleColValue("select rcvalue from [reseller_config] where rcid="+sutype+" and uid="+resellerID+" and rctype=4");
							defaultDiscount=JSON.GetValue(defaultDiscount,"gp_"+pgType);
							if(!Common.IsNum(defaultDiscount))
								defaultDiscount="1";
							discount=double.Parse(defaultDiscount);
						}
					}
				}
				else
				{
					discount=double.Parse(defaultDiscount);
					if(discount<1)
						order_des+="["+defaultGroup+":Account Discount] ";
				}
				if(noDiscount=="1")
				{
					discount=1;
					reseller_revenue=-1;
				}
				//重新计算会员转帐总值
				service_price*=discount*remainTime;
				service_set_price+=price*discount*sCycle;//轉換為實際價格
			}
			// adjustPrice is added after all discounts, so it is never discounted, and the sum is
			// rounded to two decimals.
			service_price=double.Parse((service_price+adjust_price).ToString("0.00"));
			service_set_price=double.Parse(service_set_price.ToString("0.00"));
			if(user_balance<service_price)
			{
				msSQL.CloseConnection();
				return "-1|Lack of balance";
			}
			string execSQL=string.Empty;
			string reseller_data=String.Empty;
			if(resellerID!="0" && reseller_revenue>0)
			{
				//计算下级转账
				reseller_revenue=service_price-reseller_revenue;
				if(reseller_revenue>0)
				{
					string reseller_balance=msSQL.SingleColValue("select balance from [user_list] where uid="+resellerID);
					if(reseller_balance==null)
						reseller_balance="0";
					Hashtable cConfig=new Hashtable();
					cConfig["reseller_revenue"]=reseller_revenue.ToString();
					reseller_data=JSON.Serialize(cConfig);
					execSQL+="update [user_list] set balance=balance+"+reseller_revenue.ToString()+" where uid="+resellerID+";insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values ("+SiteHelper.getPayLogID(resellerID)+","+resellerID+","+reseller_revenue.ToString()+",'Reseller service[#"+sID+"] revenue',1,2,"+(double.Parse(reseller_balance)+reseller_revenue)+");";
				}
			}
			order_des+=operatorID;
			if(description!="")
				order_des+=" "+description;
			if(order_des.Length>255)
				order_des=order_des.Substring(0,255);
			order_des=order_des.Replace("'","''");
			// The hint keys are removed so that the stored sconfig holds only the module's service
			// data.
			serviceConfig.Remove("noDiscount");
			serviceConfig.Remove("description");
			string ctime=Common.convertTime2Int(DateTime.Now).ToString();
			string sname=Common.ConvertString(serviceConfig["serviceName"].ToString());
			// The consumption record runs from now to the unchanged due date, so del also refunds
			// the unused part of the upgrade.
			execSQL+="update [user_list] set balance=balance-"+service_price.ToString()+",total=total+"+service_price.ToString()+" where uid="+uid+";update [service_list] set sprice="+service_set_price.ToString()+",sname='"+sname+"',sconfig='"+JSON.Serialize(serviceConfig)+"' where sid="+sID+";insert into [consumer_list] (serviceid,amount,stime,etime,cdes,cconfig,ctime,pid,uid,stype) values ("+sID+","+service_price.ToString()+","+ctime+","+sDueDate.ToString()+",'"+order_des+"','"+reseller_data+"',"+ctime+","+pID+","+uid+","+pgType+");insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values ("+SiteHelper.getPayLogID(uid)+","+uid+",-"+service_price.ToString()+",'"+order_des+"',1,-1,"+(user_balance-service_price)+");";
            string cid = JSON.GetValue(couponData, "cid");
            if (Common.IsNum(cid))
                execSQL += setCoupon(msSQL, uid, cid, couponCode, allowusetimes);
            msSQL.ExecuteSql(execSQL);
			msSQL.CloseConnection();
			return "0";
		}

        /// <summary>
        /// Removes service sID. It enforces the user group's delete quota unless the delete is
        /// forced, and works out a prorated refund from unexpired consumption records. After the
        /// module agrees to remove the service, it deletes the rows, takes back reseller and
        /// referral shares, refunds the user and returns stock. Returns "0|" plus the refunded
        /// amount, or "-1|reason".
        /// </summary>
        private static string del(NameValueCollection postParams)
		{
			if(!SiteHelper.ntpIsMatch())
				return "-1|The system time does not match NTP";

			// Missing parameters default to service 0 (not found), refund on, and not forced.
			string sID=(postParams["serviceid"]==null?"0":postParams["serviceid"]);
			string returnBalance=(postParams["returnBalance"]==null?"1":postParams["returnBalance"]);
			string forceDelete=(postParams["forceDelete"]==null?"0":postParams["forceDelete"]);
			if(!Common.IsNum(sID))
				return "-1|Service not found";
			string uid="0";
			string pID="0";
			string pgType="1";
			string ssid="0";
			string sname=string.Empty;
			string ssetting=string.Empty;
			string c_time=Common.convertTime2Int(DateTime.Now).ToString();
			MsSQL msSQL=new MsSQL(SiteHelper.mCode());
			msSQL.OpenConnection(SiteHelper.connString());
			SqlDataReader sqlDataReader=msSQL.ExecuteSqlRs("select uid,pid,stype,ssid,sconfig,sname,ssetting from [service_list] where sid="+sID);
			if(sqlDataReader.Read())
			{
				uid=sqlDataReader.GetInt32(0).ToString();
				pID=sqlDataReader.GetInt32(1).ToString();
				pgType=sqlDataReader.GetInt32(2).ToString();
				ssid=sqlDataReader.GetInt32(3).ToString();
				sqlDataReader.GetString(4);
				sname=sqlDataReader.GetString(5);
				ssetting=sqlDataReader.GetString(6);
			}
			sqlDataReader.Close();
			// uid stays "0" when no service row matched.
			if(uid=="0")
			{
				msSQL.CloseConnection();
				return "-1|Service not found";
			}
			string time_cycle=JSON.GetValue(ssetting,"time_cycle");
			if(!Common.IsNum(time_cycle))
				time_cycle="0";
			string utype="0";
			string referral="0";
			string resellerID="0";
			int cvdate=0,dvcount=0;
			double user_balance=0;
			sqlDataReader=msSQL.ExecuteSqlRs("select balance,utype,referral,cvdate,dvcount,reseller from [user_list] where uid="+uid);
			if(sqlDataReader.Read())
			{
				user_balance=sqlDataReader.GetDouble(0);
				utype=sqlDataReader.GetInt32(1).ToString();
				referral=sqlDataReader.GetInt32(2).ToString();
				cvdate=sqlDataReader.GetInt32(3);
				dvcount=sqlDataReader.GetInt32(4);
				resellerID=sqlDataReader.GetInt32(5).ToString();
			}
			sqlDataReader.Close();
			// delservice -1 forbids deleting, 0 allows any number, and a positive value caps
			// deletions within olimit_cycle days. cvdate holds the window start as a yyyyMMdd
			// integer and dvcount the deletions in that window. Once cvdate is on or before the
			// day olimit_cycle days back, the counter restarts from today.
			if(forceDelete!="1")//后台删除不判断是否允许客户操作
			{
				Hashtable utConfig=(Hashtable)JSON.Deserialize(msSQL.SingleColValue("select utconfig from [utype_list] where utype="+utype));
				if(utConfig["delservice"]==null)
					utConfig["delservice"]="-1";
				if(utConfig["olimit_cycle"]==null)
					utConfig["olimit_cycle"]="1";
				int delservice=int.Parse(utConfig["delservice"].ToString());
				int olimit_cycle=int.Parse(utConfig["olimit_cycle"].ToString());
				if(delservice==-1)
				{
					msSQL.CloseConnection();
					return "-1|You do not have permission to delete services";
				}
				if(cvdate<=int.Parse(DateTime.Now.AddDays(-olimit_cycle).ToString("yyyyMMdd")))
				{
					dvcount=0;
					cvdate=int.Parse(DateTime.Now.ToString("yyyyMMdd"));
				}
				if(delservice>0 && dvcount>=delservice)
				{
					msSQL.CloseConnection();
					return "-1|You have exceeded the number limit of delete services";
				}
				// The raised count is saved only with the final refund update, so any earlier
				// refusal leaves the quota unchanged.
				dvcount++;
			}
			string service_pay="0",reseller_revenue="0",referral_revenue="0",revenue_settle="0",settle_time="0";
			double payCount=0,resellerCount=0,referralCount=0,settleCount=0,revenue_r=0;
			if(returnBalance=="1")//是否退回账户余额
			{
				DateTime cTime=DateTime.Now;
				// Only consumption records that end after now can still be refunded.
				sqlDataReader=msSQL.ExecuteSqlRs("select amount,stime,etime,cconfig,ctime from [consumer_list] where serviceid="+sID+" and etime>"+c_time);
				while(sqlDataReader.Read())
				{
					double amount=sqlDataReader.GetDouble(0);
					DateTime stime=Common.convertInt2Time(sqlDataReader.GetInt32(1));
					DateTime etime=Common.convertInt2Time(sqlDataReader.GetInt32(2));
					string cconfig=sqlDataReader.GetString(3);
					reseller_revenue=JSON.GetValue(cconfig,"reseller_revenue");//去掉已经分成帐户的值
					double _reseller_revenue=Common.IsNum(reseller_revenue)?double.Parse(reseller_revenue):0;
					referral_revenue=JSON.GetValue(cconfig,"referral_revenue");//去掉已经分成帐户的值
					double _referral_revenue=Common.IsNum(referral_revenue)?double.Parse(referral_revenue):0;
					revenue_r=0;
					//按时间计算差额
					if(stime<cTime && etime>cTime)
					{
						// The period in progress is charged for one more small step than has
						// already passed: an hour for day-based services, a minute for hour-based
						// ones and a day for month-based ones.
						DateTime nextTime;
						switch(time_cycle)
						{
							case "1":
								nextTime=cTime.AddHours(1);
								break;
							case "2":
								nextTime=cTime.AddMinutes(1);
								break;
							default:
								nextTime=cTime.AddDays(1);
								break;
                        }
						// diftime is the share of the period left after that step. Example: a
						// month-based record of 30 days costing 30 is removed 10 days in. nextTime
						// is then 11 days in, so diftime is 19/30 and the refund is 19. revenue_r,
						// the earned part net of reseller and referral shares, is 11. Records that
						// start in the future keep their full amount.
						double diftime=(etime.Subtract(nextTime).TotalMinutes)/(etime.Subtract(stime).TotalMinutes);
						//去掉剩下的时间的转帐总值
						revenue_r=(amount-_reseller_revenue-_referral_revenue)*(1-diftime);
						amount*=diftime;
						_reseller_revenue*=diftime;
						_referral_revenue*=diftime;
						// settle_time keeps the creation time of the first running record, for use
						// in the settlement entry.
						if(settle_time=="0")
							settle_time=sqlDataReader.GetInt32(4).ToString();
					}
					if(amount>0)
						payCount+=amount;
					if(_reseller_revenue>0)
						resellerCount+=_reseller_revenue;
					if(_referral_revenue>0)
						referralCount+=_referral_revenue;
					if(revenue_r>0)
						settleCount+=revenue_r;
				}
				sqlDataReader.Close();
				// The totals are floored at zero and formatted to two decimals for the SQL text.
				if(payCount<0)
					payCount=0;
				if(resellerCount<0)
					resellerCount=0;
				if(referralCount<0)
					referralCount=0;
				if(settleCount<0)
					settleCount=0;
				service_pay=payCount.ToString("0.00");
				reseller_revenue=resellerCount.ToString("0.00");
				referral_revenue=referralCount.ToString("0.00");
				revenue_settle=settleCount.ToString("0.00");
			}
			string logDes=postParams["logDes"]==null?"":postParams["logDes"];
			string serviceTypeName=msSQL.SingleColValue("select ptname from [product_type] where ptid="+pgType);
			if(logDes=="")
				logDes="Remove service[#"+sID+"], "+serviceTypeName+"[#"+ssid+"]";
			else
				logDes=logDes+", "+serviceTypeName+"[#"+ssid+"]";
			//查询丢弃服务
			NameValueCollection moduleStrings=new NameValueCollection();
			moduleStrings["action"]="remove_service";
			moduleStrings["userID"]=uid;
			moduleStrings["productID"]=pID;
			moduleStrings["serviceID"]=sID;
			moduleStrings["ssid"]=ssid;
			moduleStrings["serviceData"]=Ajax.getAjax("service",uid,false,false,false,sID,"","",msSQL);//传输包含产品使用的上下文信息
			// The module must answer "0". Otherwise an ordinary delete stops and returns the reply
			// as "-1|...". A forced delete logs the reply, unless it is "Delete Inhibit", and goes
			// on removing the records.
			string returnStr=xModules.Action("getModuleResponse",moduleStrings);
			if(returnStr!="0")
			{
				if(forceDelete!="1")
				{
					msSQL.CloseConnection();
					if(returnStr.StartsWith("-1|")==false)
						returnStr="-1|"+returnStr;
					return returnStr;
				}
				else
				{
					if(returnStr.StartsWith("-1|"))
						returnStr=returnStr.Substring(3);
					if(returnStr!="Delete Inhibit")//特殊原因禁止删除
					{
						returnStr=logDes+", error:"+returnStr;
						if(returnStr.Length>255)
							returnStr=returnStr.Substring(0,255);
                        msSQL.ExecuteSql("insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus) values (" + uid + "," + sID + ",1,0,'" + returnStr.Replace("'", "''") + "',-1);");
                    }
				}
			}
			// Unexpired consumption records and the service row are removed first; the refund
			// below stands in for what those records had charged.
			string execSQL=string.Empty;
            //删除未到期账单,退回用户余额
            execSQL+="delete from [consumer_list] where serviceid=" + sID + " and etime>" + c_time + ";delete from [service_list] where sid=" + sID + ";";
			// The earned part of the running period is kept as one settlement record, so
			// consumption totals still show what was used.
			if(settleCount>0)
			{
				execSQL+="insert into [consumer_list] (serviceid,amount,stime,etime,cdes,ctime,pid,uid,stype) values ("+sID+","+revenue_settle+","+c_time+","+c_time+",'Clearing settlement',"+settle_time+","+pID+","+uid+","+pgType+");";
			}
			// The reseller's share of the refunded time is taken back from its balance and logged
			// as a negative payment.
			if(resellerCount>0 && resellerID!="0")
			{
				string reseller_balance=msSQL.SingleColValue("select balance from [user_list] where uid="+resellerID);
				if(reseller_balance==null)
					reseller_balance="0";
				execSQL+="insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values ("+SiteHelper.getPayLogID(resellerID)+","+resellerID+",-"+reseller_revenue+",'"+logDes.Replace("'","''")+", remove revenue',1,-2,"+(double.Parse(reseller_balance)-double.Parse(reseller_revenue))+");update [user_list] set balance=balance-"+reseller_revenue+" where uid="+resellerID+";";
			}
			if(referralCount>0 && referral!="0")//处理推介返点，只对现金账户有操作
			{
				// The referrer's commision_total field is lowered by the referral share, and the
				// payment log entry for it carries no balance value.
				string commissionTotal=msSQL.SingleColValue("select fvalue from [user_field] where uid="+referral+" and ftype=0 and fname='commision_total'");
				if(!Common.IsNum(commissionTotal))
					commissionTotal="0";
				commissionTotal=(double.Parse(commissionTotal)-double.Parse(referral_revenue)).ToString();
				execSQL+="insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype) values ("+SiteHelper.getPayLogID(referral)+","+referral+",-"+referral_revenue+",'"+logDes.Replace("'","''")+", remove revenue',1,-2);update [user_field] set fvalue='"+commissionTotal+"' where uid="+referral+" and ftype=0 and fname='commision_total';";
			}
			logDes+=", refund the balance["+service_pay+"]. |"+sname;
			string pSConfig=msSQL.SingleColValue("select psconfig from [product_list] where pid="+pID);
			string nastock=JSON.GetValue(pSConfig,"nastock");
            // The user gets service_pay back, loses one from the service count and keeps the
            // updated delete quota; the product's sales count drops by one.
            execSQL += "insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values (" + SiteHelper.getPayLogID(uid) + "," + uid + "," + service_pay + ",'" + logDes.Replace("'", "''") + "',1,1," + (user_balance + double.Parse(service_pay)) + ");update [user_list] set vcount=vcount-1,balance=balance+" + service_pay + ",total=total-" + service_pay + ",cvdate=" + cvdate.ToString() + ",dvcount=" + dvcount + " where uid=" + uid + ";update [product_list] set psales=psales-1 where pid=" + pID + ";";
			// Stock is returned unless the product's nastock is "1", and only for products whose
			// stock is 0 or more, since add never decrements a negative stock.
			if(nastock!="1")
				execSQL+="update [product_list] set pstock=pstock+1 where pid="+pID+" and pstock>-1;";
			// With refunds off, or nothing unexpired, this is "0|0", which backgroundTask treats
			// as a plain success.
			returnStr="0|"+service_pay;
			try
			{
				msSQL.ExecuteSql(execSQL);
			}
			catch(Exception err)
			{
				returnStr="-1|"+err.Message;
			}
			msSQL.CloseConnection();
			return returnStr;
		}

		/// <summary>
		/// Runs the frequent checks in order. It first activates pending services when any exist,
		/// then handles expiry reminders and renewals, then syncs the clock and reports the license
		/// check. innerSQL is closed before ntpSync, which only needs msSQL.
		/// </summary>
		private static string checkStatus()
		{
			MsSQL msSQL=new MsSQL(SiteHelper.mCode());
			MsSQL innerSQL = new MsSQL(SiteHelper.mCode());
			msSQL.OpenConnection(SiteHelper.connString());
			innerSQL.OpenConnection(SiteHelper.connString());
            // Pending services are those with sstatus -1.
            if (msSQL.SingleColValue("select sid from [service_list] where sstatus=-1") != null)
            {
                activateServices(msSQL, innerSQL);
            }
            checkAutoMatic(msSQL, innerSQL);

            innerSQL.CloseConnection();
            ntpSync(msSQL);
            HttpContext.Current.Response.Write(SiteHelper.GetLicenseCheckResult(msSQL) + "<br />");
            msSQL.CloseConnection();
            Common.responseMsg("Done.");
			return "";
        }

        /// <summary>
        /// Activates up to three pending services per run, picked at random by ORDER BY NEWID()
        /// from ten pending ones. A per-service WebCache flag makes an overlapping run skip a
        /// service that is already being activated. The flag is removed after either success or
        /// failure.
        /// </summary>
        private static void activateServices(MsSQL msSQL, MsSQL innerSQL)
        {
            //讀取為開通服務(sstatus=-1)
            Hashtable serviceConfig=null;
            SqlDataReader sqlDataReader;
            sqlDataReader = msSQL.ExecuteSqlRs("select top 3 sid,uid,pid,stype,ssid,sconfig,sname from [service_list] where sid in (select top 10 sid from [service_list] where sstatus=-1) order by newid()");
            while(sqlDataReader.Read())
            {
                string sid = sqlDataReader.GetInt32(0).ToString();
                string uid = sqlDataReader.GetInt32(1).ToString();
                string pid = sqlDataReader.GetInt32(2).ToString();
                string pgType = sqlDataReader.GetInt32(3).ToString();
                string ssid = sqlDataReader.GetInt32(4).ToString();
                string sconfig = sqlDataReader.GetString(5);
                string sname = sqlDataReader.GetString(6);
                string activating = (SiteHelper.WebCache["is_activate_service_" + sid] == null ? "0" : SiteHelper.WebCache["is_activate_service_" + sid].ToString());
                if (activating=="1")
                {
                    HttpContext.Current.Response.Write("Service " + sid + " are already being activating!" + "<br />");
                    continue;
                }
                SiteHelper.WebCache["is_activate_service_" + sid] = "1";
                NameValueCollection moduleStrings = new NameValueCollection();
                moduleStrings["action"] = "activate_service";
                moduleStrings["userID"] = uid;
                moduleStrings["productID"] = pid;
                moduleStrings["serviceID"] = sid;
                moduleStrings["serviceType"] = pgType;
                moduleStrings["serviceConfig"] = sconfig;
                moduleStrings["userData"] = Ajax.getAjax("user", uid, false, false, false, "", "", "module", innerSQL);//传输包含产品使用的上下文信息
                // The module answers "-1|reason", or JSON that must include a numeric, non-zero
                // ssid as the sub-service id. JSON that cannot be read, or a bad ssid, is turned
                // into a "-1|" reply.
                sconfig = xModules.Action("getModuleResponse", moduleStrings);
                string execSQL;
                if(!sconfig.StartsWith("-1|"))
                {
                    try
                    {
                        serviceConfig = (Hashtable)JSON.Deserialize(sconfig);
                        ssid = serviceConfig["ssid"] == null ? "" : serviceConfig["ssid"].ToString();
                        if (!Common.IsNum(ssid))
                            ssid = "0";
                        if (ssid == "0")
                            sconfig = "-1|Invalid sub-service ID";
                    }
                    catch (Exception err)
                    {
                        sconfig = "-1|" + err.Message;
                    }
                }
                if (sconfig.StartsWith("-1|"))
                {
                    sconfig = "Activate service " + sid + " error:" + sconfig.Substring(3);
                    if (sconfig.Length > 255)
                        sconfig = sconfig.Substring(0, 255);
					// A failed activation is logged and moves the service to status -2, which
					// takes it out of the pending pool. The log text is passed as a parameter.
					execSQL="insert into [log_list] (uid,vid,ltype,lprice,ldes,lstatus) values ("+uid+","+sid+",1,0,@ldes,-1);update [service_list] set sstatus=-2 where sid="+sid+";";
					innerSQL.ExecuteSql(execSQL,new SqlParameter("@ldes",sconfig));
					HttpContext.Current.Response.Write(sconfig+"<br />");
					SiteHelper.WebCache.Remove("is_activate_service_"+sid);
					continue;
                }
                // The module's serviceName wins. An empty name becomes the product type's ptename
                // plus "#" and the ssid; for example, a type named VPS with ssid 17 gives
                // "VPS#17".
                sname = serviceConfig["serviceName"]==null?sname:Common.ConvertString(serviceConfig["serviceName"].ToString());
                if (sname == "")
                    sname = innerSQL.SingleColValue("select ptename from [product_type] where ptid=" + pgType) + "#" + ssid;
                if (sname.Length > 255)
                    sname = sname.Substring(0, 255);
				// Status 0 marks the service active, with the module's config stored as sconfig.
				execSQL="update [service_list] set ssid="+ssid+",sstatus=0,sconfig='"+JSON.Serialize(serviceConfig)+"',sname='"+sname+"' where sid="+sid;
				innerSQL.ExecuteSql(execSQL);

                HttpContext.Current.Response.Write("Activate service " + sid + " OK!<br />");
                SiteHelper.WebCache.Remove("is_activate_service_" + sid);
            }
            sqlDataReader.Close();

        }
	
        /// <summary>
        /// Handles due dates in three steps. It collects services due for a reminder, tries to
        /// renew or expire those already overdue in status 3, and then sends the reminders.
        /// checktime counts reminders: 1 for the first one, 2 and 3 for the later ones. It returns
        /// early when the clock does not match NTP.
        /// </summary>
        private static string checkAutoMatic(MsSQL msSQL, MsSQL innerSQL)
        {
            if (!SiteHelper.ntpIsMatch()) return "-1|The system time does not match NTP";
            //获取到期服务
            string noticeIDs = "0";
            string titleTpl = string.Empty, bodyTpl = string.Empty;
            string execSQL = string.Empty;
            string message = string.Empty;
            string renewResult = string.Empty;
            double user_balance = 0;
            DateTime sDueDate = DateTime.Now;
            string sms_setting = SiteHelper.readConfig("sms");
            string notification = SiteHelper.readConfig("notification");
            string sendMailRenew = JSON.GetValue(notification, "email_service_renew");
            string sendMailDel = JSON.GetValue(notification, "email_service_del");
            string sendSMSRenew = JSON.GetValue(notification, "sms_service_renew");
            string sendSMSDel = JSON.GetValue(notification, "sms_service_del");
            string mobile = "0", umail = string.Empty;
            string ptConfig=string.Empty;
            SqlDataReader innerReader;
            SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select ptid,ptname,ptconfig from [product_type]");
            NameValueCollection product_service_types=new NameValueCollection();//商品类型，供发邮件取值用
            while (sqlDataReader.Read())
            {
                int autorenew;
                string serviceType = sqlDataReader.GetInt32(0).ToString();
                product_service_types["pt_" + serviceType] = sqlDataReader.GetString(1);
                ptConfig = sqlDataReader.GetString(2);
                // Each product type has up to three reminder windows, noticedays1 to noticedays3,
                // in days with defaults of 7, 3 and 1. A window of 0 is skipped for the second and
                // third; for the first, it still selects active services that are already past
                // due.
                for (autorenew = 1; autorenew < 4; autorenew++)
                {
                    string days = JSON.GetValue(ptConfig, "noticedays" + autorenew.ToString());
                    if (!Common.IsNum(days))
                    {
                        if (autorenew == 1)
                            days = "7";
                        else if (autorenew == 2)
                            days = "3";
                        else
                            days = "1";
                    }
                    if (days == "0" && autorenew > 1) continue;
					days=Common.convertTime2Int(DateTime.Now.AddDays(int.Parse(days))).ToString();
                    if (autorenew == 1)
                    {
                        // The first window takes active services (status 0) due within it. The
                        // later windows take reminded services (status 3) that have not yet
                        // expired and whose checktime equals the window number, so each reminder
                        // is sent once.
                        innerReader = innerSQL.ExecuteSqlRs("select sid from [service_list] where stype=" + serviceType + " and etime<" + days + " and sstatus=0");
                    }
                    else
                    {
                        innerReader = innerSQL.ExecuteSqlRs("select sid from [service_list] where stype=" + serviceType + " and etime<" + days + " and etime>" + Common.convertTime2Int(DateTime.Now) + " and sstatus=3 and checktime=" + autorenew);
                    }
                    while (innerReader.Read())
                    {
                        noticeIDs = noticeIDs + "," + innerReader.GetInt32(0);
                    }
                    innerReader.Close();
                }
            }
            sqlDataReader.Close();
            // Overdue services in status 3 reached that status through a reminder. An active
            // service that has just expired is therefore reminded first, and renewed or expired on
            // a later run.
            if (msSQL.SingleColValue("select sid from [service_list] where etime<" + Common.convertTime2Int(DateTime.Now) + " and sstatus=3") != null)
            {
                sqlDataReader = msSQL.ExecuteSqlRs("select sname,cvalue,cconfig from [sys_config] where cname='mail_renew_failed' and ctype=9");
                if (sqlDataReader.Read())
                {
                    titleTpl = Common.UnConvertString(sqlDataReader.GetString(0));
                    sqlDataReader.GetString(1);
                    bodyTpl = Common.UnConvertString(sqlDataReader.GetString(2));
                }
                sqlDataReader.Close();
                string sms_format = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sms_renew_failed' and ctype=9");
                sqlDataReader = msSQL.ExecuteSqlRs("select sid,uid,stype,ssid,sprice,spmothod,spcycle,etime,autorenew,sname from [service_list] where etime<" + Common.convertTime2Int(DateTime.Now) + " and sstatus=3");
                while (sqlDataReader.Read())
                {
                    string sid = sqlDataReader.GetInt32(0).ToString();
                    string uid = sqlDataReader.GetInt32(1).ToString();
                    string serviceType = sqlDataReader.GetInt32(2).ToString();
                    string ssid = sqlDataReader.GetInt32(3).ToString();
                    double sprice = sqlDataReader.GetDouble(4);
                    int smethod = sqlDataReader.GetInt32(5);
                    int cycle = sqlDataReader.GetInt32(6);
                    sDueDate = Common.convertInt2Time(sqlDataReader.GetInt32(7));
                    int autorenew = sqlDataReader.GetInt32(8);
                    string sname = sqlDataReader.GetString(9);
                    NameValueCollection formStrings = new NameValueCollection();
                    string resellerID = "0";
                    innerReader = innerSQL.ExecuteSqlRs("select uname,name,umail,vcount,balance,total,tel,reseller from [user_list] where uid=" + uid);
                    if (innerReader.Read())
                    {
                        formStrings["user_id"] = uid;
                        formStrings["user_name"] = innerReader.GetString(0);
                        formStrings["nickname"] = innerReader.GetString(1);
                        umail = innerReader.GetString(2);
                        formStrings["user_mail"] = umail;
                        formStrings["user_services"] = innerReader.GetInt32(3).ToString();
                        user_balance = innerReader.GetDouble(4);
                        formStrings["user_balance"] = user_balance.ToString("0.00");
                        formStrings["user_spending"] = innerReader.GetDouble(5).ToString("0.00");
                        mobile = innerReader.GetInt64(6).ToString();
                        formStrings["user_mobile"] = mobile;
                        resellerID = innerReader.GetInt32(7).ToString();
                    }
                    innerReader.Close();
                    formStrings["service_id"] = sid;
                    formStrings["service_price"] = sprice.ToString("0.00");
                    formStrings["due_date"] = sDueDate.ToString("yyyy-MM-dd HH:mm:ss");
                    formStrings["service_name"] = sname;
                    formStrings["pt_name"] = product_service_types["pt_" + serviceType];
                    formStrings["idc_name"] = SiteHelper.readConfig("idcname");
                    formStrings["idc_homepage"] = SiteHelper.readConfig("homepage");
                    formStrings["idc_mail"] = SiteHelper.readConfig("idcmail");
                    formStrings["domain"] = HttpContext.Current.Request.Url.Host;
                    if (resellerID != "0")
                    {
                        resellerID = innerSQL.SingleColValue("select rcvalue from [reseller_config] where uid=" + resellerID + " and rctype=0 and rcname='base_config'");
                        if (resellerID != null)
                        {
                            formStrings["idc_name"] = JSON.GetValue(resellerID, "name");
                            formStrings["idc_homepage"] = JSON.GetValue(resellerID, "homepage");
                            formStrings["idc_mail"] = JSON.GetValue(resellerID, "email");
                            formStrings["domain"] = JSON.GetValue(resellerID, "domain");
                        }
                    }
                    string sent_subject = SiteHelper.setMsgTags(titleTpl, formStrings);
                    string sent_body = SiteHelper.setMsgTags(bodyTpl, formStrings);
                    string sms_body = SiteHelper.setMsgTags(sms_format, formStrings);
                    execSQL = "";
                    message = "Service[" + sid + "] Renewal fails.";
                    bool delete_service = true;
                    // Only services with autorenew 0 and billing method 1 are renewed
                    // automatically, and only when the balance covers the stored renewal price;
                    // every other case expires.
                    if (autorenew == 0 && smethod == 1)
                    {
                        if (user_balance >= sprice)
                        {
                            // A WebCache flag keeps an overlapping run from renewing the same
                            // service twice. While the flag is set, the service is skipped with no
                            // changes.
                            string renewing = (SiteHelper.WebCache["is_renew_service_" + sid] == null ? "0" : SiteHelper.WebCache["is_renew_service_" + sid].ToString());
                            if (renewing == "1")
                            {
                                HttpContext.Current.Response.Write("Service " + sid + " are already being renewing!" + "<br />");
                                continue;
                            }
                            SiteHelper.WebCache["is_renew_service_" + sid] = "1";
                            NameValueCollection renewStrings = new NameValueCollection();
                            renewStrings["uid"] = uid;
                            renewStrings["serviceid"] = sid;
                            renewStrings["cycle"] = cycle.ToString();
                            renewStrings["isAdmin"] = "False";
                            renewStrings["isReseller"] = "False";
                            // renew is called as the owner, with no admin or reseller flag, so its
                            // ownership check passes and the stored cycle length is kept.
                            renewResult = Action("renew", renewStrings);
                            //模块更新服务(update_service)只是续费后的可选步骤：到期时间已延长即已扣费续费成功
                            if (renewResult == "0" || innerSQL.SingleColValue("select etime from [service_list] where sid=" + sid) != Common.convertTime2Int(sDueDate).ToString())
                            {
                                delete_service = false;
                                message = "";
                            }
                            else
                            {
                                message += renewResult;
                                if (message.Length > 255)
                                    message = message.Substring(0, 255);
                                message = message.Replace("'", "`");
                                // A failed renewal sets autorenew to 1, so later runs no longer
                                // try to renew the service automatically.
                                execSQL = execSQL + "update [service_list] set autorenew=1 where sid=" + sid + ";";
                            }
                            SiteHelper.WebCache.Remove("is_renew_service_" + sid);
                        }
                        else
                        {
                            // Example: "Service[12] Renewal fails." becomes "Service[12] auto
                            // Renewal fails. lack of balance!", with the insert placed at the
                            // first space.
                            message = message.Insert(message.IndexOf(" "), " auto");
                            message += " lack of balance!";
                        }
                    }
                    else
                    {
                        message = "Expired without Renewal.";
                    }
                    if (delete_service == true)
                    {
                        // Status 4 marks the service expired, and backgroundTask later suspends it
                        // and finally deletes it. An optional notice ticket and an SMS of type 102
                        // are queued as well.
                        execSQL = execSQL + "update [service_list] set sstatus=4 where sid=" + sid + ";";
                        if (sendMailDel == "1")
                        {
                            execSQL = execSQL + "insert into [ticket_list] (uid,vid,ttype,ttitle,tcontent,tstatus,rtime) values (" + uid + "," + sid + ",1,'" + sent_subject.Replace("'", "''") + "','" + sent_body.Replace("'", "''") + "',5,"+Common.convertTime2Int(DateTime.Now)+");";
                        }
                        if (sms_setting != "0" && sendSMSDel == "1" && SiteHelper.isMPNumber(mobile))
                        {
                            execSQL += SiteHelper.sendMessages(true, uid, sid, "SMS Sender", sms_body, mobile, "102", "", false, null, null);
                        }
                        // The charge is zeroed, so the payment log records the failure message
                        // with an amount of 0.
                        sprice = 0;
                    }
                    // A log entry is written for every failure; a successful renewal clears the
                    // message, so nothing is logged for it.
                    if (message!="")
                    {
                        execSQL += "insert into [pay_list] (id,uid,amount,pdes,pstatus,ptype,pbalance) values (" + SiteHelper.getPayLogID(uid) + "," + uid + ",-" + sprice.ToString() + ",'" + message + "',1,-1," + (user_balance - sprice) + ");";
                    }
                    if (execSQL != string.Empty)
                        innerSQL.ExecuteSql(execSQL);
                }
                sqlDataReader.Close();
            }

            // Reminders go to the collected ids using the mail_renew template; notice_times tells
            // the template which reminder this is.
            if (noticeIDs != "0")
            {
                noticeIDs = noticeIDs.Substring(2);
                execSQL = "";
                sqlDataReader = msSQL.ExecuteSqlRs("select sname,cvalue,cconfig from [sys_config] where cname='mail_renew' and ctype=9");
                if (sqlDataReader.Read())
                {
                    titleTpl = Common.UnConvertString(sqlDataReader.GetString(0));
                    sqlDataReader.GetString(1);
                    bodyTpl = Common.UnConvertString(sqlDataReader.GetString(2));
                }
                sqlDataReader.Close();
                string sms_format = msSQL.SingleColValue("select cconfig from [sys_config] where cname='sms_renew' and ctype=9");
                sqlDataReader = msSQL.ExecuteSqlRs("select sid,uid,stype,ssid,sprice,spmothod,spcycle,etime,sstatus,sname,checktime from [service_list] where sid in (" + noticeIDs + ")");
                while (sqlDataReader.Read())
                {
                    string sid = sqlDataReader.GetInt32(0).ToString();
                    string uid = sqlDataReader.GetInt32(1).ToString();
                    string serviceType = sqlDataReader.GetInt32(2).ToString();
                    string ssid= sqlDataReader.GetInt32(3).ToString();
                    double sprice= sqlDataReader.GetDouble(4);
                    int smethod= sqlDataReader.GetInt32(5);
                    int cycle = sqlDataReader.GetInt32(6);
                    sDueDate = Common.convertInt2Time(sqlDataReader.GetInt32(7));
                    int sstatus = sqlDataReader.GetInt32(8);
                    string sname = sqlDataReader.GetString(9);
                    int noticeTimes = sqlDataReader.GetInt32(10);
                    // A service that is still active is getting its first reminder, whatever
                    // checktime held.
                    if (sstatus == 0)
                        noticeTimes = 1;
                    NameValueCollection formStrings = new NameValueCollection();
                    string resellerID = "0";
                    innerReader = innerSQL.ExecuteSqlRs("select uname,name,umail,vcount,balance,total,tel,reseller from [user_list] where uid=" + uid);
                    if (innerReader.Read())
                    {
                        formStrings["user_id"] = uid;
                        formStrings["user_name"] = innerReader.GetString(0);
                        formStrings["nickname"] = innerReader.GetString(1);
                        umail = innerReader.GetString(2);
                        formStrings["user_mail"] = umail;
                        formStrings["user_services"] = innerReader.GetInt32(3).ToString();
                        formStrings["user_balance"] = innerReader.GetDouble(4).ToString("0.00");
                        formStrings["user_spending"] = innerReader.GetDouble(5).ToString("0.00");
                        mobile = innerReader.GetInt64(6).ToString();
                        formStrings["user_mobile"] = mobile;
                        resellerID = innerReader.GetInt32(7).ToString();
                    }
                    innerReader.Close();
                    formStrings["service_id"] = sid;
                    formStrings["service_price"] = sprice.ToString("0.00");
                    formStrings["due_date"] = sDueDate.ToString("yyyy-MM-dd HH:mm:ss");
                    formStrings["service_name"] = sname;
                    formStrings["pt_name"] = product_service_types["pt_" + serviceType];
                    formStrings["idc_name"] = SiteHelper.readConfig("idcname");
                    formStrings["idc_homepage"] = SiteHelper.readConfig("homepage");
                    formStrings["idc_mail"] = SiteHelper.readConfig("idcmail");
                    formStrings["domain"] = HttpContext.Current.Request.Url.Host;
                    if (resellerID != "0")
                    {
                        resellerID = innerSQL.SingleColValue("select rcvalue from [reseller_config] where uid=" + resellerID + " and rctype=0 and rcname='base_config'");
                        if (resellerID != null)
                        {
                            formStrings["idc_name"] = JSON.GetValue(resellerID, "name");
                            formStrings["idc_homepage"] = JSON.GetValue(resellerID, "homepage");
                            formStrings["idc_mail"] = JSON.GetValue(resellerID, "email");
                            formStrings["domain"] = JSON.GetValue(resellerID, "domain");
                        }
                    }
                    formStrings["notice_times"] = noticeTimes.ToString();
                    string sent_subject = SiteHelper.setMsgTags(titleTpl, formStrings);
                    string sent_body = SiteHelper.setMsgTags(bodyTpl, formStrings);
                    string sms_body = SiteHelper.setMsgTags(sms_format, formStrings);
					// Example: the first reminder, 7 days out, sends notice_times 1 and stores
					// checktime 2. At 3 days the second window matches checktime 2, sends 2 and
					// stores 3. At 1 day the third window sends 3 and stores 4, which no window
					// matches.
					noticeTimes++;
                    execSQL=execSQL+"update [service_list] set sstatus=3,checktime="+noticeTimes+" where sid="+sid+";";
                    if (sendMailRenew == "1")
                    {
                        execSQL = execSQL + "insert into [ticket_list] (uid,vid,ttype,ttitle,tcontent,tstatus,rtime) values (" + uid + "," + sid + ",2,'" + sent_subject.Replace("'", "''") + "','" + sent_body.Replace("'", "''") + "',5,"+Common.convertTime2Int(DateTime.Now)+");";
                    }
                    if (sms_setting != "0" && sendSMSRenew == "1" && SiteHelper.isMPNumber(mobile))
                    {
                        execSQL+= SiteHelper.sendMessages(true, uid, sid, "SMS Sender", sms_body, mobile, "103", "", false, null, null);
                    }
                }
                sqlDataReader.Close();
                if (execSQL != string.Empty)
                    innerSQL.ExecuteSql(execSQL);
            }
            return "";
        }

        /// <summary>
        /// Handles one expired service per run, then runs the backup and the cleanup. Here
        /// checktime is reused as a yyyyMMdd stamp, so each service is handled at most once a day.
        /// Reminder counts, at most 4, are below any such stamp, so a newly expired service
        /// qualifies on its first run.
        /// </summary>
        private static void backgroundTask()
        {
            MsSQL msSQL = new MsSQL(SiteHelper.mCode());
            msSQL.OpenConnection(SiteHelper.connString());
            string sid = "0";
            string uid = "0";
            string pid = "0";
            string pgType = "0";
            string ssid = "0";
            string sconfig = string.Empty;
            string result = string.Empty;
            DateTime sDueDate = DateTime.Now;
            NameValueCollection delStrings = new NameValueCollection();
            // One status 4 service not yet handled today is chosen at random.
            SqlDataReader sqlDataReader = msSQL.ExecuteSqlRs("select top 1 sid,uid,pid,stype,ssid,etime,sconfig from [service_list] where sid in (select sid from [service_list] where sstatus=4 and checktime<" + DateTime.Now.ToString("yyyyMMdd") + ") order by newid()");
            if (sqlDataReader.Read())
            {
                sid = sqlDataReader.GetInt32(0).ToString();
                uid = sqlDataReader.GetInt32(1).ToString();
                pid = sqlDataReader.GetInt32(2).ToString();
                pgType = sqlDataReader.GetInt32(3).ToString();
                ssid = sqlDataReader.GetInt32(4).ToString();
                sDueDate = Common.convertInt2Time(sqlDataReader.GetInt32(5));
                sconfig = sqlDataReader.GetString(6);
            }
            sqlDataReader.Close();
            if (sid != "0")
            {
                string ptConfig = msSQL.SingleColValue("select ptconfig from [product_type] where ptid=" + pgType);
                // enddays (default 0) and deldays (default 7) count days past the due date: beyond
                // deldays the service is deleted, and beyond enddays it is suspended. Example:
                // with the defaults, a service is suspended from the first run after it expires
                // and deleted once it is more than 7 days overdue.
                string enddays = JSON.GetValue(ptConfig, "enddays");
                if (!Common.IsNum(enddays))
                    enddays = "0";
                string deldays = JSON.GetValue(ptConfig, "deldays");
                if (!Common.IsNum(deldays))
                    deldays = "7";
                if (sDueDate < DateTime.Now.AddDays(-int.Parse(deldays)))
                {
                    // The deletion is forced, so module errors and delete quotas do not stop it,
                    // and it refunds nothing.
                    delStrings["serviceid"] = sid;
                    delStrings["returnBalance"] = "0";
                    delStrings["logDes"] = "Remove expired service[" + sid + "]";
                    delStrings["forceDelete"] = "1";
                    result = Action("del", delStrings);
                    // A "0|0" reply from del is replaced by the log description for the response.
                    if (result == "0|0")
                        result = delStrings["logDes"];
                    if (result.StartsWith("-1|"))
                    {
                        result = "Remove expired Service[" + sid + "] error: " + Common.ConvertString(result.Substring(3));
                        if (result.Length > 255)
                            result = result.Substring(0, 255);
                        msSQL.ExecuteSql("insert into [log_list] (vid,ltype,ldes,lstatus) values (" + sid + ",1,'" + result + "',1);");
                    }
                    HttpContext.Current.Response.Write(result);
                }
                else if (sDueDate < DateTime.Now.AddDays(-int.Parse(enddays)))
                {
                    NameValueCollection moduleStrings = new NameValueCollection();
                    // Suspension informs the module through update_service with status 4 and
                    // actionFrom autoSuspend, and the outcome is logged either way.
                    moduleStrings["action"] = "update_service";
                    moduleStrings["userID"] = uid;
                    moduleStrings["productID"] = pid;
                    moduleStrings["serviceID"] = sid;
                    moduleStrings["ssid"] = ssid;
                    moduleStrings["serviceStatus"] = "4";
                    moduleStrings["serviceConfig"] = sconfig;
                    moduleStrings["actionFrom"] = "autoSuspend";
                    moduleStrings["serviceData"] = Ajax.getAjax("service", uid, false, false, false, sid, "", "", msSQL);
                    result = xModules.Action("getModuleResponse", moduleStrings);
                    if (result != "0")
                    {
                        if (result.StartsWith("-1|"))
                            result = result.Substring(3);
                        result = "Error:" + Common.ConvertString(result);
                    }
                    else
                        result = "";
                    result = "Suspend expired Service[" + sid + "]." + result;
                    if (result.Length > 255)
                        result = result.Substring(0, 255);
                    msSQL.ExecuteSql("insert into [log_list] (vid,ltype,ldes,lstatus) values (" + sid + ",1,'" + result + "',1);");
                    HttpContext.Current.Response.Write(result);
                }
                // The date stamp is written whatever the outcome, which keeps the service from
                // being picked again today.
                msSQL.ExecuteSql("update [service_list] set checktime=" + DateTime.Now.ToString("yyyyMMdd") + " where sid=" + sid);
            }
            result = autoBackup(msSQL);
            HttpContext.Current.Response.Write("<br />" + result);
            clearTicket(msSQL);
            msSQL.CloseConnection();
        }

        /// <summary>
        /// Backs up the database at most every frequency days (default 5), and only when backups
        /// are enabled and the current hour matches backuphour. Before that, it deletes backups
        /// older than autoclear days (default 15). Files go to Backup_Path from appSettings, or to
        /// /files/backup/, in a database subfolder.
        /// </summary>
        private static string autoBackup(MsSQL msSQL)
        {
            string backupPath = WebConfigurationManager.AppSettings["Backup_Path"] == null ? "" : WebConfigurationManager.AppSettings["Backup_Path"];
            if (backupPath == "")
                backupPath = HttpContext.Current.Server.MapPath("/files/backup/");
            string databasePath = backupPath + "database\\";
            if (!Directory.Exists(databasePath))
                Directory.CreateDirectory(databasePath);
            string backupSetting = msSQL.SingleColValue("select cconfig from [sys_config] where cname='backup_setting' and ctype=5");
            if (JSON.GetValue(backupSetting, "enabled") != "1")
                return "Auto backup disabled";
            if (DateTime.Now.Hour.ToString() != JSON.GetValue(backupSetting, "backuphour"))
                return "Non-executable time";
            string result = string.Empty;
            int autoclear = !Common.IsNum(JSON.GetValue(backupSetting, "autoclear")) ? 15 : int.Parse(JSON.GetValue(backupSetting, "autoclear"));
            string fileDate = string.Empty;
            DirectoryInfo directory = new DirectoryInfo(databasePath);
            // Backup names start with yyyy-MM-dd and an underscore, so the text before the first
            // underscore is parsed as the file's date. Files whose names do not parse as a date
            // are kept.
            foreach (FileInfo file in directory.GetFiles("*_*.bak.cs"))
            {
                try
                {
                    fileDate = file.Name;
                    fileDate = fileDate.Substring(0, fileDate.IndexOf("_"));
                    if (Common.isDateTime(fileDate) && DateTime.Parse(fileDate).AddDays(autoclear) < DateTime.Now)
                        file.Delete();
                }
                catch (Exception err)
                {
                    result = "Auto clear backup error:" + Common.ConvertString(err.Message);
                    if (result.Length > 255)
                        result = result.Substring(0, 255);
                    msSQL.ExecuteSql("insert into [log_list] (ltype,lprice,ldes,lstatus) values (1,0,'" + result + "',-1);");
                }
            }
            int frequency = !Common.IsNum(JSON.GetValue(backupSetting, "frequency")) ? 5 : int.Parse(JSON.GetValue(backupSetting, "frequency"));
            // A missing or unreadable lastbackup counts as a month ago, so the first enabled run
            // always backs up.
            DateTime lastBackup = !Common.isDateTime(JSON.GetValue(backupSetting, "lastbackup")) ? DateTime.Now.AddMonths(-1) : DateTime.Parse(JSON.GetValue(backupSetting, "lastbackup"));
            if (lastBackup.AddDays(frequency) > DateTime.Now)
                return "Do not need to a backup";
            try
            {
                byte[] randomBytes = new byte[8];
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                    rng.GetBytes(randomBytes);
                // Eight random bytes give 16 lowercase hex characters, which keep file names
                // distinct within one day.
                string fileName = DateTime.Now.ToString("yyyy-MM-dd") + "_" + BitConverter.ToString(randomBytes).Replace("-", "").ToLower();
                fileName = databasePath + fileName + ".bak.cs";
                string dbName = msSQL.SingleColValue("select db_name()");
                // BACKUP DATABASE with FORMAT and COMPRESSION writes a new media set to the file;
                // the current database name comes from db_name().
                msSQL.ExecuteSql("backup database \"" + dbName + "\" to disk='" + fileName + "' with format,compression;");
                Hashtable setting = new Hashtable();
                if (backupSetting != "")
                    setting = (Hashtable)JSON.Deserialize(backupSetting);
                // lastbackup is written back into the same setting JSON, which keeps its other
                // keys.
                setting["lastbackup"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                msSQL.ExecuteSql("update [sys_config] set cconfig='" + JSON.Serialize(setting) + "' where cname='backup_setting' and ctype=5");
                result = "Database backup success";
            }
            catch (Exception err)
            {
                result = "Auto backup error:" + Common.ConvertString(err.Message);
                if (result.Length > 255)
                    result = result.Substring(0, 255);
                msSQL.ExecuteSql("insert into [log_list] (ltype,lprice,ldes,lstatus) values (1,0,'" + result + "',-1);");
            }
            return result;
        }

        /// <summary>
        /// Queries the configured NTP server unless ntp_setting's enabled value is "0". When the
        /// answer is before the year 2000, it falls back to pool.ntp.org. A valid time is stored in
        /// ntp_setting and in WebCache, and the time used is written to the response.
        /// </summary>
        private static void ntpSync(MsSQL msSQL)
        {
            string ntp_setting = SiteHelper.readConfig("ntp_setting");
            string ntp_enabled = JSON.GetValue(ntp_setting, "enabled") == "0" ? "0" : "1";
            string ntpServer = JSON.GetValue(ntp_setting, "server");
            DateTime ntp_time = DateTime.Now;
            if (ntp_enabled != "0")
            {
                Networks networks = new Networks(SiteHelper.mCode());
                ntp_time = networks.GetNTP(ntpServer).ToLocalTime();
                // A time before 2000 is taken to mean a failed query.
                if (ntp_time < new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                {
                    ntp_time = networks.GetNTP("pool.ntp.org").ToLocalTime();
                }
            }
            if (ntp_enabled != "0" && ntp_time > new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc))
            {
                Hashtable ntpConfig = new Hashtable();
                ntpConfig["server"] = ntpServer;
                ntpConfig["enabled"] = ntp_enabled;
                ntpConfig["time"] = ntp_time.ToString("yyyy-MM-dd HH:mm:ss");

                msSQL.ExecuteSql("update [sys_config] set cvalue='" + JSON.Serialize(ntpConfig) + "' where cname='ntp_setting' and ctype=0;");
                // The cached copy under is_config_ntp_setting mirrors the value just stored in
                // sys_config.
                SiteHelper.WebCache["is_config_ntp_setting"] = JSON.Serialize(ntpConfig);
            }
            HttpContext.Current.Response.Write(ntp_time.ToString() + "<br />");
        }
    }
}
