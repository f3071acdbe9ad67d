/*
 * Expands HTML templates that contain comment-delimited eldadex_template blocks, each with type
 * and name attributes. The entry point maps a virtual path to a file, optionally decodes it, then
 * makes five passes over the text, one per block type in a fixed order. Each pass re-runs the
 * block regex on the current text and hands matching blocks to a type-specific parser, whose
 * output replaces the block. Define blocks store values in the shared SiteHelper.WebCache, and
 * after every pass cached {$define_NAME_value} placeholders are substituted. File blocks recurse
 * into the same parser, so included templates go through all passes too.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using EldaDex.Net.Lib;

namespace EldaDex.Net.Web
{
	/// <summary>
	/// This class contain a set of function that allow to parse eldadex's template.
	/// </summary>
	public class tpEngine
	{
		private static string tag_name = "eldadex_template";
		/// <summary>
		/// Set by templateParser before any parsing; parseTemplateFile, including its recursive
		/// calls for file blocks, uses it to decode encoded templates.
		/// </summary>
		private static Encryption encryption;

		public static string templateParser(string tpFilePath, string tpLicenseKey)
		{
			encryption = new Encryption(SiteHelper.mCode());
			return parseTemplateFile(tpFilePath, tpLicenseKey);
		}

		private static string parseTemplateFile(string tpFilePath, string tpLicenseKey)
		{
			// Removes backslashes, '..' sequences and the listed extensions before mapping, e.g.
			// 'skins/a.aspx' becomes 'skins/a'.
			tpFilePath = tpFilePath.Replace("\\", "").Replace("..", "").Replace(".aspx", "").Replace(".ashx", "").Replace(".dll", "").Replace(".config", "").Replace(".cs", "");

			// The folder part up to and including the last slash becomes the base for relative
			// file blocks, e.g. 'layout/default/index.htm' gives 'layout/default/'; a path without
			// a slash gives './'.
			string relativePath = tpFilePath;
			if (relativePath.IndexOf("/") < 0)
				relativePath = "./";
			else
				relativePath = relativePath.Substring(0, relativePath.LastIndexOf("/") + 1);

			try
			{
				tpFilePath = HttpContext.Current.Server.MapPath(tpFilePath);
			}
			catch (Exception ex)
			{
				// A mapping failure is returned as the expanded text instead of being thrown.
				return ex.Message;
			}

			if (!File.Exists(tpFilePath))
			{
				return "Template file not found!";
			}
			else
			{
				//File enter and read
				string strTemplate = File.ReadAllText(tpFilePath);
				// Content after the 11-character 'encryption:' prefix is passed to Decode together
				// with the license key.
				if (strTemplate.StartsWith("encryption:"))
					strTemplate = encryption.Decode(strTemplate.Substring(11), tpLicenseKey);

				//Parse tag
				Regex r = new Regex("<!--" + tag_name + ".+?-->.+?<!--/" + tag_name + "-->", RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);

				// Order matters: request values are filled in first, file blocks are pulled in
				// next, and database blocks come last, so each later pass sees text produced by
				// earlier ones.
				string[] tag_type = new string[] { "request", "file", "variable", "define", "database" };
				for (int i = 0; i < tag_type.Length; i++)
				{
					// Matches are recomputed each pass because the previous pass replaced blocks;
					// once no block remains, the text is returned early and later passes are
					// skipped.
					MatchCollection mc = r.Matches(strTemplate);
					int cnt = mc.Count;
					if (cnt <= 0) return strTemplate;

					strTemplate = templateUpdater(strTemplate, cnt, mc, tag_type[i], relativePath, tpLicenseKey);

					// Only cache keys starting with 'is_tp_define_' are used, and only when the
					// enable flag set by parseVariableDefine exists.
					if (SiteHelper.WebCache["is_tp_enable_define"] != null && strTemplate.IndexOf("{$define_") > -1)
					{
						IDictionaryEnumerator ie = SiteHelper.WebCache.GetEnumerator();
						while (ie.MoveNext())
						{
							string defineKey = ie.Key.ToString();

							if (defineKey.StartsWith("is_tp_define_"))
							{
								// Strips the 13-character prefix, e.g. key 'is_tp_define_color'
								// replaces {$define_color_value}.
								defineKey = defineKey.Substring(13);
								strTemplate = strTemplate.Replace("{$define_" + defineKey + "_value}", ie.Value.ToString());
							}
						}//while (ie.MoveNext())	
					}//if (SiteHelper.WebCache["is_tp_enable_define"] != null && strTemplate.IndexOf("{$define_") > -1)
				}

				return strTemplate;
			}
		}//Method: parseTemplateFile

		/// <summary>
		/// Replaces every matched block of one type with its parsed output and leaves blocks of
		/// other types for their own pass. One MsSQL object is created per call; it is opened only
		/// for the database pass and shared by all of that pass's blocks.
		/// </summary>
		private static string templateUpdater(string strTemplate, int cnt, MatchCollection mc, string str_tagType, string str_RelativeFilePath, string str_licenseKey)
		{
			string sRet = string.Empty;
			string tagStr = string.Empty;
			MsSQL msSQL = new MsSQL(SiteHelper.mCode());
			if (str_tagType == "database") msSQL.OpenConnection(SiteHelper.connString());

			for (int i = 0; i < cnt; i++)
			{
				tagStr = mc[i].ToString();

				// An opening comment shorter than '<!--' plus the tag name stops processing, and
				// only that block's text is returned.
				if (tagStr.IndexOf("-->") < tag_name.Length + 3)
					return tagStr;

				string openTag = tagStr.Substring(0, tagStr.IndexOf("-->"));
				string tagType = getAttribute(openTag, "type").ToLower();
				string tagName = getAttribute(openTag, "name");

				// Blocks missing a type or name are skipped and stay in the text unchanged.
				if (tagType == "" || tagName == "" || tagType != str_tagType)
					continue;
				else
				{
					sRet = tagParser(tagStr, openTag, str_tagType, tagName, msSQL, str_RelativeFilePath, str_licenseKey);
					// String.Replace swaps every identical copy of the block, so duplicate blocks
					// all receive this block's output.
					strTemplate = strTemplate.Replace(tagStr, sRet);
				}
			}

			msSQL.CloseConnection();
			return strTemplate;
		}//templateUpdater()

		/// <summary>
		/// Strips the opening comment and the closing tag to leave the inner content, then
		/// dispatches by type; an unknown type yields an empty string.
		/// </summary>
		private static string tagParser(string tagStr, string attributeStr, string tagType, string tagName, MsSQL msSQL, string relativeFilePath, string licenseKey)
		{
			//Get template raw code
			tagStr = tagStr.Substring(tagStr.IndexOf("-->") + 3).Replace("<!--/" + tag_name + "-->", "");

			//Parse tag content to HTML
			string strRet = string.Empty;

			if (tagType != null)
			{
				if (tagType == "request") strRet = parseRequestVariable(tagStr, tagName, attributeStr);
				else if (tagType == "file") strRet = parseFileVariable(tagStr, tagName, attributeStr, relativeFilePath, licenseKey);
				else if (tagType == "variable") strRet = parseSysVariable(tagStr, tagName, attributeStr);
				else if (tagType == "define") strRet = parseVariableDefine(tagStr, tagName, attributeStr);
				else if (tagType == "database") strRet = parseDatabase(tagStr, tagName, attributeStr, msSQL);
			}

			return strRet;
		}//Method: tagParser()

		/// <summary>
		/// Looks for ' attr="' and otherwise ' attr=\'', then returns the text up to the next
		/// matching quote; a leading space is required, and an empty value or a missing closing
		/// quote gives ''. Example: in '&lt;!--eldadex_template type="file" name="a.htm"', asking
		/// for name returns 'a.htm'.
		/// </summary>
		private static string getAttribute(string tagStr, string attribute)
		{
			string sRet = "";
			string quotation = "\"";
			string strAttribute = " " + attribute + "=" + quotation;

			if (tagStr.IndexOf(strAttribute) < 0)
			{
				quotation = "'";
				strAttribute = " " + attribute + "=" + quotation;
			}

			if (tagStr.IndexOf(strAttribute) > -1)
			{
				sRet = tagStr.Substring(tagStr.IndexOf(strAttribute) + strAttribute.Length);
				if (sRet.IndexOf(quotation) > 0)
				{
					sRet = sRet.Substring(0, sRet.IndexOf(quotation));
				}
				else
					sRet = "";
			}

			return sRet;
		}//Method: getAttribute

		private static string parseRequestVariable(string strContent, string reqName, string attributeStr)
		{
			string reqDefault = getAttribute(attributeStr, "default");
			string valueType = getAttribute(attributeStr, "value_type");

			// The query string is checked before the form; an empty result falls back to the
			// default attribute.
			string reqValue = HttpContext.Current.Request.QueryString[reqName];
			if (reqValue == null) reqValue = HttpContext.Current.Request.Form[reqName];
			if (reqValue == null) reqValue = "";

			if (reqValue == "" && reqDefault != "")
				reqValue = reqDefault;

			// For value_type int, float or double, a non-numeric value is replaced by the default,
			// which may itself be empty.
			if (",int,float,double,".IndexOf("," + valueType + ",") > -1)
				reqValue = Common.IsNum(reqValue) ? reqValue : reqDefault;

			reqValue = Common.ConvertString(reqValue);

			// Without a {$request_value} placeholder, the bare value is returned and the block
			// content is discarded.
			if (strContent.IndexOf("{$request_value}") > -1)
				reqValue = strContent.Replace("{$request_value}", reqValue);

			return reqValue;
		}//Method: parseRequestVariable

		private static string parseSysVariable(string strContent, string varName, string attributeStr)
		{
			MsSQL msSQL = new MsSQL(SiteHelper.mCode());

			string[] info;
			// The getUCS result is split on dots into id, name and level; fewer than three parts
			// gives three empty strings.
			string[] ucsParts = SiteHelper.getUCS("uss", -1).Split(new char[] { '.' });
			if (ucsParts.Length < 3)
				info = new string[] { "", "", "", };
			else
				info = ucsParts;

			string format = getAttribute(attributeStr, "format");
			// Sentinel for unknown names; format is not applied when it remains.
			string varValue = "Variable is not found!";

			switch (varName)
			{
				case "idc_name":
					varValue = SiteHelper.readConfig("idcname");
					break;
				case "idc_url":
					varValue = SiteHelper.readConfig("homepage");
					break;
				case "idc_email":
					varValue = SiteHelper.readConfig("idcmail");
					break;
				case "portal_filename":
					varValue = SiteHelper.getFilePath(0);
					break;
				case "user_id":
					varValue = info[0];
					break;
				case "user_name":
					varValue = info[1];
					break;
				case "user_level":
					varValue = info[2];
					break;
				case "user_ip":
					varValue = HttpContext.Current.Request.UserHostAddress;
					break;
				case "user_data":
					// A connection is opened only when a user id is present.
					if (info[0] != "")
					{
						msSQL.OpenConnection(SiteHelper.connString());
						varValue = Ajax.getAjax("user", info[0], false, false, false, info[0], "", "", msSQL);
						msSQL.CloseConnection();
					}
					else
						varValue = "";
					break;
				case "server_time":
					varValue = DateTime.Now.ToString();
					break;
				case "access_control":
					varValue = SiteHelper.readConfig("access_control");
					break;
				case "user_extfield_setting":
					varValue = SiteHelper.readConfig("user_extfield_setting");
					break;
				case "referral_user":
					varValue = HttpContext.Current.Request.Cookies["referral"] == null ? "" : HttpContext.Current.Request.Cookies["referral"].Value;
					break;
				case "template_path":
					varValue = JSON.GetValue(SiteHelper.readConfig("tp_path"), "frontend").Replace("\\", "");
					break;
			}

			//Format data if the value is not empty
			if (format != "" && varValue != "Variable is not found!") varValue = string.Format(format, varValue);

			//Frontend template variables set
			if (varName == "template_config")
			{
				// Handled after the switch, so template_config overwrites any earlier value. With
				// the default format, each config entry becomes a line such as '$color="red";',
				// the same shape parseVariableDefine reads.
				if (format == "") format = "${0}=\"{1}\";";
				//Get frontend theme id
				varValue = JSON.GetValue(SiteHelper.readConfig("tp_path"), "frontend_theme_id");
				if (Common.IsNum(varValue))
				{
					msSQL.OpenConnection(SiteHelper.connString());
					// The id is concatenated into the query only after Common.IsNum accepts it.
					varValue = msSQL.SingleColValue("select cconfig from [sys_config] where cid=" + varValue);
					msSQL.CloseConnection();

					if (varValue == null) varValue = "";
					//Get frontend theme config data
					if (varValue != "")
					{
						IDictionaryEnumerator iDic = ((Hashtable)JSON.Deserialize(varValue)).GetEnumerator();
						varValue = "";
						while (iDic.MoveNext())
						{
							varValue += (string.Format(format, iDic.Key.ToString(), iDic.Value.ToString()) + "\r\n");
						}
					}
				}
				else varValue = "";
			}

			//Put value to tag-content
			if (strContent.IndexOf("{$variable_value}") > -1)
			{
				if (varValue != "")
				{
					// Convert options are comma-separated and applied in the fixed order
					// htmlencode, htmldecode, big5, gb2312; an empty value skips them.
					string strConvert = "," + getAttribute(attributeStr, "convert") + ",";
					if (strConvert.IndexOf(",htmlencode,") > -1) varValue = Common.ConvertString(varValue);
					if (strConvert.IndexOf(",htmldecode,") > -1) varValue = Common.UnConvertString(varValue);
					if (strConvert.IndexOf(",big5,") > -1) varValue = Common.ConvertToBig5(varValue);
					if (strConvert.IndexOf(",gb2312,") > -1) varValue = Common.ConvertToGb2312(varValue);
				}
				varValue = strContent.Replace("{$variable_value}", varValue);
			}

			return varValue;
		}//Method: parseSysVariable

		/// <summary>
		/// Reads lines of the form $name="value"; and stores each value in WebCache under
		/// 'is_tp_define_' plus the name. The block itself renders as empty text. LF characters are
		/// removed and lines are split on CR. Example: '$color="red";' stores 'red' under
		/// 'is_tp_define_color'.
		/// </summary>
		private static string parseVariableDefine(string strContent, string varName, string attributeStr)
		{
			string sContent = strContent.Replace("\n", "");
			string[] varList = sContent.Split(new char[] { '\r' });
			int i = 0;
			for (; i < varList.Length; i++)
			{
				if (varList[i].StartsWith("$") && varList[i].IndexOf("=\"") > 0)
				{
					string defineName = varList[i].Substring(1, varList[i].IndexOf("=\"") - 1);
					string defineValue = varList[i].Substring(varList[i].IndexOf("=\"") + 2);

					// Cuts at the last '";' or otherwise the last quote, so quotes inside the
					// value are kept.
					if (defineValue.IndexOf("\";") > -1)
						defineValue = defineValue.Substring(0, defineValue.LastIndexOf("\";"));
					else if (defineValue.IndexOf("\"") > -1)
						defineValue = defineValue.Substring(0, defineValue.LastIndexOf("\""));

					SiteHelper.WebCache["is_tp_define_" + defineName] = defineValue;
				}//if (varList[i].StartsWith("$") && varList[i].IndexOf("=\"") > 0)
			}

			// The loop leaves i equal to varList.Length, which Split makes at least 1, so the flag
			// is set even when no line matched.
			if (i > 0)
				SiteHelper.WebCache["is_tp_enable_define"] = "yes";

			return "";
		}//Method: parseVariableDefine

		private static string parseFileVariable(string strContent, string filename, string attributeStr, string relativeFilePath, string str_licenseKey)
		{
			// Names starting with '/' are used as given; others are joined to the including
			// template's folder.
			if (!filename.StartsWith("/"))
			{
				//Combine file/path with relative file/path
				//files/template.htm => layout/default/files/template.htm
				filename = relativeFilePath + filename;
			}

			// The file is expanded recursively with the same license key and through all five
			// passes.
			string fileValue = parseTemplateFile(filename, str_licenseKey);

			if (strContent.IndexOf("{$file_content}") > -1) fileValue = strContent.Replace("{$file_content}", fileValue);

			return fileValue;
		}//Method: parseFileVariable

		//Delete some forbbiden(maybe) sql-charecters
		private static string parseSQLStatement(string query)
		{
			//forbbiden sql-statement
			string q = query.ToLower();
			// The checks run on a lowercased copy, while removal is case-insensitive on the
			// original. Each keyword pair is removed only when both words appear, and removal also
			// hits them inside longer words.
			if (q.IndexOf("delete") > -1 && q.IndexOf("from") > -1)
			{
				query = Regex.Replace(query, "delete|from", "", RegexOptions.IgnoreCase);
			}

			if (q.IndexOf("update") > -1 && q.IndexOf("set") > -1)
			{
				query = Regex.Replace(query, "update|set", "", RegexOptions.IgnoreCase);
			}

			if (q.IndexOf("insert") > -1 && q.IndexOf("into") > -1)
			{
				query = Regex.Replace(query, "insert|into", "", RegexOptions.IgnoreCase);
			}

			if (q.IndexOf("exec ") > -1)
			{
				query = Regex.Replace(query, "exec ", "", RegexOptions.IgnoreCase);
			}

			// Double hyphens become HTML entity text, and every 'char' is rewritten.
			query = Regex.Replace(query.Replace("--", "&#45;&#45;"), "char", "Ｃhar", RegexOptions.IgnoreCase);

			return query;
		}//Method: parseSQLStatement

		/// <summary>
		/// Builds one SELECT from the block attributes and renders the block content once per row,
		/// replacing {$field_COLUMN_value} with that row's column value.
		/// </summary>
		private static string parseDatabase(string strContent, string tableName, string attributeStr, MsSQL msSQL)
		{
			string sRet = string.Empty;

			//Get input data
			string fields = parseSQLStatement(getAttribute(attributeStr, "fields"));
			if (fields == "") fields = "*";
			// A TOP clause is added only for a numeric rows value, e.g. rows="5" gives 'top 5'.
			string rows = getAttribute(attributeStr, "rows"); if (!Common.IsNum(rows)) rows = "";
			if (rows != "") rows = "top " + rows;
			string query = parseSQLStatement(getAttribute(attributeStr, "query")); if (query != "") query = "where " + query;
			string sort = parseSQLStatement(getAttribute(attributeStr, "sort")); if (sort != "") sort = "order by " + sort;
			// Wrapped in commas so that option checks match whole names only.
			string format = "," + getAttribute(attributeStr, "format") + ",";

			string strKeyValue = string.Empty;
			string strOriginal = string.Empty;
			string strVal = string.Empty;

			SqlDataReader dr = null;
			try
			{
				// Closing brackets in the table name are doubled so the name stays inside the
				// brackets, e.g. table 'news' with rows 5 gives 'select top 5 * from [news]'.
				dr = msSQL.ExecuteSqlRs("select " + rows + " " + fields + " from [" + tableName.Replace("]", "]]") + "] " + query + " " + sort);
				while (dr.Read())
				{
					strOriginal = strContent;
					for (int j = 0; j < dr.VisibleFieldCount; j++)
					{
						strKeyValue = "{$field_" + dr.GetName(j) + "_value}";
						// Only placeholders that are present are looked up, and format options
						// apply to each value.
						if (strOriginal.IndexOf(strKeyValue) >= 0)
						{
							strVal = dr.GetValue(j).ToString();
							if (format.IndexOf(",htmlencode,") > -1) strVal = Common.ConvertString(strVal);
							if (format.IndexOf(",htmldecode,") > -1) strVal = Common.UnConvertString(strVal);
							if (format.IndexOf(",big5,") > -1) strVal = Common.ConvertToBig5(strVal);
							if (format.IndexOf(",gb2312,") > -1) strVal = Common.ConvertToGb2312(strVal);

							strOriginal = strOriginal.Replace(strKeyValue, strVal);
						}
					}
					sRet += strOriginal;
				}
				dr.Close();
			}
			catch (Exception ex)
			{
				if (dr != null) dr.Close();
				// An error message replaces the whole output, including rows already rendered.
				sRet = ex.Message;
			}

			return sRet;
		}//Method: parseDatabase
	}//Class tpEngine
}//Namespace EldaDex.Net.Web
