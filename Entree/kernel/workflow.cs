using System;
using System.Xml;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using com.entree.utility;

namespace com.entree.kernel {
    public class workflow {
		/// <summary>
		/// An action ACL that starts with this character makes every primary recipient act before
		/// the flow advances; nextProcess, getNextProcess and checkACL test only the first
		/// character, and checkACL strips it before evaluating the rest.
		/// </summary>
		private const string WAITALLMARKER = "*";
		/// <summary>
		/// Extra pending id matched alongside the session user when actAsDummyUser is set, and kept
		/// by processACL across group expansion; the code uses its value only as an opaque id.
		/// </summary>
		private const string SPECIALDUMMYUSER = "543210ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		/// <summary>
		/// Connection for application statements, custom code and notifications; it equals db
		/// unless setAppDb replaces it.
		/// </summary>
		private DB dbApp;
        private common ocm;
        private xmldom oXML;
        /// <summary>
        /// Connection for the workflow tables; ocm.io.db is put back to this one after every call
        /// that runs on dbApp.
        /// </summary>
        private DB db;
        XmlNode n;
        /// <summary>
        /// Schema level from 0 to 3, set by the constructor probe; each level unlocks more columns,
        /// and at level 0 the queries substitute empty literal columns so the same db.rs reads
        /// still work.
        /// </summary>
        int verEngine = 0;
	    /// <summary>
	    /// Path number written for the first log entry of a new flow; startWorkflow raises it to 2.
	    /// </summary>
	    int wfStartPath = 1;
        string wfToDoSystemId = null;
		bool actAsDummyUser = false;
		/// <summary>
		/// These four lists are parallel: index i across them describes one notification queued
		/// when a join is reached, and nextProcess sends them at its end.
		/// </summary>
		ArrayList pendingMsgId = new ArrayList();
		ArrayList pendingMsgParam = new ArrayList();
		ArrayList pendingNotifyRcpt = new ArrayList();
		ArrayList pendingNotifyList = new ArrayList();
		/// <summary>
		/// Both are set by dispatch; wkdescription is already SQL-escaped, is written straight into
		/// log descriptions and serves as the default message parameter.
		/// </summary>
		string workflowid = "";
		string wkdescription = "";

        /// <summary>
        /// Binds to the shared ocm context, taking its XML document and database connection, and
        /// probes the schema level.
        /// </summary>
        public workflow(common ocm) {
            this.ocm = ocm;
            oXML = ocm.xml;
            db = ocm.io.db;
			dbApp = db;
            verEngine = 0;
            try {
                // Each probe selects no rows (0=1) and fails only if the table or column is
                // absent, so verEngine stops at the last probe that succeeded: a missing diagram
                // table leaves 0, a missing delegation log leaves 1, a missing uploadgif column
                // leaves 2, all present gives 3. The caught exception only ends the climb.
                db.Execute("SELECT diagid from \"_en_wk_diagram\" where 0=1");
                verEngine = 1;
                db.Execute("SELECT logid from \"_en_wk_logdelegation\" where 0=1");
                verEngine = 2;
                db.Execute("SELECT uploadgif from \"_en_wk_master\" where 0=1");
                verEngine = 3;
            }
            catch (Exception) {}
            wfToDoSystemId = ocm.Application("WFToDoSystemId");
            // An empty setting is stored as null, and that is what sendNotification receives as
            // the to-do system id.
            if (wfToDoSystemId.Length <= 0) wfToDoSystemId = null;

        }

		/// <summary>
		/// From now on, statements, custom classes, notifications and link statements run on this
		/// connection while the workflow tables stay on db.
		/// </summary>
		public void setAppDb(DB indb) {
			dbApp = indb;
		}

        /// <summary>
        /// Returns the master id whose xmlfile equals the name, with no flow or diagram lookup and
        /// no $WF values set.
        /// </summary>
        public string getWorkflowID(string file) {
            return db.getValue("id", "\"_en_wk_master\" where xmlfile=N'" + file + "'");
        }

        /// <summary>
        /// Resolves the workflow id in three tiers: a flow already running for docvalue wins, so an
        /// existing document keeps its workflow; otherwise the diagram row for the file gives its
        /// active workflow (actwkid); otherwise the master row for the file. It publishes
        /// $WFDIAGXML, $WFDIAGSET and $WFORGXML for later steps and returns an empty string when
        /// nothing matches, which dispatch treats as no workflow.
        /// </summary>
        public string getWorkflowID(string file, string docvalue) {
            string tmp;
            string outv=null;
            string diagid;
			string orgchart="";
            diagid = "";
            // An empty docvalue skips the flow lookup entirely.
            if (!docvalue.Equals("")) {
				db.Execute("select f.wkid, m.xmlfile, m.orgchart from \"_en_wk_flow\" f, \"_en_wk_master\" m where f.wkid = m.id and docvalue='" + docvalue + "'");
                if (db.next()) {
                    tmp = db.rs("xmlfile");
                    outv = db.rs("wkid");
					orgchart = db.rs("orgchart");
                    // $WFDIAGXML takes the running flow's file rather than the requested one, so
                    // later lookups follow the flow.
                    ocm.setargv("$WFDIAGXML",tmp);
                    if (verEngine>=1) {
                        db.Execute("select diagid from \"_en_wk_diagram\" where xmlfile =N'" + tmp + "'");
                        if (db.next()) diagid=db.rs("diagid");
                    }
                    ocm.setargv("$WFDIAGSET",diagid);
                }
            }
            // Reached for an empty docvalue or one with no flow; here $WFDIAGXML is the requested
            // file.
            if (outv==null) {
                ocm.setargv("$WFDIAGXML",file);
				if (verEngine >= 1) {
                    db.Execute("select diagid, actwkid from \"_en_wk_diagram\" where xmlfile=N'" + file + "'");
                    if (db.next()) {
                        outv = db.rs("actwkid");
                        diagid=db.rs("diagid");
                        ocm.setargv("$WFDIAGSET",diagid);
						db.Execute("select orgchart from \"_en_wk_master\" where id = '" + outv + "'");
						if (db.next()) orgchart = db.rs("orgchart");
                    }
                }
				if (outv==null) {
					// diagid is still empty here, so $WFDIAGSET is cleared and processDelegation
					// then uses only delegations with no diagram.
					ocm.setargv("$WFDIAGSET",diagid);
					db.Execute("select id, orgchart from \"_en_wk_master\" where xmlfile =N'" + file + "'");
					if (db.next()) {
						outv = db.rs("id");
						orgchart = db.rs("orgchart");
						}
					else outv = "";
				}
            }
			// Read by extractRank; an empty value makes it fall back to the application default
			// org chart.
			ocm.setargv("$WFORGXML",orgchart);
            return outv;
        }

        /// <summary>
        /// Collects the comma-separated arguments of every tp(...) occurrence, matching tp
        /// case-insensitively but returning the arguments in their original case. Example: acl
        /// "user(a,B) or USER(c)" with tp "user" gives a, B and c. When nothing is found it returns
        /// a one-element array holding null, which is why every caller skips null entries. Each
        /// opening must be followed by a closing parenthesis, and arguments are not trimmed.
        /// </summary>
        string[] extractACL(string acl,string tp) {
            ArrayList al = new ArrayList();
            string lacl = acl.ToLower();
            string[] ret;
            int p;
            int q;
            //prepare input string
            tp += "(";
            // The opening parenthesis is part of the search key, so "actionby(" does not match
            // "actionby~(" and the backup tokens stay separate from the primary ones.
            p = lacl.IndexOf(tp);
            while (p >= 0) {
                p += tp.Length;
                q = lacl.IndexOf(")",p);
                string[] tmpa = (acl.Substring(p,q-p)).Split(',');
                p = lacl.IndexOf(tp,q);
                for (q=0;q<tmpa.Length;q++) al.Add(tmpa[q]);
            }
            if (al.Count<=0) return new string[1];
            else {
                ret = new string[al.Count];
                for (q = 0;q<al.Count;q++) ret[q] = (string)al[q];
            }
            return ret;
        }

        /// <summary>
        /// Resolves a rank spec relative to the session user, in the org chart chosen by
        /// getWorkflowID or, when that is empty, the WFDefaultOrgChart application setting.
        /// </summary>
        ArrayList extractRank(string s) {
			string organization = ocm.argv("$WFORGXML");
			if (organization.Length <= 0) organization = ocm.Application("WFDefaultOrgChart");
			return getUserByRank(organization,ocm.Session("UID"),s);
        }
		
		/// <summary>
		/// Returns the ids found by walking the org chart from uid's node. The spec is an optional
		/// sign plus a level count, a rank name or '*': '+' walks toward parents, '-' toward
		/// children, and no sign means '+'. A count returns the ids that many hops away, a rank
		/// name returns the nearest level holding that rank, '+*' every ancestor and '-*' every
		/// descendant. Any spec but '+*' and '-*' is retried in the other direction when the first
		/// walk finds nothing.
		/// </summary>
		public ArrayList getUserByRank(string orgchart, string uid, string rank) {
			ArrayList results = new ArrayList();
			string tmp;
			bool needdown = true;
			bool needup = true;
			int lev;
			string cid,pid;
			rank = rank.Trim();

			// The org chart file name is mapped to its id; an unknown name or a failed lookup
			// leaves it empty, and the search then runs with no orgid filter.
			if (!orgchart.Equals("")) {
			try {
				db.Execute("select id from \"_en_orgchartmaster\" where xmlfile=N'" + ocm.EscapeSQL(orgchart) + "'");
				if (db.next()) orgchart = db.rs("id");
				else orgchart = "";
			} catch (Exception) {orgchart = "";}
			}

			// Without a sign the spec counts as upward, so "2" is handled as "+2".
			if (rank[0]!='+' && rank[0]!='-') rank = "+" + rank;
			// lev is the numeric part after the sign; a value that is not a positive number sends
			// the spec to the rank-name search below.
			lev = ocm.toInt(rank.Substring(1));
			// These hold the column names used as (match column, step column): '+' matches on id
			// and reads pid to step to the parent, '-' matches on pid and reads id to step to the
			// children.
			cid = pid = "id";

            if (rank[0]=='+') {
                pid = "p" + pid;
                if (rank.Length>1 && rank[1]=='*') {
                    needdown = false;
					needup = false;
                }
            }
            else {
                cid = "p" + cid;
                if (rank.Length>1 && rank[1]=='*')	needup = false;
            }
			// The user's own node id is looked up and quoted; an empty result gives "''", which
			// both searchRank overloads treat as no start node and answer with an empty list.
			tmp = "\"_en_orgchart\" where ugid='" + uid + "'";
			if (!orgchart.Equals("")) tmp += " and orgid = '" + orgchart + "'";
			tmp = "'" + db.getValue("id",tmp) + "'";
			
			// Example: "+2" reads the user's own node, steps to the parent, then to the
			// grandparent, and returns the grandparent's ugid.
			foreach (string s in((lev>0)?searchRank(db,orgchart,lev,tmp,pid,cid):searchRank(db,orgchart,rank.Substring(1),tmp,pid,cid,needdown))) results.Add(s);

            // The column roles are swapped so the same search runs once more in the opposite
            // direction.
            if (results.Count==0 && needup) {
				string tmp2 = cid;
				cid = pid;
				pid = tmp2;
				foreach (string s in((lev>0)?searchRank(db,orgchart,lev,tmp,pid,cid):searchRank(db,orgchart,rank.Substring(1),tmp,pid,cid,needdown))) results.Add(s);
			}
			return results;
		}

		/// <summary>
		/// Level search: each call reads the rows whose id2 column is in the quoted id list. While
		/// levels remain it gathers their id1 values into the next list and recurses; at level 0 it
		/// returns the ugids of the rows it read.
		/// </summary>
		ArrayList searchRank(DB db, string orgchart, int level, string id, string id1, string id2) {
            ArrayList results = new ArrayList();
			if (id=="''") return results;
			string tmp;
			tmp = "select " + id1 + ", ugid from \"_en_orgchart\" where " + id2 + " in (" + id + ")";
			if (!orgchart.Equals("")) {
				tmp += " and orgid='" + orgchart + "'";
			}
			db.Execute(tmp);
			// Post-decrement: the test uses the old value, so a level of 1 still takes one more
			// hop before ugids are read.
			if (level-->0) {
				String nextid = "";
				while (db.next())	nextid = nextid + ",'" + db.rs(id1) + "'";
                // With no rows the next list stays empty and the method returns an empty list
                // instead of recursing.
                if (nextid!="") return searchRank(db,orgchart,level,nextid.Substring(1),id1,id2);
			}
			else {
				while (db.next()) results.Add(db.rs("ugid"));
            }

			return results;
		}

        /// <summary>
        /// Name search: reads the rows at the current level with their rank. For '*' it gathers
        /// every row's next id, adds each ugid when keepid is set, and recurses until a level has
        /// no rows. For a rank name it stops at the first level where a row has that rank (compared
        /// case-insensitively) and returns the ugids at that level with the rank; otherwise it
        /// recurses one level further with keepid true.
        /// </summary>
        ArrayList searchRank(DB db,string orgchart,string rank,string id,string id1,string id2,bool keepid) {
            ArrayList results = new ArrayList();
            String tmp;
			if (id=="''") return results;
            bool found = false;
            String nextid = "";
			tmp = "select " + id1 + ", rank,ugid from \"_en_orgchart\" where " + id2 + " in (" + id + ")";
			if (!orgchart.Equals("")) {
				tmp += " and orgid='" + orgchart + "'";
			}
			db.Execute(tmp);
            // The do-while runs only when a first row exists, and the else belongs to this if,
            // returning empty for a level with no rows; the loop stops reading as soon as a
            // matching rank is seen.
            if (db.next()) do {
                if (rank.Equals("*")) {
                    nextid = nextid + ",'" + db.rs(id1) + "'";
					if (keepid) results.Add(db.rs("ugid"));
                }
                else if (db.rs("rank").ToLower()==rank.ToLower()) found = true;
                else nextid = nextid + ",'" + db.rs(id1) + "'";
            } while (db.next() && !found);
            else return results;
            if (rank.Equals("*")) {
                if (nextid.Length>0) results.AddRange(searchRank(db,orgchart,rank,nextid.Substring(1),id1,id2,true));
                return results;
            }
            else if (!found && nextid!=",''" && nextid!="") return searchRank(db,orgchart,rank,nextid.Substring(1),id1,id2,true);
			// The level is queried again because the loop may have stopped at the first matching
			// row; this returns every distinct ugid with the rank at that level.
			tmp = "select distinct ugid from \"_en_orgchart\" where " + id2 + " in (" + id + ") and rank='" + rank + "'";
			if (!orgchart.Equals("")) {
				tmp += " and orgid='" + orgchart + "'";
			}
			db.Execute(tmp);
			while (db.next()) results.Add(db.rs("ugid"));
            return results;
        }

        /// <summary>
        /// Returns the users who acted on process pid in this flow at its highest path only: rows
        /// arrive newest path first and reading stops at the first change, so rows at paths 3, 3
        /// and 2 give the two path-3 users.
        /// </summary>
        ArrayList getActionBy(string flowID,string pid) {
            string curpath=null;
            ArrayList al = new ArrayList();
            db.Execute("select actionby, path from \"_en_wk_log\" where actionby is not null and flowID='" + flowID + "' and processid='" + pid + "' order by path desc");
            while (db.next()) {
                if (curpath==null) curpath=db.rs("path");
                else if (!curpath.Equals(db.rs("path"))) break;
                al.Add(db.rs("actionby"));
            }

            return al;
        }

        /// <summary>
        /// Runs a named custom lookup: the active row gives a class and method, and the assembly is
        /// the class name up to its last dot plus ".dll" in the entreeBIN folder, so class "a.b.C"
        /// loads "a.b.dll". The object gets createBO(ocm) and setdbWF(db) before the method is
        /// called with the lookup name; callers read the string result as a comma-separated id
        /// list. An unknown or inactive name returns an empty string.
        /// </summary>
        string processCustomLookup(string sCustName) {
            string ret = "";
            db.Execute("select classname, funcname from \"_en_wk_customlookup\" where status='A' and custname=N'" + ocm.EscapeSQL(sCustName) + "'");
            if (db.next()) {
                string custdll;
                string custclass = db.rs("classname");
                string custfunc = db.rs("funcname");
                int i = custclass.LastIndexOf(".");
                if (i > 0) custdll = custclass.Substring(0,i) + ".dll";
                else custdll = "";
                Type t;
                System.Reflection.Assembly a = System.Reflection.Assembly.LoadFrom(ocm.Application("entreeBIN") + custdll);
                t = a.GetType(custclass);
                object o = Activator.CreateInstance(t);

                try {
                    // ocm.io.db points at the application connection only for these calls; finally
                    // puts db back even if the custom code throws.
                    ocm.io.db = dbApp;
                    t.InvokeMember("createBO",System.Reflection.BindingFlags.InvokeMethod,null,o,new object[] {ocm});
                    t.InvokeMember("setdbWF",System.Reflection.BindingFlags.InvokeMethod,null,o,new object[] {db});
                    ret = (string)t.InvokeMember(custfunc,System.Reflection.BindingFlags.InvokeMethod,null,o,new object[] {sCustName});
                } finally {
                    ocm.io.db = db;
                }
             }
             return ret;
        }

        /// <summary>
        /// For each id in refArray, removes its first occurrence from arrayToRemove, so a second
        /// copy of the same id would remain; null lists are ignored.
        /// </summary>
        void removeDuplicateFromArray(ArrayList arrayToRemove,ArrayList refArray) {
            if (arrayToRemove!=null && refArray!=null) {
                int j;
                for (int i=0;i<refArray.Count;i++)
                    if ((j = arrayToRemove.IndexOf(refArray[i]))>=0)
                        arrayToRemove.RemoveAt(j);
            }
        }

        /// <summary>
        /// Sorts in place and drops adjacent duplicates, so ["b","a","b"] becomes ["a","b"];
        /// elements must be strings and the original order is lost. j is the last index still to
        /// compare and shrinks with each removal.
        /// </summary>
        void arrayDistinct(ArrayList al) {
            if (al!=null) {
				al.Sort();
                int j=al.Count-1;
                for (int i=0;i<j;)
                    if (((string)al[i]).Equals(((string)al[i+1]))) {
                        al.RemoveAt(i+1);
                        j--;
                    }
                    else i++;
            }
        }
		
