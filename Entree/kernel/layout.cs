/*
 * Builds the page layout for the current group as an XML fragment and appends it under the shared
 * document's /Content node. process reads the group's branding columns, loads a layout template
 * from the stored style or a default file, and then fills in each section whose placeholder
 * Element appears in that template. newdom holds the layout while it is being built. The menu
 * sections are built by processAppMenu: loadMenuDom loads the menu file into xmlmn and addMenu
 * copies it into newdom. When the menu ACL setting applies, processAppMenuAcl writes show
 * attributes onto Level nodes, and findAllowedMenuItem and isChildMenuHidden read those marks to
 * drop applications or hide menus.
 */
using System;
using System.Xml;
using com.entree.utility;

namespace com.entree.kernel
{
	public class layout
	{
		public common ocm;
		/// <summary>
		/// Menu file DOM loaded by processAppMenu and walked by addMenu; GUIDs given to Levels that
		/// lack an id are written here and saved back when touch is set.
		/// </summary>
		private xmldom xmlmn;
		/// <summary>
		/// Layout document under construction. Many setAttr and addElem calls pass no node and act
		/// on xmldom's current node, so the order of these calls matters.
		/// </summary>
		private xmldom newdom = new xmldom();
		/// <summary>
		/// Set by addMenu when it assigns a new Level id, so that processAppMenu knows to save
		/// xmlmn back to its file.
		/// </summary>
		private bool touch;

		public layout(common ocm)
		{
			this.ocm = ocm;
		}

		/// <summary>
		/// Matches any Element whose tp attribute equals type; each section of process is emitted
		/// only when its placeholder is present in the template.
		/// </summary>
		private XmlNode searchElement(string type)
		{
			return newdom.selectNode(@"//Element[@tp='"+type+"']");
		}

		public void process(entreeCommonBO userLayout)
		{
			process(userLayout,null); 
		}

