/*
 * Assembles the desktop layout XML. A template is filled with the group banner, navigation rows,
 * the application bar, optional portal and subgroup trees, the current application's menu and the
 * system functions, then appended under /Content of ocm's XML document. One DB object runs every
 * query in turn, and each Execute discards the previous result set.
 */
using System;
using System.Xml;
using com.entree.utility;

namespace com.entree.kernel
{
	public class desktop
	{
		public common ocm;
    	xmldom newdom = new xmldom();

		public desktop(common ocm)
		{
		  this.ocm = ocm;
		}

		/// <summary>
		/// Join and WHERE fragment that keeps active rows aliased v whose ACL entries match the
		/// GUIDList session ids; callers add further conditions by appending text that starts with
		/// and.
		/// </summary>
		string GetACL()
		{
		  return
		  " JOIN \"_en_acl\" f on f.objid = v.objid "+
		  "inner join \"_en_aclentry\" e "+
		  " on f.pobjid = e.objid "+
		  "WHERE e.\"uid\" in ("+ocm.Session("GUIDList")+") and v.status='A' ";
		}

		/// <summary>
		/// Doubles single quotes so the value can sit inside a SQL literal, e.g. it's becomes
		/// it''s; null gives an empty string.
		/// </summary>
		string sqlText(string s)
		{
		  return (s == null) ? "" : s.Replace("'", "''");
		}

		public virtual void layout()
		{
			ocm.logClass("Desktop.Layout");
			com.entree.utility.DB efLib = new com.entree.utility.DB(ocm);
			// Must come before every GetACL query, because GetACL reads GUIDList back from the
			// session.
			ocm.setSession("GUIDList", ocm.GetUGIDList(ocm.Session("UID")));
			ocm.logMessage("Initialize Desktop");
			newdom.loadFile(ocm.Application("entreeLayout"));
			newdom.selectNode("//groupMenu");
			newdom.setAttr("WMbody", ocm.Session("fullname"));
			newdom.setValue(newdom.selectNode("//APPID"), ocm.argv("_AppID"));
			// The banner and the first navigation row come from the session's default group, while
			// the queries below use the _GID argument.
			efLib.Execute("select objname, defsobjid "+
		    "from \"_en_group\" where objid='"+
		    sqlText(ocm.Session("DefGroupID"))+"'");
			if (efLib.next())
			{
				newdom.selectNode("//groupBanner");
				newdom.addElem("row");
				newdom.setAttr("name", efLib.rs("objname"));
		      	newdom.setAttr("groupLogo", GetGroupLogo(
		      		ocm.argv("_GID")));
				newdom.selectNode("//navigationBar");
				newdom.addElem("row");
				newdom.setAttr("name", efLib.rs("objname"));
				newdom.setAttr("link", "javascript:appSubmit('"+
					efLib.rs("defsobjid")+"','_OPEN','')");
			}

		  	efLib.Execute ("select lineage from \"_en_group_lineage\" " 
						+ "where objid = '" + sqlText(ocm.argv("_GID")) + "'");

			// Empty pieces of the slash-separated lineage are skipped, so /A/B/ adds rows for A
			// and then B. The array is split off first because each Execute in the loop replaces
			// the lineage result set.
			if ( (efLib.next()) && (! efLib.rs("lineage").Equals("") ))
			{
				string[] parentlvl = efLib.rs("lineage").Split(new char[]{'/'} );
		        for (short i=0; i < parentlvl.Length; i++)
		        {
					if ( ! string.Equals(parentlvl[i] ,""))
					{
			        	efLib.Execute ("select objname, defsobjid from \"_en_group\" where objid='" 
										+ sqlText(parentlvl[i]) + "'");
		        		if (efLib.next())
		        		{
							newdom.selectNode("//navigationBar");
							newdom.addElem("row");
							newdom.setAttr("name", efLib.rs("objname"));
							newdom.setAttr("link", "javascript:appSubmit('"+
								efLib.rs("defsobjid")+"','_OPEN','')");
		        		}
					}
		        }
			}
			efLib.Execute("select objname from \"_en_application\" where objid = '"
			               +sqlText(ocm.argv("_AppID"))+"' ");
			if (efLib.next())
			{
				newdom.selectNode("//navigationBar");
				newdom.addElem("row");
				newdom.setAttr("name", efLib.rs("objname"));
				newdom.setAttr("link", "javascript:appSubmit('"+
					ocm.argv("_AppID")+"','_OPEN','')");
			}

			efLib.Execute("select distinct v.objid, v.objname, v.\"sequence\" " +
			" from \"_en_application\" v"+
			GetACL()+
			"and v.pobjid = '"+sqlText(ocm.argv("_GID"))+"' order by v.\"sequence\"");
		    
		    while (efLib.next())
		    {
				newdom.selectNode("//applicationBar");
				newdom.addElem("row");
				newdom.setAttr("name", efLib.rs("objname"));
				newdom.setAttr("link", 
			    	"javascript:appSubmit('"+efLib.rs("objid")+"','_OPEN')" );
				newdom.setAttr("icon", "");
				if (ocm.argv("_AppID").Equals(efLib.rs("objid")))
					newdom.setAttr("isSelected","1");

			}

			// Only the exact text True enables this tree; true or any other value skips it.
			if ( ocm.Application("isShowPortal").Equals("True") )
			{
				efLib.Execute("select v.objid, v.objname, v.objid as link, '0' as depth"+
				" from \"_en_group\" v"+GetACL()+"and v.pobjid is NULL order by v.objname");
				newdom.genTree(ocm, efLib ,"//Clips", "Portal");

			  	// selectNode returns null when _GID is not among the generated Portal levels, and
			  	// then nothing is flagged.
			  	if (newdom.selectNode(
			  			"//Portal/Level[@id='"+ocm.argv("_GID")+"']")!=null)
					newdom.setAttr("isSelected", "true");
			}
		    
		    if ( ocm.Application("isShowSubGroup").Equals("True") )
		    {
		      // Picks the groups whose lineage contains _GID and gives each a depth relative to
		      // it: lineage depth 4 under a current group at depth 2 gives 4-1-2 = 1.
		      efLib.Execute("select distinct v.objid, v.objname, '"+
		     		ocm.Application("entree")+"?APPID=' + v.defsobjid as link,"+
		       		"l.lineage,  l.depth-1-(select depth from \"_en_group_lineage\" "+
		       		"where objid = '"+sqlText(ocm.argv("_GID"))+"') as depth,l.Path "+
		       		" from \"_en_group\" v, \"_en_group_lineage\" l "+GetACL()+
		       		"and v.objid = l.objid and patindex('%' + '"+sqlText(ocm.argv("_GID"))+"' + '%', l.lineage) <> 0 "+
		       		" order by l.path");
			   	newdom.genTree(ocm, efLib ,"//Clips", "WorkGroup");
			}

		  	// Must come before GetMenu, which copies APPName into the menu.
		  	efLib.Execute("select objname, classid from \"_en_application\" where objid = '"+sqlText(ocm.argv("_AppID"))+"'");
		  	if (efLib.next())
			{
				ocm.setSession("classid" , efLib.rs("classid"));
				ocm.setSession("APPName", efLib.rs("objname"));
			}

			GetMenu();

		    efLib.Execute("select name, FunctionLogo, FunctionLink, Description from \"_en_systemfunction\" order by sortingorder");
		    while (efLib.next())
		    {
		    	newdom.selectNode("//SystemFunction");
				newdom.addElem("Function");
		    	newdom.setAttr("name", efLib.rs("Name"));
		    	newdom.setAttr("logo", efLib.rs("FunctionLogo"));
		    	newdom.setAttr("link", efLib.rs("FunctionLink"));
		    	newdom.setAttr("alt", efLib.rs("Description"));
		    }
		    
		    newdom.saveCache(ocm, "Ly");
		    // ImportNode is needed because AppendChild rejects nodes owned by another document.
		    // newdom is cleared afterwards, so layout runs only once per instance.
		    XmlNode x = ocm.xml.dom.ImportNode(
		    	newdom.selectNode("/Layout"), true);
			ocm.xml.selectNode("/Content").AppendChild(x);
			efLib.close();
			efLib = null;
			newdom = null;
   		}