		/// <summary>
		/// Group expansion, and the stricter pending check in waitForAllUserAction, apply only at
		/// schema level 1 or more with the WFSendToDoBU setting "true".
		/// </summary>
		bool needGroupExpansion() {
			return (verEngine >= 1 && ocm.Application("WFSendToDoBU").Equals("true"));
		}
		
		/// <summary>
		/// Adds to dlgtuser the delegate of each user in all who has an active WF delegation
		/// covering the current time. A delegation tied to the current diagram set ($WFDIAGSET) is
		/// preferred over one with an empty or null diagid, only the first row found is used, and a
		/// delegate who is already in all is skipped. Nothing happens below level 1 or when either
		/// list is null; dlgtuser ends sorted and de-duplicated.
		/// </summary>
		void processDelegation(ArrayList all, ArrayList dlgtuser) {
			int i, j;
			bool foundValue;
			string sqlStr;
			string touid;
			string currentWFDIAGSET = ocm.argv("$WFDIAGSET");
			string currentTime = ocm.timeStamp();
			if (verEngine >= 1 && all!=null && dlgtuser!=null) {
				for (j=0;j<all.Count;j++) {
					foundValue = false;
					sqlStr = "select touid from \"_en_wk_delegation\" where fromuid='" + all[j] + "' and tp='WF' and status='A' and startdt <= " +  
							currentTime + " and " + currentTime + " <= enddt ";
					if (!currentWFDIAGSET.Equals("")) {
						db.Execute(sqlStr + " and diagid = '" + currentWFDIAGSET + "'");
						foundValue = db.next();
					}
					if (!foundValue) {
						db.Execute(sqlStr + " and (diagid = '' or diagid is NULL)");
						foundValue = db.next();
					}
					if (foundValue) {
						touid = db.rs("touid");
						// i reaches all.Count only when the delegate is not a primary, and only
						// then is the delegate added.
						for (i=0;i<all.Count;i++) if (all[i].Equals(touid)) break;
						if (i>=all.Count) dlgtuser.Add(touid);
					}
				}
				arrayDistinct(dlgtuser);
			}
		}
		
		/// <summary>
		/// Drops backup candidates who are already primary flow users (this changes bkupuser), then
		/// records each remaining one as a pending row of type B with its full name.
		/// </summary>
		void insertBackupUser(string logID,ArrayList bkupuser,ArrayList flowuser) {
			string name;
			
			if (bkupuser!=null) {
				int i;
				if (flowuser!=null) {
					for (i=bkupuser.Count-1;i>=0;i--) if (flowuser.Contains(bkupuser[i])) bkupuser.RemoveAt(i);
				}
				foreach (string tid in bkupuser) {
					name = db.getValue("fullname", "\"_en_user\" where \"uid\" = '" + tid + "'");
					insertPending(logID, tid, name, "B");
				}
			}
		}

		/// <summary>
		/// Fills bkupuser from the tilde forms of the tokens (actionby~, rank~, user~, group~,
		/// argv~, custom~), resolved the way processACL resolves the plain forms, then
		/// de-duplicates. Unlike processACL it does no group expansion or delegation, and a null
		/// list skips the work.
		/// </summary>
		void processAclBackupUser(string acl, string flowID, ArrayList bkupuser) {
            string[]aList;
            int i,j;
			
			if (bkupuser!=null) {
				aList = extractACL(acl,"actionby~");
				for (i=0;i<aList.Length;i++) if (aList[i]!=null) {
					foreach (string s in getActionBy(flowID,aList[i])) bkupuser.Add(s);
                }

				aList = extractACL(acl,"rank~");
				for (i=0;i<aList.Length;i++) if (aList[i]!=null) {
					foreach (string se in extractRank(aList[i])) bkupuser.Add(se);
                }

				aList = extractACL(acl,"user~");
				for (i=0;i<aList.Length;i++) if (aList[i]!=null) bkupuser.Add(ocm.getUID("u",aList[i],db));

				aList = extractACL(acl,"group~");
				for (i=0;i<aList.Length;i++) if (aList[i]!=null) bkupuser.Add(ocm.getUID("g",aList[i],db));

				string[] lData;

				aList = extractACL(acl,"argv~");
				for (i=0;i<aList.Length;i++) if (aList[i]!=null) {
					string s = ocm.argv(aList[i]);
					lData = s.Split(new char[1] {','});
					for (j=0;j<lData.Length;j++) bkupuser.Add(lData[j]);
				}

				aList = extractACL(acl,"custom~");
				string[] cData;
				for (i=0;i<aList.Length;i++) if (aList[i]!=null) {
					string s = processCustomLookup(aList[i]);
					cData = s.Split(new char[1] {','});
					for (j=0;j<cData.Length;j++) if (!(cData[j].Equals(""))) bkupuser.Add(cData[j]);
				}

				arrayDistinct(bkupuser);
			}
		}
        
        /// <summary>
        /// Same as the four-argument form with no backup list.
        /// </summary>
        public ArrayList processACL(string acl,string flowID, ArrayList dlgtuser) {
			return processACL(acl, flowID, dlgtuser, null);
		}

        /// <summary>
        /// Builds the recipient list from an ACL: actionby(p) gives the users who last acted on
        /// process p, rank(spec) walks the org chart, user(x) and group(x) map names to ids through
        /// ocm.getUID, argv(name) takes a comma list from that request value, and custom(name) runs
        /// a custom lookup. The list is de-duplicated and optionally expanded to members. Example:
        /// "user(a),argv(sel)" with sel "b,c" gives the id for a plus b and c.
        /// </summary>
        public ArrayList processACL(string acl,string flowID, ArrayList dlgtuser, ArrayList bkupuser) {
            ArrayList al = new ArrayList();
            string[] aList;
            int i,j;
			
			aList = extractACL(acl,"actionby");
			for (i=0;i<aList.Length;i++) if (aList[i]!=null) {
				foreach (string s in getActionBy(flowID,aList[i])) al.Add(s);
			}
			
			aList = extractACL(acl,"rank");
			for (i=0;i<aList.Length;i++) if (aList[i]!=null) {
				foreach (string s in extractRank(aList[i])) al.Add(s);
			}

			aList = extractACL(acl,"user");
			for (i=0;i<aList.Length;i++) if (aList[i]!=null) al.Add(ocm.getUID("u",aList[i],db));

			aList = extractACL(acl,"group");
			for (i=0;i<aList.Length;i++) if (aList[i]!=null) al.Add(ocm.getUID("g",aList[i],db));

			string[] lData;

			aList = extractACL(acl,"argv");
			for (i=0;i<aList.Length;i++) if (aList[i]!=null) {
				string s = ocm.argv(aList[i]);
				lData = s.Split(new char[1] {','});
				// Values from argv keep empty entries, while custom results below skip them.
				for (j=0;j<lData.Length;j++) al.Add(lData[j]);
			}

			aList = extractACL(acl,"custom");
			string[] cData;
			for (i=0;i<aList.Length;i++) if (aList[i]!=null) {
				string s = processCustomLookup(aList[i]);
				cData = s.Split(new char[1] {','});
				for (j=0;j<cData.Length;j++) if (!(cData[j].Equals(""))) al.Add(cData[j]);
			}
			
			arrayDistinct(al);
			// Expansion runs after de-duplication, and SPECIALDUMMYUSER is added back afterwards
			// if it was in the list before.
			if (needGroupExpansion()) {
				bool forceExpand = al.Contains(SPECIALDUMMYUSER);
				al = ocm.getExpandedUID(al, false, db);
				if (forceExpand && !al.Contains(SPECIALDUMMYUSER)) al.Add(SPECIALDUMMYUSER);
			}
			// Delegates come from the final, expanded list; backups come from the tilde tokens of
			// the same ACL.
			processDelegation(al, dlgtuser);
			processAclBackupUser(acl, flowID, bkupuser);
			return al;
        }

        /// <summary>
        /// Persists the flow's current path number.
        /// </summary>
        void updatePath(int path,string flowid) {
            db.ExecuteUpdate("update \"_en_wk_flow\" set path = " + path + " where id='" + flowid + "'");
        }

        /// <summary>
        /// Chooses the route out of an automatic process: outgoing actions are tried in sort order,
        /// and the first whose ACL is empty, or whose ACL after token substitution holds as an
        /// XPath predicate on the document root, wins. An empty result, when nothing matches, makes
        /// getNextProcess throw WorkflowAutoProcessActionNotFound.
        /// </summary>
        string evaluateProcess(string wkid, string pid) {
            ArrayList toid = new ArrayList();
            ArrayList cacl = new ArrayList();
            string acl="";
            int i;
            string toidstr;

            db.Execute("select id, acl from \"_en_wk_action\" where fromid='" + pid + "' and wkid='" + wkid + "' order by sort ");
            while (db.next()) {
                toid.Add(db.rs("id"));
                cacl.Add(db.rs("acl"));
            }
            
            for (i=0;i<toid.Count;i++) {
                toidstr = (string)toid[i];
                acl = (string)cacl[i];
                if (acl.Equals("")) return toidstr;
                
                acl = ocm.io.checkACL(acl,"rank");
				acl = ocm.io.checkACL(acl,"user");
				acl = ocm.io.checkACL(acl,"group");
				acl = ocm.io.checkACL(acl,"field");
				acl = ocm.io.checkACL(acl,"workflow");
				acl = ocm.io.checkACL(acl,"wfapi");
                // self::node()[acl] selects the root only when the predicate is true, so a
                // non-null result means the condition holds.
                if (ocm.xml.selectNode("self::node()[" + acl + "]",ocm.xml.RootNode())!=null) return toidstr;
            }
            return "";
        }

        /// <summary>
        /// Handles a submitted action against the open log entry named by _wklogID. It loads the
        /// action, checks the entry is still open and waits at the action's source process, and
        /// asks waitForAllUserAction whether this user's action releases the process. Only then
        /// does it run the action's statement and custom function, close the entry, clear its
        /// pending rows and route onward through getNextProcess. Afterwards it removes to-do items,
        /// clears other open entries once an end process is reached, and sends the notifications
        /// queued by joins.
        /// </summary>
        void nextProcess(string wkid, string actionid) {
			ArrayList prmlist = null;
			bool allowNext;
			string toid;
			string actname;
			string curisactionby;
			string curactid;
			string curtostatus;
			string curtouser;
			string curnotify;
			string curduehour;
			string curnotifyrcpt;
			string curmsgid;
			string curmsgparam;
			string remCustID;
			string statement;
			string acl;
			string fromid;
			string logID = ocm.argv("_wklogID");
			string flowID;
			int path;
			string curt;
			string curpid;
			DateTime ts;
			string dockey;
			string docvalue;
			string logdockey;
			string logdocvalue;
			string logfromid;
			string logfromname;
			string logtostatus = null;
			string flowIDLoop = null;
			string hidcomment;
			string todoid = null;
			string desc;
			string act,duedt=null;
            string tmpstr = ",name,statement,isactionby,fromid,acl,func";
            // Below level 1 the optional columns come back as empty literals and duehour as '0',
            // so the db.rs reads below find every column.
            if (verEngine>=1) tmpstr += ",actid,tostatus,touser,notify,msgid,msgparam,notifyrcpt,duehour"; else tmpstr+=",'' as actid, '' as tostatus, '' as touser, '' as notify, '' as msgid, '' as msgparam, '' as notifyrcpt, '0' as duehour";
            // getValue returns toid and leaves the rest of the row readable through db.rs, so
            // these reads must come before any other query on db.
            toid = db.getValue("toid",tmpstr,"\"_en_wk_action\" where id='" + ocm.EscapeSQL(actionid) + "' and wkid='" + wkid + "'");
            actname = db.rs("name");
            curisactionby = db.rs("isactionby");
			if (!db.rsIsNull("actid")) curactid = db.rs("actid"); else curactid = null;
			if (!db.rsIsNull("tostatus")) curtostatus = db.rs("tostatus"); else curtostatus = null;
			curtouser = db.rs("touser");
			curnotify = db.rs("notify");
			curmsgid = db.rs("msgid");
			curmsgparam = db.rs("msgparam");
			if (!db.rsIsNull("notifyrcpt")) curnotifyrcpt = db.rs("notifyrcpt"); else curnotifyrcpt = null;
			if (!db.rsIsNull("duehour")) curduehour = db.rs("duehour"); else curduehour = null;
			statement = db.rs("statement");
			remCustID = db.rs("func");
			acl=db.rs("acl");
			fromid = db.rs("fromid");
			// $WFCURPID is the action's source process; getNextProcess later copies it to
			// $WFFRMPID.
			ocm.setargv("$WFCURPID",fromid);

			dockey = ocm.io.getDefaultKey();
			docvalue = ocm.io.getDefaultKeyValue(dockey);
			ocm.setargv("$WFDOCVAL",docvalue);
			ocm.setargv("$WFACTNID",actionid);
			ocm.setargv("$WFACTPID",curactid);
            
            // Only an entry not yet acted on (actionby null) qualifies; otherwise the fallback
            // query reports who already acted.
            db.Execute("select * from \"_en_wk_log\" where actionby is null and id='" + ocm.EscapeSQL(logID) + "'");
            if (db.next()) {
                flowID = db.rs("flowid");
                path = ocm.toInt(db.rs("path"));
                curpid = db.rs("processid");
                ts = db.rsDateTime("createdate");
                desc = db.rs("description");
                hidcomment = db.rs("comment");
                curt = db.rs("class");
                act = db.rs("action");
                logdockey = db.rs("dockey");
                logdocvalue = db.rs("docvalue");
                logfromid = db.rs("fromid");
                logfromname = db.rs("fromname");
                if (verEngine >= 1) {
                    if (!db.rsIsNull("tostatus")) logtostatus = db.rs("tostatus");
                    if (!db.rsIsNull("duedt")) duedt = ocm.saveDateTime(db.rsDateTime("duedt"));
                    if (!db.rsIsNull("todoid")) todoid = db.rs("todoid");
                }
                // The action must start from the process the open entry waits at; otherwise it is
                // refused with both process ids.
                if (!fromid.Equals(curpid)) throw new Exception("WorkflowPendingProcessMismatch|" + fromid + "|" + curpid);
            }
            else {
                db.Execute("select * from \"_en_wk_log\" where id='" + ocm.EscapeSQL(logID) + "'");
                // Error messages take the form Code|detail, with detail the name of whoever acted,
                // or empty when no log entry has that id.
                if (db.next()) throw new Exception("WorkflowActionAlreadyTaken|" + db.rs("actionbyname"));
                else throw new Exception("WorkflowActionAlreadyTaken|");
            }

			prmlist = new ArrayList();
			// Wait-all mode comes from a leading '*' on the action ACL. prmlist comes back holding
			// the other users this action stood in for or whose rows it removed, used below for
			// to-do cleanup when the process does not advance.
			allowNext = waitForAllUserAction(wkid, curpid, curt, logdockey, logdocvalue, flowID, logID, act, path, curactid, logtostatus, duedt, todoid, actname, ocm.argv("wkflow_Comment"), ts, logfromid, logfromname, prmlist, acl.Length > 0 && acl.Substring(0,1).Equals(WAITALLMARKER));
			// The statement runs on the application connection, and only when the process
			// advances.
			if (allowNext) {
				try {
					ocm.io.db = dbApp;
					ocm.io.executeStatement(statement);
				} finally {
					ocm.io.db = db;
				}
			}
			if (allowNext && !remCustID.Equals("")) {
				ocm.setargv("$WFFLOWID",flowID);
				ocm.setargv("$WFPATHNO",path.ToString());
				executeProcess(wkid,remCustID,null);
			}

			if (allowNext) {
				// Closes the entry with actor, time, names, the current form (_enid), document key
				// and the comment trimmed to 2000 characters; wkdescription was escaped by
				// dispatch.
				tmpstr = "update \"_en_wk_log\" set actiondate=" + ocm.saveDateTime(DateTime.Now) + 
						",description=N'" + wkdescription + "',actionby = '" + ocm.Session("UID") + 
						"',actionbyname = N'" + ocm.EscapeSQL(ocm.Session("FullName")) + 
						"',actionname=N'" + actname + "', class= '" + ocm.argv("_enid") + "', dockey= '" + dockey + "', docvalue= '" + docvalue + "', \"comment\"=N'" + ocm.EscapeSQL(ocm.trim(ocm.argv("wkflow_Comment"), 2000)) + "'";
				if (verEngine >= 1) {
					if (curactid==null || curactid.Equals("")) tmpstr += ",actid=NULL"; else tmpstr += ",actid='" + curactid + "'";
				}
				tmpstr += " where id='" + logID + "'";
				db.ExecuteUpdate(tmpstr);
				// The closed entry's remaining pending rows are removed before routing creates new
				// ones.
				db.ExecuteUpdate("delete from \"_en_wk_logpending\" where logid='" + logID + "'");
				// A non-null result is the log id created at an end process; every other route
				// returns null.
				flowIDLoop = getNextProcess(toid,wkid,logID,flowID,path,actionid,null,curtostatus,curtouser,
						 curnotify,curmsgid,curmsgparam,curnotifyrcpt,curduehour,curisactionby);
            }

			// If the process advanced, the stored notification parameters for the to-do are
			// dropped; if it still waits, only the to-do copies of the users covered by this
			// action are removed. The current user's own to-do is removed either way.
			if (todoid != null) {
				if (allowNext)
					db.ExecuteUpdate("delete from \"_en_wk_logbuparam\" where busetid='" + ocm.EscapeSQL(todoid) + "'");
				else
					if (prmlist!=null && prmlist.Count>0) for (int i=0;i<prmlist.Count;i++)	ocm.removeToDo(todoid, (string)prmlist[i], false);

				ocm.removeToDo(todoid,ocm.Session("UID"),allowNext);
			}

            // Reaching an end process closes the flow: every other open entry, its pending rows
            // and its stored parameters and to-do items go, leaving only the end entry.
            if (flowIDLoop!=null) {
				ArrayList bjlog = null;
				if (verEngine >= 1) {
					bjlog = new ArrayList();
					// To-do ids are read before the deletes, because the deletes remove the rows
					// that hold them.
					db.Execute("select todoid from \"_en_wk_log\" where actionby is null and flowid='" + flowID + "' and id <> '" + flowIDLoop + "'");
					while (db.next()) bjlog.Add(db.rs("todoid"));
				}
				db.ExecuteUpdate("delete from \"_en_wk_logpending\" where logid in (select id from \"_en_wk_log\" where actionby is null and flowid='" + flowID + "' and id <> '" + flowIDLoop + "')");
                db.ExecuteUpdate("delete from \"_en_wk_log\" where actionby is null and flowid='" + flowID + "' and id <> '" + flowIDLoop + "'");
				if (bjlog!=null && bjlog.Count > 0) for (int i=0;i<bjlog.Count;i++) {
					db.ExecuteUpdate("delete from \"_en_wk_logbuparam\" where busetid='" + ocm.EscapeSQL((string)bjlog[i]) + "'");
					ocm.removeToDo((string)bjlog[i], null, true);
				}
            }

			//send notification;
			int ii, nn = 0;
			// nn counts all queued recipients; link building and sending are skipped when it is 0.
			for (ii=0;ii<pendingNotifyRcpt.Count;ii++) {
				ArrayList rcpt = (ArrayList)pendingNotifyList[ii];
				nn += rcpt.Count;
			}
            if (nn > 0) {
				// linkToThisPage yields two link parts passed to sendNotification and, in element
				// 2, an SQL statement run on the application connection first when it is present.
				string[] sss = ocm.linkToThisPage(ocm.argv("_AppID"), "_enid", true);
				if (sss!=null && sss[2]!=null && sss[2].Length > 0) dbApp.ExecuteUpdate(sss[2]);

				string msgbox = ocm.CreateGUID(false);
				string senderemail = getWorkflowSenderEmail();
				for (ii=0;ii<pendingNotifyRcpt.Count;ii++) {
					ArrayList rcpt = (ArrayList)pendingNotifyList[ii];
					if (rcpt!=null && rcpt.Count>0) {
						curmsgid = (string)pendingMsgId[ii];
						// With no message id the workflow description becomes the message
						// parameter; otherwise the queued parameter is used.
						if (curmsgid==null || curmsgid.Equals(""))
							curmsgparam = wkdescription;
						else
							curmsgparam = (string)pendingMsgParam[ii];

						ocm.sendNotification(curmsgid,curmsgparam,null,sss==null?null:sss[0],sss==null?null:sss[1],ocm.Session("UID"),senderemail,rcpt,false,false,true,null,msgbox,dbApp,wkdescription,wfToDoSystemId,null);
					}
				}
			}
        }
		