		public void process(entreeCommonBO userLayout, entreeBO bo)
		{
			int iCheckVersion = 1;
			DB db = new DB(ocm);
			// Tries three column sets, from widest to narrowest. Only when the two-column query is
			// the one that works does iCheckVersion become 0, which selects the old logo path and
			// the old menu loader further down.
			try
			{
				db.Execute("select objlogourl, style, stylesheet, picture, picture2, bannerimg from \"_en_group\" where objid = '"+ocm.EscapeSQL(ocm.argv("_GID"))+"'");
			}
			catch(Exception)
			{
				try
				{
					db.Execute("select objlogourl, style, stylesheet, picture, picture2 from \"_en_group\" where objid = '"+ocm.EscapeSQL(ocm.argv("_GID"))+"'");
				}
				catch(Exception)
				{
					db.Execute("select objlogourl, style from \"_en_group\" where objid = '"+ocm.EscapeSQL(ocm.argv("_GID"))+"'");
					iCheckVersion = 0;
				}
			}
			String logo = "";
			String style = "";
			String stylesheet = "";
			String picture = "";
			String picture2 = "";
			String bannerimg = "";
			
			// With no matching group row, every value stays empty, so the default template file
			// and the default logo are used.
			if (db.next()) 
			{
				logo = db.rs("objlogourl");
				style = db.rs("style");
				stylesheet = db.rs("stylesheet");
				picture   = db.rs("picture");
				picture2   = db.rs("picture2");
				bannerimg = db.rs("bannerimg");
			}

			// Style is stored as Rich Text.  Need to use strip it off.
			String tempStyle = ocm.io.getRichtext(style);
			
			//..if it's XML string, read it 
			if (!tempStyle.Equals(""))
			{
				// The stored fragment gets a Layout root so that several top-level elements parse
				// as one document; /Layout is also what gets imported into /Content at the end.
				newdom.loadXML("<Layout>" + tempStyle + "</Layout>");
				
				//..backward-compatibility, copy the old attribute into a new attribute and remove the old one
				if(newdom.selectNode("//Column") != null)
				{
					String attribValue = newdom.getAttr("style");

					newdom.removeAttr("style");
					newdom.setAttr("body",attribValue,newdom.RootNode());
				}
			}
			else
			{
				//..if it's not XML, read the layout.xml file first 
				newdom.loadFile(ocm.Application("ROMEpath")+"xml/_en_layout.xml");
			}

			//..insert the background image
			if(searchElement("p_bkg") != null && bannerimg.Length > 0)
			{
				newdom.setAttr("bkgimg",bannerimg);
			}
			
			//..logo
			if (searchElement("p_logo") != null)
			{
				newdom.addElem("SystemLogo");
				// An empty logo gets a default image, for example ../images/sitelogo.gif when
				// iCheckVersion is 0, otherwise the standardlayout path.
				if (logo.Equals("")) {
					if (iCheckVersion ==0) 
						logo = "../images/sitelogo.gif";
					else
						logo = "../images/standardlayout/sitelogo.gif";
				}
				newdom.setAttr("logo", logo);
			}
			
			//..welcome message
			if (searchElement("p_welcome") != null)
			{
				// Name precedence: WelcomeName first; otherwise LoginID when FullName is empty;
				// otherwise FullName.
				newdom.addElem("WelcomeMessage");
				// welcome name is a string of csv fullname or login ID
				if (!ocm.Session("WelcomeName").Equals(""))
					newdom.setAttr("user", ocm.Session("WelcomeName"));				
				else if (ocm.Session("FullName").Equals("")) 
					newdom.setAttr("user", ocm.argv("_LoginID"));
				else
					newdom.setAttr("user", ocm.Session("FullName"));
			}
			
			//..nav bar
			if (searchElement("p_nav") != null)
				newdom.addElem("NavigationBar");
			
			if (searchElement("p_plist") != null) 
			{
				bool tempIDs = false;
				String iDList = null;
				
				XmlNode portalNode = newdom.addElem("PortalList");
				newdom.setAttr("cp", "Portal", portalNode);

				// if "display local portal only" setting is enabled, this code simply
				// selects all portal entities under the top level
				// the PTIDList is used as well when present
				if (ocm.isSession("PTIDList") && !ocm.Session("PTIDList").Equals("")) 
				{
					tempIDs = true;
					// PTIDList is the quoted id list stored by this method on an earlier call, so
					// later requests list the same portals without rerunning the ACL query.
					db.Execute("select v.* from \"_en_group\" v where objid in (" + ocm.Session("PTIDList") + ") order by v.\"sequence\", v.objname");
				}
				else
				{
					// Lists top-level, active groups that the ACL allows, plus the current group
					// itself.
					db.Execute("select v.objid, v.objname, v.icon, v.\"sequence\" from \"_en_group\" v " + ocm.getGroupACL("v", "(") + " or v.objid='" + ocm.EscapeSQL(ocm.argv("_GID")) + "')  and v.status='A' and v.pobjid is NULL order by \"sequence\", v.objname");
				}
				while (db.next()) 
				{
					// Builds a quoted comma list; for ids A and B it gives 'A','B', the form the
					// IN clause above consumes.
					if (iDList == null)
						iDList = "'"+db.rs("objid")+"'";
					else
						iDList = iDList +",'"+db.rs("objid")+"'";
					
					newdom.addElem("Portal", portalNode);
					newdom.setAttr("cp", db.rs("objname"));
					newdom.setAttr("link", db.rs("objid"));
					newdom.setAttr("id", db.rs("objid"));
					newdom.setAttr("img", db.rs("icon"));
				}
				// matching by ID, not by objname
				if(newdom.selectNode("Portal[@id='" + ocm.argv("_GID") + "']", portalNode) != null)
					newdom.setAttr("isSelected", "true");

				// The list is stored only when it came from the ACL query, so a cached list is
				// never overwritten. An empty result stores "", which the check above treats as
				// absent, so the query runs again next time.
				if (!tempIDs)
				{
					if (iDList == null)
						ocm.setSession("PTIDList", "");
					else			
						ocm.setSession("PTIDList", iDList);
				}
			}
			
			if (searchElement("p_pimage") != null) 
			{
				XmlNode portalImage = newdom.addElem("PortalImage");
				newdom.setAttr("img", picture);
			}
			
			if (searchElement("p_pimage2") != null) 
			{
				XmlNode portalImage2 = newdom.addElem("PortalImage2");
				newdom.setAttr("img", picture2);
			}
			
			if (searchElement("p_wklist") != null) 
			{
				XmlNode workGroupList = newdom.addElem("WorkgroupList");
				newdom.setAttr("cp", "Workgroup", workGroupList);

				
				// Looks up the current group's rootid; the depth read next comes from the same
				// lookup row.
				String rootID = db.getValue("rootid", ",depth", "\"_en_group\" where objid='" + ocm.EscapeSQL(ocm.argv("_GID")) + "'");
				int currentDepth = ocm.toInt(db.rs("depth"));

				String pad = "";
				String wrkGroupID = "";
				// Rows are ordered by depth, so a parent Workgroup is normally added before its
				// children.
				db.Execute("select distinct v.objid, v.pobjid, v.objname, v.depth, v.\"sequence\" from \"_en_group\" v " + ocm.getGroupACL("v") + " and v.status='A' and v.rootid='" + rootID + "' order by v.depth, v.\"sequence\",v.objname");
				while (db.next()) 
				{
					// When the row's parent Workgroup is not already in the list, the current node
					// is reset to the list and the entry is added at top level.
					if (newdom.selectNode("//Workgroup[@id='" + db.rs("pobjid") + "']", workGroupList) == null)
						newdom.node = workGroupList;
					
					pad = "";

					// The indent repeats ". " once per level; for example 2 gives ". . ".
					int lvl=ocm.toInt(db.rs(4));
					for (int i = 0; i < lvl; i++)
						pad = pad + ". ";
						
					newdom.addElem("Workgroup");
					
					newdom.setAttr("cp", pad+db.rs("objname"));	
						
					// The entry is marked selected when its id equals the current _GID.
					if ((wrkGroupID = db.rs("objid")) == ocm.argv("_GID"))
						newdom.setAttr("isSelected", "true");
					newdom.setAttr("id", wrkGroupID);
				}
			}
			
			XmlNode appListNode;
			if ((appListNode = searchElement("p_applist")) != null) 
			{
				// True when the template's style attribute begins with leftSide; in that case the
				// application menu is nested inside this placeholder below.
				bool horzLeftSide = newdom.getAttr("style").IndexOf("leftSide") == 0 ? true : false;
				XmlNode appList = newdom.addElem("ApplicationList", appListNode);
				String aid;
				db.Execute("select distinct v.objid, v.objname, v.\"sequence\", v.classid, c.defmenuid, c.defaultapp, c.defaultpage from \"_en_appclass\" c, \"_en_application\" v " + ocm.getApplicationACL("v") + " and v.status='A' and v.classid=c.classid and v.pobjid ='" + ocm.EscapeSQL(ocm.argv("_GID")) + "' order by v.\"sequence\", v.objname");
				while (db.next()) 
				{
					aid = db.rs("objid");
					newdom.addElem("Application", appList);
					newdom.setAttr("cp", db.rs("objname"));
					String dapp = db.rs("defaultapp");

					String dappUC = dapp.ToUpper();
					if (dappUC.IndexOf("HTTP://")==0 || dappUC.IndexOf("HTTPS://")==0) {
						newdom.setAttr("link","javascript:openExtApp('" + dapp + "','" + db.rs("defaultpage")+ "')");
					} else {
					int iPrefix = dapp.IndexOf("|");
					if (iPrefix<0)
						dapp = "_OPEN";
					else
						dapp = dapp.Substring(iPrefix+1);
						newdom.setAttr("link", "javascript:appSubmit('"+aid+"','"+dapp+"')");
					}
					newdom.setAttr("classid", db.rs("classid"));
					newdom.setAttr("appid", aid);
					newdom.setAttr("menuid", db.rs("defmenuid"));
					if (ocm.argv("_AppID").Equals(aid))
						newdom.setAttr("isSelected", "1");
				}
				// With menu ACL in force, each Application whose default menu has no visible item
				// for this user is removed.
				if (isApplicationMenuAcl())
				{
					xmldom oXML = new xmldom();
					XmlNode appNode;
					XmlNode nextAppNode;
					for (appNode = appList.FirstChild; appNode != null; appNode = nextAppNode)
					{
						// The next sibling is read before removal because a removed node no longer
						// links to its old siblings.
						nextAppNode = appNode.NextSibling;
						
						String myappid = newdom.getAttr("appid", appNode);
						String myclassid = newdom.getAttr("classid", appNode);
						String mymenuid = newdom.getAttr("menuid", appNode);

						if (!findAllowedMenuItem(db, myappid, mymenuid, null))
						{
							newdom.removeNode(appNode);
						}
					}
				}
				if (horzLeftSide)
					processAppMenu(newdom.addElem("ApplicationMenu", appListNode), db);

			}
			
			if (searchElement("p_appmenu") != null) 
			{
				// For the old schema, the menu file is loaded directly into the ApplicationMenu
				// element and is not rebuilt by addMenu.
				if (iCheckVersion == 0)
				{
					newdom.addElem("ApplicationMenu");
					loadMenuDom(newdom,"//ApplicationMenu");
				}
				else processAppMenu(newdom.addElem("ApplicationMenu"), db);
			}
			
			if (searchElement("p_qbutton") != null) 
			{
				XmlNode sysFuncNode = newdom.addElem("FunctionList");
				db.Execute("select name, FunctionLogo, FunctionLink, Description from \"_en_systemfunction\" order by sortingorder,name");
				while (db.next()) 
				{
					newdom.addElem("Function", sysFuncNode);
					newdom.setAttr("cp", db.rs("Name") );
					newdom.setAttr("logo", db.rs("FunctionLogo") );
					newdom.setAttr("link", db.rs("FunctionLink") );
					newdom.setAttr("alt",db.rs("Description"));
				}
			}
				
			if (searchElement("p_form") != null)
				newdom.addElem("ContentForm");
			
			if (searchElement("p_error") != null)
				newdom.addElem("ErrorMessage");
			
			// This is simple layout to support framework layout
			if (searchElement("p_custom1") != null)
				newdom.addElem("Custom1");
			
			if (searchElement("p_custom2") != null)
				newdom.addElem("Custom2");
			
			if (searchElement("p_custom3") != null)
				newdom.addElem("Custom3");
			
			if (searchElement("p_custom4") != null)
				newdom.addElem("Custom4");
			
			// Update cache on user's setting
			if (bo != null)
				bo.cacheUpdate();
			if (userLayout != null)
				userLayout.cacheUpdate();
				
			newdom.saveCache(ocm,"Ly");
				
			// This part make newXml persist under <Content> node
			XmlNode source = ocm.xml.dom.ImportNode(newdom.selectNode("/Layout"), true);
			
			ocm.xml.selectNode("/Content").AppendChild(source);

			db.close();
			}
		
