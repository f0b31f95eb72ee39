/*
 * Serves one page request: it takes arguments from the request or from a caller-supplied table and
 * checks the login session. It then picks a language, maps the requested page id to a business
 * object, an XML file and an XSL file, runs the requested action, and writes the result as
 * XSL-transformed HTML or as raw XML. Session data shared through `common` links the steps: the
 * current enid, the page XML cached per window, and a cancel stack of XSL/enid pairs used to step
 * back one page. Attachment downloads and external LINKID links are handled before the main action
 * loop. On an exception, transactions are rolled back and the last cached page is shown again with
 * the error.
 */
namespace com.entree.kernel
{
using System;
using System.Text;
using System.Collections;
using System.IO;
using System.Net;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using System.Xml;
using System.Xml.Xsl;
using com.entree.utility;

/// <summary>
/// Built for one Page. The dispatch overloads with arguments fill the fields below before the
/// parameterless dispatch reads them, so one instance carries the options of one request.
/// </summary>
public class controller
{
	private const string thisClass = "entree.dispatch";
	private const string CONTENT_TYPE = "text/html; charset=Big5";
	private const string EXPIRE	= "System expired, please contact Contoso Support for help";
	private Page page;
	private HttpRequest req;
	private HttpResponse res;
	/// <summary>
	/// Query-string values given by the caller. getQueryString checks this table before the real
	/// query string. It stays null unless an overload with arguments ran.
	/// </summary>
	private Hashtable userQryStr = null;
	/// <summary>
	/// Extra arguments copied into ocm's argument set at the start of dispatch. They need no URL
	/// encoding.
	/// </summary>
	private Hashtable userAddArgv = null;
	/// <summary>
	/// Start time of the operation, passed to every operation-log call made by this request.
	/// </summary>
	private DateTime dtOpStart;
	/// <summary>
	/// When true, the content type becomes XML, the page nodes lose their prefixes and no XSL
	/// transform is applied.
	/// </summary>
	private bool bNoTransform = false;
	private string ipClient = ""; // IP Address of client machine
	private string ipServer = ""; // IP Address of server machine
	/// <summary>
	/// Controls whether arguments are reset when a request switches from one enid to another with
	/// _OPEN, _NEW or _EDIT. The Hashtable/bool overload clears it so caller-supplied arguments
	/// survive the switch.
	/// </summary>
	private	bool bResetArgv = true;

	/// <summary>
	/// Only keeps the page, its Request and its Response; all real work waits for dispatch.
	/// </summary>
	public controller(Page page)
	{
		this.page = page;
		this.req  = page.Request;
		this.res  = page.Response;
	}

	/// <summary>
	/// Matches only the exact upper-case names. dispatch upper-cases _Action before this is used,
	/// so "_new" from the request still matches.
	/// </summary>
	private bool isForceSave(string action)
	{
		return action.Equals("_NEW") || action.Equals("_EDIT");
	}

	/// <summary>
	/// Always returns "_SAVE", so a workflow action on a new or edited form becomes a save. With
	/// bNoRedir true (the workflow gave no redir), _URL is built from the Save button's redir plus
	/// param attributes, so the browser goes there after saving. With false, _URL already holds the
	/// workflow's redir.
	/// </summary>
	private string setSaveForm(common ocm, xmldom oXML, bool bNoRedir)
	{
		if (bNoRedir)
		{
			oXML.selectNode(ocm.getBtn("Save"));
			ocm.setargv("_URL", oXML.getAttr("redir") + oXML.getAttr("param"));
		}
		return "_SAVE";
	}

	/// <summary>
	/// Shorthand overloads that pass null for the missing values. Null values are never added to
	/// userQryStr.
	/// </summary>
	public void dispatch(string linkid, string window, string popup)
	{
		dispatch(linkid, window, popup, null);
	}

	public void dispatch(string linkid, string window, string popup, string ctfrm)
	{
		dispatch(linkid, window, popup, ctfrm, null);
	}

	/// <summary>
	/// Hashtable.Add throws on a key already present, so a second call on the same instance with
	/// the same non-null key fails.
	/// </summary>
	public void dispatch(string linkid, string window, string popup, string ctfrm, Hashtable addArgv)
	{
		if (userQryStr == null) userQryStr = new Hashtable();
		if (linkid != null) userQryStr.Add("LINKID", linkid);
		if (window != null) userQryStr.Add("_window", window);
		if (popup != null) userQryStr.Add("_PopUP", popup);
		if (ctfrm != null) userQryStr.Add("_CtFrm", ctfrm);
		// Replaces, not merges, any earlier table; a null table leaves no extra arguments.
		userAddArgv = addArgv;
		dispatch();
	}

	/// <summary>
	/// Input Hashtable contains parameters needs by entree engine, where XML output will not perform XSL transform
	/// </summary>
	/// <param name="addArgv">Hashtable contains input parameters, no UTF-8 URL encoding is needed in hashtable</param>
	/// <param name="bXmlOutput">entree engine will output XML file without performing any XSL transform</param>
	public void dispatch(Hashtable addArgv, bool bXmlOutput)
	{
		// XML output and keeping caller arguments across an enid switch are set together for
		// callers that use the engine as a data service.
		bNoTransform = bXmlOutput;
		bResetArgv   = false;
		dispatch(null, null, null, null, addArgv);
	}

