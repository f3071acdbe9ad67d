/*
 * Reads or replaces one JSON-like config file under the application's base directory over HTTP.
 * Action picks a handler from the action query value, writes its string reply and ends the
 * response. GetConfig and SetConfig act only when SiteHelper.isAdmin returns true; GetDomain has
 * no such check. If the file is missing, readers return a default with SSL off and no domains.
 */
using System;
using System.Web;
using EldaDex.Net.Web;
using System.Collections.Specialized;
using System.IO;

namespace sslPlugin
{	
	public class sslPluginService
	{
    	
    	public static void Action()
		{
			var get = HttpContext.Current.Request.QueryString;
			var post = HttpContext.Current.Request.Form;
			var response = HttpContext.Current.Response;
			string path = AppDomain.CurrentDomain.BaseDirectory+"\\files\\js_plugin\\sslPlugin\\config.cs";
			string result = string.Empty;

			// A missing action becomes empty and gets the default error reply.
			string action = get["action"]==null?string.Empty:get["action"];
			switch(action)
			{
				case "getConfig":
					result = GetConfig(path);
					break;
				case "setConfig":
					result = SetConfig(path,post);	
					break;
				case "getdomain":
					result = GetDomain(path);
					break;
				default:
					result = "-1|ErrorMesage:方法未定义。";
					break;
			}
			response.Write(result);
			response.End();
		}
		
		private static string GetDomain(string path)
		{
			string resultData = "{\"enable_ssl\":\"0\",\"domains\":\"\"}";
			if(File.Exists(path))
			{
				resultData = File.ReadAllText(path);
			}
			return resultData;			
		}
		
		private static string GetConfig(string path)
		{			
			string resultData = "您没有操作权限！";
			if(SiteHelper.isAdmin())
			{
				if(!File.Exists(path))
				{
					resultData = "{\"enable_ssl\":\"0\",\"domains\":\"\"}";
				}
				else
				{
					resultData = File.ReadAllText(path);
				}
			}
			return resultData;			
		}
		
		private static string SetConfig(string path, NameValueCollection rPost)
		{			
			string resultData = "您没有操作权限！";
			if(SiteHelper.isAdmin())
			{
				try
				{
					// FileMode.Create truncates any existing file, so each save replaces the whole
					// config with the posted value plus a line break.
					using (FileStream fs = new FileStream(path, FileMode.Create))
					{
						using (StreamWriter sw = new StreamWriter(fs))
						{
							sw.WriteLine(rPost["config"]);
							sw.Flush();
							sw.Close(); 
						}
					}
					resultData = "1";
				}
				catch(Exception ex)
				{
					// On a failed write the reply is the exception text, so only an exact 1 means
					// success.
					resultData = ex.Message;
				}
			}
			return resultData;			
		}
	}
}