		/*return true if all submenu are hidden and itself hasn't any action/link/page... info*/
		private bool isChildMenuHidden(xmldom oXML, XmlNode oNode)
		{
			// Returns false when the node ends up hidden, true otherwise, so iChildHidden counts
			// children that stay visible. A Level or Menu with no visible child and none of the
			// action attributes is marked show="false". For example, a Menu whose two Levels both
			// carry show="false" gets hidden and reports false to its parent.
			bool bRet = true;
			if (oXML.hasAttr("show",oNode) && !oXML.getAttr("show",oNode).Equals("true")) bRet = false; // hidden item
			else
			{
				int iChildHidden = 0;
				// check child items first
				XmlNode oChildNode = oNode.FirstChild;
				// A Level with no children points through its link attribute (set by addMenu) to
				// the Menu holding its sub-items, so those items are checked instead.
				if (oChildNode == null)
				{
					String sChildMenuId = oXML.getAttr("link",oNode);
					if (!sChildMenuId.Equals("")) 
					{
						oChildNode = oXML.selectNode("/Content//ApplicationMenu//Menu[@id='"+sChildMenuId+"']");
						if (oChildNode != null) oChildNode = oChildNode.FirstChild;
					}
				} 
				while (oChildNode != null)
				{
					if (oChildNode.Name.Equals("Level") || oChildNode.Name.Equals("Menu"))
					{
						if (isChildMenuHidden(oXML, oChildNode)) iChildHidden++;
					}
					oChildNode = oChildNode.NextSibling;
				}
				// check itself, then hide it if all submenu are hidden and it has no out action / link 
				if (iChildHidden == 0 && (oNode.Name.Equals("Level") || oNode.Name.Equals("Menu")) ) 
					if (oXML.getAttr("action",oNode).Equals("") && oXML.getAttr("func",oNode).Equals("") && oXML.getAttr("href",oNode).Equals("")  
					&& oXML.getAttr("page",oNode).Equals("")  && oXML.getAttr("pageid",oNode).Equals("")  && oXML.getAttr("param",oNode).Equals("")  
					&& oXML.getAttr("redir",oNode).Equals(""))
					{
						bRet = false;
						oXML.setAttr("show","false",oNode);	// hide it!
					}
			}
			return bRet;
		}
		