	/// <summary>
	/// Core to ROME-entree, read input from HttpRequest and return output to client's HttpResponse.
	/// input parameters are contain in HttpRequest, prefix by (_). ex: _action, _appid, ...
	/// action types : _NEW, _OPEN, _EDIT, _SAVE, _DELETE, _EXECUTE
	/// </summary>
	public void dispatch()
	{
		// Holds the upper-cased first part of _Action for the current pass; "_OPEN" is used when
		// the request gives none.
		string action = "";
		string classname;
		string title, redir;
		string closeIf = null;
		// Despite its name, this turns true only when a _SAVE ran. It then triggers the commit of
		// attachment files and a fresh _TranID.
		bool actionfail = false;
		bool isNoDefaultBrowserCache = false;
		bool bRefreshAction = false;
		// db is the application connection and stddb the workflow connection. They are the same
		// object unless WFconnection is configured; the commit and rollback steps compare them.
		DB db = null;
		DB stddb = null;
		DB dbExt = null;
		common	ocm = null;
		xmldom	oXML = null;
		entreeBO objBo = null;
		entreeCommonBO objCommonBo = null;
		layout objLayout = null;
		// 0 for a normal page. 2 after the Ajax inner-page branch, which then skips the _URL
		// redirect and the page-cache write.
		int iAltResponse = 0;

		// Starts at -1 and rises once per loop pass and once more for each writing action. After
		// the loop, a value above 0 makes the browser reload from cache instead of getting the
		// page directly. Example: one _OPEN pass gives 0 and a direct transform; one _SAVE pass
		// gives 1 and a reload.
		int iIdxLogMessage = -1;
		entreeSysLogBO objSysLog = null;
		dtOpStart = DateTime.Now;
		// The op_ values describe the first page and action of this request and are written to the
		// operation log at the end.
		string op_pageFrom = null;
		string op_appname = null;
		string op_appid = null;
		string op_action = null;
		string op_projid = null;
		string op_projectModuleName = null;
		string nextAction = null;
		// temp variables
		string masterBtnId;
		bool	f;
		string[] tmpStrArr;
		int		i;

		// Requests of one session wait here for each other, so the session-held caches and the
		// cancel stack are changed by one request at a time.
		lock(page.Session.SyncRoot)
		{
		try {
			ipClient = req.ServerVariables.Get("REMOTE_ADDR");
			ipServer = req.ServerVariables.Get("LOCAL_ADDR");
			// Content type is chosen first; a later $CONTENT_TYPE argument or a file stream can
			// still replace it.
			if (bNoTransform) res.ContentType  = "text/xml; charset=UTF-8";
			else res.ContentType  = "text/html; charset=UTF-8";
			ocm = new common(page);
			// Tells common that the query values came from the caller rather than from the browser
			// URL.
			if (userQryStr != null) ocm.setargv("$USESTDENTREEURL$", "1");
			if (userAddArgv != null)
			{
				foreach (string p in userAddArgv.Keys) ocm.setargv(p, userAddArgv[p]);
			}
			oXML = ocm.xml;
			// An empty token means no logged-in session. Order matters: an attachment request is
			// refused with 403, a detected timeout goes to TimeoutPage or to the login page with
			// the current URL as FROMURL, and a LINKID is parked in the session for after login.
			if (ocm.Session("token").Equals(""))
			{
				if (handleDownloadAttachment(ocm)) return;
				if (isSessionTimeout(ocm))
				{
					ocm.browserRedirect(res, ocm.Application("TimeoutPage").Equals("") ?
						ocm.Application("LoginPage") + "?FROMURL=" + urlEncodeToUtf8(req.Url.AbsoluteUri) : ocm.Application("TimeoutPage"));
					return;
				}
				ocm.logMessage("Session expired, redirect to login page");
				// Goes to login when a non-anonymous link was parked, when no anonymous account is
				// configured, or when creating its session fails. Otherwise the request goes on as
				// the anonymous user.
				if (handleLinkFromExternal(ocm, false) ||
					ocm.Application("AllowAnonymousAccount").Equals("") ||
					!ocm.createLoginSession(ocm.Application("AllowAnonymousAccount"), null))
				{
					ocm.browserRedirect(res, ocm.Application("LoginPage") +
						"?FROMURL=" + urlEncodeToUtf8(req.Url.AbsoluteUri));
					return;
				}
			}
			if (ocm.Application("DisableBrowserCache").Equals("true")) isNoDefaultBrowserCache = true;
				// Runs on every request, whatever DisableBrowserCache says.
				ocm.processPost(page, true, false, true);
			// Applies to plain GETs not produced by an external link. A portal id ($PTID$) or
			// application id ($APPID$) left in the session is used once and then cleared.
			// Otherwise the cached page for the default window is shown again and the method
			// returns, so a browser refresh runs no action. When no cache can be read, normal
			// dispatch follows.
			if (!handleLinkFromExternal(ocm, true) && req.HttpMethod.Equals("GET"))
			{
				if (handleDownloadAttachment(ocm)) return;
				if (!ocm.Session("$PTID$").Equals(""))
				{
					ocm.setargv("_GID", ocm.Session("$PTID$"));
					ocm.setargv("_AppID", "");
					ocm.setSession("$PTID$", null);
				}
				else if (!ocm.Session("$APPID$").Equals(""))
				{
					ocm.setargv("_AppID", ocm.Session("$APPID$"));
					ocm.setSession("$APPID$", null);
				}
				else
				{
					bool flag = true;
					try
					{
						oXML.readCache(ocm, "");
					}
					catch
					{
						flag = false;
					}
					if (flag)
					{
						setBrowserCache();
						oXML.setDirectXmlOutput(bNoTransform);
						oXML.transformNode(ocm.Session("xslPageCache"), res.Output, ocm);
						return;
					}
				}
			}
			// A GET starts a new chain, so the previous-operation values for the operation log are
			// cleared.
			if (req.HttpMethod.Equals("GET"))
			{
				ocm.setSession("~prvTbAppname", null);
				ocm.setSession("~prvTbAppid", null);
				ocm.setSession("~prvTbEnid", null);
				ocm.setSession("~prvTbAction", null);
				ocm.setSession("~prvTbPrjid", null);
				ocm.setSession("~prvTbPrjmod", null);
			}
			/* ***** Determine Language Code by value in deflanguage ***** */
			string chgLang = null;
			string argvLang, tmpStr;
			int j;
			DB lookupDB;
			argvLang = ocm.Session("language");
			tmpStr = "";
			if (ocm.isArgv("_language"))
			{
				tmpStr = ocm.argv("_language");
				// Only the first entry of a comma list is used; for example "en,fr" becomes "en".
				j = tmpStr.IndexOf(",");
				if (j >= 0)
				{
					tmpStr = tmpStr.Substring(0, j);
					ocm.setargv("_language", tmpStr);
				}
			}
			// No language requested and empty ones not allowed: the session language is used, or,
			// if that is empty too, the user's deflanguage from the database, which is also stored
			// in the session.
			if (tmpStr.Equals("") && ocm.Application("NotAllowEmptyDefLanguage").Equals("true"))
			{
				if (argvLang.Equals(""))
				{
					lookupDB = new DB(ocm);
					lookupDB.Execute("select deflanguage from \"_en_user\" where \"uid\"='" + ocm.EscapeSQL(ocm.Session("UID")) + "'");
					if (lookupDB.next())
					{
						argvLang = lookupDB.rs("deflanguage");
						ocm.setSession("language", argvLang);
					}
					lookupDB.close();
				}
				ocm.setargv("_language", argvLang);
			}
			// A session language starting with '%' is used without the prefix ("%en" becomes "en")
			// and written back to session and argument, without touching the user record.
			if (argvLang.Length > 0 && argvLang[0] == '%')
			{
				argvLang = argvLang.Substring(1);
				ocm.setSession("language", argvLang);
				ocm.setargv("_language", argvLang);
			}
			else if (ocm.isArgv("_language") && !argvLang.Equals(ocm.argv("_language")) && !ocm.Application("NotAllowUpdateDefLanguage").Equals("true"))
			{
				if (!(ocm.Application("NotAllowEmptyDefLanguage").Equals("true") && ocm.argv("_language").Equals("")))
				{
					lookupDB = new DB(ocm);
					lookupDB.ExecuteUpdate("update \"_en_user\" set deflanguage='" + ocm.EscapeSQL(ocm.argv("_language")) + "' where \"uid\"='" + ocm.EscapeSQL(ocm.Session("UID")) + "' ");
					lookupDB.close();
					ocm.setSession("language", ocm.argv("_language"));
					chgLang = "_language";
				}
			}
			// From here on _language is always set, at worst to the session value.
			if (!ocm.isArgv("_language")) ocm.setargv("_language", ocm.Session("language"));
			// Until a page has been cached, the default engine XSL is used to show cached pages.
			if (!ocm.isSession("xslPageCache")) ocm.setSession("xslPageCache", ocm.Application("entreeXSL"));
			// Shows the cached page again (rebuilt with the changed language if any) and returns
			// without running an action.
			if (ocm.argv("_Action").Equals("_RELOADCACHE"))
			{
				ocm.setargv("_Action", null);
				getCachedXml(oXML, ocm, res, true, chgLang, null);
				return;
			}
			// In "explicit" mode every request without _HtmlPassThru gets "yes".
			if (!ocm.isArgv("_HtmlPassThru") && ocm.Application("HtmlPassThru").ToLower().Equals("explicit")) ocm.setargv("_HtmlPassThru", "yes");
			string fld_AppID = ocm.argv("_AppID");
			// A '%' _AppID is resolved from a record. The text after '%' is
			// "table[,column]|alias"; the column defaults to appid. Key values come from argument
			// "_KEY.<alias>", read as alias.column='value' pairs. Example: "%orders,app|o" with
			// _KEY.o "o.id='A''1'" selects where a.objid="o"."app" and "o"."id"=? with parameter
			// A'1. Without the '|' part, tmpStrArr[1] throws and the error path runs.
			if (fld_AppID != "" && fld_AppID[0] == '%')
			{
				DB looktmp = new DB(ocm);
				tmpStrArr = fld_AppID.Substring(1).Split('|');
				string[] objidPth = tmpStrArr[0].Split(',');
				ArrayList keyPrm = new ArrayList();
				string keyCond = "";
				foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(ocm.argv("_KEY." + tmpStrArr[1]), "(\\w+)\\.(\\w+)\\s*=\\s*N?'((?:[^']|'')*)'"))
				{
					keyCond += (keyCond == "" ? "" : " and ") + sqlName(m.Groups[1].Value) + "." + sqlName(m.Groups[2].Value) + "=?";
					keyPrm.Add(m.Groups[3].Value.Replace("''", "'"));
				}
				looktmp.Execute("select a.objid, a.objname from \"_en_application\" a, " + sqlName(objidPth[0]) + " " + sqlName(tmpStrArr[1]) + " where a.objid=" + sqlName(tmpStrArr[1]) + "." + sqlName(objidPth.Length > 1 ? objidPth[1] : "appid") + " and " + keyCond, keyPrm);
				// When no row matches, _AppID becomes empty.
				fld_AppID = looktmp.next() ? looktmp.rs(1) : "";
				ocm.setargv("_AppID", fld_AppID);
				ocm.setargv("_AppObjName", looktmp.rs("objname"));
				looktmp.close();
			}
			// The starting $CLOSEIF is kept. At the end, a later value replaces it only when that
			// value is DISABLE, or when none was given at the start.
			if (ocm.isArgv("$CLOSEIF")) closeIf = ocm.argv("$CLOSEIF");
			// Clearing the session enid makes the next pass treat _enid as a new page and look it
			// up again.
			if (ocm.isArgv("$NEWPOPUP") && ocm.argv("$NEWPOPUP").Equals("1")) ocm.setSession("enid", "");
			objLayout = new layout(ocm);
			workflow cont_wkObj = null;
			bool actionCloseIf = false;
			// Each pass runs one action on a fresh connection and clears the per-pass connection
			// and workflow references. processURL decides whether a chained action follows.
			do
			{
				iAltResponse = 0;
				db = null;
				stddb = null;
				cont_wkObj = null;
				iIdxLogMessage++;
				// _CLOSE ends the loop before any action; the page output after the loop is then
				// skipped too.
				actionCloseIf = ocm.argv("_Action").Equals("_CLOSE");
				if (actionCloseIf) break;
				string enidOld = ocm.Session("enid");
				// "this" (any case) keeps the page that is open now.
				if (ocm.argv("_enid").ToLower() == "this") ocm.setargv("_enid", enidOld);
				ocm.initArgv();
				// With no page given, the default application of the user or group is found. It
				// may fill _enid and _Action.
				if (ocm.argv("_enid").Equals(""))
				{
					ocm.setSession("enid", "");
					locateDefaultApps(ocm, objLayout);
					ocm.resetArgv();
				}
				// A session bound to a single enid always shows that page, as a popup.
				if (ocm.isSession("$ONLYENID$"))
				{
					ocm.setargv("_enid", ocm.Session("$ONLYENID$"));
					ocm.setargv("_PopUP", "1");
				}
				// The previous enid goes to createLog, which starts a new _TranID when the page
				// changes.
				createLog(ocm, enidOld, null, null);
				actionfail = false;
				bRefreshAction = (ocm.argv("REFRESHACTION") == "true");
				// _Action can carry a '|' suffix. For example "_save|cache" runs _SAVE and,
				// because the suffix contains CACHE, writes the resulting page to the cache under
				// _enid afterwards.
				tmpStrArr = ocm.argv("_Action").ToUpper().Split('|');
				action = tmpStrArr[0].Trim();
				ocm.setargv("_Action", action);
				bool isActionFlush = false;
				if (tmpStrArr.Length > 1) isActionFlush = tmpStrArr[1].IndexOf("CACHE") >= 0;
				// On a page switch the arguments may be reset (only when a page was already open
				// and the action shows a form). lookupApplication then sets objname, objxml and
				// objxsl in the session, and locateDefaultGroup sets the menu and group.
				if (ocm.argv("_enid") != ocm.Session("enid"))
				{
					if (ocm.Session("enid") != "")
						if (action == "_OPEN" || action == "_NEW" || action == "_EDIT") if (bResetArgv) ocm.resetArgv();
					if (ocm.argv("_enid") != ocm.Session("enid"))
					{
						lookupApplication(ocm, ocm.argv("_enid"));
						locateDefaultGroup(ocm);
					}
				}
				if (action == "") action = "_OPEN";
				// Only the first pass fills these, so the log records where the request started.
				if (op_pageFrom == null)
				{
					op_pageFrom = ocm.argv("_enid");
					op_appname  = ocm.argv("_AppObjName");
					op_appid    = ocm.argv("_AppID");
					op_projid            = ocm.Session("$TBLogProjID");
					op_projectModuleName = ocm.Session("$TBLogProjModuleName");
					op_action = action;
				}
				// Two _OPEN passes in a row count as one for the reload decision.
				if (nextAction != null && nextAction.Equals(action) && nextAction.Equals("_OPEN")) iIdxLogMessage--;
				nextAction = action;
				objBo = null;
				dbExt = null;
				// A new connection per pass. db and stddb point to it until an alternate DSN or a
				// workflow connection is chosen.
				ocm.io.db		= new DB(ocm);
				db				= ocm.io.db;
				stddb			= ocm.io.db;
				// The shared business object is created by name and may be null; every later use
				// checks for that.
				objCommonBo = (entreeCommonBO) ocm.createObject("com.entree.userCommon.desktop");
				if(objCommonBo != null) objCommonBo.init_entreeCommonBO(ocm, ocm.io.db);
				if (ocm.Application("dbtran").Equals("true")) ocm.io.db.beginTran();
				// _CANCEL loads no form XML; cancelPage restores the earlier page from the cancel
				// stack.
				if (!action.Equals("_CANCEL"))
				{
					oXML.loadFile(ocm.Session("objxml"));
					XmlNode	 xmlNodeForm = oXML.selectNode("//Form");
					// An Ajax form with a Page node is answered with the inner-page selection XML,
					// its v.page field set to the current enid. The loop ends here, before any
					// action runs, with iAltResponse 2.
					if (!bNoTransform && xmlNodeForm != null && oXML.getAttr("entreeajax", xmlNodeForm).Equals("true"))
					{
						/* Handle Ajax Inner Page Process Here */
						if (oXML.selectNode("//Page") != null) /* select inner page */
						{
							oXML.loadFile(ocm.Application("ROMEpath") + "xml/_en_ajaxSelectPage.xml");
							/* call kernel for regenerate form/inner page */
							if (oXML.selectNode("//Field[@id='v.page']") != null)
								oXML.setAttr("value", ocm.argv("_enid"));
							ocm.io.addArgv();
							iAltResponse = 2;
							ocm.io.db.commitTran();
							break;
						}
					}
					else
					{
						// A form with its own dsn closes the default connection and runs on the
						// alternate one. The shared business object is re-initialised on it and a
						// transaction begins when dbtran is set.
						if (oXML.selectNode("//Form[@dsn != '']") != null)
						{
							dbExt = ocm.getAltDsn(oXML.getAttr("dsn"));
							if (dbExt != null)
							{
								ocm.io.db.close();
								ocm.io.db   = dbExt;
								db          = dbExt;
								stddb		= dbExt;
								if (objCommonBo != null) objCommonBo.init_entreeCommonBO(ocm, dbExt);
								if (ocm.Application("dbtran").Equals("true")) ocm.io.db.beginTran();
							}
						}
						if (oXML.selectNode("//Form[@nocache='true']") != null) isNoDefaultBrowserCache = true;
						// The workflow state is stored before the action, on the workflow
						// connection, while the application connection is handed over by setAppDb.
						// The finally block puts the application connection back even if the
						// workflow throws. insertState may change _Action, and the local action
						// follows it.
						if (!action.Equals("_NEW") && oXML.selectNode("//Workflow") != null)
						{
							try
							{
								if (cont_wkObj == null)
								{
									if (!ocm.Application("WFconnection").Equals("")) 
									{
										stddb = getWFDB(ocm);
										if (ocm.Application("dbtran").Equals("true")) stddb.beginTran();
									}
									ocm.io.db = stddb;
									cont_wkObj = new workflow(ocm);
									cont_wkObj.setAppDb(db);
								}
								else
								{
									ocm.io.db = stddb;
									cont_wkObj.setAppDb(db);
								}
								cont_wkObj.insertState();
								if (!action.Equals(ocm.argv("_Action"))) action = ocm.argv("_Action");
							}
							finally
							{
								ocm.io.db = db;
							}

							// A workflow action with a redir uses it as _URL, so no Save-button
							// redirect is built. _NEW or _EDIT then become _SAVE.
							if (ocm.argv("_wkaction") != "")
							{
								f = true;
								ocm.setargv("$default", "true");
								if (oXML.selectNode("//Workflow") != null)
								{
									redir = oXML.getAttr("redir");
									if (!redir.Equals(""))
									{
										ocm.setargv("_URL", redir);
										f = false;
									}
								}
								if (isForceSave(action))
								{
									masterBtnId = action;
									action = setSaveForm(ocm, oXML, f);
								}
							}
						}
						if (bNoTransform)
						{
							oXML.setDirectXmlOutput(true);
							oXML.clearAllNodePrefix(null);
						}
					}
				}
				ocm.logMessage("Create " + ocm.Session("objname") + " Action = " + action);
				// objname comes from lookupApplication; an empty one means no page was resolved.
				if ((classname = ocm.Session("objname")) == "") throw new EntreeKernelException("Class name cannot be blank");
				// Names containing "defaultobj" (any case) use the base object; every other name
				// is loaded as a user class.
				if (classname.ToLower().LastIndexOf("defaultobj") >= 0) objBo = new entreeBO(ocm);
				else objBo = new userBO(ocm, classname);
				ocm.BO = objBo;
				// A refresh re-reads the form instead of running the switch: read-only for _OPEN,
				// editable otherwise.
				if (bRefreshAction)	objBo.refreshForm(action == "_OPEN"); //True:_OPEN False:_EDIT
				else switch(action)
				{
					case "_RESTORE":
						oXML.readCache(ocm, ocm.argv("_enid"));
						break;
					// _NEW, _EDIT and _DELETE first check the create ("cr"), edit ("ed") or delete
					// ("de") right on _AppID. If it is denied the form is not handled, and the
					// pass still goes on to commit.
					case "_NEW":
						if (ocm.isAclAllowTo("cr", ocm.argv("_AppID")))
						{
							objBo.displayForm(false);
							ocm.io.preGenAttachmentKey();
						}
						break;
					case "_OPEN":
						objBo.displayForm(true);
						break;
					case "_EDIT":
						if (ocm.isAclAllowTo("ed", ocm.argv("_AppID"))) objBo.displayForm(false);
						break;
					// Writing actions raise iIdxLogMessage so the browser reloads the cached page
					// afterwards. _SAVE also sets $default and marks actionfail for the attachment
					// commit.
					case "_SAVE":
						iIdxLogMessage++;
						ocm.setargv("$default", "true");
						objBo.saveForm();
						actionfail = true;
						break;
					case "_EXECUTE":
						iIdxLogMessage++;
						objBo.executeForm();
						break;
					case "_DELETE":
						iIdxLogMessage++;
						if (ocm.isAclAllowTo("de", ocm.argv("_AppID"))) objBo.deleteForm();
						break;
					// The page being left is logged before cancelPage draws the previous one. The
					// return skips everything after the loop, including the final operation log.
					case "_CANCEL":
						if (op_pageFrom != null && ocm.needSysLog())
						{
							objSysLog = ocm.getSysLogInstance();
							if (objSysLog != null)
							{
								objSysLog.tblog_operation(
									this.dtOpStart,
									ocm.Session("UID"),
									ipClient,
									ipClient,
									ipServer,
									DateTime.Now,
									null,
									op_appname,	op_appid,
									op_pageFrom, op_action,
									op_projid,
									op_projectModuleName,
									ocm.Session("~prvTbAppname"),
									ocm.Session("~prvTbAppid"),
									ocm.Session("~prvTbEnid"),
									ocm.Session("~prvTbAction"),
									ocm.Session("~prvTbPrjid"),
									ocm.Session("~prvTbPrjmod"));
								ocm.setSession("~prvTbAppname", op_appname);
								ocm.setSession("~prvTbAppid", op_appid);
								ocm.setSession("~prvTbEnid", op_pageFrom);
								ocm.setSession("~prvTbAction", op_action);
								ocm.setSession("~prvTbPrjid", op_projid);
								ocm.setSession("~prvTbPrjmod", op_projectModuleName);
							}
						}
						cancelPage(ocm, res);
						return;
					default:
						iIdxLogMessage++;
						objBo.dispatcher();
						break;
				}
				// The workflow runs again after the action, now for Workflow nodes with an id, and
				// adds its count to the reload counter. Such pages are never cached by the
				// browser.
				ocm.io.postProcessPagination();
				if (!action.Equals("_NEW") && oXML.selectNode("//Workflow[@id]") != null)
				{
					try
					{
						if (cont_wkObj == null)
						{
							if (!ocm.Application("WFconnection").Equals("")) 
							{
								stddb = getWFDB(ocm);
								if (ocm.Application("dbtran").Equals("true")) stddb.beginTran();
							}
							ocm.io.db = stddb;
							cont_wkObj = new workflow(ocm);
							cont_wkObj.setAppDb(db);
						}
						else
						{
							ocm.io.db = stddb;
							cont_wkObj.setAppDb(db);
						}
						iIdxLogMessage += cont_wkObj.dispatch();
					}
					finally
					{
						ocm.io.db = db;
					}
					isNoDefaultBrowserCache = true;
				}
				// Hidden argument fields are added only when the form has no Hidden section yet.
				if (oXML.selectNode("//Content/Form/Hidden") == null) ocm.io.addArgv();
				if (isActionFlush) processSaveForm(oXML, ocm);
				// Each sub-form section that has a class gets its own business object, told the id
				// of the section's parent.
				foreach (XmlNode subForm in oXML.selectNodes("//Section[@id='_sub_form' and @class != '']"))
				{
					entreeBO objsub = new userBO(ocm, oXML.getAttr("class", subForm));
					objsub.infoPostDispatch(subForm, oXML.getAttr("id", subForm.ParentNode));
				}
				if (actionfail) ocm.io.commitAttachmentFiles();
				// The application connection commits first; a separate workflow connection commits
				// after it.
				ocm.io.db.commitTran();
				if (db != stddb && stddb != null) stddb.commitTran();
				if (actionfail) ocm.setargv("_TranID", ocm.CreateGUID());
			} while (ocm.io.processURL());
			// A file stream replaces the page. Without a display name, the last path part is used:
			// "C:\docs\a.pdf" gives "a.pdf", and a name without '\' or '/' gives "Unknown".
			if (ocm.isArgv("$CONTENT_STREAM_FILENAME") && ocm.argv("$CONTENT_STREAM_FILENAME").Length > 0)
			{
				string filename = ocm.argv("$CONTENT_STREAM_FILENAME");
				string displayname = ocm.argv("$CONTENT_STREAM_DISPNAME"); 
				if (displayname.Length == 0)
				{
					i = filename.LastIndexOf("\\");
					if (i < 0) i = filename.LastIndexOf("/");
					if (i < 0) displayname = "Unknown";
					else displayname = filename.Substring(i + 1);
				}
				streamFileToClient(ocm, filename, displayname, filename);
			}
			else if (!actionCloseIf)
			{
				// An empty document means no action produced output. Throwing sends the request to
				// the error path, which shows the cached page.
				if (oXML.dom.OuterXml == "") throw new EntreeKernelException("actionfail |" + action);
				// A _URL set by the action is answered with a redirect, except for the Ajax
				// inner-page response.
				if (iAltResponse == 0 && ocm.argv("_URL") != "")
				{
					ocm.browserRedirect(res, ocm.argv("_URL"));
					return;
				}
				if (ocm.isArgv("$CONTENT_DISPOSITION")) res.AppendHeader("content-disposition", ocm.argv("$CONTENT_DISPOSITION"));
				if (ocm.isArgv("$CONTENT_TYPE")) res.ContentType = ocm.argv("$CONTENT_TYPE");
				// "1" in _PopUP or _CtFrm marks a popup or content-frame page, which gets no
				// desktop layout.
				bool isPopUpStatus = ocm.argv("_PopUP") == "1" || ocm.argv("_CtFrm") == "1";
				if (oXML.selectNode("/Content/Form") != null)
				{
					oXML.setAttr("status", action);
					oXML.setAttr("popup", ocm.argv("_PopUP").Equals("") ? ocm.argv("_CtFrm") : ocm.argv("_PopUP"));
					if ((title = ocm.Session("ContentFormTitle")) != "") oXML.setAttr("title", title);
					// An auto-refreshing form without its own interval takes AutoRefreshInterval,
					// and only when that is above 0.
					if (oXML.hasAttr("autorefresh") && !oXML.hasAttr("autointerval"))
					{
						i = ocm.toInt(ocm.Application("AutoRefreshInterval"));
						if (i > 0) oXML.setAttr("autointerval", i.ToString());
					}
					if (isPopUpStatus) // no Menu
					{
						oXML.setAttr("style", "error1");
						oXML.addElem("ErrorMessage");
					}
				}
				// A pending redirect in ocm ends the normal path by throwing, so the catch block
				// writes the answer.
				if (ocm.redir != "") throw new Exception();
				string extcss = "";
				// E2DBVerPersonal remembers per session whether the personal-settings table can be
				// read: "0" after a failed query, "1" after the first success. The group
				// stylesheet is the fallback.
				try
				{
					string rs_verPersonal = ocm.Session("E2DBVerPersonal");
					if (!rs_verPersonal.Equals("0"))
					{
						extcss = ocm.io.db.getValue("stylesheet", "\"_en_personal_setting\" where ugid='" + ocm.Session("UID") + "' and portalid='" + ocm.EscapeSQL(ocm.argv("_GID")) + "' and appid is null");
						if (rs_verPersonal.Length <= 0) ocm.setSession("E2DBVerPersonal", "1");
					}
				}
				catch (Exception) { ocm.setSession("E2DBVerPersonal", "0"); }
				if (extcss.Length <= 0)
				{
					try { extcss = ocm.io.db.getValue("stylesheet", "\"_en_group\" where objid = '" + ocm.EscapeSQL(ocm.argv("_GID")) + "'"); }
					catch (Exception) { }
				}
				// Full pages get the layout (unless a cached "Ly" layout exists), the selected
				// menu path, the page hooks and hidden stealth menus. Popups only get the popup
				// hook.
				if (!isPopUpStatus)
				{
					if (!oXML.isCache(ocm, "Ly", "/Content"))
					{
						ocm.logMessage("Generate Desktop");
						objLayout.process(objCommonBo, objBo);
					}
					menuSelected(ocm);
					if (objBo != null) objBo.everyPageUpdate();
					if (objCommonBo != null) objCommonBo.everyPageUpdate();
					stealthMenu(ocm);
				}
				else
				{
					// The last four characters are replaced, so "blue.css" becomes
					// "blue_popup.css"; names of four characters or fewer stay as they are.
					if (extcss.Length > 4) extcss = extcss.Substring(0, extcss.Length - 4) + "_popup.css";
					if (objCommonBo != null) objCommonBo.everyPopupUpdate();
				}
				XmlNode node_tmp = oXML.selectNode("/Content");
				if (node_tmp != null) oXML.setAttr("css", extcss);
				if (ocm.msg != "") ocm.addMessage(null, "Warning");
				ocm.io.checkReadHide("show");
				objLayout.hideParentMenuIfAllSubmenuHidden(oXML);
				if (isNoDefaultBrowserCache) setBrowserCache();
				// An optional fragment from _en_xsltcp.xml is appended under /Content. Any failure
				// while loading it is ignored.
				try {
				xmldom oRom = new xmldom();
				oRom.loadFile(ocm.Application("ROMEpath") + "xml/_en_xsltcp.xml");
				XmlNode xmlCluster = oRom.selectNode("/Content/xsltcp");
				if (xmlCluster != null && node_tmp != null) oXML.appendNode(xmlCluster, node_tmp);
				} catch (Exception) { }
				// Runs before setPageCache below, so the session values pushed onto the cancel
				// stack still describe the page shown before this one.
				if (!bRefreshAction) setCancelCache(ocm);
				if (closeIf != null && ocm.isArgv("$CLOSEIF") && ocm.argv("$CLOSEIF").Equals("DISABLE")) closeIf = ocm.argv("$CLOSEIF");
				if (closeIf == null && ocm.isArgv("$CLOSEIF")) closeIf = ocm.argv("$CLOSEIF");
				// "OK" closes the window on load when the form has no error message. A
				// $CLOSEANDCALL name is passed along JavaScript-encoded; for example "reload"
				// gives closeme("reload").
				if (closeIf != null && closeIf.Equals("OK") && oXML.selectNode("//ErrorMessage/Message") == null && oXML.selectNode("/Content/Form") != null)
				{
					string xfunc = ocm.argv("$CLOSEANDCALL");
					if (xfunc.Equals("")) xfunc = "closeme";
					else xfunc = "closeme(\"" + HttpUtility.JavaScriptStringEncode(xfunc) + "\")";
					oXML.setAttr("onload", xfunc);
				}
				// Probed once per session: "1" if _en_application has the special-popup columns,
				// "0" if the probe query fails.
				string verAppSpPopup = ocm.Session("E2DBVerAppSpPopup");
				if (verAppSpPopup.Length <= 0)
				{
					try
					{
						ocm.io.db.Execute("select specialpopupurl, specialpopupparam from \"_en_application\" where 0=1");
						verAppSpPopup = "1";
					}
					catch (Exception) { verAppSpPopup = "0"; }
					ocm.setSession("E2DBVerAppSpPopup", verAppSpPopup);
				}
				// The special popup opens only when the application differs from the one in the
				// previous logged operation.
				if (verAppSpPopup.Equals("1") && op_appid != null && !op_appid.Equals(ocm.Session("~prvTbAppid")))
				{
					ocm.io.db.Execute("select specialpopupurl, specialpopupparam from \"_en_application\" where objid='" + ocm.EscapeSQL(op_appid) + "'");
					if (ocm.io.db.next())
					{
						string specialpopupurl = ocm.io.db.rs("specialpopupurl");
						string specialpopupparams = ocm.io.db.rs("specialpopupparam");
						if (specialpopupurl.Length > 0 && specialpopupparams.Length > 0)
						{
							XmlNode xmlForm = oXML.selectNode("/Content/Form");
							if (xmlForm != null)
							{
								string strScript = "window.open(\"" + specialpopupurl + "\", \"SPAPPPOPUP\", \"" + specialpopupparams + "\");";
								oXML.addElem("Script", strScript, xmlForm);
							}
						}
					}
					ocm.io.db.rsClose();
				}
				// The page is cached per window for refreshes, cancels and error recovery. The
				// Ajax inner-page response is not cached.
				if (iAltResponse == 0) setPageCache(oXML, ocm, ocm.Session("objxsl"), ocm.argv("_enid"));
				// After writing actions or chained passes, the browser is told to reload from
				// cache; otherwise the page is transformed straight into the response.
				if (iIdxLogMessage > 0 && !bNoTransform) ocm.browserReloadXmlCache(res);
				else ocm.xml.transformNode(ocm.Session("objxsl"), res.Output, ocm);
			}
			objBo = null;
			// The ~prvTb values are also kept when only the special-popup probe is on, because the
			// check above compares against ~prvTbAppid.
			if (op_pageFrom != null)
			{
				objSysLog = null;
				if (ocm.needSysLog()) objSysLog = ocm.getSysLogInstance();
				if (objSysLog != null)
					objSysLog.tblog_operation(
						this.dtOpStart,
						ocm.Session("UID"),
						ipClient,
						ipClient,
						ipServer,
						DateTime.Now,
						null,
						op_appname,	op_appid,
						op_pageFrom, op_action,
						op_projid,
						op_projectModuleName,
						ocm.Session("~prvTbAppname"),
						ocm.Session("~prvTbAppid"),
						ocm.Session("~prvTbEnid"),
						ocm.Session("~prvTbAction"),
						ocm.Session("~prvTbPrjid"),
						ocm.Session("~prvTbPrjmod"));
				if (objSysLog != null || ocm.Session("E2DBVerAppSpPopup").Equals("1"))
				{
					ocm.setSession("~prvTbAppname", op_appname);
					ocm.setSession("~prvTbAppid", op_appid);
					ocm.setSession("~prvTbEnid", op_pageFrom);
					ocm.setSession("~prvTbAction", op_action);
					ocm.setSession("~prvTbPrjid", op_projid);
					ocm.setSession("~prvTbPrjmod", op_projectModuleName);
				}
			}
		}
		catch (Exception hererr)
		{
			// $JUMP2URL$ turns any error into a redirect. Otherwise both connections roll back and
			// the last cached page is shown with the error. The error is logged unless it is
			// user-defined, or always in debug mode.
			if (ocm != null && ocm.isArgv("$JUMP2URL$")) ocm.browserRedirect(res, ocm.argv("$JUMP2URL$"));
			else if (ocm != null && oXML != null)
			{
				// if exception was thrown in transaction, roll-back
				if (ocm.io != null && ocm.io.db != null) ocm.io.db.rollbackTran();
				if (db != stddb && stddb   != null) stddb.rollbackTran();
				/* restore data from cache */
				ocm.isUserDefinedException(true);
				getCachedXml(oXML, ocm, res, isNoDefaultBrowserCache, null, hererr);
				/* handle error log and post system log if needed*/
				if (!ocm.isUserDefinedException(false) || ocm.Application("isDebug").ToLower().Equals("true")) ocm.logError(hererr);
				if (ocm.needSysLog())
				{
					try {
					Exception hererr2 = null;
					// The operation log gets the exception only when it is not user-defined. Empty
					// op_ values are used when the error came before the first pass.
					if (!ocm.isUserDefinedException(false)) hererr2 = hererr;
					if(op_pageFrom == null)
					{
						op_pageFrom = "";
						op_appname  = "";
						op_appid    = "";
						op_action   = "";
						op_projid   = "";
						op_projectModuleName = "";
					}
					objSysLog = ocm.getSysLogInstance();
					if (objSysLog != null) {
						objSysLog.tblog_operation(
						this.dtOpStart,
						ocm.Session("UID"),
						ipClient,
						ipClient,
						ipServer,
						DateTime.Now,
						hererr2,
						op_appname,	op_appid,
						op_pageFrom, op_action,
						op_projid,
						op_projectModuleName,
						ocm.Session("~prvTbAppname"),
						ocm.Session("~prvTbAppid"),
						ocm.Session("~prvTbEnid"),
						ocm.Session("~prvTbAction"),
						ocm.Session("~prvTbPrjid"),
						ocm.Session("~prvTbPrjmod"));
						ocm.setSession("~prvTbAppname", op_appname);
						ocm.setSession("~prvTbAppid", op_appid);
						ocm.setSession("~prvTbEnid", op_pageFrom);
						ocm.setSession("~prvTbAction", op_action);
						ocm.setSession("~prvTbPrjid", op_projid);
						ocm.setSession("~prvTbPrjmod", op_projectModuleName);
					}
					} catch (Exception) { }
				}
			}
			else res.Write(hererr.Message);
		}
		}
		return;
	}

