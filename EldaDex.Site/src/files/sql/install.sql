CREATE TABLE [user_list] (
	[uid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[uname] [nvarchar](30) NOT NULL DEFAULT (N''),
	[name] [nvarchar](50) NOT NULL DEFAULT (N''),
	[upass] [nvarchar](50) NOT NULL DEFAULT (N''),
	[umail] [nvarchar](255) NOT NULL DEFAULT (N''),
	[utype] [int] NOT NULL DEFAULT (0),
	[balance] [float] NOT NULL DEFAULT (0),
	[total] [float] NOT NULL DEFAULT (0),
	[currency] [nvarchar](10) NOT NULL DEFAULT (N'RMB'),
	[tel] [bigint] NOT NULL DEFAULT (0),
	[qq] [bigint] NOT NULL DEFAULT (0),
	[referral] [int] NOT NULL DEFAULT (0),
	[reseller] [int] NOT NULL DEFAULT (0),
	[sutype] [int] NOT NULL DEFAULT (0),
	[uconfig] [nvarchar](max) NOT NULL DEFAULT (N''),
	[ustatus] [int] NOT NULL DEFAULT (0),
	[reg_ip] [nvarchar](50) NOT NULL DEFAULT (N''),
	[login_ip] [nvarchar](50) NOT NULL DEFAULT (N''),
	[logintime] [datetime] NOT NULL DEFAULT (getdate()),
	[regtime] [datetime] NOT NULL DEFAULT (getdate()),
	[vcount] [int] NOT NULL DEFAULT (0),
	[udes] [nvarchar](255) NOT NULL DEFAULT (N''),
	[apikey] [nvarchar](255) NOT NULL DEFAULT (N''),
	[adminps] [nvarchar](50) NOT NULL DEFAULT (N''),
	[cvdate] [int] NOT NULL DEFAULT (0),
	[rvcount] [int] NOT NULL DEFAULT (0),
	[dvcount] [int] NOT NULL DEFAULT (0),
	[extfield1] [nvarchar](255) NOT NULL DEFAULT (N''),
	[extfield2] [nvarchar](255) NOT NULL DEFAULT (N''),
	[extfield3] [nvarchar](255) NOT NULL DEFAULT (N''),
	[extfield4] [nvarchar](255) NOT NULL DEFAULT (N''),
	[extfield5] [nvarchar](255) NOT NULL DEFAULT (N''),
	[extfield6] [nvarchar](255) NOT NULL DEFAULT (N''),
	[extfield7] [nvarchar](255) NOT NULL DEFAULT (N''),
	[extfield8] [nvarchar](255) NOT NULL DEFAULT (N''),
	[extfield9] [nvarchar](255) NOT NULL DEFAULT (N''),
	[extfield10] [nvarchar](255) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
CREATE TABLE [sys_config] (
	[cid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[sname] [nvarchar](50) NOT NULL DEFAULT (N''),
	[cname] [nvarchar](30) NOT NULL DEFAULT (N''),
	[cvalue] [nvarchar](max) NOT NULL DEFAULT (N''),
	[cdes] [nvarchar](255) NOT NULL DEFAULT (N''),
	[ctype] [int] NOT NULL DEFAULT (0),
	[cconfig] [nvarchar](max) NOT NULL DEFAULT (N''),
	[cstatus] [int] NOT NULL DEFAULT (0),
	[corder] [int] NOT NULL DEFAULT (0),
	[extfield1] [int] NOT NULL DEFAULT (0),
	[extfield2] [int] NOT NULL DEFAULT (0)
) ON [PRIMARY];
GO
CREATE TABLE [service_list] (
	[sid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[uid] [int] NOT NULL DEFAULT (0),
	[pid] [int] NOT NULL DEFAULT (0),
	[stype] [int] NOT NULL DEFAULT (0),
	[ssid] [int] NOT NULL DEFAULT (0),
	[sfprice] [float] NOT NULL DEFAULT (0),
	[sprice] [float] NOT NULL DEFAULT (0),
	[spmothod] [int] NOT NULL DEFAULT (0),
	[spcycle] [int] NOT NULL DEFAULT (0),
	[ctime] [int] NOT NULL DEFAULT (0),
	[stime] [int] NOT NULL DEFAULT (0),
	[etime] [int] NOT NULL DEFAULT (0),
	[sstatus] [int] NOT NULL DEFAULT (0),
	[autorenew] [int] NOT NULL DEFAULT (0),
	[sdes] [nvarchar](500) NOT NULL DEFAULT (N''),
	[sconfig] [nvarchar](max) NOT NULL DEFAULT (N''),
	[sname] [nvarchar](255) NOT NULL DEFAULT (N''),
	[checktime] [int] NOT NULL DEFAULT (0),
	[strial] [int] NOT NULL DEFAULT (0),
	[ssetting] [nvarchar](max) NOT NULL DEFAULT (N''),
	[slabel] [nvarchar](50) NOT NULL DEFAULT (N''),
	[sulabel] [nvarchar](255) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
CREATE TABLE [product_list] (
	[pid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[pgid] [int] NOT NULL DEFAULT (0),
	[pname] [nvarchar](100) NOT NULL DEFAULT (N''),
	[pdes] [nvarchar](2000) NOT NULL DEFAULT (N''),
	[pstock] [int] NOT NULL DEFAULT (0),
	[psales] [int] NOT NULL DEFAULT (0),
	[ptsales] [int] NOT NULL DEFAULT (0),
	[pmsales] [int] NOT NULL DEFAULT (0),
	[pysales] [int] NOT NULL DEFAULT (0),
	[porder] [int] NOT NULL DEFAULT (0),
	[phidden] [int] NOT NULL DEFAULT (0),
	[pprice] [nvarchar](max) NOT NULL DEFAULT (N''),
	[pconfig] [nvarchar](max) NOT NULL DEFAULT (N''),
	[pupgrade] [nvarchar](max) NOT NULL DEFAULT (N''),
	[module] [int] NOT NULL DEFAULT (0),
	[psconfig] [nvarchar](max) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
CREATE TABLE [product_group] (
	[pgid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[pgname] [nvarchar](50) NOT NULL DEFAULT (N''),
	[pgtype] [int] NOT NULL DEFAULT (0),
	[pgdes] [nvarchar](255) NOT NULL DEFAULT (N''),
	[pcount] [int] NOT NULL DEFAULT (0),
	[pgorder] [int] NOT NULL DEFAULT (0),
	[pgpublic] [int] NOT NULL DEFAULT (0)
) ON [PRIMARY];
GO
CREATE TABLE [product_type] (
	[id] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[ptid] [int] NOT NULL DEFAULT (0),
	[ptname] [nvarchar](100) NOT NULL DEFAULT (N''),
	[ptename] [nvarchar](100) NOT NULL DEFAULT (N''),
	[ptorder] [int] NOT NULL DEFAULT (0),
	[pthidden] [int] NOT NULL DEFAULT (0),
	[ptconfig] [nvarchar](max) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
CREATE TABLE [pay_list] (
	[pid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[id] [bigint] NOT NULL DEFAULT (0),
	[uid] [int] NOT NULL DEFAULT (0),
	[amount] [float] NOT NULL DEFAULT (0),
	[pdes] [nvarchar](1000) NOT NULL DEFAULT (N''),
	[pstatus] [int] NOT NULL DEFAULT (0),
	[ptype] [int] NOT NULL DEFAULT (0),
	[pbalance] [float] NOT NULL DEFAULT (0),
	[pmid] [int] NOT NULL DEFAULT (0),
	[ctime] [int] NOT NULL DEFAULT (0),
	[ptime] [datetime] NOT NULL DEFAULT (getdate())
) ON [PRIMARY];
GO
CREATE TABLE [consumer_list] (
	[cid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[serviceid] [int] NOT NULL DEFAULT (0),
	[amount] [float] NOT NULL DEFAULT (0),
	[stime] [int] NOT NULL DEFAULT (0),
	[etime] [int] NOT NULL DEFAULT (0),
	[ctime] [int] NOT NULL DEFAULT (0),
	[cdes] [nvarchar](1000) NOT NULL DEFAULT (N''),
	[cconfig] [nvarchar](max) NOT NULL DEFAULT (N''),
	[pid] [int] NOT NULL DEFAULT (0),
	[uid] [int] NOT NULL DEFAULT (0),
	[stype] [int] NOT NULL DEFAULT (0)
) ON [PRIMARY];
GO
CREATE TABLE [ticket_list] (
	[tid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[ttid] [int] NOT NULL DEFAULT (0),
	[uid] [int] NOT NULL DEFAULT (0),
	[vid] [int] NOT NULL DEFAULT (0),
	[ttype] [int] NOT NULL DEFAULT (0),
	[ttitle] [nvarchar](255) NOT NULL DEFAULT (N''),
	[tcontent] [nvarchar](max) NOT NULL DEFAULT (N''),
	[ttime] [datetime] NOT NULL DEFAULT (getdate()),
	[tstatus] [int] NOT NULL DEFAULT (0),
	[email] [int] NOT NULL DEFAULT (0),
	[tdepartment] [int] NOT NULL DEFAULT (0),
	[rtime] [int] NOT NULL DEFAULT (0),
	[tnote] [nvarchar](1000) NOT NULL DEFAULT (N''),
	[submitter] [nvarchar](1000) NOT NULL DEFAULT (N''),
	[attcount] [int] NOT NULL DEFAULT (0)
) ON [PRIMARY];
GO
CREATE TABLE [utype_list] (
	[utype] [int] NOT NULL PRIMARY KEY,
	[tname] [nvarchar](50) NOT NULL DEFAULT (N''),
	[uttype] [int] NOT NULL DEFAULT (0),
	[utconfig] [nvarchar](max) NOT NULL DEFAULT (N'{}'),
	[utorder] [int] NOT NULL DEFAULT (0),
	[tprice] [float] NOT NULL DEFAULT (0),
	[tbalance] [float] NOT NULL DEFAULT (0)
) ON [PRIMARY];
GO
CREATE TABLE [reseller_config] (
	[rcid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[uid] [int] NOT NULL DEFAULT (0),
	[rctype] [int] NOT NULL DEFAULT (0),
	[rcname] [nvarchar](100) NOT NULL DEFAULT (N''),
	[rcvalue] [nvarchar](max) NOT NULL DEFAULT (N''),
	[rcstatus] [int] NOT NULL DEFAULT (0)
) ON [PRIMARY];
GO
CREATE TABLE [user_field] (
	[fid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[uid] [int] NOT NULL DEFAULT (0),
	[ftype] [int] NOT NULL DEFAULT (0),
	[fsid] [int] NOT NULL DEFAULT (0),
	[fname] [nvarchar](255) NOT NULL DEFAULT (N''),
	[fvalue] [nvarchar](max) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
CREATE TABLE [referral_pay] (
	[rid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[uid] [int] NOT NULL DEFAULT (0),
	[amount] [int] NOT NULL DEFAULT (0),
	[payto] [nvarchar](255) NOT NULL DEFAULT (N''),
	[rstatus] [int] NOT NULL DEFAULT (0),
	[rtime] [datetime] NOT NULL DEFAULT (getdate()),
	[rdes] [nvarchar](255) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
CREATE TABLE [gift_card] (
	[gid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[gnumber] [int] NOT NULL DEFAULT (0),
	[gcode] [nvarchar](50) NOT NULL DEFAULT (N''),
	[gamount] [float] NOT NULL DEFAULT (0),
	[guid] [int] NOT NULL DEFAULT (0),
	[stime] [int] NOT NULL DEFAULT (0),
	[etime] [int] NOT NULL DEFAULT (0),
	[gstatus] [int] NOT NULL DEFAULT (0),
	[gconfig] [nvarchar](max) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
CREATE TABLE [coupon_code] (
	[cid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[cgid] [int] NOT NULL DEFAULT (0),
	[ctype] [int] NOT NULL DEFAULT (0),
	[code] [nvarchar](50) NOT NULL DEFAULT (N''),
	[climit] [int] NOT NULL DEFAULT (0),
	[discount] [float] NOT NULL DEFAULT (0),
	[edate] [datetime] NOT NULL DEFAULT (getdate()),
	[cdes] [nvarchar](255) NOT NULL DEFAULT (N''),
	[cconfig] [nvarchar](max) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
CREATE TABLE [coupon_group] (
	[gid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[gname] [nvarchar](50) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
CREATE TABLE [news_list] (
	[nid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[ntitle] [nvarchar](100) NOT NULL DEFAULT (N''),
	[ncontent] [nvarchar](4000) NOT NULL DEFAULT (N''),
	[ntime] [datetime] NOT NULL DEFAULT (getdate()),
	[ntype] [int] NOT NULL DEFAULT (0),
	[nstatus] [int] NOT NULL DEFAULT (0),
	[nclick] [int] NOT NULL DEFAULT (0)
) ON [PRIMARY];
GO
CREATE TABLE [attachment_list] (
	[aid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[atype] [int] NOT NULL DEFAULT (0),
	[asid] [int] NOT NULL DEFAULT (0),
	[aname] [nvarchar](255) NOT NULL DEFAULT (N''),
	[aurl] [nvarchar](500) NOT NULL DEFAULT (N''),
	[atime] [int] NOT NULL DEFAULT (0),
	[extfield1] [int] NOT NULL DEFAULT (0),
	[extfield2] [nvarchar](255) NOT NULL DEFAULT (N''),
	[extfield3] [nvarchar](255) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
CREATE TABLE [mail_list] (
	[mailid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[uid] [int] NOT NULL DEFAULT (0),
	[vid] [int] NOT NULL DEFAULT (0),
	[subject] [nvarchar](500) NOT NULL DEFAULT (N''),
	[body] [nvarchar](max) NOT NULL DEFAULT (N''),
	[mtype] [int] NOT NULL DEFAULT (0),
	[to] [nvarchar](max) NOT NULL DEFAULT (N''),
	[mconfig] [nvarchar](max) NOT NULL DEFAULT (N''),
	[mstatus] [int] NOT NULL DEFAULT (0),
	[mtime] [int] NOT NULL DEFAULT (0)
) ON [PRIMARY];
GO
CREATE TABLE [log_list] (
	[lid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[uid] [int] NOT NULL DEFAULT (0),
	[vid] [int] NOT NULL DEFAULT (0),
	[ltype] [int] NOT NULL DEFAULT (0),
	[lprice] [float] NOT NULL DEFAULT (0),
	[ldes] [nvarchar](500) NOT NULL DEFAULT (N''),
	[lstatus] [int] NOT NULL DEFAULT (0),
	[ltime] [datetime] NOT NULL DEFAULT (getdate())
) ON [PRIMARY];
GO
CREATE TABLE [is_tracker_list] (
	[tid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[uid] [int] NOT NULL DEFAULT (0),
	[sid] [int] NOT NULL DEFAULT (0),
	[tip] [nvarchar](50) NOT NULL DEFAULT (N''),
	[tdes] [nvarchar](255) NOT NULL DEFAULT (N''),
	[ttime] [int] NOT NULL DEFAULT (0)
) ON [PRIMARY];
GO
CREATE TABLE [report_list] (
	[rid] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[rtype] [int] NOT NULL DEFAULT (0),
	[rtime] [int] NOT NULL DEFAULT (0),
	[rsubtype] [int] NOT NULL DEFAULT (0),
	[rconfig] [nvarchar](max) NOT NULL DEFAULT (N'')
) ON [PRIMARY];
GO
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Default backend theme',N'default',N'{"path":"/files/btheme/default/","lkey":"","files":"","version":"1.0","mtag":"default"}',N'Built-in backend theme',4,N'',1,1,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Default frontend theme',N'default',N'{"path":"/files/ftheme/default/","pages":"html/","lkey":"","files":"","version":"1.0","mtag":"default"}',N'Built-in frontend theme',10,N'{}',1,1,0,0);
GO
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'SSL',N'sslPlugin',N'{"jspath":"/files/js_plugin/sslPlugin/","encryption_key":"","files":"sslPlugin","version":"1.0","mtag":"sslPlugin"}',N'Sends visitors of the listed domains to https',2,N'',0,1,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Ticket mail',N'ticketplugin',N'{"jspath":"/files/js_plugin/ticketplugin/","encryption_key":"","files":"EldaDex.Net.Modules.Product|LumiSoft.Net","version":"1.0","mtag":"ticketplugin"}',N'Turns mailed replies (POP3) into ticket replies',2,N'',0,2,0,0);
GO
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Client ID',N'clientid',N'0',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Host key',N'hostkey',N'',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Site name',N'idcname',N'Example Hosting',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Site mail',N'idcmail',N'service@example.com',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Site mobile',N'idcmobile',N'',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Homepage',N'homepage',N'http://www.example.com',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'System API key',N'apikey',N'',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Data version',N'dversion',N'1.0',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Site status',N'site_status',N'{"status":"0","msg":"The site is under maintenance, please come back later."}',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'NTP setting',N'ntp_setting',N'{"server":"pool.ntp.org","enabled":"0","time":"0"}',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Access control',N'access_control',N'{"vcode_reg_graph":"0","vcode_login_graph":"0","vcode_reg_email":"0","vcode_reg_sms":"0","vcode_resetps_email":"1","vcode_resetps_sms":"0","vcode_length":"4","vcode_fontsize":"12","vcode_font":"Arial","vcode_color0":"#000000","vcode_color1":"#1f4e79","vcode_color2":"#7f1f1f","vcode_color3":"#1f5f2f","verification_login":"0","verification_order":"0","verification_manual":"0","verification_sms":"0","verification_email":"0","verification_user":"0"}',N'',0,N'{"ip_blacklist":""}',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Username blacklist',N'username_blacklist',N'',N'',0,N'admin,administrator,root,system,webmaster,xsadmin',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'SMTP',N'smtp',N'{"host":"127.0.0.1","username":"","password":"","port":"25","enablessl":"0","numberofsend":"5","timeout":"60"}',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Notification',N'notification',N'{"email_service_renew":"1","email_service_del":"1","sms_service_renew":"0","sms_service_del":"0","sms_admin_login":"0","email_admin_login":"0","sms_signature":"IDC"}',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'SMS balance',N'sms',N'0',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Template path',N'tp_path',N'{"backend":"/files/btheme/default/","backend_cache":"0","backend_theme_id":"1","backend_theme_key":"","frontend":"/files/ftheme/default/","frontend_pages":"html/","frontend_cache":"0","frontend_theme_id":"2","frontend_theme_key":""}',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Homepage URL',N'homepage_url',N'{"mode":"0","url":""}',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'User extended fields',N'user_extfield_setting',N'{}',N'',0,N'',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Update check',N'sys_check_update',N'',N'',0,N'{"system":"0","btheme":"0","ftheme":"0","js_plugin":"0","module_payment":"0","module_product":"0","local_system":"0","local_btheme":"0","local_ftheme":"0","local_js_plugin":"0","local_module_payment":"0","local_module_product":"0"}',0,0,0,0);
GO
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Support departments',N'support_department',N'',N'',5,N'{"dpids":"1,2","dpname_1":"Technical Support","dpmember_1":"","dpsend_1":"1","dponotice_1":"0","dpname_2":"Billing","dpmember_2":"","dpsend_2":"1","dponotice_2":"0"}',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Ticket settings',N'support_ticket_setting',N'',N'',5,N'{"closereply":"0","order":"0","refresh":"0","taketime":"0","autoclean_all":"0","autoclean_notice":"0","autoclose":"0"}',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'News types',N'news_type',N'',N'',5,N'{"nt_1":"Announcements","nt_2":"News"}',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Backup settings',N'backup_setting',N'',N'',5,N'{"enabled":"0","backuphour":"3","autoclear":"15","frequency":"1","lastbackup":""}',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Referral',N'referral',N'',N'',5,N'{"min_pay":"100","min_trans":"10","freeze":"30","url":"/"}',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'General',N'quick_reply',N'',N'',5,N'{"Thanks":"Thank you for contacting us. We will get back to you shortly.","Solved":"Your issue has been resolved. Please let us know if you need anything else."}',0,1,0,0);
GO
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Verification code for {＄user_mail}',N'mail_verify',N'{"sendername":"Example Hosting","ishtml":"1"}',N'',9,N'<p>Hello,</p><p>Your verification code is <b>{＄verification_code}</b>.</p><p>It was requested for {＄user_mail}. If you did not ask for it, please ignore this mail.</p><p>Regards,<br />{＄idc_name}<br />{＄idc_homepage}</p>',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'SMS verification code',N'sms_verify',N'{"sendername":"","ishtml":"0"}',N'',9,N'Your verification code is {＄verification_code}. {＄sms_signature}',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Your API key',N'mail_apikey',N'{"sendername":"Example Hosting","ishtml":"1"}',N'',9,N'<p>Hello {＄user_name},</p><p>Your API key is: <b>{＄apikey}</b></p><p>Keep it secret.</p><p>Regards,<br />{＄idc_name}<br />{＄idc_homepage}</p>',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Administrator login notice',N'mail_admin_login',N'{"sendername":"Example Hosting","ishtml":"1"}',N'',9,N'<p>User {＄user_name} (ID {＄user_id}) has just logged in to the administration area.</p><p>If this was not you, please change the password at once.</p><p>{＄sms_signature}</p>',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Administrator login notice',N'sms_admin_login',N'{"sendername":"","ishtml":"0"}',N'',9,N'User {＄user_name} (ID {＄user_id}) logged in to the administration area. {＄sms_signature}',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Welcome to {＄idc_name}',N'mail_reg',N'{"sendername":"Example Hosting","ishtml":"1"}',N'',9,N'<p>Hello {＄user_name},</p><p>Thank you for registering at {＄idc_name}.</p><p>You can log in at {＄idc_homepage} with your user name {＄user_name}.</p><p>Regards,<br />{＄idc_name}<br />{＄idc_homepage}</p>',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'{＄bulk_mail_title}',N'mail_bulk',N'{"sendername":"Example Hosting","ishtml":"1"}',N'',9,N'{＄bulk_mail_content}<p>Regards,<br />{＄idc_name}<br />{＄idc_homepage}</p>',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'{＄ticket_title}',N'mail_ticket',N'{"sendername":"Example Hosting","ishtml":"1"}',N'',9,N'<p>Your ticket #{＄ticket_id} has a new reply:</p><div>{＄ticket_content}</div><p>View the ticket: <a href="{＄ticket_url}">{＄ticket_url}</a></p><p>Regards,<br />{＄idc_name}<br />{＄idc_homepage}</p>',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'New order: service #{＄service_id}',N'mail_order_notice',N'{"sendername":"Example Hosting","ishtml":"1"}',N'',9,N'<p>User {＄user_name} (ID {＄user_id}) ordered service #{＄service_id} {＄service_name}.</p><p>Price: {＄service_price}<br />Due date: {＄due_date}</p>',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Renewal of service #{＄service_id} failed',N'mail_renew_failed',N'{"sendername":"Example Hosting","ishtml":"1"}',N'',9,N'<p>Hello {＄nickname},</p><p>The automatic renewal of your {＄pt_name} service #{＄service_id} {＄service_name} failed because your balance ({＄user_balance}) is lower than the renewal price ({＄service_price}).</p><p>The service expires on {＄due_date}. Please add funds and renew it in time.</p><p>Regards,<br />{＄idc_name}<br />{＄idc_homepage}</p>',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Renewal failed',N'sms_renew_failed',N'{"sendername":"","ishtml":"0"}',N'',9,N'Renewal of service #{＄service_id} {＄service_name} failed: balance {＄user_balance}, price {＄service_price}, due {＄due_date}. {＄sms_signature}',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Service #{＄service_id} expires on {＄due_date}',N'mail_renew',N'{"sendername":"Example Hosting","ishtml":"1"}',N'',9,N'<p>Hello {＄nickname},</p><p>Your {＄pt_name} service #{＄service_id} {＄service_name} expires on {＄due_date} (notice {＄notice_times}).</p><p>Renewal price: {＄service_price}. Your balance: {＄user_balance}.</p><p>Please renew it in time to avoid interruption.</p><p>Regards,<br />{＄idc_name}<br />{＄idc_homepage}</p>',0,0,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Renewal notice',N'sms_renew',N'{"sendername":"","ishtml":"0"}',N'',9,N'Service #{＄service_id} {＄service_name} expires on {＄due_date}, renewal price {＄service_price}. {＄sms_signature}',0,0,0,0);
GO
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Home',N'home',N'{"url":"/","target":"_blank","area":"0","active":"0"}',N'',6,N'',0,1,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Member area',N'member',N'{"url":"?","target":"_self","area":"2","active":"0"}',N'',6,N'',0,2,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Administration',N'admin',N'{"url":"?c=admin","target":"_self","area":"1","active":"0"}',N'',6,N'',2,3,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Refresh cache',N'ctc',N'{"url":"?c=ctc","target":"_self","area":"2","active":"0"}',N'',6,N'',2,4,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Log out',N'logout',N'{"url":"?c=logout","target":"_self","area":"0","active":"0"}',N'',6,N'',0,5,0,0);
GO
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Home',N'home',N'{"url":"?","target":"_self","area":"0","active":"0"}',N'',7,N'',0,1,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'My account',N'userinfo',N'{"url":"?c=userinfo","target":"_self","area":"0","active":"0"}',N'',7,N'',0,2,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Finance',N'finance',N'{"url":"?c=finance","target":"_self","area":"0","active":"0"}',N'',7,N'',0,3,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Order',N'order',N'{"url":"?c=order","target":"_self","area":"0","active":"0"}',N'',7,N'',0,4,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'My services',N'myservice',N'{"url":"?c=myservice","target":"_self","area":"0","active":"0"}',N'',7,N'',0,5,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Support tickets',N'tklist',N'{"url":"?c=tklist","target":"_self","area":"0","active":"0"}',N'',7,N'',0,6,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Referral',N'none',N'{"url":"?c=referral","target":"_self","area":"0","active":"0"}',N'',7,N'',0,7,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Member group',N'ut',N'{"url":"?c=ut","target":"_self","area":"0","active":"0"}',N'',7,N'',0,8,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Reseller settings',N'rconfig',N'{"url":"?c=rconfig","target":"_self","area":"0","active":"0"}',N'',7,N'',1,9,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Reseller members',N'rmuser',N'{"url":"?c=rmuser","target":"_self","area":"0","active":"0"}',N'',7,N'',1,10,0,0);
GO
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Admin home',N'admin',N'{"url":"?c=admin","target":"_self","area":"0","active":"0"}',N'',8,N'',0,1,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Members',N'muser',N'{"url":"?c=muser","target":"_self","area":"0","active":"0"}',N'',8,N'',0,2,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Member groups',N'mut',N'{"url":"?c=mut","target":"_self","area":"0","active":"0"}',N'',8,N'',0,3,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Services',N'mservice',N'{"url":"?c=mservice","target":"_self","area":"0","active":"0"}',N'',8,N'',0,4,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Products',N'mproducts',N'{"url":"?c=mproducts","target":"_self","area":"0","active":"0"}',N'',8,N'',0,5,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Tickets',N'mticket',N'{"url":"?c=mticket","target":"_self","area":"0","active":"0"}',N'',8,N'',0,6,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Support settings',N'msupport',N'{"url":"?c=msupport","target":"_self","area":"0","active":"0"}',N'',8,N'',0,7,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Notices',N'mnotice',N'{"url":"?c=mnotice","target":"_self","area":"0","active":"0"}',N'',8,N'',0,8,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'News',N'mnews',N'{"url":"?c=mnews","target":"_self","area":"0","active":"0"}',N'',8,N'',0,9,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Coupons',N'mcoupon',N'{"url":"?c=mcoupon","target":"_self","area":"0","active":"0"}',N'',8,N'',0,10,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Referral payouts',N'mreferral',N'{"url":"?c=mreferral","target":"_self","area":"0","active":"0"}',N'',8,N'',0,11,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Gift cards',N'mgiftcard',N'{"url":"?c=mgiftcard","target":"_self","area":"0","active":"0"}',N'',8,N'',0,12,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Payment log',N'mplog',N'{"url":"?c=mplog","target":"_self","area":"0","active":"0"}',N'',8,N'',0,13,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Reports',N'mreports',N'{"url":"?c=mreports","target":"_self","area":"0","active":"0"}',N'',8,N'',0,14,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Modules',N'mmodules',N'{"url":"?c=mmodules&mt=product","target":"_self","area":"0","active":"0"}',N'',8,N'',0,15,0,1);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Product modules',N'mpmodule',N'{"url":"?c=mmodules&mt=product","target":"_self","area":"0","active":"0"}',N'',8,N'',0,1,70,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Payment gateways',N'mpayment',N'{"url":"?c=mmodules&mt=payment","target":"_self","area":"0","active":"0"}',N'',8,N'',0,2,70,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Plug-ins',N'mjsplugin',N'{"url":"?c=mmodules&mt=plugin","target":"_self","area":"0","active":"0"}',N'',8,N'',0,3,70,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Menus',N'mmenu',N'{"url":"?c=mmenu","target":"_self","area":"0","active":"0"}',N'',8,N'',0,16,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Frontend themes',N'mftheme',N'{"url":"?c=mftheme","target":"_self","area":"0","active":"0"}',N'',8,N'',0,17,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Backend themes',N'mbtheme',N'{"url":"?c=mbtheme","target":"_self","area":"0","active":"0"}',N'',8,N'',0,18,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'System settings',N'mconfig',N'{"url":"?c=mconfig","target":"_self","area":"0","active":"0"}',N'',8,N'',0,19,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'System log',N'mlog',N'{"url":"?c=mlog","target":"_self","area":"0","active":"0"}',N'',8,N'',0,20,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Clean up',N'mclear',N'{"url":"?c=mclear","target":"_self","area":"0","active":"0"}',N'',8,N'',0,21,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Backup',N'mbackup',N'{"url":"?c=mbackup","target":"_self","area":"0","active":"0"}',N'',8,N'',0,22,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Updates',N'update',N'{"url":"?c=update","target":"_self","area":"0","active":"0"}',N'',8,N'',0,23,0,0);
GO
INSERT INTO [utype_list] ([utype],[tname],[uttype],[utorder],[utconfig]) VALUES (0,N'Default',0,0,N'{"api":"1","allow_trial":"1","allow_referral":"1","tk_checkcode":"0","upgrade_hidden":"0","delservice":"-1","olimit_cycle":"1"}');
INSERT INTO [utype_list] ([utype],[tname],[uttype],[utorder],[utconfig]) VALUES (10,N'Administrator',10,10,N'{"mall":"1","api":"1","allow_trial":"1","allow_referral":"1","tk_checkcode":"0","upgrade_hidden":"1","delservice":"0","olimit_cycle":"1"}');
GO