	    /// <summary>
	    /// Walks up the parents until a group has a logo: if C has none and its parent B has b.gif,
	    /// b.gif is returned. A root without a logo gives the default site logo, and a missing row
	    /// or any exception gives an empty string.
	    /// </summary>
	    string GetGroupLogo(string sGroup_ID)
	    {
		  string CurID = sGroup_ID;
		  string Logo = null;
		  com.entree.utility.DB efEntCom = null;
		  try
		  {
		    efEntCom = new com.entree.utility.DB(ocm);
		    do
		    {
		      efEntCom.Execute("SELECT objlogourl, pobjid FROM \"_en_group\" "+
		        "WHERE objid = '"+sqlText(CurID)+"'");
		      if (efEntCom.next())
		        if (efEntCom.rs("objlogourl").Equals(""))
		          if (efEntCom.rs("pobjid").Equals(""))
		            Logo = "../images/sitelogo.gif";
		          else
		            CurID = efEntCom.rs("pobjid");
		        else
		          Logo = efEntCom.rs("objlogourl");
		      else
		        Logo = "";
		    } while (Logo==null);
		    efEntCom.close();
		    efEntCom = null;
		    return Logo;
		  }
		  catch
		  {
			if (efEntCom != null) efEntCom.close();
			return "";
		  }
	    }

	    /// <summary>
	    /// Loads the menu file named by _MenuID and labels its Clips element with the application
	    /// name, id and open link. Backslashes become slashes so GetFileName drops directories,
	    /// e.g. a\b\main loads main.xml. The result is true whenever the method returns.
	    /// </summary>
	    bool GetMenu()
	    {
	      XmlNode clipsElement = newdom.loadFile(
	        ocm.Application("ROMEpath")+ "xml/"+ocm.Session("xmlDir")+
	        System.IO.Path.GetFileName(ocm.argv("_MenuID").Replace('\\', '/')) + ".xml", "//Clips");
	      if (clipsElement != null)
	      {
	        newdom.setAttr("cp", ocm.Session("APPName"), clipsElement);
	        newdom.setAttr("id", ocm.argv("_AppID"));
	        newdom.setAttr("link", ocm.Application("entree")+"?APPID="+
	        	ocm.argv("_AppID")+"&action=_OPEN");
     	  }
	      return true;
	    }
	}

}