	/// <summary>
	/// In XML mode, an error gets a minimal document holding only an ErrorMessage. Otherwise the
	/// window's cached page is read and rebuilt, with sHiddens given to rebuildForm. Any failure
	/// falls back to the system page. The output always uses xslPageCache, the XSL stored with the
	/// cached page.
	/// </summary>
	private void getCachedXml(xmldom oXML, common ocm, HttpResponse res, bool isNotBrowserCache, string sHiddens, Exception e)
	{
		try
		{
			if (bNoTransform && e != null) oXML.loadXML("<Content><Form><ErrorMessage/></Form></Content>");
			else
			{
				oXML.readCache(ocm, ocm.argv("_window"));
				ocm.io.oXML = oXML;
				ocm.io.rebuildForm(sHiddens);
			}
		}
		catch  
		{
			oXML.loadFile(ocm.Application("ROMEpath") + "xml/_en_system.xml");
		}
		if (e != null) ocm.addMessage(e);
		if (isNotBrowserCache) setBrowserCache();
		oXML.setDirectXmlOutput(bNoTransform);
		oXML.transformNode(ocm.Session("xslPageCache"), res.Output, ocm);
	}

	private void setBrowserCache()
	{
		res.Cache.SetCacheability(HttpCacheability.NoCache);
		res.Cache.SetExpires(DateTime.Now);
		res.AppendHeader("Pragma", "no-cache");
	}

