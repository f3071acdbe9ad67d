INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Example product module',N'example',N'{"module":"http://127.0.0.1:8091/module","encryption_key":"examplekey","files":"","version":"1.0","mtag":"example"}',N'Example product module',3,N'{"server":"127.0.0.1"}',1,1,0,0);
INSERT INTO [sys_config] ([sname],[cname],[cvalue],[cdes],[ctype],[cconfig],[cstatus],[corder],[extfield1],[extfield2]) VALUES (N'Example payment',N'example_payment',N'{"module":"http://127.0.0.1:8091/payment","encryption_key":"examplekey","files":"","version":"1.0","mtag":"example_payment"}',N'Example payment gateway',1,N'{"account":"demo@example.com"}',1,1,0,0);
GO
INSERT INTO [product_type] ([ptid],[ptname],[ptename],[ptorder],[pthidden],[ptconfig]) VALUES (1,N'Web Hosting',N'Hosting',1,0,N'{"noticedays1":"7","noticedays2":"3","noticedays3":"1","enddays":"0","deldays":"7"}');
INSERT INTO [product_type] ([ptid],[ptname],[ptename],[ptorder],[pthidden],[ptconfig]) VALUES (2,N'Cloud Server',N'VPS',2,0,N'{"noticedays1":"7","noticedays2":"3","noticedays3":"1","enddays":"0","deldays":"7"}');
GO
INSERT INTO [product_group] ([pgname],[pgtype],[pgdes],[pcount],[pgorder],[pgpublic]) VALUES (N'Shared Hosting',1,N'Linux web hosting plans',2,1,1);
INSERT INTO [product_group] ([pgname],[pgtype],[pgdes],[pcount],[pgorder],[pgpublic]) VALUES (N'Cloud Servers',2,N'Virtual private servers',1,2,1);
GO
INSERT INTO [product_list] ([pgid],[pname],[pdes],[pstock],[porder],[phidden],[pprice],[pconfig],[pupgrade],[module],[psconfig]) VALUES (1,N'Hosting Basic',N'1 GB disk, 1 site',-1,1,0,N'{"pmothod":"1","cycle":"1,3,12","cprice":"10,28,100","onetime":"0"}',N'{"plan":"basic","disk":"1024"}',N'{}',82,N'{"time_cycle":"0","nodiscount":"0","referralrate":"0","allow_trial":"1","trial_hours":"24","buylimit":"0","servicestatus":"-1","nastock":"0"}');
INSERT INTO [product_list] ([pgid],[pname],[pdes],[pstock],[porder],[phidden],[pprice],[pconfig],[pupgrade],[module],[psconfig]) VALUES (1,N'Hosting Pro',N'10 GB disk, 10 sites',100,2,0,N'{"pmothod":"1","cycle":"1,12","cprice":"30,300","onetime":"0"}',N'{"plan":"pro","disk":"10240"}',N'{}',82,N'{"time_cycle":"0","nodiscount":"0","referralrate":"0","allow_trial":"0","trial_hours":"0","buylimit":"0","servicestatus":"-1","nastock":"0"}');
INSERT INTO [product_list] ([pgid],[pname],[pdes],[pstock],[porder],[phidden],[pprice],[pconfig],[pupgrade],[module],[psconfig]) VALUES (2,N'Cloud Server S1',N'1 vCPU, 1 GB RAM',-1,1,0,N'{"pmothod":"1","cycle":"1,3,6,12","cprice":"50,145,280,540","onetime":"0"}',N'{"plan":"s1","cpu":"1","ram":"1024"}',N'{}',82,N'{"time_cycle":"0","nodiscount":"0","referralrate":"0","allow_trial":"0","trial_hours":"0","buylimit":"0","servicestatus":"-1","nastock":"0"}');
GO
UPDATE [product_list] SET [module]=(SELECT [cid] FROM [sys_config] WHERE [cname]=N'example' AND [ctype]=3);
GO
UPDATE [sys_config] SET [cconfig]=N'{"commission_1":"0.1","commission_2":"0.05","min_pay":"100","min_trans":"10","freeze":"30","url":"/"}' WHERE [cname]=N'referral' AND [ctype]=5;
GO
INSERT INTO [utype_list] ([utype],[tname],[uttype],[utorder],[utconfig]) VALUES (1,N'Reseller',1,1,N'{"api":"1","allow_trial":"1","allow_referral":"1","tk_checkcode":"0","upgrade_hidden":"1","delservice":"-1","olimit_cycle":"1"}');
GO
INSERT INTO [news_list] ([ntitle],[ncontent],[ntime],[ntype],[nstatus],[nclick]) VALUES (N'Welcome to Example Hosting',N'<p>Our new customer portal is open. Order hosting and cloud servers online.</p>',getdate(),1,0,0);
GO
INSERT INTO [coupon_group] ([gname]) VALUES (N'Welcome');
INSERT INTO [coupon_code] ([cgid],[ctype],[code],[climit],[discount],[edate],[cdes],[cconfig]) VALUES (1,0,N'WELCOME10',-1,0.9,N'2099-12-31 23:59:59',N'10% off new orders',N'{"pids":"-1","utypes":"-1","limit_cycle":"-1","limit_per_user":"-1","limit_order":"1","limit_renew":"0","limit_upgrade":"0","limit_amount":"0"}');
GO