		/*hide all parent menus if its all submenu are hidden/undefined*/
		public void hideParentMenuIfAllSubmenuHidden(xmldom oXML)
		{
			// Starts the recursive check at the ApplicationMenu root, so hidden states propagate
			// up from the leaves.
			if (isApplicationMenuAcl()) 
			{
				XmlNode oNode = oXML.selectNode("/Content//ApplicationMenu");
				if (oNode != null) isChildMenuHidden(oXML, oNode);
			}
		}

		// Checks whether application menu access controls allows the user to access a specified menu item.  If not
		// returns false and changes the application and page to an allowable menu item.  Returns true if no appmenuacl
		// rule exists or the user has access to the requested menu item.
		//
		// Used by dispatch.cs (controller.locateDefaultApps)
		public bool findAllowedMenuItem(DB db)
		{
			return findAllowedMenuItem(db, ocm.argv("_AppID"), ocm.argv("_MenuID"), ocm.argv("_enid"));
		}
		
		public bool findAllowedMenuItem(DB db, String appid, String menuid, String enid)
		{
			bool bRet = true;
			// An empty menuid, or ACL not in force, leaves the result true with no checks.
			if (isApplicationMenuAcl() && menuid.Length > 0)
			{
				XmlNode node;
				xmldom mySelectedMenuDom = new xmldom();
				loadMenuDom(mySelectedMenuDom, null, menuid);
				processAppMenuAcl(db, mySelectedMenuDom, appid);
				// A null enid means the whole menu is checked; otherwise only the Level for the
				// requested page is checked.
				if (enid == null) node = mySelectedMenuDom.RootNode();
				else node = mySelectedMenuDom.selectNode("//Level[@pageid='"+enid+"']");
				if (node != null)
				{
					// if the selected item is not a visible menu item, find the first visible menu item and use it's enid
					if (enid == null || mySelectedMenuDom.getAttr("show", node).Equals("false"))
					{
						// A candidate is visible (show absent, or set to something other than
						// empty or "false") and has both pageid and action. Direct children of the
						// root are tried first, then the whole menu.
						String xpath = "Level[(not(@show) or (@show!='false' and @show!='')) and (@pageid and @action)]";
						node = mySelectedMenuDom.selectNode("child::"+xpath,mySelectedMenuDom.RootNode());
						if (node == null) node = mySelectedMenuDom.selectNode("//"+xpath);
						
						if (node == null)
						{
							// no visible item found.  The user has no access to this menu at all
							bRet = false;
						}
						else if (enid != null)
						{
							// tell the controller which page to load by default
							ocm.setargv("_enid", mySelectedMenuDom.getAttr("pageid", node));
							ocm.setargv("_Action", mySelectedMenuDom.getAttr("action", node));
						}
					}
				}
			}
			return bRet;
		}
		// Load the application menu which is XML format