		/// <summary>
		/// Decides whether the current user's action releases the process. It looks for this user's
		/// pending row (or SPECIALDUMMYUSER when actAsDummyUser is set), then for a row of one of
		/// the user's groups. Delegates (D) and backups (B) act for the primaries who delegated or
		/// assigned standby to them, and those primaries go into prmuids. In wait-all mode the rows
		/// this action covers are deleted, and while any primary row remains a completed log line
		/// is written for this user and false is returned.
		/// </summary>
		bool waitForAllUserAction(string wkid, string pid, string form, string dockey, string docvalue, string flowid, 
							  string logID, string action, int path, string diagactid, string tostatus,   
							  string duedate, string busetid, string actionname, string comment, DateTime ts, 
							  string fromid, string fromname,
							  ArrayList prmuids,bool bWaitForAll) {
			int i;
            string uid = ocm.Session("UID");
            string ntmp;
            string pendtp;
			string timestamp = ocm.timeStamp();
			bool isReady = false;
			// GUIDList is placed into an IN list as is, so it must already be a quoted,
			// comma-separated id list.
			db.Execute("select * from \"_en_wk_logpending\" where logid='" + logID + "' and id in ('" + uid + "'" + (actAsDummyUser?",'" + SPECIALDUMMYUSER + "'":"") + ")");
			isReady = db.next();
			if (!isReady) {
				db.Execute("select * from \"_en_wk_logpending\" where logid='" + logID + "' and id in (" + ocm.Session("GUIDList") + ")");
				isReady = db.next();
			}
            if (isReady) {
                pendtp = db.rs("tp");
				// Delegation and standby mappings need level 1; below it a D or B row is handled
				// like a primary row.
				if (verEngine >= 1 && (pendtp.Equals("D") || pendtp.Equals("B"))) {
					if (pendtp.Equals("D"))
						ntmp = "select distinct fromuid from \"_en_wk_delegation\" where status='A' and tp='WF' and touid='" + uid + "' and startdt <= " + timestamp + " and enddt >= " + timestamp;
					else
						ntmp = "select distinct fromuid from \"_en_wk_standby\" where status='A' and touid='" + uid + "'";
					// Both queries take the same diagram filter: rows for the current diagram set
					// or with no diagram at all.
					db.Execute(ntmp + " and (diagid='" + ocm.argv("$WFDIAGSET") + "' or diagid='' or diagid is null)");
					while(db.next()) prmuids.Add(db.rs("fromuid"));
					if (bWaitForAll) {
						ntmp = "delete from \"_en_wk_logpending\" where logid='" + logID + "' and id=";
						for (i=0;i<prmuids.Count;i++) db.ExecuteUpdate(ntmp + "'" + prmuids[i] + "'");
						db.ExecuteUpdate(ntmp + "'" + uid + "'");
					}
					// At level 2 each covered primary is recorded against this log entry;
					// genAction shows these names as primaryusers in the history.
					if (verEngine >= 2) {
						ArrayList lData = new ArrayList();
						lData.Add("");
						// The '?' placeholder is filled from lData[0], set to one primary per
						// insert.
						ntmp = "insert into \"_en_wk_logdelegation\" (tp, logid, toid, fromid) values ('" + pendtp +
								 "','" + logID + "','" + uid + "',?)";
						for (i=0;i<prmuids.Count;i++) {
							lData[0] = prmuids[i];
							db.ExecuteNonQuery(ntmp,lData,null);
						}
					}
				}
				else if (bWaitForAll) {
					// Primary in wait-all mode: the user's own row goes first, so the checks below
					// see only the other primaries still waiting.
					db.ExecuteUpdate("delete from \"_en_wk_logpending\" where logid='" + logID + "' and id='" + uid + "'");
					//first remove any user in list who made delegation
					ntmp = "select distinct touid from \"_en_wk_delegation\" where status='A' and tp='WF' and fromuid='" + uid + "' and startdt <= " + timestamp + " and enddt >= " + timestamp;
					ntmp += " and (diagid='" + ocm.argv("$WFDIAGSET") + "' or diagid='' or diagid is null)";
					// Finds pending delegate rows that belong to this user's current delegates.
					ntmp = "select id from \"_en_wk_logpending\" where logid='" + logID + "' and tp='D' and id in (" + ntmp + ")";
					db.Execute(ntmp);
					while (db.next()) prmuids.Add(db.rs("id"));
					
					for (i=0;i<prmuids.Count;i++) {
						ntmp = "select distinct fromuid from \"_en_wk_delegation\" where status='A' and tp='WF' and touid='" + prmuids[i] + "' and startdt <= " + timestamp + " and enddt >= " + timestamp;
						ntmp += " and (diagid='" + ocm.argv("$WFDIAGSET") + "' or diagid='' or diagid is null)";
						ntmp = "select id from \"_en_wk_logpending\" where logid='" + logID + "' and tp='P' and id in (" + ntmp + ")";
						db.Execute(ntmp);
						// A delegate who also stands in for another primary still pending keeps
						// its row: its entry is nulled so the delete loop skips it.
						if (db.next()) prmuids[i] = null;
					}	
					ntmp = "delete from \"_en_wk_logpending\" where logid='" + logID + "' and id=";
					i = 0;
					// Null entries are removed without advancing i; others are deleted and i moves
					// on, so the list ends holding only the deleted ids.
					while (i<prmuids.Count) {
						if (prmuids[i]==null) prmuids.RemoveAt(i);
						else db.ExecuteUpdate(ntmp + "'" + prmuids[i++] + "'");
					}

					// The list is reused for the standby pass, so on return it holds only the
					// standby ids that were removed.
					prmuids.Clear();
					//1st, remove those users who has standby and the standby user is also here
					ntmp = "select distinct touid from \"_en_wk_standby\" where status='A' and fromuid='" + uid + "'";
					ntmp += " and (diagid='" + ocm.argv("$WFDIAGSET") + "' or diagid='' or diagid is null)";
					ntmp = "select id from \"_en_wk_logpending\" where logid='" + logID + "' and tp='B' and id in (" + ntmp + ")";
					db.Execute(ntmp);
					while (db.next()) prmuids.Add(db.rs("id"));
					
					for (i=0;i<prmuids.Count;i++) {
						ntmp = "select distinct fromuid from \"_en_wk_standby\" where status='A' and touid='" + prmuids[i] + "'";
						ntmp += " and (diagid='" + ocm.argv("$WFDIAGSET") + "' or diagid='' or diagid is null)";
						ntmp = "select id from \"_en_wk_logpending\" where logid='" + logID + "' and tp='P' and id in (" + ntmp + ")";
						db.Execute(ntmp);
						if (db.next()) prmuids[i] = null;
					}	
					ntmp = "delete from \"_en_wk_logpending\" where logid='" + logID + "' and id=";
					i = 0;
					while (i<prmuids.Count) {
						if (prmuids[i]==null) prmuids.RemoveAt(i);
						else db.ExecuteUpdate(ntmp + "'" + prmuids[i++] + "'");
					}
				}

				if (bWaitForAll) {
					// A remaining primary row means the process still waits: this user's action is
					// logged as its own completed line under a new id, with the entry's creation
					// time and sender, and false is returned.
					db.Execute("select count(*) from \"_en_wk_logpending\" where logid='" + logID + "' and tp='P'");
					int tmp = 0;
					if (db.next()) tmp = ocm.toInt(db.rs(1));
					if (tmp>0) {
						insertProcess(wkid, pid, form, dockey, ocm.EscapeSQL(docvalue), flowid, ocm.CreateGUID(false), action, path, diagactid, 
								  tostatus, null, null, busetid, duedate, ts, actionname, ocm.trim(ocm.argv("wkflow_Comment"), 2000), fromid, fromname);
						return false;
					}
				}
				return true;
			}

			// With group expansion on, only users who have a pending row may act.
			if (needGroupExpansion()) return false;
			// Otherwise anyone may act at the start process on path 1 when WFAnybodyStart is
			// "true".
			return ocm.Application("WFAnybodyStart").Equals("true") && path == 1 && db.getValue("tp", "\"_en_wk_process\" where wkid='" + wkid + "' and id='" + pid + "'").Equals("start");
		}

		/// <summary>
		/// Reads the count from a join name such as "any(3)": the text must begin with "any" and
		/// one character is dropped on each side of the number, so "any(3)" gives 3. Any other
		/// name, or a non-number, gives 0.
		/// </summary>
		int getAnyone(string s) {
			try {
				if (s.Substring(0,3) == "any") return Convert.ToInt32(s.Substring(4,s.Length-5)); else return 0;
			}
			catch {return 0;}
		}
		