	/// <summary>
	/// Caches the page under its enid instead of the window name; the _RESTORE action reads it back
	/// by the same key.
	/// </summary>
	private void processSaveForm(xmldom oXML, common ocm)
	{
		oXML.writeCache(ocm, ocm.argv("_enid"));
		return;
	}

	/// <summary>
	/// Copies session values into the XML and stores the window name in Hidden/_window, creating
	/// that element under Hidden when missing; with no Hidden section nothing is added. The page is
	/// cached under the window name. Its XSL and enid go to xslPageCache and ~prvEnid, which the
	/// next setCancelCache pushes onto the cancel stack.
	/// </summary>
	private void setPageCache(xmldom oXML, common ocm, string xsl, string curenid)
	{
		XmlNode nodeWindow;
		string sWinName;
		sWinName = ocm.argv("_window");
		ocm.putSessionIntoXml(oXML);
		if ((nodeWindow = oXML.selectNode("//Hidden/_window")) != null) oXML.setValue(nodeWindow, sWinName);
		else if ((nodeWindow = oXML.selectNode("//Hidden")) != null)
		{
			nodeWindow = oXML.addElem("_window", nodeWindow);
			oXML.setValue(nodeWindow, sWinName);
		}
		oXML.writeCache(ocm, sWinName);
		ocm.setSession("xslPageCache", xsl);
		ocm.setSession("~prvEnid", curenid);
		return;
	}