		private void processAppMenu(XmlNode root, DB db)
		{
			// touch is reset before each build so that only ids added in this pass trigger a save.
			touch = false;
			xmlmn = new xmldom();
			loadMenuDom(xmlmn,null);
			addMenu (root, "appmenu",xmlmn.RootNode(),null,0,"");

			if (touch)	// if there is a new item, save it back to the file
			{
				try
				{
					xmlmn.saveFile();
				}
				catch(Exception)
				{
				}
			}

			if (isApplicationMenuAcl()) processAppMenuAcl(db, newdom);
		}

		private String overlapAppMenuAclPreference()
		{
			// Returns the sort direction for the rd column. The default is asc; an ALLOW
			// preference gives desc, and ORACLE flips whichever was chosen. Because the first row
			// for each menu wins in processAppMenuAcl, this direction decides which rule prevails
			// when several match.
			bool bDesc = true;	// default to client=Allow / server=Deny
			if (ocm.Application("ApplicationMenuAclPreference").ToUpper().Equals("ALLOW")) bDesc = false;
			if (ocm.Application("dbtype").Equals("ORACLE")) bDesc = !bDesc;
			return bDesc ? "asc" : "desc";
		}

		private void processAppMenuAcl(DB db, xmldom mnudom)
		{
			processAppMenuAcl(db, mnudom, ocm.argv("_AppID"));
		}
		private void processAppMenuAcl(DB db, xmldom mnudom, String appid)
		{
			XmlNode node;
			String mnuid;
			String mnusethidden;
			String lastmnuid = null;
			String myAclPreference = overlapAppMenuAclPreference();

			// Rows are grouped by menuid and sorted by tp descending, then by rd in the chosen
			// direction. Only the first row for each menuid is applied; lastmnuid skips the rest.
			db.Execute("select menuid, rd from \"_en_appmenuacl\" where appid = '" + ocm.EscapeSQL(appid) + "' and ugid in (" + ocm.Session("GUIDList") + ") order by menuid, tp desc, rd " + myAclPreference);
			while (db.next()) 
			{
				mnuid = db.rs("menuid");
				if (lastmnuid == null || !lastmnuid.Equals(mnuid)) 
				{
					if ((node = mnudom.selectNode(".//Level[@id='"+mnuid+"']")) != null)
					{
						mnusethidden = db.rs("rd");
						// An rd of "x" shows the Level; any other value hides it.
						mnudom.setAttr("show", mnusethidden.Equals("x") ? "true" : "false", node);
					}
					lastmnuid = mnuid;
				}
			}

			// Under default-hidden, Levels with no show decision but with some action attribute
			// are hidden. Pure container Levels are left for isChildMenuHidden.
			if (ocm.Application("ApplicationMenuAclDefaultHidden").Equals("true"))
			{
				System.Xml.XmlNodeList oListLevel = mnudom.selectNodes(".//Level[@show='' or not(@show)]");
				if (oListLevel != null)
				{
					foreach (System.Xml.XmlNode oNode in oListLevel)
					{
						if (!mnudom.getAttr("action", oNode).Equals("") ||
							!mnudom.getAttr("func", oNode).Equals("") ||
							!mnudom.getAttr("href", oNode).Equals("") ||
						    !mnudom.getAttr("page", oNode).Equals("") ||
						    !mnudom.getAttr("pageid", oNode).Equals("") ||
						    !mnudom.getAttr("param", oNode).Equals("") ||
						    !mnudom.getAttr("redir", oNode).Equals("")		)
							mnudom.setAttr("show","false",oNode);
					}
				}
			}
		}
		