		/// <summary>
		/// Enters process pid after an action and returns a log id only if routing reaches an end
		/// process. It finds who last acted on pid in this flow: a revisit on the same or a later
		/// path moves the flow to the next path, otherwise those actors may become the recipients.
		/// Then by process type: auto picks and runs one action and recurses, Branch runs and
		/// recurses into every outgoing action, join waits until enough incoming actions are done,
		/// and any other type gets pending work through updateNextProcess.
		/// </summary>
		string getNextProcess(string pid, string wkid, string logID, string flowID, int path, string fromactid, string curactid, 
							  string curtostatus, string curtouser, string curnotify, string curmsgid, string curmsgparam,
							  string curnotifyrcpt, string curduehour, string curisactionby) {
			ArrayList actionby = null;
			string nextslot = null;
			string remProg;
			string remActionID="";
			string remProcessName="";
			string remActionName="";
			string nextToid;
			string toAct = null;
			string remCustID = null;
			string curpath = null;
			string nextpid,actionname,tmp,statement, remFuncID;
			string tostatus = null, touser = "", notify = "", msgid = "", msgparam = "", notifyrcpt = null, duehour = null;
			string isactionby;
			string actID;
			string remActID = null;
			string remToStatus = null;
			int itmp,i,j;
			bool bJoin;
			int lAnyone;
			string pick_user;
			
			// actionby ends holding the users of the newest path on which pid was acted, or stays
			// null if pid was never acted on.
			db.Execute("select path, actionby from \"_en_wk_log\" where actionby is not null and flowid='" + flowID + "' and processid='" + pid + "' order by path desc");
			while (db.next()) {
				if (curpath == null) {
					curpath = db.rs("path");
					actionby = new ArrayList();
				}
				else if (!curpath.Equals(db.rs("path"))) break;
				actionby.Add(db.rs("actionby"));
			}
			
			if (curpath != null) {
				itmp = ocm.toInt(curpath);
				// Example: the flow is on path 3 and pid was last acted on at path 3, so path
				// becomes 4 and is saved.
				if (itmp >= path) {
					path = itmp + 1;
					updatePath(path,flowID);
				}
				else {
					// On an older path, a wait-all action out of pid discards the earlier actors
					// so the recipients are recomputed from the ACL.
					db.Execute("select toid from \"_en_wk_action\" where wkid='" + wkid + "' and fromid='" + pid + "' and acl like '" + WAITALLMARKER + "%'");
					if (db.next()) actionby = null;
				}
			}
			
            tmp = ",form,action,refkey,func,name";
            if (verEngine >= 1) tmp += ",pickuser"; else tmp+=",'' as pickuser";
            // getValue returns the process type; the other columns are read from the same row
            // through db.rs.
            remProg = db.getValue("tp",tmp,"\"_en_wk_process\" where id='" + pid + "' and wkid='" + wkid + "'");
            remProcessName = db.rs("name");
            nextToid = db.rs("form");
            remActID = db.rs("action").ToUpper();
            remCustID = db.rs("refkey").Trim();
            pick_user = db.rs("pickuser");

			ocm.setargv("$WFDIAGID",wkid);
			ocm.setargv("$WFFLOWID",flowID);
			// $WFCURPID still holds the previous process here, so it is copied to $WFFRMPID before
			// being replaced.
			ocm.setargv("$WFFRMPID",ocm.argv("$WFCURPID"));
            ocm.setargv("$WFCURPID",pid);
            ocm.setargv("$WFPATHNO", path);

            // Automatic process: with a func, custom code returns the name of the action to take;
            // otherwise evaluateProcess picks one by ACL. The chosen action's statement and func
            // run, the step is logged as done by the current user, and routing continues at the
            // action's target.
            if (remProg.Equals("auto")) {
				remActionID = "";
				remCustID = db.rs("func");

                if (!remCustID.Equals("")) {
					remActionName = executeProcess(wkid,remCustID,pid);

					tmp = ",statement,id,isactionby,func";
                    if (verEngine >= 1) tmp += ",actid,tostatus,touser,notify,msgid,msgparam,notifyrcpt,duehour";
					nextToid = db.getValue("toid",tmp,"\"_en_wk_action\" where wkid='" + wkid + "' and fromid='" + pid + "' and name=N'" + remActionName + "'");
                    if (!nextToid.Equals("")) {
						remActionID = db.rs("id");
						remActID = db.rs("isactionby");
                        if (verEngine >= 1) {
							if (!db.rsIsNull("actid")) toAct = db.rs("actid"); else toAct = null;
							if (!db.rsIsNull("tostatus")) remToStatus = db.rs("tostatus");
							touser = db.rs("touser");
							notify = db.rs("notify");
							msgid = db.rs("msgid");
							msgparam = db.rs("msgparam");
							if (!db.rsIsNull("notifyrcpt")) notifyrcpt = db.rs("notifyrcpt");
							if (!db.rsIsNull("duehour")) duehour = db.rs("duehour");
						}
                    }
                }
                else {
                    remActionID = evaluateProcess(wkid,pid);
					tmp = ",name,statement,isactionby,func";
                    if (verEngine >= 1) tmp += ",actid,tostatus,touser,notify,msgid,msgparam,notifyrcpt,duehour";
					nextToid = db.getValue("toid",tmp,"\"_en_wk_action\" where id='" + remActionID + "'");
                    if (!nextToid.Equals("")) {
						remActionName = db.rs("name");
						remActID = db.rs("isactionby");
						if (verEngine>=1) {
							if (!db.rsIsNull("actid")) toAct = db.rs("actid"); else toAct = null;
							if (!db.rsIsNull("tostatus")) remToStatus = db.rs("tostatus");
							touser = db.rs("touser");
							notify = db.rs("notify");
							msgid = db.rs("msgid");
							msgparam = db.rs("msgparam");
							if (!db.rsIsNull("notifyrcpt")) notifyrcpt = db.rs("notifyrcpt");
							if (!db.rsIsNull("duehour")) duehour = db.rs("duehour");
						}
					}
                }
                // No matching action leaves nextToid empty, which stops routing with this error
                // code and the action name.
                if (nextToid.Equals("")) throw new Exception("WorkflowAutoProcessActionNotFound|" + remActionName);
				statement = db.rs("statement");
				remFuncID = db.rs("func");
				ocm.setargv("$WFACTNID",remActionID);
				ocm.setargv("$WFACTPID",toAct);
				try {
					ocm.io.db = dbApp;
					ocm.io.executeStatement(statement);
				} finally {
					ocm.io.db = db;
				}

				if (!remFuncID.Equals("")) executeProcess(wkid,remFuncID,null);

				// The automatic step gets its own completed log line, and its id becomes the logID
				// passed on.
				logID = insertAutoLog(flowID, wkid, path, pid, remActionName, toAct, remToStatus);
				nextslot = getNextProcess(nextToid,wkid,logID,flowID,path,remActionID,null,remToStatus,touser,
								  notify,msgid,msgparam,notifyrcpt,duehour,remActID);
            }
            else if (remProg.Equals("Branch")) {
				if (verEngine >= 1) tmp = ",actid,tostatus,touser,notify,msgid,msgparam,notifyrcpt,duehour";
                else tmp=",'' as actid, '' as tostatus, '' as touser, '' as notify, '' as msgid, '' as msgparam, '' as notifyrcpt, '0' as duehour";
				db.Execute("select toid, id, name, isactionby, func, statement" + tmp + " from \"_en_wk_action\" where wkid='" + wkid + "' and fromid='" + pid + "'");
				ArrayList nToid = new ArrayList(), nActID = new ArrayList();
                ArrayList actName = new ArrayList(), actactid = new ArrayList(), acttostatus = new ArrayList();
				ArrayList acttouser = new ArrayList(), actnotify = new ArrayList();
				ArrayList actmsgid = new ArrayList(), actmsgparam = new ArrayList(), actnotifyrcpt = new ArrayList();
				ArrayList actduehour = new ArrayList(), actisactionby = new ArrayList(), actRemFuncId = new ArrayList();
				ArrayList actstatement = new ArrayList();
				while (db.next()) {
					nToid.Add(db.rs("toid"));
					nActID.Add(db.rs("id"));
					actName.Add(db.rs("name"));
                    if (db.rsIsNull("actid")) actactid.Add(null); else actactid.Add(db.rs("actid"));
                    if (db.rsIsNull("tostatus")) acttostatus.Add(null); else acttostatus.Add(db.rs("tostatus"));
					acttouser.Add(db.rs("touser"));
					actnotify.Add(db.rs("notify"));
					actmsgid.Add(db.rs("msgid"));
					actmsgparam.Add(db.rs("msgparam"));
                    if (db.rsIsNull("notifyrcpt")) actnotifyrcpt.Add(null); else actnotifyrcpt.Add(db.rs("notifyrcpt"));
                    if (db.rsIsNull("duehour")) actduehour.Add(null); else actduehour.Add(db.rs("duehour"));
					actisactionby.Add(db.rs("isactionby"));
					actRemFuncId.Add(db.rs("func"));
					actstatement.Add(db.rs("statement"));
				}
				for (i=0;i<nToid.Count;i++) {
					ocm.setargv("$WFCURPID",pid);
					ocm.setargv("$WFACTNID",(string)nActID[i]);
					ocm.setargv("$WFACTPID",(string)actactid[i]);
					try {
						ocm.io.db = dbApp;
						ocm.io.executeStatement((string)actstatement[i]);
					} finally {
						ocm.io.db = db;
					}
					if (!actRemFuncId[i].Equals("")) executeProcess(wkid,(string)actRemFuncId[i],null);

					logID = insertAutoLog(flowID, wkid, path, pid, (string)actName[i], (string)actactid[i], (string)acttostatus[i]);
					nextpid = getNextProcess((string)nToid[i],wkid,logID,flowID,path,(string)nActID[i],null,(string)acttostatus[i],(string)acttouser[i],
							  (string)actnotify[i],(string)actmsgid[i],(string)actmsgparam[i],(string)actnotifyrcpt[i],(string)actduehour[i],(string)actisactionby[i]);
					// If several branches reach an end, only the first log id is returned.
					if (nextslot==null) nextslot = nextpid;
				}
				nToid.Clear();
				nActID.Clear();
            }
            else if (remProg.Equals("join")) {
				if (curnotifyrcpt!=null && curnotifyrcpt.Length>0 && curnotify!=null && curnotify.Length>0) {
					pendingNotifyRcpt.Add(curnotifyrcpt);
					pendingNotifyList.Add(processACL(curnotify,flowID, null));
					pendingMsgId.Add(curmsgid);
					pendingMsgParam.Add(curmsgparam);
				}
				bJoin = true;
                remProcessName = remProcessName.ToLower().Trim();
				lAnyone = getAnyone(remProcessName);
				bool isPickUpAction = false;
				// A first start-process entry with an actid means incoming actions are matched by
				// actid and counted per distinct source process; otherwise they are matched by
				// action name and every log row counts.
				if (verEngine >= 1) {
					db.Execute("select actid from \"_en_wk_log\" lg, \"_en_wk_process\" p where lg.flowid='" + flowID + "' and lg.actionby is not null and p.id=lg.processid and p.tp='start' and p.wkid='" + wkid + "' order by lg.path");
					if (db.next() && !db.rs("actid").Equals("")) isPickUpAction = true;
				}

				String maxPath = null;
				// With pickuser "N" the count covers every path from the join's last logged pass
				// (0 if none) upward, instead of the current path only.
				if (pick_user!=null && pick_user.Equals("N")) {
					db.Execute("select max(path) as maxpath from \"_en_wk_log\" lg where lg.flowid='" + flowID + "' and lg.actionby is not null and lg.processid='" + pid + "'");
					if (db.next()) {
						if (db.rsIsNull("maxpath")) maxPath = "0";
						else maxPath = db.rs("maxpath");
					}
				} 
				if (maxPath == null)
					tmp = " = " + path;
				else
					tmp = " >= " + maxPath;
				if (isPickUpAction)
					tmp = 	"\"_en_wk_action\" a, \"_en_wk_process\" p, \"_en_wk_log\" lg where p.id=a.fromid and a.toid='" + pid + "' and p.wkid='" + wkid + "' and a.wkid = '" +
							 wkid + "' and a.actid = lg.actid " +
						    " and lg.processid=p.id and lg.actionby is not null and lg.flowid='" + flowID + "' and lg.path " + tmp;
                else
					tmp = 	"\"_en_wk_action\" a, \"_en_wk_process\" p, \"_en_wk_log\" lg where p.id=a.fromid and a.toid='" + pid + "' and p.wkid='" + wkid + "' and a.wkid = '" +
							 wkid + "' and a.name = lg.actionname " +
						    " and lg.processid=p.id and lg.actionby is not null and lg.flowid='" + flowID + "' and lg.path " + tmp;
				i = ocm.toInt(db.getValue(isPickUpAction ? "count(distinct lg.processid)" : "count(lg.processid)", tmp));
				
				// "and" or "all" need one completed action per incoming action, "or" needs exactly
				// one, "anyN" exactly N; other names leave bJoin true and fire on any arrival.
				// Example: three incoming actions with two done under "and" keeps waiting.
				if (remProcessName=="and" || remProcessName=="all") {
					j = ocm.toInt(db.getValue("count(*)","\"_en_wk_action\" where toid='" + pid + "' and wkid='" + wkid + "'"));
					if (i!=j) bJoin = false;
				}
				else if (remProcessName=="or" && i!=1 || lAnyone>0 && i!=lAnyone) bJoin = false;
				
				if (bJoin) {
					// Open entries at this path on the processes feeding the join are removed
					// first, cancelling branches that are still waiting.
					clearPendingBeforeJoin(pid, wkid, logID, flowID, path);
                    tmp = ",id,name,isactionby,func,statement";
                    if (verEngine >= 1) tmp += ",actid,tostatus,touser,notify,msgid,msgparam,notifyrcpt,duehour";
					// Only the first outgoing action row of the join is read.
					nextpid = db.getValue("toid",tmp,"\"_en_wk_action\" where wkid='" + wkid + "' and fromid='" + pid + "'");
					actionname = db.rs("name");
					actID = db.rs("id");
					isactionby = db.rs("isactionby");
					remFuncID = db.rs("func");
					statement = db.rs("statement");
					if (verEngine >= 1) {
						if (!db.rsIsNull("actid")) toAct = db.rs("actid"); else toAct = null;
						if (!db.rsIsNull("tostatus")) tostatus = db.rs("tostatus");
						touser = db.rs("touser");
						notify = db.rs("notify");
						msgid = db.rs("msgid");
						msgparam = db.rs("msgparam");
						if (!db.rsIsNull("notifyrcpt")) notifyrcpt = db.rs("notifyrcpt");
						if (!db.rsIsNull("duehour")) duehour = db.rs("duehour");
					}
					ocm.setargv("$WFACTNID",actID);
					ocm.setargv("$WFACTPID",toAct);
					try {
						ocm.io.db = dbApp;
						ocm.io.executeStatement(statement);
					} finally {
						ocm.io.db = db;
					}
					if (!remFuncID.Equals("")) executeProcess(wkid,remFuncID,null);

					// The else binds to the inner if: with maxPath set, the path becomes maxPath +
					// 1 when that is ahead, otherwise path + 1; with no maxPath it stays. Example:
					// maxPath "0" and path 2 give path 3.
					if (maxPath != null)
						if (ocm.toInt(maxPath) >= path)
							path = ocm.toInt(maxPath) + 1;
						else
							path++;
					logID = insertAutoLog(flowID, wkid, path, pid, actionname, toAct, tostatus);
                    pid = nextpid;
                    ocm.setargv("$WFCURPID",pid);
					nextslot = getNextProcess(pid,wkid,logID,flowID,path,actID,null,tostatus,touser,
									  notify,msgid,msgparam,notifyrcpt,duehour,isactionby);
				}
            }
            else {
                // "R" on the incoming action discards earlier actors, so the next recipients come
                // from the ACL.
                if (curisactionby.Equals("R")) actionby = null;
				nextslot = updateNextProcess(flowID,wkid,actionby,path,
							fromactid,pid,nextToid,remActID,remCustID,curactid,
							curtostatus,curtouser,curnotify,curmsgid,curmsgparam,
							curnotifyrcpt,curduehour);
            }

			return nextslot;
		}

		/// <summary>
		/// Deletes open entries, and their pending rows, on the processes feeding join pid at this
		/// path. Pending rows go first because both deletes select through the entries being
		/// removed.
		/// </summary>
		void clearPendingBeforeJoin(string pid, string wkid, string logID, string flowID, int path) {
			string tmp = 	"(select lg.id from \"_en_wk_action\" a, \"_en_wk_process\" p, \"_en_wk_log\" lg where p.id=a.fromid and a.toid='" + pid + "' and p.wkid='" + wkid + "' and a.wkid = '" + wkid +
						    "' and lg.processid=p.id and lg.actionby is null and lg.path=" + path + " and lg.flowid='" + flowID + "')";
			db.ExecuteUpdate("delete from \"_en_wk_logpending\" where logid in " + tmp);
			db.ExecuteUpdate("delete from \"_en_wk_log\" where id in " + tmp);
			
		}

		/// <summary>
		/// Writes a completed log line for an automatic, branch or join step: the current user as
		/// actor, now as both creation and action time, plus actid and tostatus at level 1. Returns
		/// the new id.
		/// </summary>
		string insertAutoLog(string flowID, string wkid, int path, string pid, string actionname, string actid, string tostatus) {
			string dt;
			string newlogID;
			string atmp;
			dt = ocm.saveDateTime(DateTime.Now);
			newlogID = ocm.CreateGUID();
			atmp = "insert into \"_en_wk_log\" (id, flowid, processid, actionname, actionby, path, actiondate, createdate, description";
			string btmp = "'" + newlogID + "','" + flowID + "','" + pid + "','" + actionname + "','" + ocm.Session("UID") + "'," + path + "," + dt + "," + dt + ", N'" + wkdescription + "'";
			if (verEngine >= 1) {
				atmp += ",actid,tostatus) " ;
				// An empty actid is stored as NULL, while tostatus is NULL only when it is null.
				if (actid==null || actid.Equals("")) btmp += ",NULL"; else btmp += ",'" + actid + "'";
				if (tostatus==null) btmp += ",NULL"; else btmp += ",N'" + tostatus + "'";
			}
			else atmp += ") ";
			db.ExecuteUpdate(atmp + " values (" + btmp + ")");
			return newlogID;
		}
		
		/// <summary>
		/// With WFUseRealUserEmail "true" the sender is the user's own address; an empty or missing
		/// one falls back to SystemEmailAddress.
		/// </summary>
		string getWorkflowSenderEmail() {
			string senderemail = null;
			if (ocm.Application("WFUseRealUserEmail").Equals("true")) {
				senderemail = ocm.getEmailAddress(dbApp,ocm.Session("UID"));
			}
			if (senderemail!=null && senderemail.Length>0) return senderemail;
			return ocm.Application("SystemEmailAddress");
		}

        /// <summary>
        /// Creates the pending step for an ordinary process: a new log id (also published as
        /// _wklogID and used as the to-do and message box id), the document the step opens, the
        /// primary, delegate and backup recipients, the log entry with its due date, and the
        /// notifications. It returns the new id only for an end process, after marking the flow
        /// ended, and null otherwise. A non-end process with nobody to act throws
        /// NoWorkflowRecipient.
        /// </summary>
        string updateNextProcess(string flowID,string wkid,ArrayList actionby,int path,string actionid,string pid,string form,
								string action,string refkey,string diagactid,string tostatus,string touser,string notify,
								string msgid,string msgparam,string notifyrcpt,string duehour) {
			string tmp=null;
			string rank;
			string duacllist;
			string prog,remFuncid,remTitle = null;
			string busetid=ocm.CreateGUID();
			ocm.setargv("_wklogID",busetid);
			string remRefKey="";
			string remRefVal="";
			bool isNotTemp = false;
			ArrayList backuptodolist = new ArrayList();
			ArrayList duistodo = new ArrayList();
			ArrayList alist = null;
			ArrayList[] nlist = null;
			string[] templist;
			string senderemail;
			string[] sendMessage = null;
			string msgboxid = null;
			int j;

            // A refkey makes the step open the document from the newest log entry of that process
            // in this flow instead of the flow's own document.
            if (refkey != "") {
                remRefKey = db.getValue("dockey",",docvalue","\"_en_wk_log\" lg join \"_en_wk_process\" p on p.id=lg.processid and p.wkid='" + wkid + "' and lg.flowid='" + flowID + "' where p.id='" + refkey + "' order by lg.path desc");
                remRefVal = db.rs("docvalue");
            }

            // A process without its own form reuses the flow's form, action and, unless refkey
            // applies, its document.
            if (form == "") {
                form = db.getValue("class",",action, dockey, docvalue","\"_en_wk_flow\" where id='" + flowID + "'");
                action = db.rs("action");
                if (refkey == "") {
                    remRefKey = db.rs("dockey");
                    remRefVal = db.rs("docvalue");
                }
            }
            else {
                // An empty action means "_OPEN"; for "_NEW" no document key is looked up.
                if (action == "") action = "_OPEN";
                if (!action.Equals("_NEW") && refkey.Equals("")) {
                    remRefKey = db.getValue("dockey",",docvalue","\"_en_wk_flow\" where id='" + flowID + "'");
                    remRefVal = db.rs("docvalue");
                }
            }			

            tmp = ",func,tp,name";
            if (verEngine >= 1) tmp += ",notify,msgid,msgparam,notifyrcpt,duehour,cldrname"; else tmp+=",'' as notify, '' as msgid, '' as msgparam, '' as notifyrcpt, '0' as duehour, '' as cldrname";
            duacllist = db.getValue("acl",tmp,"\"_en_wk_process\" where wkid='" + wkid + "' and id='" + pid + "'");
            // A touser on the incoming action replaces the process ACL.
            if (!touser.Equals("")) duacllist = touser;
            remFuncid = db.rs("func");
            prog = db.rs("tp");
            remTitle = db.rs("name");
            // Notification settings stay with the action when it sets notifyrcpt; otherwise all
            // four come from the process.
            if (notifyrcpt==null || notifyrcpt.Equals("")) {
				notify = db.rs("notify");
				msgid = db.rs("msgid");
				msgparam = db.rs("msgparam");
				notifyrcpt = db.rs("notifyrcpt");
			}
            // An empty or "0" due hour on the action falls back to the process's.
            if (duehour==null || duehour.Equals("") || duehour.Equals("0")) duehour = db.rs("duehour");
			string cldrname = db.rs("cldrname");
			bool isResultConfirmed = false;
			bool isNoti2 = false;
			string[] urlName = null;

            // With no earlier actors, $WFACTUSR.<actionid> (users picked on the form) wins when
            // present, keeping only picks the ACL also allows; otherwise the ACL is resolved
            // fully. Earlier actors are reused as they are, with their delegates added.
            if (actionby==null || actionby.Count<=0) {
                rank = ocm.argv("$WFACTUSR." + actionid);
                if (rank.Equals("")) {
					if (duacllist!=null && !duacllist.Equals("")) alist = processACL(duacllist,flowID,duistodo,backuptodolist);
				}
                else {
                    templist = ocm.Split(rank,",");
                    alist = new ArrayList(templist);
					ArrayList allowed = processACL(duacllist,flowID,null);
					// Example: picks "u1,u2" with an ACL that allows u1 and u3 leave only u1.
					for (j=alist.Count-1;j>=0;j--) if (!allowed.Contains(alist[j])) alist.RemoveAt(j);
					processDelegation(alist, duistodo);
					processAclBackupUser(duacllist, flowID, backuptodolist);
                }
            }
            else {
                alist = actionby;
				processDelegation(alist, duistodo);
			}
            // An end process may have no recipients; the nested if throws only for other types.
            if (alist==null || alist.Count<=0) if (!prog.Equals("end")) throw new Exception("NoWorkflowRecipient|" + remTitle);
            if (alist!=null) {
                // Primaries are stored as P and delegates as D, and backups as B without those who
                // are already primaries.
                foreach (string uid in alist) insertPending(busetid, uid, db.getValue("fullname", "\"_en_user\" where \"uid\" = '" + uid + "'"), "P");
            }
            if (duistodo!=null) {
                foreach (string uid in duistodo) insertPending(busetid, uid, db.getValue("fullname", "\"_en_user\" where \"uid\" = '" + uid + "'"), "D");
            }
			if (backuptodolist!=null) insertBackupUser(busetid,backuptodolist,alist);
			
            // Notification work starts when the process or action sets notifyrcpt or notify, or
            // when WFSendToDoBU is on at level 1.
            if (notifyrcpt!=null || !notify.Equals("") || (verEngine >= 1 && ocm.Application("WFSendToDoBU").Equals("true"))) {
				isResultConfirmed = (notifyrcpt!=null && notifyrcpt.Equals("Y"));
				isNoti2 = (verEngine >= 1 && ocm.Application("WFSendToDoBU").Equals("true"));
				// isResultConfirmed comes from notifyrcpt "Y" and isNoti2 from the WFSendToDoBU
				// setting, and both together set isNotTemp; logBuParam stores them as the BU,
				// to-do and notification flags.
				isNotTemp = (isResultConfirmed && isNoti2);
                // msgid may hold several ids separated by '|', one per notify group; without one
                // the description becomes the message parameter.
                if (msgid==null || msgid.Equals("")) {
					sendMessage = new string[1] {null};
					msgid = null;
					msgparam = wkdescription;
                }
				else
					sendMessage = msgid.Split('|');

				if (isNoti2 || isResultConfirmed || isNotTemp || !notify.Equals("")) {
					string fmLinkVarName = "_enid";
					// When the process has a form, the link points to it through $WFTOENID instead
					// of the current _enid.
					if (!form.Equals("")) {
						fmLinkVarName = "$WFTOENID";
						ocm.setargv(fmLinkVarName,form);
					}
					urlName = ocm.linkToThisPage(ocm.argv("_AppID"), fmLinkVarName, true);
					msgboxid = ocm.CreateGUID(false);
				}
				if (urlName!=null) {
					if (urlName[2]!=null && urlName[2].Length > 0) dbApp.ExecuteUpdate(urlName[2]);
					logBuParam(msgboxid, isNotTemp, isNoti2, isResultConfirmed, msgid, msgparam, urlName[0], urlName[1]);
	            }

				// $WFNOTIFYUSR.<actionid> replaces the notify ACL with an explicit comma list
				// forming one group; otherwise each '|'-separated notify part is resolved as its
				// own ACL group.
				string notifyUid = ocm.argv("$WFNOTIFYUSR." + actionid);
				if (notifyUid.Equals("")) {
					if (notify!=null && !notify.Equals("")) {
						templist = notify.Split('|');
						nlist = new ArrayList[templist.Length];
						for (j=0;j<templist.Length;j++) nlist[j] = processACL(templist[j],flowID,null);
					}
				}
				else {
					templist = ocm.Split(notifyUid,",");
					nlist = new ArrayList[1];
					nlist[0] = new ArrayList(templist);
				}
			}
            // The log entry is written before the end check and the custom func, so it already
            // exists when they run.
            insertProcess(wkid, pid, form, remRefKey, ocm.EscapeSQL(remRefVal), flowID, busetid, action, path, diagactid, 
						  tostatus, duehour, cldrname, msgboxid, null, DateTime.Now, null, ocm.trim(ocm.argv("wkflow_Comment"),2000), null, null);

            // An end process returns its log id, which makes nextProcess clear every other open
            // entry; at level 1 the flow is also stamped ended with status E.
            if (prog.Equals("end")) {
				rank = busetid;
				if (verEngine>=1) { 
					db.ExecuteUpdate("update \"_en_wk_flow\" set endby='" + ocm.Session("UID") + "',enddt=" + ocm.timeStamp() + ",status='E' where id='" + flowID + "'");
				}
			}
			else rank=null;
			
            if (!prog.Equals("auto") && !remFuncid.Equals("")) executeProcess(wkid,remFuncid,pid);

			if (msgboxid!=null && urlName!=null) {
				senderemail = getWorkflowSenderEmail();
				if (alist!=null && alist.Count>0) {
					ocm.sendNotification(sendMessage[0],msgparam,null,urlName[0],urlName[1],ocm.Session("UID"),senderemail,alist,false,isNoti2,isResultConfirmed,null,msgboxid,dbApp,wkdescription,wfToDoSystemId,null);
				}
				if (duistodo!=null && duistodo.Count>0) {
					ocm.sendNotification(sendMessage[0],msgparam,null,urlName[0],urlName[1],ocm.Session("UID"),senderemail,duistodo,false,isNoti2,isResultConfirmed,null,msgboxid,dbApp,wkdescription,wfToDoSystemId,null);
				}
				if (nlist!=null) {
					// When results are confirmed, the notify groups drop anyone already getting
					// the to-do as a primary or delegate.
					if (isResultConfirmed) {
						for (j=0;j<nlist.Length;j++) {
							removeDuplicateFromArray(nlist[j],alist);
							removeDuplicateFromArray(nlist[j],duistodo);
						}
					}
					if (nlist.Length > 0) {
						// Group j uses message id j, or the first one when there are fewer ids
						// than groups.
						for (j=0;j<nlist.Length;j++) ocm.sendNotification(sendMessage[j<sendMessage.Length?j:0],msgparam,null,urlName[0],urlName[1],ocm.Session("UID"),senderemail,nlist[j],isNotTemp,false,true,null,msgboxid,dbApp,wkdescription,wfToDoSystemId,null);
					}
				}
				// An end process also sends one notification to a fixed recipient id.
				if (prog.Equals("end")) {
					ArrayList lres = new ArrayList();
					lres.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ012345");
					ocm.sendNotification(sendMessage[0],msgparam,null,urlName[0],urlName[1],ocm.Session("UID"),senderemail,lres,false,true,false,null,msgboxid,dbApp,wkdescription,wfToDoSystemId,null);
                }
			}

            return rank;
        }