	/// <summary>
	/// Removes the numbered copies for the window prefix (maxStack of them if positive, else one
	/// per stacked entry), empties both lists and drops the three session keys.
	/// </summary>
	private void cleanCancelCache(common ocm, ArrayList refXsl, int maxStack, string xml, string xsl, string num, string eid, ArrayList refEnid)
	{
		ocm.xml.removeCache(ocm, xml, maxStack > 0 ? maxStack : refXsl.Count);
		refXsl.Clear();
		refEnid.Clear();
		ocm.setSession(xsl, null);
		ocm.setSession(num, null);
		ocm.setSession(eid, null);
		refXsl = null;
	}

	/// <summary>
	/// The cancel stack uses three session keys: a list of XSL paths, a list of enids, and the
	/// number of the newest copy stored as "&lt;window&gt;_&lt;n&gt;". With CancelByForm, entries
	/// for the page now shown are dropped first, keeping at least one, so cancel goes back to a
	/// different page. On any failure the whole stack is cleared and enCannotCancel is thrown.
	/// </summary>
	private void cancelPage(common ocm, HttpResponse res)
	{
		xmldom	oXML = ocm.xml;
		string xml  = ocm.argv("_window") + "_";
		string xsl  = "~xslCancel";
		string num  = "~curXmlNum";
		string eid  = "~eidCancel";
		int curnum;
		int maxStack = 0;
		ArrayList	refXsl = (ArrayList) ocm.SessionObject(xsl);
		ArrayList	arrEnid = (ArrayList) ocm.SessionObject(eid);
		if (refXsl == null) throw new Exception("enCannotCancel");
		try
		{
			maxStack = ocm.toInt(ocm.Application("AlwaysCancelStack"));
			curnum = ocm.toInt(ocm.Session(num));
			if (ocm.Application("CancelByForm").Equals("true"))
			{
				string sPrvEnid = ocm.Session("~prvEnid");
				// With maxStack 3 and curnum 1, a pop wraps curnum to 3; without maxStack it just
				// counts down.
				while (arrEnid.Count > 1 && arrEnid[arrEnid.Count-1].Equals(sPrvEnid))
				{
					refXsl.RemoveAt(refXsl.Count-1);
					arrEnid.RemoveAt(arrEnid.Count-1);
					if (maxStack > 0 && curnum <= 1) curnum = maxStack;
					else curnum--;
				}
			}
			oXML.readCache(ocm, xml + curnum);
			// The restored page gets its session values back and a new _TranID, becomes the
			// window's current page, and its numbered copy is removed after drawing.
			ocm.getSessionFromXml(oXML);
			XmlNode nodeTranID = oXML.selectNode("//Hidden/_TranID");
			if (nodeTranID != null) oXML.setValue(nodeTranID, ocm.CreateGUID(false));
			setPageCache(oXML, ocm, (string)refXsl[refXsl.Count-1], (string)arrEnid[arrEnid.Count-1]);
			ocm.setSession("enid", arrEnid[arrEnid.Count-1]);
			oXML.setDirectXmlOutput(bNoTransform);
			oXML.transformNode((string)refXsl[refXsl.Count-1], res.Output, ocm);
			oXML.removeCache(ocm, xml + curnum);
		}
		catch
		{
			cleanCancelCache(ocm, refXsl, maxStack, xml, xsl, num, eid, arrEnid);
			throw new Exception("enCannotCancel");
		}
		refXsl.RemoveAt(refXsl.Count-1);
		arrEnid.RemoveAt(arrEnid.Count-1);
		if (maxStack > 0 && curnum <= 1) curnum = maxStack;
		else curnum--;
		// An empty stack removes all three keys, so the next cancel throws enCannotCancel.
		if (refXsl.Count > 0) ocm.setSession(num, curnum);
		else
		{
			refXsl = null;
			ocm.setSession(xsl, null);
			ocm.setSession(eid, null);
			ocm.setSession(num, null);
		}
	}

	/// <summary>
	/// A page with no Cancel button clears the stack unless AlwaysCancelStack is 1 or more.
	/// Otherwise the previous page's XSL and enid are pushed, and copyCache stores a copy under
	/// "&lt;window&gt;_&lt;n&gt;" for cancelPage to read.
	/// </summary>
	private void setCancelCache(common ocm)
	{
		string xml  = ocm.argv("_window") + "_";
		string xsl  = "~xslCancel";
		string num  = "~curXmlNum";
		string eid  = "~eidCancel";
		int curnum;
		int maxStack = ocm.toInt(ocm.Application("AlwaysCancelStack"));
		ArrayList	refXsl;
		ArrayList	arrEnid;
		if (ocm.xml.selectNode(ocm.getBtn("Cancel")) == null && maxStack < 1)
		{
			refXsl = (ArrayList) ocm.SessionObject(xsl);
			arrEnid = (ArrayList) ocm.SessionObject(eid);
			if (refXsl != null) cleanCancelCache(ocm, refXsl, maxStack, xml, xsl, num, eid, arrEnid);
		}
		else
		{
			refXsl = (ArrayList) ocm.SessionObject(xsl);
			arrEnid = (ArrayList) ocm.SessionObject(eid);
			if (refXsl == null) refXsl = new ArrayList();
			if (arrEnid == null) arrEnid = new ArrayList();
			curnum = ocm.toInt(ocm.Session(num));
			refXsl.Add(ocm.Session("xslPageCache"));
			arrEnid.Add(ocm.Session("~prvEnid"));
			// A ring of maxStack copies: with maxStack 3 and curnum 3, curnum++ >= 3 resets it to
			// 1, so copy 1 is overwritten and the oldest list entries are dropped. Without
			// maxStack the stack grows with every page.
			if (maxStack > 0)
			{
				if (refXsl.Count > maxStack)
				{
					refXsl.RemoveAt(0);
					arrEnid.RemoveAt(0);
				}
				if (curnum++ >= maxStack) curnum = 1;
			}
			else curnum++;
			ocm.xml.copyCache(ocm, xml + curnum);
			ocm.setSession(xsl, refXsl);
			ocm.setSession(eid, arrEnid);
			ocm.setSession(num, curnum);
		}
		return;
	}

