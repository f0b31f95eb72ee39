using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Xml;
using com.entree.kernel;

namespace com.entree.utility
{
	/// <summary>
	/// One request of the engine (ocm): its arguments (argv), the Session and the site's settings (Application),
	/// sign-in, the SQL helpers, dates, the ACL checks, buttons, redirects, messages, logging and upload folders.
	/// </summary>
	public partial class common
	{
		private Page page;
		private Hashtable htArgv = new Hashtable();
		private Hashtable htArgvBackup = null;
		private string sClass = "entree";
		private string sMsg = "";
		private string sRedir = "";
		private bool bUserException = false;
		public xmldom xml;
		public io io;
		public entreeBO BO;

		// the keys of the page that the cancel stack keeps with each cached page
		static readonly string[] PAGESESSION = { "enid", "objname", "objxml", "objxsl", "xmlDir" };
		const string DATEFORMAT = "yyyy/MM/dd HH:mm:ss";

		public common(Page page)
		{
			this.page = page;
			xml = new xmldom();
			io = new io(this);
		}

		public string msg
		{
			get { return sMsg; }
			set { sMsg = value == null ? "" : value; }
		}

		public string redir
		{
			get { return sRedir; }
		}

		#region arguments

		/// <summary>
		/// An absent key and an empty value both read as ""; isArgv tells them apart.
		/// </summary>
		public string argv(string k)
		{
			object o = htArgv[k];
			return o == null ? "" : o.ToString();
		}

		public void setargv(string k, object v)
		{
			if (v == null) htArgv.Remove(k);
			else htArgv[k] = v.ToString();
		}

		public bool isArgv(string k)
		{
			return htArgv.ContainsKey(k);
		}

		public ICollection getArgv()
		{
			// Returns a copy of the keys so that callers such as resetArgv can remove entries
			// while looping.
			return new ArrayList(htArgv.Keys);
		}

		/// <summary>the arguments that stand for the signed-in user come from the Session, never from the browser</summary>
		public void initArgv()
		{
			setargv("_UID", Session("UID"));
			setargv("_LoginID", Session("LoginID"));
		}

		/// <summary>drop the values of the page left (fields, previous values, view state, tabs); the system arguments (_xxx, $xxx) stay</summary>
		public void resetArgv()
		{
			// For example, "name", "$PRE.x" and "_tabpage_1" are dropped, while "_UID" and
			// "$LNKwindow" stay. An empty key is dropped.
			foreach (string k in getArgv())
				if (k.Length == 0 || (k[0] != '_' && k[0] != '$') || k.StartsWith("$PRE.") || k.StartsWith("_tabpage_")) htArgv.Remove(k);
		}

		public void backupArgv()
		{
			// The values are strings, so a shallow clone suffices. restoreArgv uses the backup
			// once.
			htArgvBackup = (Hashtable)htArgv.Clone();
		}

		public void restoreArgv()
		{
			if (htArgvBackup != null) htArgv = htArgvBackup;
			htArgvBackup = null;
		}

		/// <summary>an external link's detail: "key=value&amp;key=value"; its _PopUP and _window are handed on as $LNKPopUP, $LNKwindow</summary>
		public void initArgvFromLink(string linkdetail)
		{
			foreach (string p in linkdetail.Split('&'))
			{
				int i = p.IndexOf('=');
				// Skips pairs that have no '=' or an empty key. The key is trimmed but the value
				// is not.
				if (i <= 0) continue;
				string k = HttpUtility.UrlDecode(p.Substring(0, i).Trim());
				if (k.Equals("_PopUP") || k.Equals("_window")) k = "$LNK" + k.Substring(1);
				setargv(k, HttpUtility.UrlDecode(p.Substring(i + 1)));
			}
		}