        /// <summary>
        /// Returns the process to build buttons for: the open entry's process when insertState
        /// found one (wklogid set), the start process of a newly started flow when wklogid is
        /// empty, and an empty string when there is no document key or wklogid is "false".
        /// </summary>
        string initProcess(XmlNode n,string wkid) {
            string itmp;
            string dockeyvalue,dockeyname;
			dockeyname = ocm.io.getDefaultKey();
			dockeyvalue = ocm.io.getDefaultKeyValue(dockeyname);
            if (!dockeyvalue.Equals("")) {
                itmp = oXML.getAttr("wklogid",n);
                if (!itmp.Equals("false")) {
                    if (!itmp.Equals("")) return oXML.getAttr("processid",n);
                    else return workflowInit(wkid,dockeyname,dockeyvalue,ocm.argv("_enid"));
                }
            }
            return "";
        }
        
        void insertProcess(string wkid, string pid, string pageid, string key, string keyvalue, string flowID, string logID, 
                          string action, int path, string diagactid, string tostatus, string duehour, string cldrname, 
                          string busetid, string givenduedate, DateTime ts, string actionname, string comment, 
                          string fromid, string fromname) {
			string temp, tstr;

			if (fromid==null) fromid = ocm.Session("UID");
			if (fromname==null) fromname = ocm.Session("FullName");
            temp = "insert into \"_en_wk_log\" (id, flowid, processid, class, action, dockey, docvalue, path, createdate, description, fromid, fromname";

			string vstr = "'" + logID + "','" + flowID + "','" + pid + "','" + pageid + "','" + action + "','" + key + "','" + keyvalue + "'," + path + 
							"," + ocm.saveDateTime(ts) + ",N'" + wkdescription + "','" + fromid + "',N'" + ocm.EscapeSQL(fromname) + "'";
			if (actionname!=null) {
				temp += ",actiondate,actionname,actionby,actionbyname,\"comment\"";
				vstr += "," + ocm.timeStamp() + ",N'" + ocm.EscapeSQL(actionname) + "','" + ocm.Session("UID") + 
						"',N'" + ocm.EscapeSQL(ocm.Session("FullName")) + "',N'" + ocm.EscapeSQL(comment) + "'";
			}
			if (verEngine >= 1) {
				tstr = "NULL";
				temp += ",actid,tostatus,duedt,todoid,msgboxid) ";
				if (diagactid==null || diagactid.Equals("")) vstr += ",NULL"; else vstr += ",'" + diagactid + "'";
				if (tostatus == null) vstr += ",NULL"; else vstr += ",N'" + tostatus + "'";

				if (givenduedate!=null) tstr = givenduedate;
				else if (duehour!=null && !duehour.Equals("")) tstr = calcDueDate(ts,duehour,cldrname,wkid,pid);

				vstr += "," + tstr;
				if (busetid==null) vstr += ",NULL,NULL"; else vstr += ",'" + busetid + "','" + busetid + "'";
			}
			else temp += ") ";
            db.ExecuteUpdate(temp + " values (" + vstr + ")");
		}

		/// <summary>
		/// Records one pending recipient; callers use tp P for a primary, D for a delegate and B
		/// for a backup.
		/// </summary>
		void insertPending(string logID, string uid, string fullname, string tp) {
			db.ExecuteUpdate("insert into \"_en_wk_logpending\" (logid, id, username, tp) values ('" + logID + "','" + uid + "',N'" + ocm.EscapeSQL(fullname) + "','" + tp + "')");
		}

        /// <summary>
        /// Starts a new flow for a document: finds the diagram's start process, inserts the flow
        /// row at path wfStartPath and an open log entry for the start process with the current
        /// user as the only primary, plus backups from the start ACL. It runs the start func and,
        /// with WFSendToDoBU on at level 1, sends the starter a to-do. Returns the start process
        /// id, or an empty string, writing nothing, when the diagram has no start process.
        /// </summary>
        public string workflowInit(string wkid,string key,string keyvalue,string pageid) {
            string begSlot;
            string actName;
			string remFuncVal,tmp,temp;
			string flowID;
			string logID;
			string acl;
			ArrayList backuptodolist = null;
			ArrayList actionby = null;
			// Each single quote becomes a backslash and two quotes unless the value already holds
			// that sequence, so O'Neil gets it once and a value already converted is left alone.
			if (keyvalue.IndexOf("\\''")<0) keyvalue = keyvalue.Replace("'","\\''");
            tmp = ",action,func,acl";
            if (verEngine >= 1) tmp += ",msgid,msgparam"; else tmp+=",'' as msgid, '' as msgparam";
            begSlot = db.getValue("id",tmp,"\"_en_wk_process\" where wkid='" + wkid + "' and tp ='start'");
			if (!begSlot.Equals("")) {
				flowID = ocm.CreateGUID();
				logID = ocm.CreateGUID();
				ocm.setargv("_wklogID",logID);
				actName =  db.rs("action"); 
				remFuncVal = db.rs("func");
				acl = db.rs("acl");
				if (actName.Equals("")) actName = "_OPEN";
				string msgid = db.rs("msgid");
				string msgparam = db.rs("msgparam");
				if (msgid.Equals("")) {
					msgid = null;
					msgparam = wkdescription;
				}
				ocm.setargv("$WFDIAGID",wkid);
				ocm.setargv("$WFFLOWID",flowID);
				ocm.setargv("$WFCURPID",begSlot);
				// No action led here, so the from-process and action values start empty.
				ocm.setargv("$WFFRMPID","");
				ocm.setargv("$WFACTNID","");
				ocm.setargv("$WFACTPID","");
				ocm.setargv("$WFDOCVAL",keyvalue);
				temp = "insert into \"_en_wk_flow\" (id, wkid, class, action, dockey, docvalue, path";
				string temp2 = "'" + flowID + "','" + wkid + "','" + pageid + "','" + actName + "','" + key + "','" + keyvalue + "'," + wfStartPath;
                if (verEngine >= 1) {
					temp += ",startby,startdt,wfappid) ";
					temp2 = temp2 + ",'" + ocm.Session("UID") + "'," + ocm.timeStamp();
					// _WfAppID is stored when the request carries it, otherwise NULL.
					if (ocm.isArgv("_WfAppID")) temp2 = temp2 + ",'" + ocm.EscapeSQL(ocm.argv("_WfAppID")) + "'";
					else temp2 += ",NULL";
				}
				else temp += ") ";
                db.ExecuteUpdate(temp + " values (" + temp2 + ")");

				ArrayList nlist = null;
				string remNoty = null;
				string[] urlName = null;
				if (verEngine >= 1 && ocm.Application("WFSendToDoBU").Equals("true")) {
					nlist = new ArrayList();
					nlist.Add(ocm.Session("UID"));
					urlName = ocm.linkToThisPage(ocm.argv("_AppID"), "_enid", true);
					if (urlName!=null) {
						if (urlName[2]!=null && urlName[2].Length > 0) dbApp.ExecuteUpdate(urlName[2]);
						remNoty = ocm.CreateGUID(false);
						logBuParam(remNoty, false, true, false, msgid, msgparam, urlName[0], urlName[1]);
					}
				}
                insertProcess(wkid, begSlot, pageid, key, keyvalue, flowID, logID, actName, wfStartPath, null, null, null, null, remNoty, null, DateTime.Now, null, null, null, null);
				insertPending(logID,ocm.Session("UID"),ocm.Session("FullName"),"P");

				// Backups for the start step come from the tilde tokens of the start ACL, leaving
				// out the starter.
				if (acl.Length > 0) {
					actionby = new ArrayList();
					actionby.Add(ocm.Session("UID"));
					backuptodolist = new ArrayList();
					processAclBackupUser(acl, flowID, backuptodolist);
					insertBackupUser(logID, backuptodolist, actionby);
				}
                if (!remFuncVal.Equals("")) executeProcess(wkid,remFuncVal,begSlot);

				if (remNoty!=null && nlist!=null && urlName!=null) {
					string senderemail = getWorkflowSenderEmail();
					ocm.sendNotification(msgid,msgparam,null,urlName[0],urlName[1],ocm.Session("UID"),senderemail,nlist,false,true,false,null,remNoty,dbApp,wkdescription,wfToDoSystemId,null);
				}

			}
            return begSlot;
        }

		/// <summary>
		/// Replaces each tp(...) token in acl with true() or false() according to whether ugid is
		/// among the users that token resolves to, and returns the rewritten XPath. Example:
		/// "actionby(P1) and x" becomes " true()  and x" when ugid last acted on P1. The loop ends
		/// when no token remains or its closing parenthesis is missing.
		/// </summary>
		string checkWorkflowACL(string flowid, string acl, string tp, string ugid) {
			ArrayList ulist;
			int i,j;
			bool bdone;
			
			do {
				bdone = false;
				if ((i = acl.IndexOf(tp + "(")) < 0)  return acl;
				if ((j = acl.IndexOf(")",i+tp.Length)) <= i) return acl;
				ulist = processACL(acl.Substring(i,j-i+1),flowid, null);
				acl = acl.Substring(0,i) + ((ulist!=null && ulist.Contains(ugid))?" true() ":" false() ") + acl.Substring(j+1);
				bdone = true;
			} while (bdone);
			
			return acl;
		}
		
		/// <summary>
		/// Says whether the current user may see an action: a leading wait-all '*' is stripped, an
		/// empty ACL allows, and otherwise the ACL, after SQL substitution and token checks, must
		/// hold as an XPath predicate on the document root.
		/// </summary>
		bool checkACL(string flowid, string acl) {
			if (acl.Length > 0 && acl.Substring(0, 1).Equals(WAITALLMARKER)) acl = acl.Substring(1).Trim();
			if (acl.Length==0) return true;
			
			acl = ocm.io.processSqlSubst(acl);
			acl = ocm.io.checkACL(acl,"rank");
			acl = ocm.io.checkACL(acl,"user");
			acl = ocm.io.checkACL(acl,"group");
			acl = ocm.io.checkACL(acl,"field");
			acl = ocm.io.checkACL(acl,"wfapi");
			// actionby tokens are resolved last, against the flow, for the session user.
			acl = checkWorkflowACL(flowid,acl,"actionby",ocm.Session("UID"));
			if (ocm.xml.selectNode("self::node()[" + acl + "]",ocm.xml.RootNode())!=null) return true;
			return false;
		}
			