		private void loadMenuDom(xmldom xmlmn, String sElement)
		{
			loadMenuDom(xmlmn, sElement, ocm.argv("_MenuID"));
		}
		private void loadMenuDom(xmldom xmlmn, String sElement, String menuid)
		{
			// Turning backslashes into slashes and keeping only the last path segment makes, for
			// example, "a\b\menu1" become "menu1", so the file is looked up directly under the xml
			// directory.
			menuid = System.IO.Path.GetFileName(menuid.Replace('\\', '/'));
			try
			{
				if (sElement == null) xmlmn.loadFile(ocm.Application("ROMEpath")+"xml/"+ocm.Session("xmlDir")+menuid+".xml");
				else xmlmn.loadFile(ocm.Application("ROMEpath")+"xml/"+ocm.Session("xmlDir")+menuid+".xml",sElement);
			}
			catch (Exception e) {

				// added error checking to load application level files.
				xmldom xml = new xmldom();
				// Fallback: finds the App entry for this menu in the entreeXML catalog and uses
				// its parent's id as the directory. The original exception is rethrown when either
				// lookup comes up empty.
				xml.loadFile(ocm.Application("entreeXML"));
				XmlNode node;
				if ((node = xml.selectNode("//App[@menu='"+menuid+"']")) == null) throw e;
				
				String xmlDir = xml.getAttr("id",node.ParentNode);
				if (xmlDir.Equals("")) throw e;
				
				if (sElement == null) xmlmn.loadFile(ocm.Application("ROMEpath")+"xml/"+xmlDir+"/"+menuid+".xml");
				else xmlmn.loadFile(ocm.Application("ROMEpath")+"xml/"+xmlDir+"/"+menuid+".xml",sElement);
			}
		}
		