		/// <summary>
		/// The request into argv: the posted form, the query string and the uploaded files. An uploaded file is kept
		/// in UploadPath under a new id and its argument becomes "name|fileid|size".
		/// </summary>
		public void processPost(Page page, bool bQueryString, bool bUrlDecode, bool bFiles)
		{
			HttpRequest req = page.Request;
			if (bQueryString)
				foreach (string k in req.QueryString.AllKeys)
					if (k != null) setargv(k, bUrlDecode ? HttpUtility.UrlDecode(req.QueryString[k]) : req.QueryString[k]);
			// The form is read after the query string, so a form field replaces a query key of the
			// same name. Uploaded files come last and replace both. initArgv must run afterwards,
			// or a posted _UID stays.
			foreach (string k in req.Form.AllKeys)
				if (k != null) setargv(k, bUrlDecode ? HttpUtility.UrlDecode(req.Form[k]) : req.Form[k]);
			if (!bFiles) return;
			for (int i = 0; i < req.Files.Count; i++)
			{
				HttpPostedFile f = req.Files[i];
				if (f.FileName == null || f.FileName.Equals("")) continue;
				// Turning '\' into '/' keeps only the last part of a full client path on either
				// separator.
				string name = Path.GetFileName(f.FileName.Replace('\\', '/'));
				// a type that the host runs when it is asked for (its handlers' .aspx, .ashx ...) is kept without its extension,
				// so that it cannot run where UploadPath is served
				string ext = Path.GetExtension(name);
				if (Array.IndexOf(new string[] { ".aspx", ".ashx", ".asmx", ".soap", ".rem", ".svc", ".xoml", ".xamlx" }, ext.ToLower()) >= 0) ext = "";
				// The stored name is a new GUID plus the extension, so uploads of the same name
				// never collide.
				string fileid = CreateGUID() + ext;
				Directory.CreateDirectory(Application("UploadPath"));
				// UploadPath is concatenated with the file name, so it must end with a separator.
				f.SaveAs(Application("UploadPath") + fileid);
				// For example, "a.pdf|<32 hex>.pdf|1024".
				setargv(req.Files.AllKeys[i], name + "|" + fileid + "|" + f.ContentLength);
			}
		}

		/// <summary>the values of the arguments that start with prefix: the keys of the rows checked in a view</summary>
		public ICollection getKeysValue(string prefix)
		{
			ArrayList a = new ArrayList();
			foreach (string k in getArgv())
				if (k.StartsWith(prefix) && !argv(k).Equals("")) a.Add(argv(k));
			return a;
		}

		#endregion

		#region Session and Application

		public string Session(string k)
		{
			object o = page.Session[k];
			return o == null ? "" : o.ToString();
		}

		public object SessionObject(string k)
		{
			return page.Session[k];
		}

		public void setSession(string k, object v)
		{
			if (v == null) page.Session.Remove(k);
			else page.Session[k] = v;
		}

		public bool isSession(string k)
		{
			return page.Session[k] != null;
		}

		public void cleanSession()
		{
			page.Session.Clear();
		}

		/// <summary>keep the page's Session keys in the page, for the cancel stack</summary>
		public void putSessionIntoXml(xmldom oXML)
		{
			// A Session node left from earlier is replaced, so the page holds one copy. Every key
			// is written, empty ones as "".
			XmlNode content = oXML.selectNode("/Content");
			if (content == null) return;
			XmlNode n = oXML.selectNode("/Content/Session");
			if (n != null) content.RemoveChild(n);
			n = oXML.addElem("Session", content);
			foreach (string k in PAGESESSION)
			{
				oXML.addElem("Item", n);
				oXML.setAttr("key", k);
				oXML.setAttr("value", Session(k));
			}
		}

		public void getSessionFromXml(xmldom oXML)
		{
			foreach (XmlNode n in oXML.selectNodes("/Content/Session/Item"))
				setSession(oXML.getAttr("key", n), oXML.getAttr("value", n));
		}

		/// <summary>a setting of the site (web.config appSettings), "" when absent; "~/" paths are mapped into the web root</summary>
		public string Application(string k)
		{
			string s = WebConfigurationManager.AppSettings[k];
			if (s == null) return "";
			if (s.StartsWith("~/"))
			{
				// The trailing slash of the setting is kept so that file names can be appended to
				// the path.
				string p = page.Server.MapPath(s);
				if (s.EndsWith("/") && !p.EndsWith("/")) p += "/";
				return p;
			}
			return s;
		}

		/// <summary>
		/// Sign in: the user of _en_user with this login id and password (pwd null: the anonymous account, no password).
		/// Sets the Session keys that the engine reads.
		/// </summary>
		public bool createLoginSession(string loginId, string pwd)
		{
			DB db = new DB(this);
			try
			{
				db.Execute("select \"uid\", fullname, password, deflanguage, defgrpid from \"_en_user\" where loginid=N'" + EscapeSQL(loginId) + "'");
				if (!db.next()) return false;
				string uid = db.rs("uid");
				string pw = db.rs("password");
				// The stored password is the hex digest of uid followed by the password (uid "U1"
				// and "p" hash "U1p"). SHA-256 is tried and then MD5. A null pwd skips the check.
				if (pwd != null && !pw.Equals(GetDigest(uid + pwd)) && !pw.Equals(GetMd5Digest(uid + pwd))) return false;
				string fullname = db.rs("fullname");
				string language = db.rs("deflanguage");
				string defgrp = db.rs("defgrpid");
				// The Session is cleared first so that nothing of a previous user survives. Each
				// sign-in gets a new token.
				cleanSession();
				setSession("token", CreateGUID());
				setSession("UID", uid);
				setSession("LoginID", loginId);
				setSession("FullName", fullname);
				setSession("language", language);
				setSession("DefGroupID", defgrp);
				setSession("GUIDList", GetUGIDList(uid));
				return true;
			}
			finally
			{
				// Runs on every path, including the early false returns.
				db.close();
			}
		}