	/// <summary>
	/// Every menu level flagged stealth is kept but marked not shown.
	/// </summary>
	private void stealthMenu(common ocm)
	{
		xmldom	oXML = ocm.xml;
		XmlNodeList nodeStealth = oXML.selectNodes("//ApplicationMenu//Level[@stealth='true']");
		if (nodeStealth != null)
		{
			foreach (XmlNode atnode in nodeStealth) oXML.setAttr("show", "false", atnode);
		}
		return;
	}

	/// <summary>
	/// The selected level comes from the form's menuid, or else from _menu_LS. setMenuSelected then
	/// marks it and its chain of parents.
	/// </summary>
	private void menuSelected(common ocm)
	{
		XmlNode pNode = null;
		xmldom	oXML  = ocm.xml;
		string	id    = "";

		if (oXML.selectNode("//Form[@menuid]") != null)
		{
			id = oXML.getAttr("menuid");
			if (!id.Equals("")) pNode = oXML.selectNode("//ApplicationMenu//Level[@id='" + id + "']");
		}
		if (pNode == null)
		{
			id = ocm.argv("_menu_LS");
			if (!id.Equals("")) pNode = oXML.selectNode("//ApplicationMenu//Level[@id='" + id + "']");
		}
		if (pNode != null)
		{
			if (oXML.selectNode("//ApplicationMenu//Menu[@id='" + oXML.getAttr("link", pNode) + "']") != null)
				oXML.setAttr("selected", "_s");
			setMenuSelected(oXML, pNode);
		}
		if (oXML.selectNode("//ApplicationMenu/treeClip") != null)
		{
			oXML.setAttr("menu_L1", ocm.argv("_menu_L1"));
			oXML.setAttr("menu_L2", ocm.argv("_menu_L2"));
		}
		return;
	}

	/// <summary>
	/// Marks the level and its parent, then moves to the Level whose link equals that parent's id
	/// and repeats. It stops when no such Level exists.
	/// </summary>
	private void setMenuSelected(xmldom oXML, XmlNode n)
	{
		if (n != null)
		{
			oXML.setAttr("selected", "_s", n);
			oXML.setAttr("selected", "_s", n.ParentNode);
			setMenuSelected(oXML, oXML.selectNode("//ApplicationMenu//Level[@link='" + oXML.getAttr("id", n.ParentNode) + "']"));
		}
		return;
	}

	/// <summary>
	/// Sets menu and group from the application's class; both stay unchanged when the application
	/// is not found.
	/// </summary>
	private void locateDefaultGroup(common ocm)
	{
		DB db = new DB(ocm);
		db.Execute("select defmenuid, pobjid from \"_en_appclass\" c, \"_en_application\" a  where c.classid = a.classid and objid = '" + ocm.EscapeSQL(ocm.argv("_AppID")) + "'");
		if (db.next())
		{
			ocm.setargv("_MenuID", db.rs("defmenuid"));
			ocm.setargv("_GID", db.rs("pobjid"));
		}
		db.close();
	}

	/// <summary>
	/// A document id decides the menu and group through the document's application. Otherwise the
	/// application comes from _AppID, else from the user's default (taken only if readable), else
	/// from the group's default, else from the first readable active application in the group by
	/// sequence. If none is found it throws AclNotAllowed.
	/// </summary>
	private void locateDefaultApps(common ocm, layout objlayout)
	{
		DB db = new DB(ocm);
		ocm.logClass("entree.locateDefaultApps");
		if (!ocm.argv("_DocID").Equals(""))
		{
			db.Execute("select c.classname, c.defmenuid, a.pobjid from \"_en_appclass\" c, \"_en_application\" a, \"_sf_doc\" d where c.classid=a.classid and d.pobjid=a.objid and d.objid='" + ocm.EscapeSQL(ocm.argv("_DocID")) + "'");
			if (db.next())
			{
				ocm.setargv("_MenuID", db.rs("defmenuid"));
				ocm.setargv("_menu_LS", "");
				ocm.setargv("_GID", db.rs("pobjid"));
			}
		}
		else
		{
			string appid;
			string[] tmpStrArr;
			if (ocm.argv("_GID").Equals("") && ocm.argv("_AppID").Equals(""))
			{
				db.Execute("select defgrpid, defappid from \"_en_user\" where \"uid\"='" + ocm.Session("UID") + "'");
				if (db.next())
				{
					string defapp = db.rs("defappid");
					string defgrp = db.rs("defgrpid");
					if (!defapp.Equals("") && ocm.isAclAllowTo("rd", defapp, db, false)) ocm.setargv("_AppID", defapp);
					ocm.setargv("_GID", defgrp);
				}
			}
			if (ocm.argv("_AppID").Equals(""))
			{
				db.Execute("select defsobjid from \"_en_group\" where objid='" + ocm.EscapeSQL(ocm.argv("_GID")) + "'");
				if (db.next())
				{
					appid = db.rs("defsobjid");
					if (!ocm.isAclAllowTo("rd", appid, db, false))
					{
						db.Execute("select v.objid from \"_en_application\" v " + ocm.getApplicationACL("v", "rd") + " and v.status='A' and v.pobjid ='" + ocm.EscapeSQL(ocm.argv("_GID")) + "' order by v.\"sequence\"");
						if (db.next()) appid = db.rs("objid");
						else appid = "";
					}
					if (appid.Equals("")) { db.close(); throw new Exception("AclNotAllowed"); }
					ocm.setargv("_AppID", appid);
				}
			}
			db.Execute("select defmenuid, rootdocid, defaultapp, pobjid, a.description, a.objname from \"_en_appclass\" c, \"_en_application\" a  where c.classid = a.classid and objid = '" + ocm.EscapeSQL(ocm.argv("_AppID")) + "'");
			if (db.next())
			{
				ocm.setargv("_AppObjName", db.rs("objname"));
				ocm.setargv("_DocID", db.rs("rootdocid"));
				ocm.setargv("_MenuID", db.rs("defmenuid"));
				ocm.setargv("_menu_LS", "");
				// defaultapp holds "enid|action"; for example "home|_OPEN" fills _enid and
				// _Action, but only when no enid was given.
				if (ocm.argv("_enid") == "")
				{
					tmpStrArr = db.rs("defaultapp").Split('|');
					ocm.setargv("_enid", tmpStrArr[0].Trim());
					if (tmpStrArr.Length > 1) ocm.setargv("_Action", tmpStrArr[1].Trim());
				}
				ocm.setargv("_GID", db.rs("pobjid"));
				if (objlayout != null && !objlayout.findAllowedMenuItem(db)) { db.close(); throw new Exception("AclNotAllowed"); }
			}
		}
		// With auditing on and a log table that has appid, the jump is logged as _JUMP_TO_APP_.
		prepareE2DBVer(ocm, db);
		if (ocm.toInt(ocm.Application("AuditLogLevel")) >= 1  && ocm.toInt(ocm.Session("E2DBVer")) >= 1) createLog(ocm, "", db, "_JUMP_TO_APP_");
		db.close(); db = null;
	}

	/// <summary>
	/// Reads the registry named by entreeXML. A Class's parent gives the menu id and cp, and the
	/// grandparent gives the module id. Example: module m1, menu sales, class order, xsl list, id
	/// ord01 give objname "sales.order", objxsl ROMEpath+"xslt/m1/sales_list.xsl" and objxml
	/// ROMEpath+"xml/m1/ord01.xml". An empty or "default" xsl uses entreeXSL.
	/// </summary>
	public static void lookupApplication(common ocm, string sID)
	{
		ocm.logClass("entree.lookupApplication");
		ocm.logMessage("Session ID= " + ocm.argv("_enid") + " input ID= " + sID);
		if (sID.Equals("")) throw new Exception("enClassNotSpec");
		xmldom oXml = new xmldom();
		oXml.loadFile(ocm.Application("entreeXML"));
		XmlNode nodeClass = oXml.selectNode("//Class[@id='" + sID + "']");
		if (nodeClass == null) throw new Exception("enClassNotFound | " + sID + "| entree.xml");

		string classname = oXml.getAttr("class", nodeClass);
		ocm.setSession("enid", sID);
		string menu_id   = oXml.getAttr("id", nodeClass.ParentNode);
		string module_cp = oXml.getAttr("cp", nodeClass.ParentNode);
		string module_id = oXml.getAttr("id", nodeClass.ParentNode.ParentNode);
		ocm.setSession("$TBLogProjID", module_id);
		ocm.setSession("$TBLogProjModuleName", module_cp);
		if (module_id != "") module_id += "/";
		ocm.setSession("xmlDir", module_id);
		string route = oXml.getAttr("xsl", nodeClass);
		if (classname == "default") // System Root Page
		{
			ocm.setSession("objname", "com.entree.kernel.defaultobj");
			if (route.ToLower() == "default" | route == "") ocm.setSession("objxsl", ocm.Application("entreeXSL"));
			else ocm.setSession("objxsl", ocm.Application("ROMEpath") + "xslt/" + module_id + menu_id + "_" + route + ".xsl");
		}
		else
		{
			if (classname.IndexOf(".") > 0) ocm.setSession("objname", classname);
			else ocm.setSession("objname", menu_id + "." + classname);
			if (route.ToLower() == "default" | route == "") ocm.setSession("objxsl", ocm.Application("entreeXSL"));
			else
			{
				if (!string.Equals(route, "")) route = menu_id + "_" + route;
				else route = menu_id + "_" + classname;
				ocm.setSession("objxsl", ocm.Application("ROMEpath") + "xslt/" + module_id + route + ".xsl");
			}
		}
		ocm.setSession("objxml", ocm.Application("ROMEpath") + "xml/" + module_id + sID + ".xml");
	}
	/// <summary>
	/// Turns each backslash-quote pair into a single quote; text without one is returned unchanged.
	/// </summary>
	private string trimQ(string s)
	{
		if (s.IndexOf("\\\'") >= 0) return s.Replace("\\\'", "'");
		else return s;
	}