        /// <summary>
        /// Fills the Workflow node n for the page: a Pending element per open entry of the document
        /// with its waiting users, a History or HistoryHidden element per completed entry newest
        /// first with delegation names, and a Btn per outgoing action of process pid whose ACL the
        /// user passes, with an ActionTarget recipient list when users can be picked. Diagram
        /// coordinates and the diagram image are added at level 3.
        /// </summary>
        void genAction(XmlNode n, string wkid, string pid) {
			bool waitforall = false;
            XmlNode tn;
            string ntmp, ctmp, dockeyvalue, curpid, esql;
            string userprofile = ocm.getUserProfileView();
            ArrayList arrtmp;
            ArrayList arr_slot = new ArrayList();
            Hashtable btnList = new Hashtable();
            Hashtable aclList = new Hashtable();
            Hashtable pickuserList = new Hashtable();
            Hashtable nameList = new Hashtable();
            Hashtable actidList = new Hashtable();
            Hashtable sequenceList = new Hashtable();
            dockeyvalue = ocm.io.getDefaultKeyValue();
            esql = "select l.id, l.createdate, pr.name, lp.tp, u.name as fullname, l.flowid, lp.id as ugid";
            if (verEngine >= 3) esql += ",pr.cx,pr.cy,pr.lx,pr.ly,pr.rx,pr.ry"; else esql+=",'' as cx, '' as cy, '' as lx, '' as ly, '' as rx, '' as ry";
            // Ordered by log id and then tp descending, so within one entry primaries come before
            // delegates and backups; consecutive rows with the same id are merged into one Pending
            // element.
            esql = esql + " from \"_en_wk_flow\" f join \"_en_wk_log\" l on l.flowid = f.id join \"_en_wk_process\" pr on pr.id=l.processid and pr.wkid = f.wkid join \"_en_wk_logpending\" lp on lp.logid = l.id join \"_en_userandgroup\" u on u.objid = lp.id where l.actionby is null and f.docvalue='" + dockeyvalue + "' order by l.id, lp.tp desc, u.name";
            db.Execute(esql);
			curpid="";
			tn = null;
			string flowID_forActionList=null;
			string tmpName;
			while (db.next()) {
				if (flowID_forActionList==null) flowID_forActionList=db.rs("flowid");
				tmpName = db.rs("fullname");
				// Delegates are shown in parentheses.
				if (db.rs("tp").Equals("D")) tmpName = "(" + tmpName + ")";
				if (db.rs("id").Equals(curpid)) {
					oXML.setAttr("users",oXML.getAttr("users",tn) + ", " + tmpName,tn);
					oXML.setAttr("ugids",oXML.getAttr("ugids",tn) + "," + db.rs("ugid"),tn);
				}
				else {
					curpid = db.rs("id");
					tn = oXML.addElem("Pending",n);
					oXML.setAttr("cp",db.rs("name"));
					oXML.setAttr("createdate",db.rsDateTime("createdate").ToString(ocm.Application("datetime")));
					oXML.setAttr("users",tmpName,tn);
					if (verEngine >= 3) {
						oXML.setAttr("cx",db.rs("cx"));
						oXML.setAttr("cy",db.rs("cy"));
						oXML.setAttr("lx",db.rs("lx"));
						oXML.setAttr("ly",db.rs("ly"));
						oXML.setAttr("rx",db.rs("rx"));
						oXML.setAttr("ry",db.rs("ry"));
					}
					oXML.setAttr("ugids",db.rs("ugid"),tn);
				}
			}
            
			string processTp;
			if (verEngine >= 3 && flowID_forActionList!=null) {
				db.Execute("select actid from \"_en_wk_log\" lg, \"_en_wk_process\" p where lg.flowid='" + flowID_forActionList + "' and lg.actionby is not null and p.id=lg.processid and p.tp='start' and p.wkid='" + wkid + "' order by lg.path");
				// At level 3, a start entry with an actid makes the history rows join their action
				// by actid to add the action's coordinates.
				if (db.next() && !db.rs("actid").Equals("")) waitforall = true;
			}

			esql = "SELECT p.id, p.actionname, p.actionby, u.name, p.createdate, p.actiondate, p.comment, p.flowid, pr.name AS processname, pr.tp ";
			if (verEngine >= 1) esql += ", p.tostatus "; else esql += ", '' as tostatus ";
			if (verEngine >= 3) esql += ",pr.cx as prcx,pr.cy as prcy,pr.lx as prlx,pr.ly as prly,pr.rx as prrx, pr.ry as prry ";
				else esql += ",'' as prcx, '' as prcy, '' as prlx, '' as prly, '' as prrx, '' as prry ";
			if (verEngine >= 3 && waitforall!=false) esql += ",ac.cx as accx,ac.cy as accy,ac.lx as aclx,ac.ly as acly,ac.rx as acrx, ac.ry as acry ";
				else esql += ",'' as accx, '' as accy, '' as aclx, '' as acly, '' as acrx, '' as acry ";
			esql += "from \"_en_wk_log\" p INNER JOIN \"_en_userandgroup\" u ON u.objid = p.actionby INNER JOIN \"_en_wk_flow\" f ON f.id = p.flowid INNER JOIN \"_en_wk_process\" pr ON pr.wkid = f.wkid AND pr.id = p.processid ";
			if (verEngine >= 3) {
				if (waitforall) esql += " INNER JOIN \"_en_wk_action\" ac ON ac.wkid = f.wkid AND ac.actid = p.actid ";
			}
			// Archived flows, whose docvalue deleteWorkflow wrapped in '#', are included in the
			// history.
			esql = esql + " where (f.docvalue='" + dockeyvalue + "' or f.docvalue='#" + dockeyvalue + "#') order by p.actiondate desc";

            db.Execute(esql);
			// The setting is upper-cased and wrapped in commas and each type is searched for as a
			// substring, so "auto,end" becomes ",AUTO,END," and AUTO rows go to HistoryHidden; an
			// empty type is always shown.
			string noShowTypes = "," + ocm.Application("WFHistNoShowType").ToUpper() + ",";
			while (db.next()) {
				if (flowID_forActionList==null) flowID_forActionList=db.rs("flowid");
				processTp = db.rs("tp").ToUpper();
				if (processTp.Equals("") || noShowTypes.IndexOf(processTp) < 0)
					tn = oXML.addElem("History",n);
				else
					tn = oXML.addElem("HistoryHidden",n);
				oXML.setAttr("logid",db.rs("id"));
				oXML.setAttr("actionname",db.rs("actionname"));
				oXML.setAttr("actionby",db.rs("name"));
				oXML.setAttr("createdate", db.rsDateTime("createdate").ToString(ocm.Application("datetime")));
				oXML.setAttr("actiondate", db.rsDateTime("actiondate").ToString(ocm.Application("datetime")));
				oXML.setAttr("comment", db.rs("comment"));
				oXML.setAttr("processname", db.rs("processname"));
				oXML.setAttr("tostatus", db.rs("tostatus"));
				oXML.setAttr("translate", "actionname|processname");
                oXML.setAttr("prcx",db.rs("prcx"));
                oXML.setAttr("prcy",db.rs("prcy"));
                oXML.setAttr("prlx",db.rs("prlx"));
                oXML.setAttr("prly",db.rs("prly"));
                oXML.setAttr("prrx",db.rs("prrx"));
                oXML.setAttr("prry",db.rs("prry"));
                oXML.setAttr("accx",db.rs("accx"));
                oXML.setAttr("accy",db.rs("accy"));
                oXML.setAttr("aclx",db.rs("aclx"));
                oXML.setAttr("acly",db.rs("acly"));
                oXML.setAttr("acrx",db.rs("acrx"));
                oXML.setAttr("acry",db.rs("acry"));
			}
			
			// With no pending or history rows the flow id is still looked up, so actionby tokens
			// in the button ACLs can resolve.
			if (flowID_forActionList==null) {
				db.Execute("select id from \"_en_wk_flow\" where docvalue='" + ocm.io.getDefaultKeyValue() + "'");
				if (db.next()) flowID_forActionList = db.rs("id");
			}

            if (verEngine >= 2) {
				XmlNodeList nlist2 = oXML.selectNodes("./History",n);
				foreach (XmlNode n2 in nlist2) {
					esql = "select u.name from \"_en_userandgroup\" u, \"_en_wk_logdelegation\" l where l.logid='" + oXML.getAttr("logid", n2) + "' and l.fromid=u.objid";
					db.Execute(esql);
					ctmp = null;
					while (db.next()) if (ctmp == null) ctmp = db.rs("name"); else ctmp = ctmp + "," + db.rs("name");
					if (ctmp!=null) oXML.setAttr("primaryusers",ctmp,n2);
				}
			}

			// Buttons are skipped when insertState set wklogid to "false", meaning the user has no
			// open entry to act on.
			if (!oXML.getAttr("wklogid",n).Equals("false")) {
				if (verEngine >= 1)		esql = "Select ac.id, ac.name, ac.acl, ac.touser, pr.tp, pr.acl as pracl, pr.pickuser, ac.\"sequence\", ac.actid from \"_en_wk_action\" ac, \"_en_wk_process\" pr where ac.wkid='" + wkid + "' and ac.fromid='" + pid + "' and ac.wkid=pr.wkid and pr.id=ac.toid order by ac.sort, ac.\"sequence\"";
				else esql = "Select id, name, acl, '' as touser, '' as tp, '' as pracl, '' as pickuser, \"sequence\", '' as actid from \"_en_wk_action\" where wkid='" + wkid + "' and fromid='" + pid + "' order by sort, \"sequence\"";
                db.Execute(esql);
                while (db.next()) {
                    ntmp = db.rs("id"); 
					arr_slot.Add(ntmp);
					nameList.Add(ntmp,db.rs("name"));
					aclList.Add(ntmp,db.rs("acl"));
					ctmp = db.rs("pickuser");
					pickuserList.Add(ntmp,ctmp);
					sequenceList.Add(ntmp,db.rs("sequence"));
					actidList.Add(ntmp,db.rs("actid"));
					esql = db.rs("tp");
					// For pickuser Y or M into an ordinary, start or end process, the pick list is
					// the action's touser or else the target process ACL; other actions get no
					// pick list.
					if (ctmp.Equals("Y") || ctmp.Equals("M")) {
						if (esql.Equals("") || esql.Equals("start") || esql.Equals("end")) {
							esql = db.rs("touser");
							if (esql.Equals("")) esql = db.rs("pracl");
							btnList.Add(ntmp,esql);
							continue;
						}
					}
					btnList.Add(ntmp,"");
                }
                for (int i=0;i<arr_slot.Count;i++) {
                    string s = (string)arr_slot[i];
					string pick_user = "";
					if (checkACL(flowID_forActionList,(string)aclList[s])) {
                        tn = oXML.addElem("Btn",n);
                        oXML.setAttr("cp",(string)nameList[s]);
						oXML.setAttr("actid",(string)actidList[s]);
						// sequence -1 and -2 pass the pick flags Y and N to the workflowSubmit
						// script.
						if (verEngine >= 1 && sequenceList[s].Equals("-1")) pick_user = "Y";
						else if (verEngine >= 1 && sequenceList[s].Equals("-2")) pick_user = "N";
                        oXML.setAttr("id","$WFACTBTN." + s);
                        // Single quotes in the name are escaped for the JavaScript string.
                        oXML.setAttr("href",@"javascript:workflowSubmit('" + s + "','" + pick_user + "','" + ocm.replaceAll((string)nameList[s],"'",@"\'") + @"')");
                        if (verEngine >= 1 && flowID_forActionList!=null && !((string)btnList[s]).Equals("")) {
							// $WFACTMSG is cleared so only a message set while resolving this pick
							// list is shown.
							ocm.setargv("$WFACTMSG", null);
                            arrtmp = processACL((string)btnList[s],flowID_forActionList,null);
                            // A pick list appears for more than one candidate, or for one when
                            // WFManualPickUserForSingleList is "true"; recipients are listed by
                            // pickorder and then name.
                            if (arrtmp!=null) if (arrtmp.Count>1 || ocm.Application("WFManualPickUserForSingleList").Equals("true")) {
                                XmlNode n2 = oXML.addElem("ActionTarget",n);
								oXML.setAttr("actid", s);
								oXML.setAttr("pickuser", (string)pickuserList[s]);
								if (!ocm.argv("$WFACTMSG").Equals("")) oXML.setAttr("msg", ocm.getErrorMessage(ocm.argv("$WFACTMSG")));
								esql = null;
								foreach (string tmp1 in arrtmp)
									if (esql==null)
										esql = "'" + tmp1 + "'";
									else
										esql = esql + ",'" + tmp1 + "'";
								if (esql != null) {
									db.Execute("select \"uid\", fullname, pickorder, loginid from " + userprofile + " where \"uid\" in (" + esql + ") order by pickorder, fullname");
									while (db.next()) {
										oXML.addElem("Recipient",n2);
										oXML.setAttr("uid", db.rs("uid"));
										oXML.setAttr("fullname", db.rs("fullname"));
										oXML.setAttr("pickorder", db.rs("pickorder"));
										oXML.setAttr("loginid", db.rs("loginid"));
									}
								}
                            }
                        }
                    }
                }
            }
			if (verEngine >= 3 && !wkid.Equals("")) {
				db.Execute("select m.uploadgif from \"_en_wk_master\" m where m.id='" + wkid + "'");
				if (db.next() && !db.rs("uploadgif").Equals(""))
					oXML.setAttr("diagimg",db.rs("uploadgif"),n);
			}

        }
		
        /// <summary>
        /// Finds the open entry the current user may act on for this document and writes it onto
        /// the Workflow node, creating the node if needed, along with the UI captions. When found,
        /// wklogid, state, process, flow, action and mode are set and _wklogID is published.
        /// Otherwise wklogid is "false" and state lists every open process, or only an end process,
        /// or is empty for a flow with no open entries; a new document can still be tied to a
        /// diagram through _WfAppID.
        /// </summary>
        public void insertState() {
			string pid;
            bool ok = false;
            string diagid = "";
			string classid = null;
            XmlNode n1;
			if ((n = oXML.selectNode("//Workflow")) == null) {
				n1 = oXML.selectNode("//Form");
				n = oXML.addElem("Workflow");
			}
            
            oXML.setAttr("cpPendingProcess", "Pending Process", n);
            oXML.setAttr("cpHistoryComment", "History / Comment", n);
            oXML.setAttr("cpEnterComment", "Please enter comment", n);
            oXML.setAttr("cpConfirm", "Confirm", n);
            oXML.setAttr("cpCancel", "Cancel", n);
            oXML.setAttr("cpChooseUser", "To ", n);
            oXML.setAttr("cpOnDateTime", "on", n);
            oXML.setAttr("cpDelegatedTo", "delegated to", n);
            oXML.setAttr("cpDiagramLink", "Workflow Diagram", n);
            oXML.setAttr("cpActionChosen", "Selected workflow action : ", n);
            oXML.setAttr("translate", "state|cpPendingProcess|cpHistoryComment|cpEnterComment|cpConfirm|cpCancel|cpChooseUser|cpOnDateTime|cpDelegatedTo|cpDiagramLink|cpActionChosen", n);
			
			string dockeyvalue = ocm.io.getDefaultKeyValue();
			string remAct = null;
			string g;

			if (!dockeyvalue.Equals("")) {
				// Both _wklogID and _wkaction present means a specific entry is being acted on, so
				// it is selected by id without requiring a pending row for this user.
				bool bylogid = !ocm.argv("_wklogID").Equals("") && !ocm.argv("_wkaction").Equals("");
				g = "select f.id as flowid, pr.action, pr.name, m.xmlfile, l.id, l.processid, l.class ";
				if (verEngine >= 1) g += ", l.tostatus, pr.\"mode\" "; else g+=", '' as tostatus, '' as \"mode\" ";
				g = g + "from \"_en_wk_flow\" f join \"_en_wk_master\" m on m.id = f.wkid join \"_en_wk_log\" l on l.flowid = f.id ";
				if (!bylogid) g = g + "join \"_en_wk_logpending\" p on p.logid=l.id ";
				g = g + "join \"_en_wk_process\" pr on pr.id=l.processid and pr.wkid = f.wkid where f.docvalue='" + dockeyvalue + "' and l.actionby is null ";
				if (bylogid) {
					db.Execute(g + " and l.id = '" + ocm.EscapeSQL(ocm.argv("_wklogID")) + "'");
				}
				else {
					// Otherwise the earliest created open entry pending for any of the user's
					// groups (or SPECIALDUMMYUSER) is chosen.
					db.Execute(g + " and p.id in (" + ocm.Session("GUIDList") + (actAsDummyUser?",'" + SPECIALDUMMYUSER + "'":"") + ") order by createdate");
				}
				if (db.next()) {
					ok = true;
				}
                else if (ocm.Application("WFAnybodyStart").Equals("true")) {
					// Failing that, WFAnybodyStart "true" lets anyone take the start entry on path
					// 1.
					db.Execute(g + " and pr.tp='start' and l.path=1");
					if (db.next()) ok = true;
                }

                if (ok) {
                    pid = db.rs("id");
					classid = db.rs("class");
		            ocm.setargv("_wklogID",pid);
		            oXML.setAttr("wklogid",pid,n);
		            oXML.setAttr("state",db.rs("name"));
		            oXML.setAttr("processid",db.rs("processid"));
		            oXML.setAttr("flowid",db.rs("flowid"));
		            remAct = db.rs("action");
		            oXML.setAttr("action",remAct);
		            diagid = db.rs("xmlfile");
		            oXML.setAttr("tostatus",db.rs("tostatus"));
		            oXML.setAttr("mode",db.rs("mode"));
		            oXML.setAttr("modelist", "|" + db.rs("mode") + "|");
		            ocm.setargv("$WFMODE", db.rs("mode"));
		            // With WFUseProcessAction "1", a plain open or edit request takes on the
		            // process's own action.
		            if (ocm.Application("WFUseProcessAction").Equals("1") && !remAct.Equals("")) if (ocm.argv("_Action").Equals("_OPEN") || ocm.argv("_Action").Equals("_EDIT")) ocm.setargv("_Action", remAct); 
                }
                else {
					g = "select pr.name, m.xmlfile, pr.tp, f.id as flowid, l.class";
					if (verEngine >= 1) g += ",pr.\"mode\" "; else g+=",'' as \"mode\" ";
					g = g + " from \"_en_wk_flow\" f join \"_en_wk_master\" m on m.id = f.wkid join \"_en_wk_log\" l on l.flowid = f.id join \"_en_wk_process\" pr on pr.id=l.processid and pr.wkid = f.wkid where l.actionby is null and f.docvalue='" + dockeyvalue + "'";
					db.Execute(g);
					string state = null, smo = "", curflowid=null;
					while (db.next()) {
						if (state==null) {
							ok = true;
							state = db.rs("name");
							diagid = db.rs("xmlfile");
							curflowid=db.rs("flowid");
							classid=db.rs("class");
						}
						else state = state + "," + db.rs("name");
						if (!db.rs("mode").Equals("")) smo = smo + "|" + db.rs("mode") + "|";
                        // An end process replaces the listed states and stops the scan.
                        if (db.rs("tp").Equals("end")) {
                            state = db.rs("name");
                            smo = "|" + db.rs("mode") + "|";
                            break;
                        }
                    }
					if (state != null) {
						oXML.setAttr("wklogid","false",n);
						oXML.setAttr("state",state);
						oXML.setAttr("modelist",smo);
						oXML.setAttr("flowid",curflowid);
					}
                }
                if (!ok) {
                    g = "select m.xmlfile, f.id as flowid from \"_en_wk_flow\" f join \"_en_wk_master\" m on m.id = f.wkid where f.docvalue='" + dockeyvalue + "'";
                    db.Execute(g);
                    if (db.next()) {
						diagid = db.rs("xmlfile");
                        oXML.setAttr("flowid",db.rs("flowid"),n);
                        oXML.setAttr("wklogid","false",n);
                        oXML.setAttr("state","",n);
                        ok = true;
                    }
                }
            }

			if (!ok && verEngine >= 1 && !ocm.argv("_WfAppID").Equals("")) {
				g = "select dg.xmlfile from \"_en_wk_diagram\" dg, \"_en_wk_application\" ap where dg.diagid = ap.diagid and ap.wfappid = '" + 
					ocm.EscapeSQL(ocm.argv("_WfAppID")) + "'";
				db.Execute(g);
				if (db.next()) {
					diagid = db.rs("xmlfile");
					ok = true;
				}
			}
			
            if (ok) {
				ocm.setargv("$WFDIAGXML",diagid);
                g = oXML.getAttr("id",n);
                if (g.Equals("") || !g.Equals(diagid)) oXML.setAttr("id",diagid,n);
				// The form is switched only when the entry's class differs from the current _enid
				// and the node is not fixform: that form's XML is loaded from the session and the
				// Workflow node copied into it, replacing an existing one.
				if (classid != null && classid.Length > 0 && !oXML.getAttr("fixform",n).Equals("true") && ocm.isArgv("_enid") && ocm.argv("_enid").Length > 0 && !ocm.argv("_enid").Equals(classid)) {
					controller.lookupApplication(ocm,classid);
					xmldom tmpxmldom = new xmldom();
					tmpxmldom.loadXML("<ROOT/>");
					XmlNode frm = tmpxmldom.appendNode(n,tmpxmldom.RootNode());
					oXML.loadFile(ocm.Session("objxml"));
					XmlNode srnode = oXML.selectNode("/Content/Form/Workflow");
					if (srnode == null) {
						srnode = oXML.selectNode("/Content/Form");
						if (srnode != null) oXML.appendNode(frm,srnode);
					}
					else oXML.replaceNode(frm,srnode);
					ocm.setargv("_enid",classid);
				}
            }
        }