		#endregion

		#region SQL

		public string EscapeSQL(string s)
		{
			// For example, O'Brien becomes O''Brien.
			return s == null ? "" : s.Replace("'", "''");
		}

		public string SqlValue(string v, bool unicode)
		{
			if (v == null) return "NULL";
			return (unicode ? "N'" : "'") + EscapeSQL(v) + "'";
		}

		/// <summary>a date as an SQL literal, quotes included</summary>
		public string saveDateTime(DateTime d)
		{
			// The invariant culture keeps '/' and ':' literal; under other cultures they would
			// take the locale's separators.
			return "'" + d.ToString(DATEFORMAT, CultureInfo.InvariantCulture) + "'";
		}

		/// <summary>"now" in SQL</summary>
		public string timeStamp()
		{
			return "CURRENT_TIMESTAMP";
		}

		public string dbDateTimePattern()
		{
			return DATEFORMAT;
		}

		/// <summary>a search on words: every word of value appears in field</summary>
		public string fulltextSql(DB db, string field, string value)
		{
			string s = "";
			foreach (string w in value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				s += " and " + field + " like N'%" + EscapeSQL(w) + "%'";
			// Substring(5) drops the leading " and ". "a b" gives "(f like N'%a%' and f like
			// N'%b%')". No words gives "0=0", which matches everything.
			return s.Equals("") ? "0=0" : "(" + s.Substring(5) + ")";
		}

		/// <summary>the day of value: field from its start to the next day's, or "" when value is no date</summary>
		public string getSearchDate(string field, string value, string format)
		{
			DateTime d;
			try { d = convertDateTime(value, getExtDateTime(format)).Date; }
			catch (FormatException) { return ""; }
			// The half-open range covers every time within that day.
			return "(" + field + " >= " + saveDateTime(d) + " and " + field + " < " + saveDateTime(d.AddDays(1)) + ")";
		}

		public string CreateGUID()
		{
			return Guid.NewGuid().ToString("N").ToUpper();
		}

		public string CreateGUID(bool quoted)
		{
			return quoted ? "'" + CreateGUID() + "'" : CreateGUID();
		}

		public int toInt(string s)
		{
			int i;
			// Null, blank and non-integer input all give 0, the same as a real 0.
			return int.TryParse(s == null ? "" : s.Trim(), out i) ? i : 0;
		}

		public string[] Split(string s, string sep)
		{
			return s.Split(new string[] { sep }, StringSplitOptions.None);
		}

		public string replaceAll(string s, string from, string to)
		{
			return s.Replace(from, to);
		}

		public string trim(string s, int len)
		{
			if (s == null) return "";
			return s.Length > len ? s.Substring(0, len) : s;
		}

		#endregion

		#region dates

		// D1 date, D2 date and time, D3 date and time with seconds, D4 time
		static readonly string[] DATECODES = { "date", "datetime", "timestamp", "time" };
		static readonly string[] DATEPATTERNS = { "yyyy/MM/dd", "yyyy/MM/dd HH:mm", DATEFORMAT, "HH:mm" };

		/// <summary>the two-letter date code (D1..D4) of a field's format, "" for a format that is no date</summary>
		public string getExtDateTime(string format)
		{
			// "datetime" and "d2" both give "D2".
			format = format.ToLower();
			for (int i = 0; i < DATECODES.Length; i++)
				if (format.Equals(DATECODES[i]) || format.Equals("d" + (i + 1))) return "D" + (i + 1);
			return "";
		}

		string datePattern(string code)
		{
			// "D3" gives DATEFORMAT. Any code outside D1..D4, "" included, also falls back to
			// DATEFORMAT.
			int i = code.Length == 2 ? toInt(code.Substring(1)) : 0;
			return i >= 1 && i <= DATEPATTERNS.Length ? DATEPATTERNS[i - 1] : DATEFORMAT;
		}

		public string getDateTime(DateTime d, string code)
		{
			if (d.Year == 666) return ""; // DB.rsDateTime's value for NULL
			return d.ToString(datePattern(code), CultureInfo.InvariantCulture);
		}

		public string getDateTime(string s, string code)
		{
			if (s == null || s.Trim().Equals("")) return "";
			return getDateTime(convertDateTime(s, ""), code);
		}

		public DateTime convertDateTime(string s, string code)
		{
			DateTime d;
			s = s.Trim();
			// The fixed patterns are tried whatever the code. The last step throws
			// FormatException, which getSearchDate relies on.
			if (DateTime.TryParseExact(s, DATEPATTERNS, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
			if (DateTime.TryParseExact(s, datePattern(code), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
			return DateTime.Parse(s, CultureInfo.InvariantCulture);
		}

		#endregion

		#region ACL

		// the ACL of an object (application, portal, group): _en_acl points it at an ACL holder, whose _en_aclentry rows
		// give users and groups their rights ("role": a list such as 'rd,cr,ed,de')
		string aclExists(string objid, string right)
		{
			string guid = Session("GUIDList");
			// The Session's GUIDList is pasted in as the IN list; an empty list becomes '' and
			// matches no entry. right matches as a substring of role. A null right accepts any
			// entry.
			return "exists (select 1 from \"_en_acl\" f, \"_en_aclentry\" e where f.objid = " + objid + " and f.pobjid = e.objid and e.\"uid\" in ("
				+ (guid.Equals("") ? "''" : guid) + ")" + (right == null ? "" : " and e.\"role\" like '%" + EscapeSQL(right) + "%'") + ")";
		}

		public bool isAclAllowTo(string right, string id)
		{
			return isAclAllowTo(right, id, null, true);
		}

		public bool isAclAllowTo(string right, string id, DB db)
		{
			return isAclAllowTo(right, id, db, true);
		}

		/// <summary>may the user use right (rd, cr, ed, de) on the object id; a refusal throws AclNotAllowed unless bThrow is false</summary>
		public bool isAclAllowTo(string right, string id, DB db, bool bThrow)
		{
			bool ok = false;
			// An empty id grants nothing and runs no query.
			if (!id.Equals(""))
			{
				DB d = db != null ? db : io.db != null ? io.db : new DB(this);
				try
				{
					d.Execute("select 1 from \"_en_user\" where \"uid\" = '" + EscapeSQL(Session("UID")) + "' and " + aclExists("'" + EscapeSQL(id) + "'", right));
					ok = d.next();
				}
				finally
				{
					// Only a DB made here is closed. A db that is passed in, or io.db, just loses
					// its current reader, so the caller's open result is closed.
					if (d != db && d != io.db) d.close(); else d.rsClose();
				}
			}
			if (!ok && bThrow) throw new EntreeKernelException("AclNotAllowed");
			return ok;
		}

		/// <summary>the WHERE of a query on applications (as alias) that keeps those the user may use</summary>
		public string getApplicationACL(string alias)
		{
			return getApplicationACL(alias, null);
		}

		public string getApplicationACL(string alias, string right)
		{
			return " where " + aclExists(alias + ".objid", right);
		}

		/// <summary>the WHERE of a query on portals and groups (as alias); open is written right after WHERE</summary>
		public string getGroupACL(string alias)
		{
			return getGroupACL(alias, "");
		}

		public string getGroupACL(string alias, string open)
		{
			// open is written directly before the ACL condition, so it must carry its own joining
			// word, e.g. "a.pub=1 or ".
			return " where " + open + aclExists(alias + ".objid", null);
		}

		/// <summary>the condition that keeps the documents (column objid) that the user may read</summary>
		public string getDocumentACL(string objid)
		{
			return aclExists(objid, "rd");
		}

		public string GetDigest(string s)
		{
			return hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(s)));
		}

		public string GetMd5Digest(string s)
		{
			return hex(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s)));
		}

		static string hex(byte[] b)
		{
			StringBuilder sb = new StringBuilder();
			// Lower-case hex, 64 characters for SHA-256 and 32 for MD5. Stored passwords must use
			// the same case.
			foreach (byte x in b) sb.Append(x.ToString("x2"));
			return sb.ToString();
		}

		#endregion

		#region output and messages

		/// <summary>the XPath of a form's button, from the document or from a section</summary>
		public string getBtn(string name)
		{
			return ".//Button[@id='" + name + "']";
		}

		public void browserRedirect(HttpResponse res, string url)
		{
			sRedir = url;
			// false does not end the response; the caller must stop writing. sRedir records the
			// target.
			res.Redirect(url, false);
		}

		/// <summary>after an action the browser fetches its page again: a GET for the main window, a _RELOADCACHE post for a named one</summary>
		public void browserReloadXmlCache(HttpResponse res)
		{
			string w = argv("_window");
			if (w.Equals("")) { browserRedirect(res, Application("entree")); return; }
			// The page posts itself back at once so that the named window reloads. The window name
			// is attribute-encoded.
			res.Write("<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"" + Application("entree")
				+ "\"><input type=\"hidden\" name=\"_Action\" value=\"_RELOADCACHE\"/><input type=\"hidden\" name=\"_window\" value=\""
				+ HttpUtility.HtmlAttributeEncode(w) + "\"/></form></body></html>");
		}

		public void addMessage(Exception e)
		{
			while (e.InnerException != null && e is TargetInvocationException) e = e.InnerException;
			addMessage(e.Message, "Error");
		}

		/// <summary>
		/// a message on the page (Form/ErrorMessage/Message): code is "code|param1|param2", its text comes from the error XML
		/// (setting vmError, /Error/code with %1%, %2% for the parameters); null: the pending msg
		/// </summary>
		public void addMessage(string code, string type)
		{
			if (code == null) { code = sMsg; sMsg = ""; }
			string text = getErrorMessage(code);
			// A code found in the error XML marks the error as user-defined.
			if (!text.Equals(code)) bUserException = true;
			XmlNode em = xml.selectNode("//ErrorMessage");
			if (em == null) em = xml.addElem("ErrorMessage", xml.selectNode("/Content/Form") != null ? xml.selectNode("/Content/Form") : xml.RootNode());
			xml.addElem("Message", text, em);
			xml.setAttr("type", type);
			// Only the part before the first '|' is kept as the code.
			xml.setAttr("code", code.Split('|')[0].Trim());
		}

		public bool isUserDefinedException(bool reset)
		{
			bool b = bUserException;
			if (reset) bUserException = false;
			return b;
		}

		public string getErrorMessage(string code)
		{
			string[] p = code.Split('|');
			Hashtable ht = xml.loadErrXmlToHT(Application("vmError"));
			string text = ht == null ? null : (string)ht[p[0].Trim()];
			if (text == null) return code;
			// For example, "E1|x|y" with the text "%1% of %2%" gives "x of y".
			for (int i = 1; i < p.Length; i++) text = text.Replace("%" + i + "%", p[i].Trim());
			return text;
		}

		#endregion

		#region objects, logging, files

		/// <summary>an object of a class of the site: from the loaded assemblies, else from entreeBIN/&lt;namespace&gt;.dll; null if none</summary>
		public object createObject(string className)
		{
			Type t = null;
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
				if ((t = a.GetType(className)) != null) break;
			if (t == null)
			{
				int i = className.LastIndexOf(".");
				string dll = Application("entreeBIN") + (i > 0 ? className.Substring(0, i) : className) + ".dll";
				if (File.Exists(dll)) t = Assembly.LoadFrom(dll).GetType(className);
			}
			return t == null ? null : Activator.CreateInstance(t);
		}

		/// <summary>another database, named by a form's dsn: the settings &lt;dsn&gt; (connection) and &lt;dsn&gt;dbtype</summary>
		public DB getAltDsn(string dsn)
		{
			if (Application(dsn).Equals("")) return null;
			// A SqlTimeout of zero, below zero or not an integer gives -1, the driver's default.
			return new DB(Application(dsn), Application("Trace"), Application(dsn + "dbtype"), toInt(Application("SqlTimeout")) > 0 ? toInt(Application("SqlTimeout")) : -1);
		}

		/// <summary>the system log is kept when the setting entreeSysLog names its class (an entreeSysLogBO)</summary>
		public bool needSysLog()
		{
			return !Application("entreeSysLog").Equals("");
		}

		public entreeSysLogBO getSysLogInstance()
		{
			entreeSysLogBO o = createObject(Application("entreeSysLog")) as entreeSysLogBO;
			// Returns null when the class is missing or is not an entreeSysLogBO.
			if (o != null) o.createBO(this, io.db);
			return o;
		}

		public void logClass(string s)
		{
			sClass = s;
		}

		public void logMessage(string s)
		{
			// Compared exactly, so "True" does not enable it here.
			if (Application("Trace").Equals("true")) tools.print(sClass + ": " + s);
		}

		public void logError(Exception e)
		{
			tools.printErr(e, sClass);
		}

		/// <summary>the folder of this month's uploads {path, its URL}; create makes it</summary>
		public string[] prepareUploadPath(bool create)
		{
			// One folder per year and month. UploadPath and UploadRef must each end with '/'.
			string sub = DateTime.Now.ToString("yyyyMM") + "/";
			if (create) Directory.CreateDirectory(Application("UploadPath") + sub);
			return new string[] { Application("UploadPath") + sub, Application("UploadRef") + sub };
		}

		#endregion
	}
}