	/// <summary>
	/// Checked once per session. The query returns no rows and only fails when the appid column is
	/// missing, which leaves "0".
	/// </summary>
	private void prepareE2DBVer(common ocm, DB db)
	{
		if (!ocm.isSession("E2DBVer"))
		{
			string bl_hasAppIDField = "0";
			try
			{
				db.Execute("select appid from \"_en_log\" where 0=1");
				bl_hasAppIDField = "1";
			}
			catch (Exception) { }
			ocm.setSession("E2DBVer", bl_hasAppIDField);
		}
	}

	/// <summary>
	/// A page change starts a new _TranID, and every call makes a new _LogID. With AuditLogLevel 1
	/// or more a row is inserted. Action and enids are cut at the first comma unless it is the
	/// first character. A connection opened here is closed here.
	/// </summary>
	private void createLog(common ocm, string pagefrom, DB db, string action)
	{
		if (!pagefrom.Equals(ocm.argv("_enid"))) ocm.setargv("_TranID", ocm.CreateGUID());
		int idx;
		bool openExternal = false;
		string id = ocm.CreateGUID();
		if (action == null)
		{
			action = ocm.argv("_Action");
			if (action == "") action = "_LOGIN";
		}
		if ((idx = action.IndexOf(",")) > 0) action = action.Substring(0, idx);
		ocm.setargv("_LogID", id);
		if (ocm.toInt(ocm.Application("AuditLogLevel")) >= 1) /* log all transaction */
		{
			if (db == null)
			{
				db = new DB(ocm);
				openExternal = true;
			}
			prepareE2DBVer(ocm, db);
			string pageto = ocm.argv("_enid");
			if ((idx = pageto.IndexOf(",")) > 0) pageto = pageto.Substring(0, idx);
			if ((idx = pagefrom.IndexOf(",")) > 0) pagefrom = pagefrom.Substring(0, idx);
			string strSqlIn1 = "insert into \"_en_log\" (id, userid, username, \"date\", action, pagefrom, pageto";
			string strSqlIn2 = " values ('" + id + "','" + ocm.EscapeSQL(ocm.argv("_LoginID")) + "','" + ocm.EscapeSQL(ocm.Session("FullName")) + "'," + ocm.timeStamp() + ",'" + ocm.EscapeSQL(action) + "','" + ocm.EscapeSQL(pagefrom) + "','" + ocm.EscapeSQL(pageto) + "'";
			if (ocm.toInt(ocm.Session("E2DBVer")) >= 1)
			{
				strSqlIn1 += ",realuid,appid)";
				strSqlIn2 += ",'" + ocm.Session("UID") + "','" + ocm.EscapeSQL(ocm.argv("_AppID")) + "')";
			}
			else
			{
				strSqlIn1 += ")";
				strSqlIn2 += ")";
			}
			db.ExecuteUpdate(strSqlIn1 + strSqlIn2);
		}
		if (openExternal && db != null) db.close();
	}

	/// <summary>
	/// Applies only to GETs when the session is not bound to one enid. Before login, a LINKID and
	/// its options are parked in a cleaned session; the result is true unless the link is marked
	/// anonymous. Without a LINKID the session is cleaned but $PTID$ and $APPID$ are kept. After
	/// login, the parked or query link is applied, and true means the link set the page.
	/// </summary>
	private bool handleLinkFromExternal(common ocm, bool isAuthenticated)
	{
		string linkid, linkAppid, linkdetail;
		bool returnValue = false;
		if (!ocm.isSession("$ONLYENID$") && req.HttpMethod.Equals("GET"))
		{
			DB lnkdb = null;
			try
			{
				returnValue = false;
				if (isAuthenticated)
				{
					linkid = ocm.Session("$LINKID$");
					if (linkid.Equals("")) linkid = getQueryString("LINKID");
					if (linkid != null && !linkid.Equals(""))
					{
						ocm.setSession("$LINKID$", null);
						// A name ending in ".XML" is a workflow link: the enid is the name without
						// the suffix, and it needs WFconnection.
						if (linkid.Length > 4 && linkid.Substring(linkid.Length-4).ToUpper().Equals(".XML"))
						{
							if (ocm.Application("WFconnection").Equals("")) ocm.msg = "ExtLinkNotFound";
							else
							{
								ocm.setargv("_PopUP", getQueryOrSession(ocm, "$LINKID$", "_PopUP"));
								ocm.setargv("_CtFrm", getQueryOrSession(ocm, "$LINKID$", "_CtFrm"));
								ocm.setargv("_enid", linkid.Substring(0, linkid.Length - 4));
								ocm.setargv("_Action", getQueryOrSession(ocm, "$LINKID$", "_Action"));
								ocm.setargv("_WfAppID", getQueryOrSession(ocm, "$LINKID$", "_WfAppID"));
								ocm.setargv("_window", getQueryOrSession(ocm, "$LINKID$", "_window"));
								locateDefaultApps(ocm, null);
								returnValue = true;
							}
						}
						else
						{
							lnkdb = new DB(ocm);
							lnkdb.Execute("select appid, linkdetail from \"_en_extlink\" where linkid = '" + ocm.EscapeSQL(linkid) + "'");
							if (lnkdb.next())
							{
								// A link with no appid uses the default application in a popup or
								// content frame. Otherwise the read right on its appid (empty when
								// null) decides.
								if (lnkdb.rsIsNull("appid")) linkAppid = getQueryOrSession(ocm, "$LINKID$", "_PopUP").Equals("1") || getQueryOrSession(ocm, "$LINKID$", "_CtFrm").Equals("1") ? null : "";
								else linkAppid = lnkdb.rs("appid");
								linkdetail = lnkdb.rs("linkdetail");
								ocm.xml.loadXML("<Content><Form/></Content>");
								bool aclOk;
								if (linkAppid == null)
								{
									locateDefaultApps(ocm, null);
									aclOk = !ocm.argv("_AppID").Equals("");
								}
								else aclOk = ocm.isAclAllowTo("rd", linkAppid, lnkdb);
								if (aclOk)
								{
									ocm.initArgvFromLink(linkdetail);
									if (ocm.isArgv("$LNKPopUP")) ocm.setargv("_PopUP", ocm.argv("$LNKPopUP"));
									else ocm.setargv("_PopUP", getQueryOrSession(ocm, "$LINKID$", "_PopUP"));
									ocm.setargv("_CtFrm",  getQueryOrSession(ocm, "$LINKID$", "_CtFrm"));
									if (ocm.isArgv("$LNKwindow")) ocm.setargv("_window", ocm.argv("$LNKwindow"));
									else ocm.setargv("_window", getQueryOrSession(ocm, "$LINKID$", "_window"));
									ocm.setSession("enid", "");
									returnValue = true;
								}
							}
							else ocm.msg = "ExtLinkNotFound";
						}
					}
					ocm.setSession("$LINKID$_PopUP", null);
					ocm.setSession("$LINKID$_CtFrm", null);
					ocm.setSession("$LINKID$_window", null);
					ocm.setSession("$LINKID$_Action", null);
				}
				else
				{
					linkid = getQueryString("LINKID");
					if (linkid != null && !linkid.Equals(""))
					{
						ocm.cleanSession();
						ocm.setSession("$LINKID$", linkid);
						ocm.setSession("$LINKID$_PopUP", getQueryString("_PopUP"));
						ocm.setSession("$LINKID$_CtFrm", getQueryString("_CtFrm"));
						ocm.setSession("$LINKID$_window", getQueryString("_window"));
						ocm.setSession("$LINKID$_Action", getQueryString("_Action"));
						ocm.setSession("$LINKID$_WfAppID", getQueryString("_WfAppID"));
						returnValue = true;
						lnkdb = new DB(ocm);
						try {
						lnkdb.Execute("select anonymous from \"_en_extlink\" where linkid = '" + ocm.EscapeSQL(linkid) + "'", true);
						if (lnkdb.next() && lnkdb.rs("anonymous").Equals("Y")) returnValue = false;
						} catch (Exception) { }
					}
					else /* remove old session first */
					{
						string sPTID = null, sAppId = null;
						if (ocm.isSession("$PTID$")) sPTID = ocm.Session("$PTID$");
						if (ocm.isSession("$APPID$"))  sAppId = ocm.Session("$APPID$");
						ocm.cleanSession();
						if (sPTID != null) ocm.setSession("$PTID$", sPTID);
						if (sAppId != null) ocm.setSession("$APPID$", sAppId);
					}
				}
			}
			finally
			{
				if (lnkdb != null) lnkdb.close();
			}
		}
		return returnValue;
	}

	/// <summary>
	/// The query value wins, and the parked session value (prefix plus name) is the fallback.
	/// </summary>
	private string getQueryOrSession(common ocm, string prefix, string varname)
	{
		string ret = getQueryString(varname);
		if (ret == null) ret = ocm.Session(prefix + varname);
		return ret;
	}

	/// <summary>
	/// A key in the caller's table wins even when its value is null.
	/// </summary>
	private string getQueryString(string varname)
	{
		if (userQryStr != null && userQryStr.ContainsKey(varname)) return (string)userQryStr[varname];
		else return req.QueryString.Get(varname);
	}