        /// <summary>
        /// Entry point after insertState: when the document has a workflow, a submitted _wkaction
        /// runs nextProcess and returns 1, setting _URL from redir and param unless _URL is already
        /// set; otherwise the flow is started if needed and the buttons built, returning 0.
        /// _wkaction and _WfAppID are cleared afterwards so a later call does not reuse them.
        /// </summary>
        public int dispatch() {
            int ret = 0;
            string wkaction;
            string remKeyValue;
            remKeyValue = ocm.io.getDefaultKeyValue();
            n = oXML.selectNode("//Workflow");
			string f;
            if ((workflowid = getWorkflowID(oXML.getAttr("id"), remKeyValue))!="") {
                // The ref attribute is resolved to the description and escaped once here for all
                // later SQL.
                if (n!=null) wkdescription = ocm.EscapeSQL(ocm.io.parseReference(oXML.getAttr("ref")));
                if ((wkaction = ocm.argv("_wkaction"))!="") {
                    nextProcess(workflowid,wkaction);
                    ret = 1;
					f = oXML.getAttr("redir", n);
					if (f.Length > 0 && ocm.argv("_URL").Length == 0) ocm.setargv("_URL", f + oXML.getAttr("param", n));
                }
                else {
                    remKeyValue = initProcess(n,workflowid);
                    genAction(n,workflowid,remKeyValue);
                }
                ocm.setargv("_wkaction","");
				ocm.setargv("_WfAppID",null);
            }
			return ret;
        }
		
		/// <summary>
		/// Calls a method on a diagram's custom class: func "ns.Rules.check" means class ns.Rules,
		/// method check and assembly ns.dll in entreeBIN, while a func without a dot uses the
		/// master's class column. The object gets createBO(ocm) and setdbWF(db) and runs on the
		/// application connection, restored in finally.
		/// </summary>
		object executeFuncInDiagClass(string wkid, string func, string pid, object[] prms) {
			ocm.setargv("$WFDIAGID",wkid);
			
			int i = func.LastIndexOf(".");
			string custclass,custdll="";
			
			if (i>0) {
				custclass = func.Substring(0,i);
				func = func.Substring(i+1);
			}
			else custclass=db.getValue("class","\"_en_wk_master\" where id='" + wkid + "'");
			
			i = custclass.LastIndexOf(".");
			if (i>0) custdll = custclass.Substring(0,i);			
            Type t;
            System.Reflection.Assembly a = System.Reflection.Assembly.LoadFrom(ocm.Application("entreeBIN") + custdll + ".dll");
            t = a.GetType(custclass);
            object o = Activator.CreateInstance(t);
			try {
				ocm.io.db = dbApp;
				t.InvokeMember("createBO",System.Reflection.BindingFlags.InvokeMethod,null,o,new object[] {ocm});
				t.InvokeMember("setdbWF",System.Reflection.BindingFlags.InvokeMethod,null,o,new object[] {db});
				return t.InvokeMember(func,System.Reflection.BindingFlags.InvokeMethod,null,o,prms);
			} finally {
				ocm.io.db = db;
			}
		}
		
		/// <summary>
		/// The custom calculateDueDate gets the process id and the negative due hour and must
		/// return an int hour count.
		/// </summary>
		int executeCalcDueDate(string wkid, string pid, int duehour) {
			return (int)executeFuncInDiagClass(wkid,"calculateDueDate",pid,new object[] {pid,duehour});
		}
		
		public string executeProcess(string wkid,string func,string pid) {
			return (string)executeFuncInDiagClass(wkid,func,pid,null);
		}
		
		/// <summary>
		/// A session value is saved only if it exists, so the restore sets back just what was
		/// saved.
		/// </summary>
		void backupSessionToHT(Hashtable ht, string key) {
			if (ht!=null && ocm.isSession(key)) ht[key] = ocm.Session(key);
		}
		
		/// <summary>
		/// Prepares a run without a page: docvalue must hold a dot after its first character, the
		/// prefix being the key name. It backs up argv, optionally impersonates uid in the session,
		/// sets _AppID, _enid and _KEY.&lt;keyname&gt;, and swaps a minimal Content/Form XML into
		/// ocm, ocm.io and this class. Returns the original XML, or null when there is no such dot
		/// or classid is empty; on failure everything is restored and the exception rethrown.
		/// </summary>
		xmldom prepareArgvXml(Hashtable htSess, xmldom wfdom, string classid, string docvalue, string appid, string uid) {
			xmldom orgdom = null;
			try {
				int j = docvalue.IndexOf(".");
				if (j > 0 && !classid.Equals("")) {
					string k,keyname;
					keyname = docvalue.Substring(0,j);
					
					ocm.backupArgv();
					if (uid!=null) {
						string usertab = ocm.getUserProfileView();
						k = "";
						db.Execute("select fullname from " + usertab + " where \"uid\"='" + ocm.EscapeSQL(uid) + "'");
						if (db.next()) k = db.rs("fullname"); 
						db.rsClose();
						backupSessionToHT(htSess, "UID");
						backupSessionToHT(htSess, "FullName");
						backupSessionToHT(htSess, "GUIDList");
						ocm.setargv("_UID", uid);
						ocm.setSession("UID", uid);
						ocm.setSession("FullName", k);
						ocm.setSession("GUIDList", ocm.GetUGIDList(uid));
					}
					k = "_KEY." + keyname;
					if (appid!=null && appid.Length > 0) ocm.setargv("_AppID", appid);
					ocm.setargv("_enid", classid);
					ocm.setargv(k, docvalue);
					
					orgdom = ocm.xml;
					// The scratch document has one Table, aliased to the key name, and an empty
					// Workflow node for insertState and dispatch to fill.
					wfdom.loadXML("<Content><Form><Database><Table/></Database><Workflow/></Form></Content>");
					ocm.xml = wfdom;
					ocm.io.oXML = wfdom;
					oXML = wfdom;
					wfdom.selectNode("//Table");
					wfdom.setAttr("alias",keyname);
				}
			}
			catch(Exception e) {
				ocm.restoreArgv();
				if (orgdom != null) {
					ocm.xml = orgdom;
					ocm.io.oXML = orgdom;
					oXML = orgdom;
				}
				// Session values saved before the failure are set back and the table emptied, as
				// restoreArgvXml does.
				foreach (string key in htSess.Keys) ocm.setSession(key, htSess[key]);
				htSess.Clear();
				orgdom = null;
				throw e;
			}
			return orgdom;
		}
		
		/// <summary>
		/// Undoes prepareArgvXml: argv, the XML document when one was swapped, and the saved
		/// session values.
		/// </summary>
		void restoreArgvXml(Hashtable htSess, xmldom orgdom) {
			ocm.restoreArgv();
			if (orgdom != null) {
				ocm.xml = orgdom;
				ocm.io.oXML = orgdom;
				oXML = orgdom;
			}
			foreach (string key in htSess.Keys) ocm.setSession(key, htSess[key]);
			htSess.Clear();
			orgdom = null;
		}
			
		public string startWorkflow(string classid, string docvalue, string xmldiag, string desc) {
			return startWorkflow(classid,docvalue,xmldiag,desc,ocm.argv("_AppID"),null);
		}
		
		/// <summary>
		/// Starts a flow for a document without a page: an existing flow is archived with its
		/// history kept, a scratch page is prepared, the Workflow node is pointed at diagram
		/// xmldiag with description desc, and dispatch starts the flow. Returns the new flow id, or
		/// an empty string when the page could not be prepared.
		/// </summary>
		public string startWorkflow(string classid, string docvalue, string xmldiag, string desc, string appid, string startbyuid) {
			Hashtable ht = new Hashtable();
			xmldom orgdom = null;
			xmldom wfdom = new xmldom();
			string s = "";
			string oldv = "";
			try {
				oldv = deleteWorkflow(classid,docvalue,true);
				orgdom = prepareArgvXml(ht, wfdom, classid, docvalue, appid, startbyuid);
				if (orgdom != null) {
					ocm.setargv("_wkaction","");
					wfdom.selectNode("//Workflow");
					wfdom.setAttr("id",xmldiag);
					wfdom.setAttr("ref","%1%|#wkdesc");
					ocm.setargv("wkdesc", desc);
					// Flows started here write their first entry on path 2.
					wfStartPath = 2;
					dispatch();
					s = ocm.argv("$WFFLOWID");
				}
			} finally {
				restoreArgvXml(ht, orgdom);
			}
			return s;
		}
		
		/// <summary>
		/// Returns the flow id for a class and document, matching the document value in its sortKey
		/// form with quotes replaced, or an empty string.
		/// </summary>
		string getFlowIdByClassDocValue(string classid, string docvalue) {
			return db.getValue("id","\"_en_wk_flow\" where class='" + ocm.EscapeSQL(classid) + "' and docvalue='" + ocm.io.sortKey(docvalue.Replace("'", "\\''")) + "'");
		}
		