		// recursive function that builds application menu from menu xml file
		private void addMenu(XmlNode root, String id, XmlNode menu, XmlNode cn, int lv, String mnID)
		{	
			// cn, the shallow clone of the parent Level, gets link set to id, the Menu id its own
			// child Levels form. Menus are appended flat under root with chained ids such as
			// appmenu, appmenu_1, appmenu_1_2.
			if (cn != null)
				newdom.setAttr("link", id, cn);
			if (xmlmn.selectNode("Level", menu) != null)
			{
				XmlNode myMenuNode = newdom.addElem("Menu", root);
				newdom.setAttr("id",id);	// menu id starts with 1
				newdom.setAttr("lv",lv.ToString());
				
				XmlNode node;
				int i=1;
				foreach (XmlNode n in xmlmn.selectNodes("Level", menu)) 
				{	
					String sNodeID = xmlmn.getAttr("id",n);
					if (sNodeID.Equals(""))
					{
						sNodeID = ocm.CreateGUID();
						xmlmn.setAttr("id",sNodeID,n);
						touch = true;
					}
					// A shallow clone copies the attributes but not the child Levels; those are
					// represented by the separate Menu that the recursive call creates.
					node = newdom.appendNode(n.CloneNode(false), myMenuNode);
					addMenu(root, id+"_"+i.ToString(), n, node, lv+1, sNodeID);
					i++;
				}
			}
		}

		private bool isApplicationMenuAcl()
		{
			//cache the super user's group ID into session to save time on checking the LoginID.  This can eliminate 2 database hits
			bool bRet = ocm.Application("ApplicationMenuAcl").Equals("true");
			if (bRet)
			{
				if (ocm.isSession("$SUPERGID$"))
				{
					if (ocm.Session("$SUPERGID$").Equals(ocm.argv("_GID"))) bRet = false;
				}
				else
				{
					if (ocm.Session("LoginID").Equals(ocm.Application("SuperUser")))				
					{
						if (ocm.isSession("DefGroupID"))
						{
							ocm.setSession("$SUPERGID$", ocm.Session("DefGroupID"));
							if (ocm.Session("$SUPERGID$").Equals(ocm.argv("_GID"))) bRet = false;
						}
					}
					else
					{
						ocm.setSession("$SUPERGID$", "");
					}
				}
			}
				
			return bRet;
		}

	} // end of layout
	
}