	/// <summary>
	/// Returns false only when there is no ATTID. Without a login it answers 403. A "THN_" prefix
	/// (any case) is kept apart: "thn_42" gives id "42" and the file folder+"thn_42". The
	/// attachment must be in the window's cached page or belong to a visible attachment field
	/// there; otherwise, or on any error, the answer is 403.
	/// </summary>
	private bool handleDownloadAttachment(common ocm)
	{
		string attachpre = "";
		XmlNode attachnode = null;
		string wfid = req.QueryString.Get("WINID");
		string attid = req.QueryString.Get("ATTID");
		string attidorg = attid;
		string PIDFileAttach = null;
		if (attid == null || attid.Equals("")) return false;
		else if (ocm.Session("token").Equals(""))
		{
			res.Clear();
			res.StatusCode = 403;
			res.Write("Access Denied!");
			return true;
		}
		if (wfid == null) wfid = "";
		xmldom oXml = new xmldom();
		try
		{
			if (attid.ToUpper().IndexOf("THN_") == 0)
			{
				attachpre = attid.Substring(0, 4);
				attid = attid.Substring(4);
				attidorg = attid;
			}
			oXml.readCache(ocm, wfid);
			attid = urlEncodeToUtf8(attid);
			attachnode = oXml.selectNode("//Attach[@id='" + attid + "']");
			if (attachnode == null)
			{
				DB	db	= new DB(ocm);
				db.Execute("select * from \"_en_attachobject\" where id='" + ocm.EscapeSQL(attidorg) + "'");
				if (db.next())
				{
					string prefval = db.rs("pid");
					attachnode = oXml.selectNode("//Field[@tp='Attachment' and @value='" + prefval + "']");
					if (attachnode != null)
					{
						if (oXml.getAttr("hi", attachnode).Equals("true")) attachnode = null;
						else
						{
						attachnode = oXml.addElem("Attach", attachnode);
						oXml.setAttr("folder", db.rs("folder"), attachnode);
						oXml.setAttr("id", urlEncodeToUtf8(db.rs("id")), attachnode);
						oXml.setAttr("value", db.rs("name"), attachnode);
						oXml.setNode(attachnode);
						PIDFileAttach = prefval;
						}
					}
				}
				db.close();
			}
			else PIDFileAttach = oXml.getAttr("value", attachnode.ParentNode);
		}
		catch (Exception) { }
		if (attachnode == null)
		{
			res.Buffer = true;
			res.Clear();
			res.StatusCode = 403;
			res.Write("Access Denied!");
		}
		else
		{
		// With AttachmentLogLevel 1 every download is logged, with the field's pid when the log
		// table has that column.
		if (ocm.Application("AttachmentLogLevel").Equals("1"))
		{
			DB	db = new DB(ocm);
			string lkv_E2DBVerLogAttachment = ocm.Session("E2DBVerLogAttachment");
			if (lkv_E2DBVerLogAttachment.Length == 0)
			{
				try {
					db.Execute("select pid from \"_en_logattachment\" where 0=1");
					lkv_E2DBVerLogAttachment = "1";
				} catch (Exception) { lkv_E2DBVerLogAttachment = "0"; }
				ocm.setSession("E2DBVerLogAttachment", lkv_E2DBVerLogAttachment);
			}
			if (lkv_E2DBVerLogAttachment.Equals("1") && PIDFileAttach != null)
				db.ExecuteUpdate("insert into \"_en_logattachment\" (id,userid,attid,actiondt,pid) values (" + ocm.CreateGUID(true) + ",'" + ocm.Session("UID") + "',N'" + ocm.EscapeSQL(attachpre + attidorg) + "'," + ocm.timeStamp() + ",'" + ocm.EscapeSQL(PIDFileAttach) + "')");
			else db.ExecuteUpdate("insert into \"_en_logattachment\" (id,userid,attid,actiondt) values (" + ocm.CreateGUID(true) + ",'" + ocm.Session("UID") + "',N'" + ocm.EscapeSQL(attachpre + attidorg) + "'," + ocm.timeStamp() + ")");
			db.close();
		}
		streamFileToClient(ocm, oXml.getAttr("folder", attachnode) + attachpre + attidorg, oXml.getAttr("value", attachnode), oXml.getAttr("folder", attachnode) + attachpre + attidorg);
		}
		return true;
	}

	/* a name of the request (table, alias, column) as a quoted SQL identifier */
	private static string sqlName(string s)
	{
		// Doubles inner quotes: o gives "o" and a"b gives "a""b".
		return "\"" + s.Replace("\"", "\"\"") + "\"";
	}

	private string urlEncodeToUtf8(string s)
	{
		byte[] bytes;
		StringBuilder builder;
		int	isDwnAtt;
		int i;

		// Keeps '-', '_', '.', digits and ASCII letters, and percent-encodes every other UTF-8
		// byte in upper-case hex, so "a b" gives "a%20b". If the text contains "attachment" (any
		// case), 'A' and 'a' are encoded too, so "attachment" gives "%61tt%61chment".
		if (s.ToLower().IndexOf("attachment") >= 0) isDwnAtt = 1;
		else isDwnAtt = 0;
		bytes = Encoding.UTF8.GetBytes(s);
		builder = new StringBuilder();
		for (i = 0; i < bytes.Length; i++)
		{
			if (bytes[i] == 45 || bytes[i] == 95) builder.Append((char) bytes[i]);
			else if ((48 <= bytes[i] && bytes[i] <= 57 || bytes[i] == 46)) builder.Append((char) bytes [i]);
			else if ((65+isDwnAtt <= bytes[i] && bytes[i] <= 90) || (97+isDwnAtt <= bytes[i] && bytes[i] <= 122)) builder.Append((char) bytes[i]);
			else
			{
				builder.Append('%');
				builder.Append(bytes[i].ToString("X2"));
			}
		}
		return builder.ToString();
    }

	private void streamFileToClient(common ocm, string sSrcFile, string sName, string sOrgFileId)
	{
		int BUFLEN = 8192;
		Stream m = null;
		byte[] buffer = new byte[BUFLEN];
		int read;
		WebClient web = null;
		try	{
			if (sSrcFile.Length > 7 && sSrcFile.Substring(0, 7).ToLower().Equals("http://"))	{
				web = new WebClient();
				if (ocm.Application("UploadFileServerUsername").Length > 0) {
					NetworkCredential MyCredential = new NetworkCredential(ocm.Application("UploadFileServerUsername"), ocm.Application("UploadFileServerUserPassword"), ocm.Application("UploadFileServerUserDomain"));
					Uri UserUri = new Uri(sSrcFile);
					CredentialCache MyCache = new CredentialCache();
					MyCache.Add(UserUri, "NTLM", MyCredential);
					web.Credentials = MyCache;
				}
				m = web.OpenRead(sSrcFile);
			} else	m = new FileStream(sOrgFileId, FileMode.Open, FileAccess.Read, FileShare.Read);
			res.Clear();
			int	i;
			string		mime = "";
			string		disp = "";
			string		strFileExt = "";
			if ((i = sSrcFile.LastIndexOf(".")) >= 0) {
				strFileExt = sSrcFile.Substring(i);
				if (sName.Length <= strFileExt.Length || !sName.Substring(sName.Length-strFileExt.Length).ToLower().Equals(strFileExt.ToLower())) sName += strFileExt;
				mime = MimeMap.getMimeType(strFileExt);
				if (mime.Equals(""))
					i = -2;
				else if (strFileExt.Length > 1) {
					// Extensions listed in ForceDownloadFileExt (comma list, any case) are sent as
					// attachments even when their type is known.
					string extf = ocm.Application("ForceDownloadFileExt");
					if (extf.Length > 0) {
						string[] items = ocm.Split(extf, ",");
						extf = strFileExt.Substring(1).ToLower();
						for (int j = 0; j < items.Length; j++) {
							if (items[j].Trim().ToLower().Equals(extf)) {
								disp = "attachment; ";
								break;
							}
						}
					}
				}
			}
			if (i < 0) {
				mime = "application/octet-stream";
				disp = "attachment; ";
			}
			res.ContentType = mime;
			res.AppendHeader("Content-Disposition", disp + "filename=\"" + urlEncodeToUtf8(sName) + "\"; charset=\"UTF-8\";");
			res.Buffer = false;
			// Sends 8192-byte chunks unbuffered and stops once the client disconnects.
			while ((read = m.Read(buffer, 0, BUFLEN)) > 0) {
				if (res.IsClientConnected) {
					res.OutputStream.Write(buffer, 0, read);
					res.Flush();
				} else {
					break;
				}
			}
			res.OutputStream.Close();
		} catch (Exception) {
			res.Write("File download error!");
		} finally {
			if (m != null) m.Close();
			if (web != null) web.Dispose();
		}
	}

	/// <summary>
	/// Only an empty token can count as a timeout. A GET with LINKID to the entree page is not
	/// treated as a timeout the first time, or when the LINKID changes; the E2LINKID cookie stores
	/// it, so repeating the same link counts as a timeout. A LINKID request to another page, or a
	/// GET with an anonymous account configured, is not a timeout.
	/// </summary>
	private bool isSessionTimeout(common ocm)
	{
		if (ocm.Session("token").Equals("")) {
			if (req.HttpMethod.Equals("GET")) {
				string s1 = getQueryString("LINKID");
				if (s1 != null) {
					string strReq = req.Url.AbsolutePath;
					int idx;
					if ((idx = strReq.LastIndexOf("/")) >= 0) strReq = strReq.Substring(idx+1);
					if (!strReq.ToUpper().Equals(ocm.Application("entree").ToUpper())) return false;
					HttpCookie cookieOld = req.Cookies.Get("E2LINKID");
					if (cookieOld == null) {
						cookieOld = new HttpCookie("E2LINKID", s1);
						res.Cookies.Add(cookieOld);
						return false;
					} else if (!cookieOld.Value.Equals(s1)) {
						cookieOld.Value = s1;
						res.Cookies.Set(cookieOld);
						return false;
					}
					return true;
				}
			}
			/* if target = anonymous, do not show error message */
			if (req.HttpMethod.Equals("GET") && !ocm.Application("AllowAnonymousAccount").Equals("")) return false;
			return true;
		} else return false;
	}

	/*! \brief Return the workflow database connection. */
	private DB  getWFDB(common ocm) { return  new DB(ocm.Application("WFconnection"), ocm.Application("Trace"), ocm.Application("WFdbtype"), -1); }
}
}