		/// <summary>
		/// Lists the actions uid could take: insertState and dispatch build the buttons on a
		/// scratch page as that user, and each Btn with an actid is copied into actions as actid to
		/// caption. Returns the wklogid attribute ("false" when the user has no open entry), or
		/// null when the document has no flow.
		/// </summary>
		public string getWorkflowCurrentActionList(string classid, string docvalue, string uid, Hashtable actions) {
			string ret = null;
			string flowid = getFlowIdByClassDocValue(classid,docvalue);
			if (!flowid.Equals("")) {
				Hashtable ht = new Hashtable();
				xmldom orgdom = null;
				xmldom wfdom = new xmldom();
				try {
					orgdom = prepareArgvXml(ht, wfdom, classid, docvalue, null, uid);
					ocm.setargv("_wkaction","");
					insertState();
					dispatch();
					XmlNode n1;
					if ((n1 = wfdom.selectNode("//Workflow")) != null) {
						ret = wfdom.getAttr("wklogid",n1);
						XmlNodeList nl;
						if ((nl = wfdom.selectNodes("//Workflow/Btn")) != null) {
							string s;
							foreach (XmlNode n in nl) {
								s = wfdom.getAttr("actid",n);
								if (s.Length > 0) actions[s] = wfdom.getAttr("cp",n);
							}
						}
					}
				} finally {
					restoreArgvXml(ht, orgdom);
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Takes an action for uid without a page: the user is impersonated and may also match
		/// SPECIALDUMMYUSER, insertState selects the open entry, and the action is looked up by
		/// actid in the flow's diagram. Exactly one match is required before dispatch runs it.
		/// Returns the flow id, or null when no action or several match.
		/// </summary>
		public string takeWorkflowAction(string classid, string docvalue, string uid, string actid, string desc) {
			string ret = getFlowIdByClassDocValue(classid,docvalue);
			if (!ret.Equals("")) {
				Hashtable ht = new Hashtable();
				xmldom orgdom = null;
				xmldom wfdom = new xmldom();
				try {
					actAsDummyUser = true;
					orgdom = prepareArgvXml(ht, wfdom, classid, docvalue, null, uid);
					ocm.setargv("_wkaction","");
					insertState();
					wfdom.selectNode("//Workflow");
					wfdom.setAttr("ref","%1%|#wkdesc");
					ocm.setargv("wkdesc", desc);
					db.Execute("select ac.id from \"_en_wk_flow\" f, \"_en_wk_action\" ac where f.id='" + ret + "' and f.wkid=ac.wkid and ac.actid='" + ocm.EscapeSQL(actid) + "'");
					if (db.next()) {
						string s = db.rs("id");
						if (db.next()) ret = null; //something wrong, more than one action get selected, so treat as failed
						else {
							ocm.setargv("_wkaction",s);
							dispatch();
						}
					}
					else ret = null;
				} finally {
					restoreArgvXml(ht, orgdom);
					// The flag is reset in finally, so later calls on this instance match only the
					// session user.
					actAsDummyUser = false;
				}
			}
			return ret;
		}
		
		public string terminateWorkflow(string classid, string docvalue) {
			return terminateWorkflow(classid,docvalue,false); 
		}

		public void terminateWorkflow(string flowid) {
			terminateWorkflow(flowid,false); 
		}

		/// <summary>
		/// Finds the flow by class and document and terminates it; returns its id or an empty
		/// string.
		/// </summary>
		public string terminateWorkflow(string classid, string docvalue, bool jumptoend) {
			string flowid="";
			db.Execute("select id from \"_en_wk_flow\" where class='" + ocm.EscapeSQL(classid) + "' and docvalue='" + ocm.io.sortKey(docvalue.Replace("'", "\\''")) + "'");
			if (db.next()) flowid = db.rs("id");
			if (!flowid.Equals("")) terminateWorkflow(flowid,jumptoend);
			db.rsClose();
			return flowid; 
		}
		
		/// <summary>
		/// Ends a running flow, one whose status is empty. Open to-do items are gathered newest
		/// first; every open entry loses its pending rows and is closed as TERMINATE by the current
		/// user, and at level 1 the flow gets status T, or E with jumptoend, and its to-do, BU and
		/// stored parameters are removed. With jumptoend the newest to-do is first moved to a fixed
		/// recipient under a new id, and an open end-process entry is added with that id.
		/// </summary>
		public void terminateWorkflow(string flowid, bool jumptoend) {
			string lastobjid = null, lasttouid = null;
			string guid = null;
			string timestamp = ocm.timeStamp();
			ArrayList objidList = new ArrayList();
			
			db.Execute("select status from \"_en_wk_flow\" where id='" + ocm.EscapeSQL(flowid) + "'");
			if (db.next()) {
				if (!db.rs("status").Equals("")) return;
			} else {
				return;
			}
			db.Execute("select objid,touid from \"_en_mc_todo\" where objid in (select todoid from \"_en_wk_log\" where actionby is null and flowid='" + flowid + "') order by recv_date desc");
			while (db.next()) {
				if (jumptoend && lastobjid == null) {
					lastobjid = db.rs("objid");
					lasttouid = db.rs("touid");
				}
				objidList.Add(db.rs("objid"));
			}
			if (lastobjid != null) {
				guid = ocm.CreateGUID(false);
				// The to-do lives on under a fresh objid, so the removal loop below, which uses
				// the old ids, leaves it in place.
				db.ExecuteUpdate("update \"_en_mc_todo\" set touid='ABCDEFGHIJKLMNOPQRSTUVWXYZ012345',fromuid='" + ocm.EscapeSQL(ocm.Session("UID")) + "',sent_date=" + timestamp + ",recv_date=" + timestamp + ",objid='" + guid + "' where objid='" + lastobjid + "' and touid='" + lasttouid + "'");
			}
			db.ExecuteUpdate("delete from \"_en_wk_logpending\" where logid in (select id from \"_en_wk_log\" where flowid = '" + flowid + "' and actionby is null)");
			db.ExecuteUpdate("update \"_en_wk_log\" set actionby='" + ocm.Session("UID") +"', actionbyname='" + ocm.EscapeSQL(ocm.Session("FullName")) + "', actionname='TERMINATE', actiondate=" + timestamp + ", todoid=NULL, msgboxid=NULL where flowid = '" + flowid + "' and actionby is null");
			if (verEngine >= 1) {
				string tstr = jumptoend?"E":"T";
				db.ExecuteUpdate("update \"_en_wk_flow\" set endby='" + ocm.Session("UID") + "',enddt=" + timestamp + ",status='" + tstr + "' where id='" + flowid + "'");
				if (objidList!=null && objidList.Count > 0) for (int i=0;i<objidList.Count;i++) {
					db.ExecuteUpdate("delete from \"_en_wk_logbuparam\" where busetid='" + ocm.EscapeSQL((string)objidList[i]) + "'");
					ocm.removeToDo((string)objidList[i], null, true);
					ocm.removeBU((string)objidList[i], null, true);
				}
			}
			if (jumptoend) {
				db.Execute("select pr.id,pr.wkid,pr.action,wf.class,wf.dockey,wf.docvalue,wf.path from \"_en_wk_process\" pr, \"_en_wk_flow\" wf where tp='end' and pr.wkid=wf.wkid and wf.id='" + flowid + "'");
				if (db.next()) {
					string wkid, pid, classid, dockey, docvalue, logid, action;
					int path;
					wkid = db.rs("wkid");
					pid = db.rs("id");
					classid = db.rs("class");
					dockey = db.rs("dockey");
					docvalue = db.rs("docvalue");
					logid = ocm.CreateGUID(false);
					action = db.rs("action");
					path = ocm.toInt(db.rs("path"));
					// The end entry is written at the flow's stored path and linked to the moved
					// to-do through guid.
					insertProcess(wkid, pid, classid, dockey, ocm.EscapeSQL(docvalue), flowid, logid, action, path, null, null, null, null, guid, null, DateTime.Now, null, "", null, null);
				}
			}
		}

        public string deleteWorkflow(string classid, string docvalue) {
			return deleteWorkflow(classid,docvalue,false);
		}
		
		/// <summary>
		/// Removes a document's flow. With keeplog the flow is archived by wrapping its docvalue in
		/// '#' and only its open entries are deleted, so history stays visible; without it, earlier
		/// archived flows of the document go too, with all their log rows. Either way the to-do, BU
		/// and stored parameters of the open entries are removed. Returns the id of the current
		/// flow, or an empty string.
		/// </summary>
		public string deleteWorkflow(string classid, string docvalue, bool keeplog) {
            ArrayList objidList = new ArrayList(), flowidList = new ArrayList();
            string flowRemoveID="";
			string oldflowid = "";
			string docvaluesort = ocm.io.sortKey(docvalue.Replace("'", "\\''"));

			db.Execute("select id from \"_en_wk_flow\" where class='" + ocm.EscapeSQL(classid) + "' and docvalue='" + docvaluesort + "'");
			if (db.next()) oldflowid = db.rs("id");
			
			
			if (!oldflowid.Equals("")) {
				flowRemoveID = oldflowid;
				flowidList.Add(oldflowid);
				
				if (!keeplog) {
					// Archived flows are found by the '#'-wrapped docvalue that keeplog mode
					// writes.
					db.Execute("select id from \"_en_wk_flow\" where class='" + ocm.EscapeSQL(classid) + "' and docvalue='#" + docvaluesort + "#'");
					while(db.next()) flowidList.Add(db.rs("id"));
				}
				
				for (int i=0;i<flowidList.Count;i++) {
					oldflowid = (string)flowidList[i];
					if (verEngine >= 1) {
						db.Execute("select todoid from \"_en_wk_log\" where actionby is null and flowid='" + oldflowid + "'");
						while (db.next()) objidList.Add(db.rs("todoid"));
					}
					db.ExecuteUpdate("delete from \"_en_wk_logpending\" where logid in (select id from \"_en_wk_log\" where actionby is null and flowid='" + oldflowid + "')");
					if (keeplog) {
						db.ExecuteUpdate("update \"_en_wk_flow\" set docvalue='#" + docvaluesort + "#' where id='" + oldflowid + "'");
						db.ExecuteUpdate("delete from \"_en_wk_log\" where flowid='" + oldflowid + "' and actionby is null");
					}
					else {
						db.ExecuteUpdate("delete from \"_en_wk_log\" where flowid='" + oldflowid + "'");
						db.ExecuteUpdate("delete from \"_en_wk_flow\" where id='" + oldflowid + "'");
					}
				}
				if (objidList!=null && objidList.Count > 0) for (int i=0;i<objidList.Count;i++) {
					db.ExecuteUpdate("delete from \"_en_wk_logbuparam\" where busetid='" + ocm.EscapeSQL((string)objidList[i]) + "'");
					ocm.removeToDo((string)objidList[i], null, true);
					ocm.removeBU((string)objidList[i], null, true);
                }
			}
			return flowRemoveID;
		}

		/// <summary>
		/// Returns a SQL date literal for ts plus duehour working hours, or "NULL" for none.
		/// Negative hours ask the diagram's calculateDueDate for a count. Days are counted from
		/// ts's date: holidays at the start are skipped, each full 24 hours moves to the next
		/// non-holiday, and the rest is added to ts with its time kept. Example: 10:00 on a working
		/// day followed by two holidays, with 30 hours, gives 16:00 three days later.
		/// </summary>
		string calcDueDate(DateTime ts, string duehour, string cldrname, string wkid, string pid) {
			int duevalue,i;
			DateTime remdate;
			string tmp = "NULL";

			if (duehour!=null && !duehour.Equals("")) {
				duevalue = ocm.toInt(duehour);
				if (duevalue < 0)
					duevalue = executeCalcDueDate(wkid,pid,duevalue);
				if (duevalue > 0) {
					// The for loop has an empty body; it only steps past leading holidays, with i
					// counting days.
					for (i=0,remdate=ts.Date;ocm.isHoliday(remdate,cldrname);i++,remdate = remdate.AddDays(1));
					while (duevalue >= 24) {
						duevalue -= 24;
						do {
							remdate = remdate.AddDays(1);
							i++;
						} while (ocm.isHoliday(remdate,cldrname));
					}
					remdate = ts.AddDays(i);
					remdate = remdate.AddHours(duevalue);
					tmp = ocm.saveDateTime(remdate);
				}
			}
			return tmp;
		}
		
		/// <summary>
		/// Stores notification settings under busetid so reprocessDelegation and reprocessStandby
		/// can resend them later to new recipients; skipped for a null id or below level 1.
		/// </summary>
		void logBuParam(string busetid, bool needBU, bool needTODO, bool needNOTI, string msgid, string msgparam, string url0, string url1) {
			if (busetid == null || verEngine < 1) return;
			string tmp;
			tmp = "insert into \"_en_wk_logbuparam\" (busetid, sendbu, sendtodo, sendnoti, fromuid, msgid, msgparam, url0, url1) values ('" + ocm.EscapeSQL(busetid) + "','" + (needBU?"Y":"N") + "','" + (needTODO?"Y":"N") + 
						"','" + (needNOTI?"Y":"N") + "','" + ocm.EscapeSQL(ocm.Session("UID")) + "'" + 
						"," + ocm.SqlValue(msgid,false) + "," + ocm.SqlValue(msgparam,true) + "," + ocm.SqlValue(url0,true) + "," + ocm.SqlValue(url1,true) + ")";
			db.ExecuteUpdate(tmp);
		}
		
		//todoid is for checking bu param table, in case sp's calling it outside of nextprocess
		int reprocessDelegation(bool bInternalTran, string logID, string todoid, string msgboxid) {
			string[] sendMessage = null;
			ArrayList lUid = new ArrayList();
			ArrayList lDlgt = new ArrayList();
			string tmp;
			bool needBU, needTODO, needNOTI;
			string fromuid, msgid, msgparam, url0, url1;

			db.Execute("select id from \"_en_wk_logpending\" where tp='P' and logid = '" + ocm.EscapeSQL(logID) + "'");
			while (db.next()) lUid.Add(db.rs("id"));
			if (lUid.Count > 0) {
				processDelegation(lUid, lDlgt);
				if (lDlgt.Count > 0) {
					db.rsClose();
					if (bInternalTran) db.beginTran();
					try {
						foreach (string s in lDlgt) {
							tmp = db.getValue("fullname", "\"_en_user\" where \"uid\" = '" + s + "'");
							insertPending(logID, s, tmp, "D");
						}
						if (todoid!=null) {
							db.Execute("select * from \"_en_wk_logbuparam\" where busetid='" + ocm.EscapeSQL(todoid) + "'");
							if (db.next()) {
								fromuid = db.rs("fromuid");
								needBU = db.rs("sendbu").Equals("Y");
								needTODO = db.rs("sendtodo").Equals("Y");
								needNOTI = db.rs("sendnoti").Equals("Y");
								if (db.rsIsNull("msgid")) { msgid=null; sendMessage = new string[1] {null}; } else {
									msgid = db.rs("msgid");
									sendMessage = msgid.Split('|');
								}
								if (db.rsIsNull("msgparam")) msgparam=null; else msgparam = db.rs("msgparam");
								if (db.rsIsNull("url0")) url0=null; else url0 = db.rs("url0");
								if (db.rsIsNull("url1")) url1=null; else url1 = db.rs("url1");
				
								ocm.sendNotification(sendMessage[0],msgparam,null,url0,url1,fromuid,ocm.Application("SystemEmailAddress"),lDlgt,needBU,needTODO,needNOTI,null,todoid,dbApp,msgparam,wfToDoSystemId,null);
							}
						}
						if (bInternalTran) db.commitTran();
					} catch (Exception e) {if (bInternalTran) db.rollbackTran(); throw e;}
				}
			}
			return lDlgt.Count;
		}
		
		/// <summary>
		/// Batch pass for delegations that began after work was assigned. Diagram-specific
		/// delegations come first, then generic ones for diagrams where the same user has no
		/// specific delegation; only entries where the delegator is a pending primary and no
		/// delegate row exists yet are touched. Two extra connections hold the nested result sets
		/// while reprocessDelegation uses db. Returns 0 below level 1, otherwise 1.
		/// </summary>
		public int reprocessAllDelegation(bool bInternalTran) {
			string sql,timestamp,tmp,todoid,msgboxid;
			DB db1 = null, db2 = null;
			if (verEngine < 1) return 0;
			try {
				db1 = new DB(ocm);
				db2 = new DB(ocm);
				timestamp = ocm.timeStamp();
				sql = "select diagid, fromuid from \"_en_wk_delegation\" where status='A' and tp='WF' and startdt <= " + timestamp + " and enddt >= " + timestamp + " and (diagid is not null and diagid <> '')";
				db1.Execute(sql);
				while (db1.next()) {
					// $WFDIAGSET makes processDelegation prefer this diagram's delegations.
					ocm.setargv("$WFDIAGSET",db1.rs("diagid"));
					sql = "select lg.id, lg.todoid, lg.msgboxid from \"_en_wk_master\" mst, \"_en_wk_flow\" flw, \"_en_wk_log\" lg, \"_en_wk_logpending\" pd";
					sql += " where mst.diagid = '" + ocm.EscapeSQL(db1.rs("diagid")) + "'";
					sql += " and mst.id = flw.wkid and lg.flowid = flw.id and lg.id = pd.logid";
					sql += " and pd.tp = 'P' and pd.id = '" + ocm.EscapeSQL(db1.rs("fromuid")) + "'";
					sql += " and not exists(select 1 from \"_en_wk_logpending\" dlg where dlg.tp = 'D' and dlg.logid = pd.logid)";
					db2.Execute(sql);
					while (db2.next()) {
						tmp = db2.rs("id");
						if (db2.rsIsNull("todoid")) todoid=null; else todoid = db2.rs("todoid");
						if (db2.rsIsNull("msgboxid")) msgboxid=null; else msgboxid = db2.rs("msgboxid");
						reprocessDelegation(bInternalTran, tmp, todoid, msgboxid);
					}
				}
				// Cleared so the generic pass uses only delegations with no diagram.
				ocm.setargv("$WFDIAGSET","");
				sql = "select fromuid from \"_en_wk_delegation\" where status='A' and tp='WF' and startdt <= " + timestamp + " and enddt >= " + timestamp + " and (diagid is null or diagid = '')";
				db1.Execute(sql);
				while (db1.next()) {
					sql = "select lg.id, lg.todoid, lg.msgboxid from \"_en_wk_master\" mst, \"_en_wk_flow\" flw, \"_en_wk_log\" lg, \"_en_wk_logpending\" pd";
					sql += " where (mst.diagid is null or mst.diagid not in (select diagid from \"_en_wk_delegation\" where status='A' and tp='WF' and fromuid='" + ocm.EscapeSQL(db1.rs("fromuid")) + "' and startdt <= " + timestamp + " and enddt >= " + timestamp + " and diagid is not null))";
					sql += " and mst.id = flw.wkid and lg.flowid = flw.id and lg.id = pd.logid";
					sql += " and pd.tp = 'P' and pd.id = '" + ocm.EscapeSQL(db1.rs("fromuid")) + "'";
					sql += " and not exists(select 1 from \"_en_wk_logpending\" dlg where dlg.tp = 'D' and dlg.logid = pd.logid)";
					db2.Execute(sql);
					while (db2.next()) {
						tmp = db2.rs("id");
						if (db2.rsIsNull("todoid")) todoid=null; else todoid = db2.rs("todoid");
						if (db2.rsIsNull("msgboxid")) msgboxid=null; else msgboxid = db2.rs("msgboxid");
						reprocessDelegation(bInternalTran, tmp, todoid, msgboxid);
					}
				}
			} finally {
				if (db1 != null) db1.close();
				if (db2 != null) db2.close();
			}
			return 1;
		}
		
		/// <summary>
		/// Adds standby users as backup (B) rows to an overdue entry, skipping any already pending
		/// there, and resends its stored notification: notify-only targets without a to-do, to-do
		/// targets with one. With only notify targets a B row with an empty id is still written, so
		/// the batch query's no-B-row test leaves the entry out next time. Returns the number of
		/// to-do targets.
		/// </summary>
		int reprocessStandby(bool bInternalTran, string logID, string todoid, Hashtable fromtomap, ArrayList notifylist, ArrayList todolist) {
			string[] sendMessage = null;
			try {
				db.rsClose();
				if (bInternalTran) db.beginTran();
				for (int i=todolist.Count-1;i>=0;i--) {
					db.Execute("select id from \"_en_wk_logpending\" where logid = '" + ocm.EscapeSQL(logID) + "' and id='" + ocm.EscapeSQL((string)todolist[i]) + "'");
					if (db.next()) todolist.RemoveAt(i);
				}
				for (int i=todolist.Count-1;i>=0;i--) {
					string touid = (string)todolist[i];
					string name = db.getValue("fullname", "\"_en_user\" where \"uid\" = '" + touid + "'");
					insertPending(logID, touid, name, "B");
				}
				if (todolist.Count <= 0 && notifylist.Count > 0) insertPending(logID, "", "", "B");
				
				if (todoid!=null) if (notifylist.Count > 0 || todolist.Count > 0) {
					db.Execute("select * from \"_en_wk_logbuparam\" where busetid='" + ocm.EscapeSQL(todoid) + "'");
					if (db.next()) {
						string fromuid = db.rs("fromuid");
						bool needBU = db.rs("sendbu").Equals("Y");
						bool needTODO = db.rs("sendtodo").Equals("Y");
						bool needNOTI = db.rs("sendnoti").Equals("Y");
						string msgid;
						string msgparam;
						string url0;
						string url1;
						if (db.rsIsNull("msgid")) { msgid=null; sendMessage = new string[1] {null}; } else {
							msgid = db.rs("msgid");
							sendMessage = msgid.Split('|');
						}
						if (db.rsIsNull("msgparam")) msgparam=null; else msgparam = db.rs("msgparam");
						if (db.rsIsNull("url0")) url0=null; else url0 = db.rs("url0");
						if (db.rsIsNull("url1")) url1=null; else url1 = db.rs("url1");
		
						if (notifylist.Count > 0)
							ocm.sendNotification(sendMessage[0],msgparam,null,url0,url1,fromuid,ocm.Application("SystemEmailAddress"),notifylist,needBU,false,needNOTI,null,todoid,dbApp,msgparam,wfToDoSystemId,null);
						if (todolist.Count > 0)
							ocm.sendNotification(sendMessage[0],msgparam,null,url0,url1,fromuid,ocm.Application("SystemEmailAddress"),todolist,needBU,needTODO,needNOTI,null,todoid,dbApp,msgparam,wfToDoSystemId,null);
					}
				}
				if (bInternalTran) db.commitTran();
			} catch (Exception e) {if (bInternalTran) db.rollbackTran(); throw e;}
			return todolist.Count;
		}
		
		/// <summary>
		/// Batch pass for open entries past their due date that have no backup row yet. For each,
		/// the pending primaries' active standby users are collected, diagram-specific mappings
		/// first and generic ones only for primaries without them; a negative priority makes a
		/// standby user a to-do target, any other priority notify-only. Example: priority "-1" goes
		/// to the to-do list and "2" to the notify list. The lists go to reprocessStandby.
		/// </summary>
		public int reprocessAllStandby(bool bInternalTran) {
			string sql,timestamp;
			DB db1 = null, db2 = null;
			ArrayList todolist = new ArrayList(), notifylist = new ArrayList();
			Hashtable fromtomap = new Hashtable(), htmp = null;
			if (verEngine < 1) return 0;
			try {
				db1 = new DB(ocm);
				db2 = new DB(ocm);
				timestamp = ocm.timeStamp();
				sql = "select lg.id, lg.flowid, lg.todoid, mt.diagid, mt.xmlfile from \"_en_wk_log\" lg, \"_en_wk_flow\" wf, \"_en_wk_master\" mt where lg.actionby is null and lg.duedt < " + timestamp + " and lg.flowid=wf.id and wf.wkid=mt.id and not exists (select 1 from \"_en_wk_logpending\" dlg where dlg.tp='B' and dlg.logid = lg.id)";
				db1.Execute(sql);
				while (db1.next()) {
					string diagid = db1.rs("diagid");
					string logID = db1.rs("id");
					string todoid = null;
					if (!db1.rsIsNull("todoid")) todoid = db1.rs("todoid");
					ocm.setargv("$WFDIAGSET",diagid);
					todolist.Clear();
					notifylist.Clear();
					fromtomap.Clear();
					string lastfromuid=null, fromuid=null, touid, priority;
					Hashtable targetList = null;
					string fromuidlist = null;
	
					if (diagid.Length > 0) {
						sql = "select sb.fromuid, sb.touid, sb.priority from \"_en_wk_logpending\" lp, \"_en_wk_standby\" sb where lp.tp='P' and lp.logid='" + logID + "' and lp.id = sb.fromuid and (sb.diagid='" + diagid + "') and sb.status='A' order by sb.fromuid, sb.priority";
						db2.Execute(sql);
						while (db2.next()) {
							fromuid = db2.rs("fromuid");
							// Rows are ordered by fromuid, so a new map starts when it changes;
							// fromuidlist keeps these primaries out of the generic pass.
							if (!fromuid.Equals(lastfromuid)) {
								htmp = new Hashtable();
								fromtomap.Add(fromuid,htmp);
								lastfromuid = fromuid;
								if (fromuidlist==null)
									fromuidlist = "'" + fromuid + "'";
								else
									fromuidlist = fromuidlist + ",'" + fromuid + "'";
							}
							priority = db2.rs("priority");
							touid = db2.rs("touid");
							int ip = ocm.toInt(priority);
							if (ip < 0) {
								if (!todolist.Contains(touid)) todolist.Add(touid);
							}
							else {
								if (!notifylist.Contains(touid)) notifylist.Add(touid);
							}
							htmp.Add(touid,priority);
						}
					}
				
					sql = "select sb.fromuid, sb.touid, sb.priority from \"_en_wk_logpending\" lp, \"_en_wk_standby\" sb where lp.tp='P' and lp.logid='" + logID + "' and lp.id = sb.fromuid and " + sqlIsEmptyString("sb.diagid") + " and sb.status='A' ";
					if (fromuidlist!=null) sql = sql + " and sb.fromuid not in (" + fromuidlist + ") ";
					sql = sql + " order by sb.fromuid, sb.priority";
					targetList = null;
					lastfromuid = null;
					db2.Execute(sql);
					while (db2.next()) {
						fromuid = db2.rs("fromuid");
						if (!fromuid.Equals(lastfromuid)) {
							targetList = new Hashtable();
							fromtomap.Add(fromuid,targetList);
							lastfromuid = fromuid;
						}
						priority = db2.rs("priority");
						touid = db2.rs("touid");
						int ip = ocm.toInt(priority);
						if (ip < 0) {
							if (!todolist.Contains(touid)) todolist.Add(touid);
						}
						else {
							if (!notifylist.Contains(touid)) notifylist.Add(touid);
						}
						targetList.Add(touid,priority);
					}
					db2.rsClose();
					
					reprocessStandby(bInternalTran, logID, todoid, fromtomap, notifylist, todolist);
				}
				db1.rsClose();
			} finally {
				if (db1 != null) db1.close();
				if (db2 != null) db2.close();
			}
			return 1;
		}

		/// <summary>
		/// Oracle stores empty strings as NULL, so there only IS NULL is tested.
		/// </summary>
		string sqlIsEmptyString(string id) {
			if (ocm.Application("dbtype").Equals("ORACLE")) return " " + id + " is NULL ";
			else return " (" + id + "='' or " + id + " is NULL) ";
		}
    }
}
