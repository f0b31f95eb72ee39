/*
 * Moves form data between request arguments (ocm.argv), the XML form document (oXML) and the
 * database (db), and builds the SQL that does it. Reading runs through readForm or refreshForm:
 * processReadForm builds each Database/Table key from its PK nodes and fills Field value/prevalue
 * attributes, readView queries every View and writes Data/Row elements, and addArgv copies
 * underscore arguments into a Hidden element. Saving runs through SaveUpdateForm, which picks
 * update or insert per table and accumulates column lists in sfield/sValue, "?" parameters in
 * dbUpdateValue and audit entries in log, which insertLog flushes. Record keys travel between
 * requests as "alias.col=value and ..." strings held in arguments named "_KEY.<alias>". View
 * building shares string state (skey, stable, scondition, sfield, spattern, sfield_ext,
 * sVwPattern, sVwToken) that readView resets per view and processConstructView consumes.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Xml;
using com.entree.utility;
using System.Text;

namespace com.entree.kernel
{
	/// <summary>
	/// io is composed of all input output subroutines.
	/// </summary>
	public class io
	{
		/// <summary>
		/// Shared request context: supplies arguments, session values, application settings and the
		/// form document that oXML starts from.
		/// </summary>
		internal common	ocm;
		public xmldom	oXML;
		/// <summary>
		/// Starts null and must be assigned by the caller before any method here that executes SQL.
		/// </summary>
		public DB		db = null;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="ocm"> an instance of common </param>
		public io( common ocm ) 
		{
			this.ocm = ocm;
			oXML = ocm.xml;
			// When the application setting QuoteSqlNumber is "true", numeric values are written
			// quoted like strings in generated SQL, keys and link patterns; otherwise they stay
			// bare.
			bQuotedNum = ocm.Application( "QuoteSqlNumber" ).Equals( "true") ;
		}

		// destructor
		~io( )
		{
			ocm  = null;
			oXML = null;
		}

		/// <summary>
		/// Fallback page size, used by displayPage when the view's nrow attribute, the user's
		/// stored size and the DefaultViewNrow setting are all empty.
		/// </summary>
		internal const	string	DefaultNrow	="10";

		internal const	string	NC		=	"N";
		/// <summary>
		/// N-prefixed opening quote of a Unicode string literal; trimQuote, addQuote and checkQuote
		/// also use it to recognise already-quoted values.
		/// </summary>
		internal const	string	NCD		=	"N'";
		/// <summary>
		/// Separator between two N-quoted values inside a VALUES list: it closes one literal and
		/// opens the next, e.g. "a" + NCODE + "b" gives a',N'b.
		/// </summary>
		internal const	string	NCODE	=	"',N'";
		internal const	string	sept	=	"','";

		/// <summary>
		/// Equality template for link keys; each {$} is later replaced by a value from the current
		/// result row in processConstructView, e.g. "df.id" + EqKEY gives df.id='{$}'.
		/// </summary>
		const string EqKEY = "='{$}'";
		internal string cachedockey = "";
		/// <summary>
		/// The current view's SQL/Select text, a comma list of key columns; displayPage first
		/// selects only these to count and page rows.
		/// </summary>
		internal string	skey =	"";
		internal string	sfield =	"";
		internal string	sValue =	"";
		internal string	stable =	"";
		/// <summary>
		/// Where-clause text of the current view (or the current table key in processReadForm) that
		/// later steps extend with " and ..." terms.
		/// </summary>
		internal string	scondition="";
		/// <summary>
		/// Pipe-separated display template for one view row: data entries with {$} placeholders,
		/// and link entries starting with L, C, A, X or W followed by the column names that fill
		/// their placeholders.
		/// </summary>
		internal string	spattern =	"";
		/// <summary>
		/// Pipe-separated extra columns that links and trees need; mergeFields adds them to the
		/// select list without duplicates.
		/// </summary>
		internal string	sfield_ext = "";
		internal string	stop = "";
		internal string	sdistinct = "";
		internal string	sViewXML = "";
		internal string	sOrder = "";
		internal string	sGroup = "";
		/// <summary>
		/// sVwPattern holds the key condition template of the link being built and sVwToken the
		/// column names whose row values fill its {$} placeholders; both are reset for every header
		/// column.
		/// </summary>
		internal string	sVwPattern = "";
		internal string	sVwToken = "";
		/// <summary>
		/// topRows comes from the SQL element's top attribute, with Int32.MaxValue meaning no
		/// limit; hasMoreRows becomes 1 when rows past that limit were seen and -1 when displayPage
		/// returned an unpaged result.
		/// </summary>
		internal int	topRows = 0;
		internal int	hasMoreRows = 0;
		/// <summary>
		/// XPath for every field that carries an id: SelectBox tab pages plus form Fields that are
		/// not hidden.
		/// </summary>
		internal string	ALLFIELDS ="//TabPage[@style='SelectBox']  | //Form//Field[not(@hi='true')]";
		/// <summary>
		/// Attachment keys collected while generating a table's values; cleared after each table is
		/// saved.
		/// </summary>
		ArrayList		attach =  new ArrayList();
		int				cntSqlParam= 0;
		/// <summary>
		/// Pending rich-text saves, each "rt_&lt;fieldid&gt;|&lt;key&gt;", written by setRichText
		/// after the table's SQL has run.
		/// </summary>
		ArrayList		richtext = new ArrayList();
		/// <summary>
		/// Per-view user page sizes from _en_viewnrow, keyed by view name; null when
		/// MaxUserViewNrow is not positive or loading fails.
		/// </summary>
		Hashtable		htUserNrow = null;
		bool			bQuotedNum = false;
		/// <summary>
		/// True when the current view reads from an XML file (SQL element with an xml attribute);
		/// displayPage then takes its xmlDB branch.
		/// </summary>
		bool			isViewXML = false;

		/// <summary>
		/// Start (inclusive) and end (exclusive) of the date window the calendar grid shows;
		/// readCalendar clips each row's span to it.
		/// </summary>
		DateTime		calDispStDt;
		DateTime		calDispEdDt;
		DateTime		calToday;
		/// <summary>
		/// Supplies lunar day text for calendar cells; created only when the view's stp is "lunar"
		/// or the _lunar argument is "true".
		/// </summary>
		ClsChinaDay		cDate;

		/// <summary>
		/// Four parallel lists: index i describes one file copy from OldFldr[i]+OldName[i] to
		/// NewFldr[i]+NewName[i]; prepareCopyOneSetAttachments fills them and commitAttachmentFiles
		/// performs and clears them.
		/// </summary>
		ArrayList		pendingAttOldName = null;
		ArrayList		pendingAttOldFldr = null;
		ArrayList		pendingAttNewName = null;
		ArrayList		pendingAttNewFldr = null;

		/// <summary>
		/// XPath selecting the stored fields of one table alias: its SelectBox tab pages and its
		/// form Fields that are neither hidden nor marked nodb.
		/// </summary>
		private string FIELDS( string alias )
		{
			return "//TabPage[@style='SelectBox' and @alias='"+ alias + "']  | //Form//Field[ not(@hi='true') and not(@nodb='true') and @alias='"+ alias + "']";
		}

		/// <summary>
		/// Same selection with extra predicate text placed inside the Field predicate, so cond must
		/// begin with " and ".
		/// </summary>
		private string FIELDS( string alias, string cond )
		{
			return "//TabPage[@style='SelectBox' and @alias='" + alias + "']  | //Form//Field[ not(@hi='true') and not(@nodb='true') and @alias='" + alias + "' " + cond + "]";
		}

		/// <summary>
		/// Builds an equality term after stripping existing quoting, e.g. setValue("df.id", "N'7'")
		/// gives df.id='7'.
		/// </summary>
		private string setValue( string para, string var ) { 
			return para + "='" + trimQuote( var ) + "'";
		}

		/// <summary>
		/// Wraps text as N'...' without escaping, so callers pass values through EscapeSQL first
		/// where they may hold quotes.
		/// </summary>
		private string setQuote( string s ) { return  NCD + s + "'"; }

		/// <summary>
		/// Stores value1 in argument alias.k and merges k='value1' into "_KEY.alias": the first
		/// term named k or ending in ".k" is replaced, otherwise the term is appended. For key
		/// "df.id='1' and df.ver='2'", k "ver" and value "3", the second term matches by suffix and
		/// the result is "df.id='1' and ver='3'".
		/// </summary>
		public virtual void updateKey( string alias, string k, string value1 ) {
			ocm.setargv( alias+"."+k, value1);
			string	table_key = ocm.argv( "_KEY."+alias );

			if ( table_key.Equals( "") ) table_key = setValue(k, value1);
			else {
				string[]	k1 = ocm.Split( table_key, " and " );
				bool	ff=false;
				for ( int i = 0; i < k1.Length; i++ )
					if ( keyName( k1[i] ).Equals( k ) || keyName( k1[i] ).EndsWith( "." + k ) ) {
						k1[i] = setValue(k, value1);
						ff = true;
						// Forces the loop to end after the first match so only one term is
						// replaced.
						i = k1.Length;
					}

				if ( ff ) {
					table_key = "";
					for ( int i = 0; i < k1.Length; i++ )
						table_key = table_key + " and "+k1[i];
					// Every term was prefixed with " and ", so dropping the first five characters
					// leaves a clean condition.
					table_key = table_key.Substring( 5 );
				}
				else table_key = table_key + " and " + setValue(k, value1);
			}

			ocm.setargv( "_KEY."+alias, table_key);
		}
		/// <summary>
		/// Copies the saved "_default"+name argument back into name; for _AppID only when the saved
		/// copy exists, so a missing default doesn't blank the application id.
		/// </summary>
		private void restoreDefault( string	s ) 
		{
			string	s1 = "_default"+s;
			if ( !s.Equals( "_AppID") || ocm.isArgv( s1 ) ) ocm.setargv( s, ocm.argv( s1 ));
		}
		/// <summary>
		/// Interprets the _URL argument. When it is empty, the saved defaults are restored only if
		/// $default is "true" and the page is neither a popup nor a content frame (or a saved
		/// default enid exists), returning true; otherwise false. A URL without "?" such as
		/// "doc1|action=edit&amp;reset=df&amp;x=1" sets _enid to doc1, _Action to EDIT, clears the
		/// df key and sets argument x to 1, then returns true. A URL containing "?" is left alone
		/// and returns false.
		/// </summary>
		public virtual bool processURL( ) 		 
		{
			bool b = true;
			char[] cs = new char[]{'&'};
			string url = ocm.argv("_URL");
			if (string.Equals(url, ""))
			{
				if (ocm.argv("$default").ToLower() == "true" &&
					(!ocm.argv("_PopUP").Equals("1") && !ocm.argv("_CtFrm").Equals("1") || ocm.isArgv("_default_enid")))
				{
					restoreDefault( "_enid" );
					restoreDefault( "_window" );
					restoreDefault( "_URL" );
					restoreDefault( "_Action" );
					restoreDefault( "_AppID" );
					ocm.setargv( "$default","" );
					ocm.setargv( "_wkaction","" );
					return true;
				}
				return false;
			}

			int idx = url.IndexOf( "?" );

			// process ( ? )
			if ( idx < 0 ) {
				// Opening is the default action unless an action=... part overrides it below.
				ocm.setargv( "_Action","_OPEN" );
				if ( (idx = url.IndexOf( "|" )) >= 0) {
					ocm.setargv( "_enid",url.Substring( 0, idx ).Trim() );
					// actions
					String xs = url.Substring( idx+1 );
					foreach ( string as2 in xs.Split( cs ) ) {
						string[] as3;
						as3 = as2.Split( new char[] { '=' } );
						as3[0] = as3[0].ToLower().Trim();
						if  (as3.Length > 1 ) as3[1] = as3[1].Trim();
						if (as3[0] == "action") ocm.setargv( "_Action", as3[1].ToUpper()  );
						else if (as3[0] == "reset" ) { if (as3.Length>1) resetKey(as3[1]); else resetKey(); b = false; }
						else if (as3.Length > 1)
							ocm.setargv(as3[0],as3[1]);
					}

					// A substring test: actions other than _OPEN/_EDIT (and fragments of them such
					// as EDIT) clear every key so the next document starts without a stale record
					// key.
					if ( b  && "_EDIT, _OPEN".IndexOf( ocm.argv("_Action") ) < 0  ) resetKey();
				}
				else
					ocm.setargv( "_enid",url );

				// Clearing _URL and $default makes the URL act only once.
				ocm.setargv( "_URL","" );
				ocm.setargv( "$default","" );
				return true;
			}
			else	return false;
		}

		public void resetKey() { resetKey(""); }
		
		/// <summary>
		/// Blanks every argument whose name starts with "_KEY" or, when an alias is given, with
		/// "_KEY.&lt;alias&gt;". Matching names are collected first and changed afterwards so the
		/// argument collection is not modified while it is being enumerated.
		/// </summary>
		public void resetKey( string key ) {
			int len = 4;
			if ( !key.Equals( "") ) {
				key="_KEY."+key.Trim();
				len = key.Length;
			}
			else
				key="_KEY";

			System.Collections.ArrayList v = new System.Collections.ArrayList();
			foreach ( String argv in ocm.getArgv() ) {
				if ( argv.Length >= len && string.Equals( argv.Substring(0, len), key) )
					v.Add( argv );
			}

			foreach ( object o in v ) 
				ocm.setargv( o.ToString(), "" );
			v.Clear();
		}

		/// <summary>
		/// Returns { SQL text, raw value }. Element 0 is the literal to store or null, which means
		/// leave the column out; element 1 is set only for quoted string input and holds the
		/// unescaped text used for change detection and logging. The auto attribute decides the
		/// source: password is digested, id gets a new GUID on create, uid/gid/loginid come from
		/// session or arguments, createby/createuid only on create, date always and create on
		/// insert take the current time, and create-type fields on update return null so they are
		/// never overwritten.
		/// </summary>
		private string[] getFieldValue(XmlNode f,String id,bool create,Hashtable fd,string name)
		{
			string[] sarray = { "", null };
			string s;
			string auto = oXML.getAttr("auto",f).ToLower();

			// Non-short-circuit & on two bools gives the same result as && here.
			if (auto.Equals("password")) 
				s = setQuote(genValueDigest( ocm.argv(id),oXML.getAttr("digest",f) ) );
			else if (create & auto.Equals("id"))  
				s = setQuote( ocm.CreateGUID() );
			else if ( auto.Equals("uid"))	
				s = setQuote( ocm.EscapeSQL(ocm.Session("UID")) );
			else if ( auto.Equals("gid"))	
				s = setQuote( ocm.EscapeSQL(ocm.argv("_GID")) );
			else if ( auto.Equals("loginid"))	
				s = setQuote( ocm.EscapeSQL(ocm.Session("LoginID")) );
			else if ( create && auto.Equals("createby") )
				s = setQuote( ocm.EscapeSQL(ocm.Session("LoginID")) );
			else if ( create && auto.Equals("createuid") )
				s = setQuote( ocm.EscapeSQL(ocm.Session("UID")) );
			else if ( auto.Equals("date") || (create && auto.Equals("create")) ) 
				s = ocm.saveDateTime( DateTime.Now );
			else if ( auto.Equals("create") || auto.Equals("createby") || auto.Equals("createuid"))
				s = null;
			else {
				// No auto rule applied, so the posted argument supplies the value.
				s = ocm.argv(id);
				if (oXML.getAttr("tp", f).Equals("CheckBtn"))
				{
					XmlNode SubList = oXML.selectNode("SubList", f);
					if (SubList != null)
					{
						// A CheckBtn's posted list is comma separated; when its SubList declares a
						// Sept the commas are converted to it before storing.
						string Sept = oXML.getAttr("Sept",SubList);
						if (Sept.Equals(""))
							s = setQuote(s);
						else
							s = setQuote(s.Replace(",", Sept));
					}
				}
				else if (bQuotedNum || !db.isNumericType((string)fd[name.ToUpper()])) {
					sarray[1] = s;
					s = setQuote( ocm.EscapeSQL(s) );
				}
			}

			sarray[0] = s;
			return sarray;			
		}

		/// <summary>
		/// Inserts a tcdocument row linking record value1 and table stb_name to the current _AppID,
		/// taking form, application, subject and description from the form's Database/TcDocument
		/// configuration.
		/// </summary>
		private void saveTcdocument( String value1, String stb_name )
		{
			String s = "insert into tcdocument ( \"objid\", \"pobjid\",\"objname\", \"pobjtabname\",\"subject\", \"description\","
				+ "\"createdate\", \"createby\",\"category\", \"numAttach\", \"totalAttach\",\"formID\", \"objstatus\", \"isPublic\", \"objstate\") value1s ('"
				+ value1 + sept + ocm.argv("_AppID");

			// The selected node becomes oXML's current node, so the following getAttr calls
			// without a node read the TcDocument element.
			oXML.selectNode("//Form/Database/TcDocument");
			s = s + NCODE + oXML.getAttr("form") + NCODE + oXML.getAttr("application") + NCODE + getFields("TcDocument/Subject","fd"," ") + 
				NCODE + getFields("TcDocument/Description","fd"," ") +
				"', getdate(),'" + ocm.Session("UID") + "','', null, null,'" + stb_name +  "','A',1,'D')";

			db.Execute( s );
		}

		/// <summary>
		/// Joins the argument values named by the fd attribute of every node at path, separated by
		/// sept.
		/// </summary>
		private String getFields( String path,String attr,String sept )
		{
			string	s="";
			foreach (XmlNode n in oXML.selectNodes(path)) s = s + sept + ocm.argv(oXML.getAttr("fd",n));
			
			return	s.Substring(sept.Length);
		}

		/// <summary>
		/// Removes at most one leading and one trailing double quote: "\"abc\"" gives abc, "\"abc"
		/// gives abc, and "\"\"" gives an empty string.
		/// </summary>
		public string trimDoubleQuote( String value1 )
		{
			if ( value1.Equals( "" ) || value1.Equals( "\"\"" ) )	return ""; else
			{
				int len = value1.Length - 1;
				if ( len >= 0 ) {
					if ( value1[0] == '"' ) {
						value1 = value1.Substring(1);
						len--;
					}
					if ( len >= 0 && value1[len] == '"' ) value1 = value1.Substring(0, len);
				}
			
				return value1;
			}
		}

		/// <summary>
		/// Strips SQL quoting: N'abc' and 'abc' give abc, while abc is returned unchanged. Values
		/// of two characters or fewer that start with a quote, such as '', become empty. The N'
		/// check is case-sensitive.
		/// </summary>
		public string trimQuote( String value1 )
		{
			if ( value1.Equals("")	) return "";
			else if ( value1.Length <= 2 )	return value1.Substring(0,1).Equals("'")?"":value1;
					 
			int		istart, iend = value1.Length;
			istart = iend>2 & value1.Substring(0, 2).Equals(NCD) ? 2:value1.Substring(0,1).Equals( "'" ) ? 1:0;
			if ( istart >0 && value1.Substring(iend-1).Equals("'" ) ) iend --;

			return value1.Substring(istart,iend-istart);
		}

		/// <summary>
		/// Makes sure the value starts with ' or N' (N matched in either case) and ends with ': abc
		/// gives 'abc', an empty value gives '', and N'x' is unchanged.
		/// </summary>
		public string checkQuote( string val ) {
			if ( val.Equals( "" ) ) return "''";
			string v = val.ToUpper();
			if ( !(v.IndexOf( NCD ) == 0 ) && !(val.IndexOf( "'" ) == 0) ) val = "'" + val;
			if ( val[val.Length-1] != '\'' ) val = val + "'";
			return val;
		}

		/// <summary>
		/// The result depends only on sUp, true when the update attribute is exactly "true".
		/// </summary>
		private bool isUpdate( String sUp, bool	update )
		{
			if ( !sUp.Equals("") && sUp.Equals( "true") )	return true;
			else	return false;
		}

		/// <summary>
		/// Generates the column list and values for one table from its fields. A field is written
		/// only when its new value differs from the "$PRE."+id value the form was rendered with, or
		/// when its update attribute is "true"; PK columns are skipped here and handled by genKey.
		/// Results go into sfield/sValue and, for long text, into dbUpdateValue, with per-field
		/// audit entries when AuditLogLevel is at least 2.
		/// </summary>
		private void genFieldValue( XmlNode t, XmlNodeList fl, String alias, bool update )
		{
			string[]	v;
			string 		k,idt,p,f,k1=null;
			string		tp;
			Hashtable	fd = new Hashtable();
			// Loads column types of the table so getFieldValue can tell numeric columns from text.
			db.getColumnDataType( oXML.getAttr( "name", t ),fd );
			bool		islongtxt = false;

			sfield ="";
			sValue ="";
			// Parameter numbering restarts for each table.
			cntSqlParam = 1;
			bool bLogDtl = ocm.toInt(ocm.Application("AuditLogLevel")) >= 2 ;
			foreach (XmlNode f1 in fl )  {
				idt = oXML.getAttr( "id",f1 ).Trim();
				tp = oXML.getAttr( "tp" ).ToLower();

				// Field ids are "alias.column", so skipping alias plus the dot gives the column,
				// e.g. "df.title" with alias "df" gives "title".
				v = getFieldValue(f1,idt,!update, fd, idt.Substring( alias.Length+1 ));
				k = v[0];
				// k1 is the value compared with the previous one: the raw input for quoted
				// strings, otherwise the SQL text without quotes, or null when the column is
				// skipped.
				if ( v[1] == null ) k1 = k == null ? null : trimQuote( k ); else k1 = v[1];
				p = ocm.argv( "$PRE." + idt );
				// For an insert of an untouched empty text field, k is N'' and k1 is "", equal to
				// the empty previous value, so the column is left out unless update="true".
				if ( k != null && ( isUpdate( oXML.getAttr("update",f1).ToLower(),update) || !k1.Equals( p ) ) == true )
				{
					f = idt.Substring( alias.Length+1 );
					f = handleDbReservedWord( f );
					k = checkFormat( k,f1 );
					if ( oXML.selectNode("PK[@id='true' and @name='"+f+"']",t) == null ) 
					{
						// Values without an auto rule and without a date format go as "?"
						// parameters through dbUpdateValue instead of inline literals.
						islongtxt = k!=null && oXML.getAttr("auto",f1)=="" && ocm.getExtDateTime(oXML.getAttr("format",f1))=="" ;
						if ( update ) {
							updateAppend( f, k ,islongtxt);
							if (bLogDtl) log.add( f, oXML.getAttr("cp",f1), setQuote( ocm.EscapeSQL(p) ), setQuote( ocm.EscapeSQL(k1) ));
						}
						else insertAppend( f, k,oXML.getAttr("cp",f1),islongtxt,bLogDtl);
					}
				}

				// Attachment.
				if ( k != null 
					&& isAttachment(tp) 
					&& !isnullKey( k ) )
					attach.Add( k );
				else if ( k!= null && tp.Equals( "html" ))
					richtext.Add( "rt_"+ idt + "|" + k );
			}
		}

		/// <summary>
		/// Substring test against "attachment imageref", so the two type names and fragments of
		/// them such as "image" count as attachments; an empty type does not.
		/// </summary>
		bool isAttachment( String tp ) { return tp != "" && "attachment imageref".IndexOf(tp) >= 0 ; }

		/// <summary>
		/// True for a key that is non-empty and holds no empty literal '', e.g. "df.id=''" gives
		/// false.
		/// </summary>
		private bool isNotNullKey( String key ) {
			return ( !key.Equals("" ) & key.IndexOf( "''" ) < 0 );
		}

		public bool isnullKey( String key ) { return key.Equals( "" ) || key.IndexOf("''") >=0 ; }

		/// <summary>
		/// Positional ODBC placeholder; values are supplied in dbUpdateValue order.
		/// </summary>
		private string getNextSqlParamName() { return "?"; }

		private void insertAppend( String name, String var ) { insertAppend(name,var,"",false,true);}
		
		/// <summary>
		/// Appends one column to the insert lists. Long text adds "?" and pushes the unquoted value
		/// (or null) to dbUpdateValue; other values are inlined, with null written as NULL. The
		/// audit entry records an empty previous value.
		/// </summary>
		private void insertAppend( String name, String var,string cp,bool isLongText,bool bLogDtl ) 
		{
			sfield =sfield+","+name;
			if ( isLongText ) {
				sValue = sValue+ "," + getNextSqlParamName();
				if ( var==null ) dbUpdateValue.Add(null);
				else dbUpdateValue.Add(trimQuote(var));
			}else{
				if (var==null) var = "NULL";
				sValue = sValue+","+var;
			}
			if (bLogDtl) log.add( name, cp, "", var);
		}

		/// <summary>
		/// Update counterpart: appends "name=?" with a parameter, or "name=&lt;literal&gt;", with
		/// null written as NULL.
		/// </summary>
		private void updateAppend( String name, String var,bool isLongText ) {

			if (isLongText)
			{
				sfield = sfield+","+name+"="+getNextSqlParamName();
				if ( var==null ) dbUpdateValue.Add(null);
				else dbUpdateValue.Add(trimQuote(var));
			}else{
				if (var==null) var = "NULL";
				sfield = sfield+","+name+"="+var;
			}
		}

		/// <summary>
		/// Returns the column part of a condition term, e.g. "df.id = '7'" gives df.id; text
		/// without "=" is returned whole.
		/// </summary>
		private string keyName( string key ) {
			int i = key.IndexOf("=");
			if ( i >= 0 )	return key.Substring(0, i).Trim();
			return key;
		}

		/// <summary>
		/// Merges condition terms into argument key_name: terms from stb_key replace old terms of
		/// the same column, new ones are added, and untouched old terms follow. With old "a=1 and
		/// b=2" and added "b=3 and c=4", the result is "b=3 and c=4 and a=1".
		/// </summary>
		private void updateKey(string key_name, String stb_key ) {
			string key = ocm.argv( key_name ).Trim();
			String[] old =ocm.Split( key, " and " );
			String[] added =ocm.Split( stb_key, " and " );
			string update="";

			ArrayList	l = new ArrayList();
			foreach (string w in old)
				if (!w.Equals(""))
					l.Add(w);

			foreach (string o1 in added) {
				bool	append = true;
				for (int i=0;i < l.Count; i++)
					if ( keyName(o1).Equals( keyName((String)l[i])) )  {
						l.Remove(l[i]);
						update = update + " and "+ o1;
						append = false;
						break;	}
				if (append) update = update + " and " + o1;
			}

			foreach (object o2 in l)
				update = update + " and "+ o2;

			// Empty stays empty; otherwise the leading " and " is dropped.
			ocm.setargv( key_name, update == "" ? "" : update.Substring(5) );
		}

		/// <summary>
		/// Generate the Key.  Junk the primary key
		/// </summary>
		private void genKey(XmlNode t, String key_name, String alias, String table )
		{
			String  auto, value1,key, f,fkalias;
			if ( !sfield.Equals("") ) {
				String  condition="";
				foreach (XmlNode pk in oXML.selectNodes("./PK",t))  {
					f = oXML.getAttr("name", pk);
					auto = oXML.getAttr("id",pk).ToLower();
					bool	unique = oXML.getAttr("unique",pk).ToLower()=="true" && auto != "true";
					// generate key
					if (auto.Equals("auto")) { 
						value1 = ocm.CreateGUID();
						insertAppend( f, setQuote( value1 ));
						ocm.setargv( alias + "." + f, value1 );
						updateKey( key_name, setValue( alias+"."+f, value1));				
					}// process identity ( Primary Key )
					else if (auto.Equals("true"))  {
						value1 = "";
						if ( ocm.Application( "dbtype").Equals("ORACLE"))
							insertAppend(f, "SEQ_"+db.unquote(f)+".NEXTVAL" );
					}
					// process (Foreign key)
					else {
						fkalias = oXML.getAttr( "fkalias" );
						key = oXML.getAttr("fk",pk);
						if (!key.Equals("")) {
							// Returns the literal after "=" in the parent table's key, e.g. '42',
							// ready to insert.
							value1 = extractDockey("_KEY." + fkalias, fkalias+"."+key);
							ocm.setargv( alias + "." + f, value1 );
							insertAppend(f, value1 );
						}
						else {
							String value = oXML.getAttr("value", pk);
							if (value != "")
							{
								value1 = getValue(value);
								// getValue returns '' for unresolved values; such a column is left
								// out so the database default applies.
								if (value1 != "''")
								{
									ocm.setargv(alias + "." + f,value1);
									insertAppend(f, value1);
								}
							}
							else
								value1 = ocm.argv( alias + "." + f );
						}
					}

					if (unique)
						condition = condition + " and " + setValue(f,value1);
				}
				// check unique key in table
				if (condition != "")
				{
					// Any row already holding these unique values stops the save with an
					// exception.
					db.Execute("select * from " + table + " where " + condition.Substring(5));
					if (db.next())
						throw new Exception("en_uniquekey|"+condition.Substring(5));
				}

			}

		}

		/// <summary>
		/// After an insert, records the final key values in key_name: identity PKs are read back
		/// through db.getIdentity (quoted when QuoteSqlNumber is on) and other non-auto PKs from
		/// their arguments. Auto GUID keys were already recorded by genKey.
		/// </summary>
		private void updateFKey( XmlNode t, String key_name, String alias )
		{
			String f, p="";
			foreach ( XmlNode pk in oXML.selectNodes("PK",t) )
			{
				f = alias + "." + oXML.getAttr("name", pk);
				string auto = oXML.getAttr("id", pk).ToLower();
				if (auto != "auto") 
				{
					if (auto == "true")
					{
						string psk = oXML.getAttr("name", pk);
						psk = db.getIdentity( psk );
						if (bQuotedNum)			p = f+"='"+psk+"'";
						else	p = f+"=" + psk;
						ocm.setargv( alias+"."+f, psk );
					}
					else
						p = setValue( f, ocm.argv(f) );
					updateKey(key_name, p  );
				}
			}
		}

		/// <summary>
		/// Returns true when the key matches at least one row; an empty key or one holding '' skips
		/// the query and returns false, which sends the caller down the insert path.
		/// </summary>
		private bool isUpdateTable( String table, string key )
		{
			if ( isNotNullKey( key ) ) {
				db.Execute( "select count(*) from "+table + " where " + key );
				if ( db.next() ) {
					int  i = ocm.toInt( db.rs( 1 ) );
					if ( i > 0 ) return true;
				}
			}	
			return false;
		}

		/// <summary>
		/// Writes the collected audit entries to _en_logupdate under the _LogID argument with sort
		/// numbers 1..n, cutting field names to 128 and values to 256 characters. Rows are written
		/// only when AuditLogLevel is at least 1, but the entries are cleared whenever any exist.
		/// </summary>
		public void insertLog( )
		{
			String	tranid = ocm.argv( "_LogID" );

			if (log.field.Count>0)
			{
				if (ocm.toInt( ocm.Application("AuditLogLevel")) >= 1)
				{
					// A separate DB instance is used and closed afterwards, leaving the shared db
					// and its open result untouched.
					DB	db = new DB( ocm );

					for (int i =0; i< log.field.Count;i++)
						db.ExecuteUpdate("insert into \"_en_logupdate\" (logid, sort, field, prevalue, postvalue) values (?,"+((i+1))+",?,?,?)",
							new ArrayList( new string[] { tranid,
							ocm.trim( (string)(log.field[i]),128),
							ocm.trim( (string)(log.prevalue[i]),256),
							ocm.trim((string)(log.postvalue[i]),256) } ));
					db.close();
				}

				log.clear();
			}
		}

		/// <summary>
		/// Created by SaveUpdateForm and set to null at its end, so the audit-adding paths
		/// (genFieldValue, insertAppend) need a save in progress.
		/// </summary>
		updatelog	log = null;
		/// <summary>
		/// Parameter values whose order matches the "?" placeholders in sfield/sValue; cleared for
		/// every table.
		/// </summary>
		ArrayList	dbUpdateValue = null;

		/// <summary>
		/// Saves every Database/Table of the form. Tables named _XML_ are serialised as a Data
		/// document of Field id/value/format entries into _en_richtext under the key's id. Other
		/// tables are updated when the key matches a row and inserted otherwise, and the executed
		/// statement and parameters are recorded as SqlStatement/SqlParam under the Table node.
		/// Queued rich text is saved per table, and the audit log is written once at the end.
		/// </summary>
		public void SaveUpdateForm()
		{
			pendingAttOldName = new ArrayList();
			pendingAttOldFldr = new ArrayList();
			pendingAttNewName = new ArrayList();
			pendingAttNewFldr = new ArrayList();

			log = new updatelog(); 
			dbUpdateValue = new ArrayList();	
			foreach (XmlNode table in oXML.selectNodes("//Form/Database/Table"))
			{
				String alias = oXML.getAttr("alias",table);
				dbUpdateValue.Clear();
				XmlNodeList fl = oXML.selectNodes(FIELDS(alias));
				if (fl!=null)
				{
					// With $COPYALLATT=1, attachment fields get fresh keys and their attachment
					// rows are copied before values are read, so the saved record refers to the
					// copies.
					if (ocm.isArgv("$COPYALLATT") &&
						ocm.argv("$COPYALLATT").Equals("1"))
						prepareCopyAllAttachments( fl );

					sfield ="";
					sValue ="";
					sfield_ext = "";
					String stb_name = oXML.getAttr("name",table);
					bool xmldoc = isXMLdb(table);
					// XML tables use "id=<value>"; normal tables build "col=value and ..." from
					// their PK nodes, which is empty for a new record.
					String stb_key =xmldoc?getKeyXML(table):getKeyValues(oXML.selectNodes("//Form/Database/Table[@alias='" + alias +"']/PK"),alias);

					if (xmldoc)
					{
						com.entree.utility.xmldom	xml = new com.entree.utility.xmldom();
						XmlNode root = xml.loadXML("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Data />");

						string	atv="", cpv="", tp="";
						foreach (XmlNode f in fl) 
						{
							cpv = oXML.getAttr("id",f) ;
							atv = ocm.argv( cpv ) ;
							tp = oXML.getAttr("tp" ).ToLower();
							xml.addElem("Field",root);
							xml.setAttr("id",cpv);
							xml.setAttr("value",atv);
							xml.setAttr("format",oXML.getAttr( "format" ));

							if ( atv != null && isAttachment(tp) 
								&& !isnullKey( atv ) )
								attach.Add( atv );
							else if ( atv!= null && tp.Equals( "html" ))
								richtext.Add( "rt_"+ cpv + "|" + atv );
						}

						// extractKeyXML drops the "id=" prefix, leaving the key literal used as
						// the rich-text id.
						setRichText( extractKeyXML(stb_key), xml.dom.OuterXml,"FLD");
					}
					else
					{
						String sqlcmd = null;
						// before update, see whether the row being update is existing
						if ( isUpdateTable( stb_name, stb_key ) )
						{
							// generate
							genFieldValue( table, fl, alias, true );

							// update database
							if ( !sfield.Equals("") ) {
								// A marker entry naming the table and key precedes the field-level
								// audit entries.
								log.add("",">UPDATE",stb_name,stb_key);
								sqlcmd = "update " + stb_name + " set " 
									+ sfield.Substring(1) + " where " + stb_key;
								db.ExecuteUpdate( sqlcmd, dbUpdateValue);
							}
						}
						else {
							String	skey_name="_KEY."+alias;
							// generate
							genFieldValue( table, fl, alias, false );
							// Keys are generated after field values so generated PK columns are
							// appended to the same insert lists.
							genKey( table, skey_name, alias, stb_name );

							// update database
							if ( !sfield.Equals("") ) {
								log.add("",">INSERT",stb_name,"");
								sqlcmd = "insert into " + stb_name + " (" 
									+ sfield.Substring(1) + ") values ("
									+ sValue.Substring(1) + ")";
								db.ExecuteUpdate( sqlcmd, dbUpdateValue );
							}
							// Updates "_KEY.<alias>" with the key values of the new row, including
							// identity values read back from the database.
							updateFKey( table, skey_name, alias );
						}

						if (sqlcmd!=null)
						{
							// Records the executed statement and its parameters in the form
							// document under the Table node.
							XmlNode	sql = oXML.addElem("SqlStatement",table);
							oXML.setAttr("value",sqlcmd);
							for (int i=0;i<dbUpdateValue.Count;i++)
							{
								XmlNode	param = oXML.addElem("SqlParam",sql);
								oXML.setAttr("value", (string)dbUpdateValue[i], param);
							}
						}
					}

					attach.Clear();
					foreach (string v in richtext) {
						string[] sv = v.Split( new char[] {'|'} );
						// sv[0] is the argument "rt_<fieldid>" holding the HTML text and sv[1] the
						// rich-text key it is saved under.
						setRichText( sv[1], ocm.argv( sv[0] ),"U" );
					}
					richtext.Clear();
				}
			}

			insertLog();
			log = null;
		}

		public void executeStatement( String stm)
		{
			executeStatement(stm,true);
		}

		/// <summary>
		/// Runs a statement after %n% substitution by processTable. A leading "~" turns "~proc
		/// ?,?|a|b" into the ODBC call escape {CALL proc ...}. bNonQuery picks ExecuteUpdate;
		/// otherwise Execute leaves a result set open on db.
		/// </summary>
		public void executeStatement( String stm, Boolean bNonQuery)
		{
			if (stm != "")
			{
				if (stm.Length>1 && stm.Substring(0,1).Equals("~"))
					stm = "{CALL " + processTable(stm.Substring(1))+"}";
				else
					stm = processTable(stm);
				if (bNonQuery)
					db.ExecuteUpdate( stm );
				else
					db.Execute( stm );
			}
		}

		/// <summary>
		/// Runs the statement in the _statement argument only when it equals the statement
		/// attribute of some Button in the form, otherwise throws AclNotAllowed. "view|sql" with an
		/// existing View of that name runs the SQL once per selected key from
		/// getKeysValue(view+"_DEL_"), substituting each key for %key%; any other statement runs
		/// once.
		/// </summary>
		public void executeForm() {
			string	stm = ocm.argv("_statement");
			string vname="";
			// only a statement of the page's own buttons runs
			bool	bPage = false;
			foreach (XmlNode b in oXML.selectNodes("//Button[@statement]")) bPage = bPage || oXML.getAttr("statement",b).Equals(stm);
			if (!bPage) throw new EntreeKernelException("AclNotAllowed");
			int ii = stm.IndexOf("|");
			if (ii >= 0) 
			{
				vname = stm.Substring(0,ii).Trim();

				if ( oXML.selectNode( "//View[@name='" + vname+"']" ) != null )
				{

					stm = stm.Substring(ii + 1);
					stm = processTable(stm);

					// Adds the %key% slot when absent: "delete from t" gets " where %key%", a
					// statement ending in "where" gets " %key% ", and "... where a=1" gets " and
					// %key%".
					if (stm.IndexOf("%key%") < 0) 
						if ((ii = stm.ToLower().IndexOf("where")) >= 0)
							if (stm.Length - ii == 5) 
								stm +=  " %key% ";
							else 
								stm +=  " and %key%";
						else
							stm += " where %key%";

					foreach ( object s in ocm.getKeysValue(vname + "_DEL_") ) 
						db.ExecuteUpdate(stm.Replace("%key%", s.ToString()));
					return;
				}
			}

			db.ExecuteUpdate(processTable(stm.Trim()));
		}

		/// <summary>
		/// Builds the literal for a search comparison: a date parsed with the field's extended
		/// format, shifted by offset days and written by saveDateTime; a money or number value in
		/// plain quotes; anything else N'...'. Empty date or number input gives NULL.
		/// </summary>
		private string getSearchFieldValue( String value1, XmlNode f, double offset )
		{
			string format = oXML.getAttr("format",f);
			string	extfmt = ocm.getExtDateTime(format );

			if (format.Equals("date"))
				if (value1.Equals("")) return "NULL";
				else 
				{
					DateTime	d = ocm.convertDateTime(value1, extfmt);
					d = d.AddDays( offset );
					return ocm.saveDateTime( d );
				}
			else	if (format.Equals("money") || format.IndexOf("number")==0)
				if (value1.Equals("")) return "NULL"; else 
					return "'" + ocm.EscapeSQL(value1) + "'";

			return NCD + ocm.EscapeSQL(value1) + "'";
		}

		/// <summary>
		/// Normalises a value before saving. Money or number formats turn an empty value into null.
		/// Without a date format, usenull="true" turns an empty value into null. Date fields whose
		/// auto attribute is part of "createdate" keep the date literal getFieldValue made. Other
		/// date fields are unquoted, parsed with the extended format and rewritten by saveDateTime,
		/// with empty giving null.
		/// </summary>
		private string checkFormat( string value1,XmlNode f )
		{
			string	format = oXML.getAttr("format",f);
			string	extfmt = ocm.getExtDateTime(format );
			string	auto = oXML.getAttr("auto",f).ToLower();

			// The empty else below belongs to this inner if; without it the following else-if
			// would attach to the inner if instead of the format test.
			if ( format.Equals("money") || format.IndexOf("number")==0) 
				if (value1.Equals("")) value1 = null;
			else
				;
			else if ( extfmt.Equals("") ) {
				if (oXML.getAttr("usenull",f).Equals("true") && trimQuote(value1).Equals(""))
					return null;

				return value1;
			}
			// <xxx auto="createdate" ...
			else if ( auto != "" && "createdate".IndexOf(auto) >= 0 ) 
				return value1;
			else 
			{
				value1 = trimQuote(value1);
				if (value1.Equals(""))	return null;
				value1 = ocm.saveDateTime( ocm.convertDateTime(value1, extfmt ) );
			}

			return value1;
		}

		/// <summary>
		/// Returns the terms of "_KEY.&lt;alias&gt;" that start with "alias.", with or without that
		/// prefix. For "df.id='1' and x.y=2" and alias df without prefix, the result is "id='1'".
		/// </summary>
		private string extractKey( String alias, bool withalias ) { 
			string	key = "";
			string	keyValue = ocm.argv( "_KEY."+alias );

			if ( string.Equals( keyValue, "") ) return "";
			String[]	k = ocm.Split( keyValue, " and " );
			
			int len = alias.Length;
			alias = alias + ".";
			for ( int i = 0; i < k.Length; i++ ) {
				k[i] = k[i].Trim();
				if ( k[i].Substring(0, len+1) == alias ) key = key + " and " + (withalias? k[i]:k[i].Substring(len+1));
			}

			return string.Equals(key,"") ? "" : key.Substring(5);
		}

		/// <summary>
		/// Same lookup as the two-argument overload, optionally with SQL quotes removed.
		/// </summary>
		public string extractDockey( String key_name, String field,bool istrim ) {
			return (istrim)?trimQuote(extractDockey( key_name, field )):extractDockey( key_name, field ); 
		}

		/// <summary>
		/// Finds the first term of the key in argument key_name whose start equals field, ignoring
		/// case, and returns the trimmed text after the "=" that follows. For "df.id = N'7' and
		/// df.v=1" and field df.id, it returns N'7'. Returns "" when the key is empty or no term
		/// matches.
		/// </summary>
		public string extractDockey( String key_name, String field ) {
			int len;
			string key_val = ocm.argv( key_name );

			if ( string.Equals( key_val, "") ) return "";
			String[]	k = ocm.Split( key_val, " and " );
			field = field.Trim();
			len = field.Length;

			for ( int i = 0; i < k.Length; i++ ) {
				k[i] = k[i].Trim();
				if (  k[i].Length >= len && k[i].Substring(0, len).ToLower( ) == field.ToLower( ) ) {
					len = k[i].IndexOf( "=", len );
					return k[i].Substring(len+1).Trim();
				}
			}

			return "";
		}

		public void rebuildForm() { rebuildForm(null); }

		/// <summary>
		/// Copies posted argument values back into the form after a round trip: field value and
		/// prevalue, SelectBox/RadioBtn/CheckBtn selections, rich text, attachment lists, tab pages
		/// and editable view cells. Fields of aliases listed in REFRESHRESET are skipped.
		/// sSpecialFields, separated by "|", names arguments written as child elements of the
		/// form's Hidden element, which is created if needed.
		/// </summary>
		public void rebuildForm( string sSpecialFields ) {
			string sRefreshReset = ocm.argv("REFRESHRESET");
			string s, tp;
			string[] argvs = sRefreshReset.Split(new char[] { ',' });

			string query = "";
			foreach (String alias in argvs)
				if (alias != "")
					query = query + " and @alias != '" + alias + "'";

			// Builds a predicate such as @alias != 'a' and @alias != 'b' from the reset list.
			if (query == "") query = "//Form//Field";
			else query = "//Form//Field[" + query.Substring(5) + "]";

			foreach (XmlNode f in oXML.selectNodes(query))
			{
				s = oXML.getAttr("id", f);
				if (ocm.isArgv(s)) {
					oXML.setAttr("value", ocm.argv(s), f);
					oXML.setAttr("prevalue", ocm.argv("$PRE." + s));
				}

				tp = oXML.getAttr("tp", f);
				if (tp.Equals("SelectBox") || tp.Equals("RadioBtn")) {
					if (ocm.isArgv(s)) setSubList(f, ocm.argv(s),null);
				}
				else if (tp.Equals("CheckBtn")) {
					if (ocm.isArgv(s)) setCheckBtn(f, ocm.argv(s), false,null);
				}
				else if (tp.Equals("HTML")) {
					if (ocm.isArgv("rt_" + s) ) oXML.setAttr("richtext", ocm.argv("rt_"+s), f);
				}
				else if (isAttachment( tp.ToLower()))
					if (ocm.isArgv(s) && !ocm.argv(s).Equals("")) {
						// Existing Attach children are removed before the list is reloaded for the
						// posted key.
						oXML.removeNodes( f );
						getAttachment( f, ocm.argv(s) );
					}
			} // end of forField

			foreach (XmlNode f in oXML.selectNodes("//TabPage"))  {
				s = oXML.getAttr("id", f);
				if ( ocm.isArgv(s) )  {
					oXML.setAttr("value", ocm.argv(s), f);
					oXML.setAttr("prevalue", ocm.argv("$PRE."+s));
				}
			}

			foreach (XmlNode v in oXML.selectNodes("//View")) {
				String vname = oXML.getAttr("name",v);
				XmlNode col, cell;

				int i = 1;
				// i walks the header columns (1-based); for editable ones, j walks rows until
				// neither argument form exists.
				while ( (col = oXML.selectNode("Header/Col[position()="+i+"]",v)) != null ) {
					if ( oXML.getAttr("edit",col).Equals("true") ) {
						string colid = oXML.getAttr("id",col);
						
						int j = 1;
						while ( true ) {
							// Cell arguments are named view_row_column, e.g. view v, row 2, column
							// 3 gives v_2_3, with v_2_<colid> as the second choice.
							s = vname+"_"+ j +"_" + i;
							if ( !ocm.isArgv( s ) ) {
								s = vname+"_"+j+"_"+colid;
								if ( !ocm.isArgv( s ) ) break;
							}
							cell = oXML.selectNode("Data/Row[position()="+j+"]/Col[position()="+i+"]",v );
							oXML.setAttr("value",ocm.argv( s),cell );
							oXML.setAttr("prevalue",ocm.argv("$PRE."+s ),cell );
							++j;
						} 
					} 		
					++i;
				}
			}

			if (sSpecialFields != null)
			{
				XmlNode	nHidden = oXML.selectNode("//Content/Form/Hidden");
				if (nHidden == null)
				{
					XmlNode	nForm = oXML.selectNode("//Content/Form");
					if (nForm != null)
					{
						nHidden = oXML.addElem("Hidden",nForm);
					}
				}

				if (nHidden != null)
				{
					String[] sList = sSpecialFields.Split(new char[] {'|'});
					for (int i=0; i<sList.Length;i++)
					{
						if (ocm.isArgv(sList[i]) == true)
						{
							XmlNode nSpec = oXML.selectNode("./"+sList[i],nHidden);
							if (nSpec == null)			// create
								oXML.addElem(sList[i],ocm.argv(sList[i]),nHidden);
							else
								oXML.setValue(nSpec,ocm.argv(sList[i]));
						}
					}
				}

			}
		}

		/// <summary>
		/// Prepares option lists for rendering: SubLists of type db are loaded through getSubList
		/// filtered by the field's value, then the current value is marked selected, with "other"
		/// row handling for select boxes and radio buttons and value-list matching for check
		/// buttons.
		/// </summary>
		public void processSublist( bool isReadOnly ) {
			string tp, sf;

			foreach (XmlNode f in oXML.selectNodes("//Field[@tp='SelectBox' or @tp='RadioBtn' or @tp='CheckBtn']") ) {
				XmlNode sub = oXML.selectNode("SubList",f);
				if (sub != null)
				{
					tp = oXML.getAttr("tp",sub).ToLower(); 
					sf = oXML.getAttr("value",f); 
					if ( tp.Equals( "db" ) ) getSubList(sub, sf);
					if (  oXML.getAttr("tp",f) !=  "CheckBtn" )
						setSubList(f, sf, ""); 
					else 
						setCheckBtn( f, sf , isReadOnly, null ); 
				}
			}
		}

		/// <summary>
		/// Returns the XPath literal true() when any org chart group holding one of the given ranks
		/// appears in the session GUIDList (case-insensitive substring test), otherwise false();
		/// checkACL splices the result into an ACL expression.
		/// </summary>
		private string evaluteRank(string[] tk) {
			ArrayList	a = new ArrayList();
			foreach (string s in tk) {
				db.Execute( "select ugid from \"_en_orgchart\" where rank='"+s+"'" );
				while ( db.next() ) a.Add( db.rs( "ugid" ) );
			}

			string	l = ocm.Session( "GUIDList" ).ToLower();

			foreach (string s in a) 
				if ( l.IndexOf( s.ToLower() ) >= 0 ) return "true()";

			return "false()";
		}

		/// <summary>
		/// Looks up the named users or groups and returns true() when any of their ids appears in
		/// the session GUIDList.
		/// </summary>
		private string evaluteUserGroup(String[] tk) {
			string l = ocm.Session( "GUIDList" ).ToLower();
			string ss = "";

			foreach (string s in tk) ss = ss+",N'"+s+"'";
			
			if (ss != "") {
				db.Execute( "select objid from \"_en_vuserandgroup\" where objname in (" + ss.Substring(1) +")" );

				while ( db.next() ) 
					if ( l.IndexOf( db.rs( "objid" ).ToLower() ) >= 0 ) return "true()";
			}

			return "false()";
		}

		/// <summary>
		/// Returns true() when an ACL entry of the current _AppID grants one of the named roles to
		/// an id in the session GUIDList, which is inserted as a ready-made SQL list.
		/// </summary>
		private string evaluateAppRole( String[] tk ) {
			string	tkrole ="";
			foreach (string s in tk) tkrole = tkrole + ",'"+ s + "'";
			string	acl = "select acl.\"uid\" from _en_approle apr, _en_aclrole acr, _en_aclentry acl " +
				" where acl.objid = '" + ocm.EscapeSQL(ocm.argv("_AppID")) + 
				"' and acl.entryid = acr.entryid and acr.\"role\" = apr.\"role\" " +
				" and apr.rolename in (" + tkrole.Substring(1) + ") and acl.uid in (" + ocm.Session( "GUIDList" ) +")";

			db.Execute( acl );
			if ( db.next() ) return "true()";

			return "false()";
		}

		private string evaluteXpath( string tp, string[] tk ) {
			string expr = tp+"='"+ tk[0]+"' ";
			// selectNode makes the matched field oXML's current node, so the setAttr without a
			// node writes to it.
			if ( ocm.argv(tk[0]) != "" && ocm.argv("_Action").ToUpper( ) == "_REFRESH" && oXML.selectNode(expr + "]") != null ) 
				oXML.setAttr( "value", ocm.argv(tk[0]) );
			// convert "[" to "["+ expr + " and xxx
			expr = expr + (tk.Length > 1 ? " and " + tk[1] +"]" : "]");
			if ( oXML.selectNode(expr) != null ) return "true()";

			return "false()";
		}

		private string evaluateXpath( string sExpr ) {
			if ( oXML.selectNode(sExpr) != null ) return "true()";

			return "false()";
		}

		/// <summary>
		/// Returns true() when the //Workflow state attribute equals one of the listed states.
		/// </summary>
		private string evaluteWorkflow( string[] tk ) {
			if ( oXML.selectNode("//Workflow") != null ) {
				string	state = oXML.getAttr("state" );
				foreach (string s in tk) if (state.Equals( s.Trim( ))) return "true()";
			}

			return "false()";
		}

		/// <summary>
		/// Substring test against the lower-cased _Action, so "edit" matches "_edit".
		/// </summary>
		private string evaluteAction( String[] tk ) {
			string action = ocm.argv("_Action").ToLower();
			foreach (string s in tk) if ( action.IndexOf( s.ToLower() ) >= 0 ) return "true()";

			return "false()";
		}

		/// <summary>
		/// Returns the index of the ")" that closes the group starting at iStart, stepping over
		/// nested parentheses and single-quoted text, or s.Length when none is found. For
		/// "a,'x)'),b" from 0 the result is 6, since the ")" inside quotes is ignored.
		/// </summary>
		private int parseToEndParatheses( string s,int iStart )
		{
			bool	inQuoteString = false;
			int		depth = 0;

			int i = iStart;
			while ( i < s.Length )
			{
				if (inQuoteString)
				{
					if (s[i] == '\'')  inQuoteString = false;
				}
				else
				{
					if (s[i] == '\'') inQuoteString = true;
					else if (s[i] == '(') depth ++ ;
					else if (s[i] == ')')
					{
						if (depth > 0)
							depth--;
						else
						{
							break;
						}
					}
				}

				i ++;
			}

			if (i >= s.Length)
				return s.Length;
			else
				return i;
		}

		/// <summary>
		/// Replaces every "tp(args)" call in an ACL expression with " true() " or " false() " from
		/// the matching evaluator. For tp "user", "user(G1) or rank(3)" becomes " true()  or
		/// rank(3)" when G1 is in the session list. The search runs on a lower-cased copy, so the
		/// function name matches in any case.
		/// </summary>
		public string checkACL(string acl,string tp) {
			string s,a;
			int n = 0;
			int j = 0;

			while ((n=acl.ToLower().IndexOf(tp+"(")) >=0) 
			{
				int is_ = n + tp.Length + 1;
				j = parseToEndParatheses(acl, is_);
				if (j >= 0)
				{
					s = acl.Substring(is_,j - is_);

					string[]	tk = s.Split( new char[] { ',' } );
					if ( tp == "rank" ) a = evaluteRank( tk );	
					else if ( tp == "user" || tp == "group" ) a = evaluteUserGroup( tk );	
					else if ( tp == "role" ) { a = evaluateAppRole(tk); }  
					else if ( tp == "field" ) {
						// field() splits only at the first comma so its predicate part may hold
						// commas.
						int ii = s.IndexOf(",");
						if (ii >= 0)
						{
							tk = new string[2];
							tk[0] = s.Substring(0, ii);
							tk[1] = s.Substring(ii + 1);
						}
						a =evaluteXpath("//Field[@id", tk );		
					}
					
					else if ( tp == "workflow" ) { a = evaluteWorkflow( tk); }
					else if ( tp == "action" ) a = evaluteAction( tk );
					else if ( tp =="xpath" ) a = evaluateXpath( s );
					else if ( tp.Equals("wfpending")) a = evaluateXpath("//Workflow[@processid != '']");
					else if ( tp == "wfapi" ) a = evaluteXpath("//Workflow/ProcessInstanceAttribute[@id", tk); 
					else	a = "false()";

					// The evaluated text no longer contains "tp(", which is what ends the while
					// loop.
					acl = acl.Substring(0, n) +" "  +a+ " " + acl.Substring(j+1);
				}
				else
				{
					break;
				}
			}
			return acl;
		}

		/// <summary>
		/// For each element whose attribute hi holds an ACL expression (any value other than "true"
		/// or empty), substitutes %n% values, resolves the rank, user, group, role, field,
		/// workflow, action, xpath and wfpending calls, then evaluates what is left as an XPath
		/// predicate on that element. When the predicate holds, the attribute becomes "true".
		/// </summary>
		public void checkReadHide(String hi) {
			if ( oXML != null )
				foreach (XmlNode n in oXML.selectNodes("//*[@" + hi +" and @" + hi + " != 'true' and @" + hi+ " != '' ]") ) {
					String acl = processTable( oXML.getAttr(hi,n ) );

					acl = checkACL(acl,"rank");
					acl = checkACL(acl,"user");
					acl = checkACL(acl,"group");
					acl = checkACL(acl,"role");
					acl = checkACL(acl,"field");
					acl = checkACL(acl,"workflow");
					acl = checkACL(acl,"action");
					acl = checkACL(acl,"xpath");
					acl = checkACL(acl,"wfpending");

					// self::node()[expr] selects the element only when the predicate is true;
					// selectNode then makes it the current node for the setAttr.
					if ( oXML.selectNode("self::node()["+ acl+ "]",n) != null ) oXML.setAttr(hi,"true");
				}
		}

		/// <summary>
		/// Normalises field ids and display attributes before a form is filled. Ids without a dot
		/// that don't start with "_" get the "df." prefix (unless nodb) and alias df, while dotted
		/// ids take their prefix as alias. Afterwards lengths are sized from the database, view
		/// fields are marked nodb and view, read-only forms mark fields and buttons rd unless
		/// rd="false", and view column ids without a dot get "df.".
		/// </summary>
		public void initFields( Boolean isReadOnly ) {
			string id;
			string fid = "";

			if ( oXML == null ) oXML = ocm.xml;

			foreach (XmlNode f in oXML.selectNodes(ALLFIELDS)) {
				id = oXML.getAttr("id",f);
				if (!id.Equals( "" )) {
					
					int ii = id.IndexOf( "." );
					// if it is not alias
					if ( ii < 0 ) {
						if  ( id.Length > 0 &&  id[0] != '_') {
							if ( !oXML.getAttr( "nodb", f ).Equals( "true") ) oXML.setAttr( "id","df." + id,f ); 
							fid = "df";
						}
					}
					else {
						fid = id.Substring(0,ii);
						id = id.Substring(ii+1);
					}

					oXML.setAttr( "alias",fid,f );
				}
			}

			// Runs after aliases are set because setFieldLen selects fields by alias.
			setFieldLen();
			
			foreach (XmlNode f in oXML.selectNodes("//View//Field")) {
				oXML.setAttr( "nodb", "true", f );
				oXML.setAttr( "view", "true", f );
			}

			// check for readonly
			foreach (XmlNode f in oXML.selectNodes("//Form//Field[not(@hi='true') and not(@view)] | //Form//Button " )) {
				string	rd = oXML.getAttr("rd",f ).ToLower();
				if (isReadOnly && rd != "false") oXML.setAttr("rd","true",f);

				// Each HTML field gets a new GUID as its rich-text key; processReadForm overwrites
				// it with the stored key when a record is read.
				if (oXML.getAttr("tp",f) == "HTML") oXML.setAttr("value", ocm.CreateGUID(),f);
			}

			foreach (XmlNode f in oXML.selectNodes("//View/Header/Col[@id]")) {
				id = oXML.getAttr("id",f);
				if ( id.IndexOf( "." ) < 0 )  oXML.setAttr( "id","df." + id,f ); 
			}
		}

		/// <summary>
		/// Evaluates ACL expressions for hiding, read-only and disabling, in that order.
		/// </summary>
		public void setFieldHide()  {
			checkReadHide("hi");
			checkReadHide("rd");
			checkReadHide("disable");
		}


		/// <summary>
		/// Only references starting with "_" are copied, from the argument of that name.
		/// </summary>
		private void getFieldRef( XmlNode f, string sref) {
			if ( string.Equals( sref, "") ) return;
			if ( sref[0] == '_' ) oXML.setAttr("value",ocm.argv(sref),f);
		}

		/// <summary>
		/// Sizes fields from database column metadata for every non-XML table: len is the column
		/// length, plus 1 for number formats or 2 for "number(-" formats. len is overwritten unless
		/// UseUserDefinedFieldLen is "true", or when it is missing or larger than the column
		/// allows. For a 10-character column with format number(-2), vlen becomes 12.
		/// </summary>
		private void setFieldLen() {
			bool IsNumber;
			string	s,qd;
			int sf, i, vlen;
			Hashtable	htf = new Hashtable();
			XmlNodeList tablel = oXML.selectNodes("//Database/Table");

			bool useDbFieldLen = !ocm.Application("UseUserDefinedFieldLen").Equals( "true" );
			XmlNode tab;
			IEnumerator ie = tablel.GetEnumerator();
			while (ie.MoveNext())
			{
				tab = (XmlNode)ie.Current;
				if (!isXMLdb(tab)) {
					s = oXML.getAttr("alias",tab);
					db.getColumnMetaData(oXML.getAttr("name",tab),htf);

					// The predicate keeps every field type except MessageBox.
					foreach (XmlNode f in oXML.selectNodes(FIELDS(s, " and (@tp = 'TextBox' or @tp != 'MessageBox' )") ) ) {
						// Keys are upper-case column names without the alias; a column missing
						// from the metadata converts to 0 and the field is left alone.
						vlen = System.Convert.ToInt32( htf[ getFieldname( oXML.getAttr("id",f) ).ToUpper( ) ] );
						if ( vlen > 0) {
							IsNumber = oXML.getAttr("format",f).IndexOf("number")==0;
							if (IsNumber)
								if (oXML.getAttr("format",f).IndexOf( "number(-")==0) vlen += 2; else vlen ++;
							sf = ocm.toInt( oXML.getAttr( "len",f));
							if ( useDbFieldLen || sf <= 0 || sf > vlen ) oXML.setAttr( "len",""+vlen,f );
							// Substring test; when a TextBox or Upload has a wd, a number field
							// keeps vlen+1 if vlen already reaches wd and takes wd otherwise, and
							// other fields take wd as given.
							if ( "TextBox Upload".IndexOf( oXML.getAttr("tp",f) ) >= 0 )
								if ((qd=oXML.getAttr("wd",f)) != "") {
									i = Int32.Parse( qd );
									if (IsNumber) if (vlen >= i) vlen++; else vlen = i;
									else vlen = i;
								}
							oXML.setAttr("wd",""+vlen,f);
						}
					}
					db.rsClose();
				}
				htf.Clear();
			}
			htf = null;
		}

		private String getSelectBoxOtherCaption() {
			String ss = ocm.Application("SelectBoxOtherCaption");
			if (ss.Equals("")) 
				return "Other"; 
			else
				return ss;
		}

		/// <summary>
		/// Marks the SubList Row matching sf as selected, matching on value, then on caption, and
		/// for an empty sf also on whitespace-only values, and records its caption in cpvalue. A
		/// non-null empty dummy enables "other" handling: when a match is found and the SubList has
		/// an other attribute, an extra Other row is added; when nothing matches, an Other row is
		/// added holding sf, or the other value for empty input, and is marked selected, but only
		/// when the SubList has an other attribute.
		/// </summary>
		private void setSubList(XmlNode f, String sf,String dummy ) {
			oXML.setAttr("cpid",sf,f);
			XmlNode cp = oXML.selectNode("./SubList/Row[@value=\""+sf+"\"]",f);
			if ( cp == null ) cp = oXML.selectNode("./SubList/Row[@cp=\""+sf+"\"]",f);
			if  ( sf.Length == 0 && cp == null )	cp = oXML.selectNode("./SubList/Row[@cp=\""+sf+
				"\" or normalize-space(@value)=\""+sf+"\"]",f);
			if  ( cp != null )
			{
				// The selectNode in the condition leaves the previously selected Row current, so
				// removeAttr clears its mark; checkbox types keep several selections.
				if ( oXML.getAttr("tp",f).ToLower() != "checkbox" && oXML.selectNode("SubList/Row[@selected]",f) != null ) oXML.removeAttr("selected");
				oXML.setAttr("selected","",cp );
				sf = oXML.getAttr("cp",cp);
				oXML.setAttr("cpvalue", sf, f );

				if ( dummy != null && dummy.Equals("") ) 
				{
					XmlNode pn; 
					if ( (pn = oXML.selectNode("./SubList",f)) != null) {
						string	tmp = oXML.getAttr( "other", pn );
						if ( !tmp.Equals( "" ) ) {
							oXML.addElem( "Row", pn );
							oXML.setAttr("cp", getSelectBoxOtherCaption() );
							oXML.setAttr("value", tmp );
							oXML.setAttr("src", "db" );
						}
					}
				}
			}
			else if ( dummy != null && dummy.Equals("")) {
				XmlNode pn; 
				if ( (pn = oXML.selectNode("./SubList",f)) != null) {
					bool selected = false;
					string	ss = null, val = null, cpval = null, tmp = oXML.getAttr( "other", pn );
					if ( sf.Equals("") ) {
						if ( !tmp.Equals( "" ) ) { ss = getSelectBoxOtherCaption(); val = tmp; }
					}
					else {
						ss = (tmp.Equals(""))? null:getSelectBoxOtherCaption( ); val = sf;
						cpval = sf;
						selected = true;
					}

					if (ss != null) {
						oXML.addElem( "Row", pn );
						oXML.setAttr("cp",ss );
						oXML.setAttr("value",val);
						oXML.setAttr("src","db");
						if ( selected ) {
							oXML.setAttr( "selected","" );
							if ( !tmp.Equals("")) oXML.setAttr( "otherselected","", f );
						}
						if ( cpval != null ) oXML.setAttr("cpvalue", cpval, f );
					}
				}
			}
			XmlNode sublist;
			if ( (sublist = oXML.selectNode("./SubList",f)) != null ) propagateTranslateAttrib( sublist, "Row" );
		}

		/// <summary>
		/// Records the value as prevalue, then selects without adding "other" rows.
		/// </summary>
		private void setSubList(XmlNode f,String sf ) {
			oXML.setAttr("prevalue",sf,f);
			setSubList( f, sf, null );
		}

		/// <summary>
		/// Marks every SubList Row whose value occurs in the separated list sf and joins their
		/// captions into cpvalue with ", ". Wrapping the list in separators makes membership exact:
		/// ",1,12," contains ",1," but not ",2,". The separator is the SubList's Sept or a comma.
		/// </summary>
		private	void setCheckBtn(XmlNode f, String sf, bool isReadOnly, String dummy)
		{
			if (sf.Equals("")) return;
			oXML.setAttr("cpid",sf,f);
			String	ss, cp="";

			string Sept = "";
			if (oXML.selectNode("./SubList", f) != null)
				Sept = oXML.getAttr("Sept");
			if (Sept.Equals(""))
				Sept = ",";
			sf = Sept + sf + Sept;

			foreach (XmlNode n in oXML.selectNodes("./SubList/Row", f) ) {
				ss = oXML.getAttr("value",n);
				if ( sf.IndexOf(Sept + ss + Sept) >= 0 ) {
					ss = oXML.getAttr("cp",n);
					cp = cp + ", " + ss;
					oXML.setAttr("selected","",n);
				}
			}

			if ( !string.Equals(cp,"") ) oXML.setAttr("cpvalue",cp.Substring(2),f);

			XmlNode sublist;
			if ( (sublist = oXML.selectNode("./SubList",f)) != null ) propagateTranslateAttrib( sublist, "Row" );
		}

		/// <summary>
		/// Records the value as prevalue before marking the selected options.
		/// </summary>
		private	void setCheckBtn(XmlNode f, String sf, bool isReadOnly)
		{
			oXML.setAttr("prevalue",sf,f);
			setCheckBtn(f,sf,isReadOnly,null);
		}

		/// <summary>
		/// Quotes a value unless it already starts with ' or N', e.g. x gives 'x' and N'x' is
		/// unchanged.
		/// </summary>
		public string addQuote( String val ) {
			if (val.Length < 2) return "'" + val + "'";
			else 
				if (!(val[0] == '\'') & val.Substring(0, 2) != NCD) 
				return "'" + val + "'";

			return val;
		}

		/// <summary>
		/// Percent-encodes the UTF-8 bytes of s, keeping digits, letters, ".", "-" and "_", and
		/// writing a single quote as backslash-quote. When s contains "attachment" in any case,
		/// notbinary shifts the letter ranges to start at B/b, so A and a are encoded too.
		/// "data.txt" stays unchanged while é becomes %C3%A9.
		/// </summary>
		string urlEncodeToUtf8(String s) {
			int notbinary = s.ToLower().IndexOf("attachment") >= 0 ? 1:0;
	 
			byte[] bytes = Encoding.UTF8.GetBytes(s);
			StringBuilder sb = new StringBuilder();
	 
			for(int i = 0; i < bytes.Length; i++) {
				if(bytes[i] == '-' || bytes[i] == '_') {
					sb.Append((char)bytes[i]);
				}else if ( bytes[i] == '\'' ) sb.Append( '\\' ).Append((char)bytes[i]);
				else if (	('0' <= bytes[i] && bytes[i] <= '9') ||
						(('A' + notbinary) <= bytes[i] && bytes[i] <= 'Z') ||
						(('a' + notbinary) <= bytes[i] && bytes[i] <= 'z') ||
						bytes[i] == '.'
						) {
					sb.Append((char)bytes[i]);
				} else {
					sb.Append('%');
					sb.Append(bytes[i].ToString("X2"));
				}
			}
	 
			return sb.ToString();
		}

		/// <summary>
		/// Read the attachments of a key.
		/// </summary>
		public void getAttachment( XmlNode extent, String val ) {
			string name, fname;
			DB	db;

			// A busy shared connection is cloned so the caller's open result set survives this
			// query.
			if ( this.db.rsInUse() ) db = this.db.clone(); else db = this.db;

			// Session cache of whether _en_attachobject has a status column: "1" yes, "0" no. The
			// probe selects zero rows and only fails when the column is missing.
			name = ocm.Session("E2DBVerAttObj");
			if (name.Length <= 0) {
				try {
					db.Execute("select status from \"_en_attachobject\" where 0=1");
					name = "1";
				} catch (Exception) {
					name = "0";
				}
				ocm.setSession("E2DBVerAttObj", name);
			}

			string tranid = ocm.EscapeSQL(ocm.argv("_TranID"));
			if (name.Equals("1")) 
				db.Execute("select name, id, path, \"size\", folder from \"_en_attachobject\" where " + 
					"pid='"+ocm.EscapeSQL(val)+"' and (logid is null or logid = '' " + 
					"or (logid='"+tranid+"' and status='PENDING_UPLOAD') or (logid!='"+tranid+"' and status in ('PENDING_DELETE','PENDING_REPLACE'))) "+
					"order by name");
			else
				db.Execute("select name, id, path, \"size\", folder from \"_en_attachobject\" where " + 
					"pid='"+ocm.EscapeSQL(val)+"' order by name");
			while ( db.next() ) {
				name  = db.rs( "name" );
				fname = urlEncodeToUtf8(name);
				oXML.addElem("Attach",extent);
				oXML.setAttr("value", name );
				oXML.setAttr("escfname", fname );
				oXML.setAttr("id", urlEncodeToUtf8(db.rs("id")));
				oXML.setAttr("size", db.rs("size" ) );
				oXML.setAttr("path", db.rs("path" ) );
				oXML.setAttr("folder",  db.rs("folder" ) );
				oXML.setAttr("urlprefix", ocm.Application("entree")+"?ATTID=" );
				oXML.setAttr("urlsuffix", "&WINID="+ocm.argv( "_window" )+"&ORGFNAME=/"+ fname );
			}

			db.rsClose();
		}

		public void getRichtext( XmlNode f, String val ) { oXML.setAttr("richtext",getRichtext(val),f); }

		/// <summary>
		/// Returns the stored text for rich-text key val, quoting the key unless it already starts
		/// with ' or N'; an empty key returns "".
		/// </summary>
		public string getRichtext( String val ) {
			if ( val == "" ) return "";

			if ( !(val[0] == '\'') & val.Substring(0, 2) != NCD )
				val = "'" + val + "'";

			string	s;
			DB	db;

			if ( this.db.rsInUse() ) db = this.db.clone( ); else db = this.db;

			s = db.getValue( "text", "\"_en_richtext\" where id=" + val );
			db.rsClose();
			return s;
		}

		/// <summary>
		/// True when a rich-text row with id val exists.
		/// </summary>
		public bool isRichText( String val ) {
			if ( val == "" ) return false;

			if ( !(val[0] == '\'') & val.Substring(0, 2) != NCD )
				val = "'" + val + "'";

			DB	db;
			if ( this.db.rsInUse() ) db = this.db.clone( ); else db = this.db;

			db.Execute( "select id from \"_en_richtext\" where id=" + val );
			bool	b = db.next();
			db.rsClose();
			return b;
		}

		/// <summary>
		/// Returns the row's timestamp, or DateTime.MinValue for an empty key or a missing row.
		/// </summary>
		public DateTime getRichtextTime( String val ) {
			DateTime	tm = DateTime.MinValue;

			if ( val != "" ) {
				
				if ( !(val[0] == '\'') & val.Substring(0, 2) != NCD )
					val = "'" + val + "'";

				DB	db;
				if ( this.db.rsInUse() ) db = this.db.clone( ); else db = this.db;

				db.Execute( "select \"timestamp\" from \"_en_richtext\" where id=" + val );
				if ( db.next() ) tm = db.rsDateTime(1);
				db.rsClose();
				return tm;
			}
			else return tm;
		}

		/// <summary>
		/// Inserts or updates rich text under id, writing the current timestamp. Empty and '' ids
		/// are ignored; tp is stored only when the row is first inserted.
		/// </summary>
		public void setRichText( String id, String text, String tp ) {
			id = id.Trim( );
			if ( id.Equals("") | id.Equals("''") ) return;

			if ( !(id[0] == '\'') & id.Substring(0, 2) != NCD )
				id = "'" + id + "'";

			if ( db.getValue( "id", "\"_en_richtext\" where id = " + id ) == "" )
				db.ExecuteUpdate( "insert into \"_en_richtext\" (id, tp, text, \"timestamp\") values ("+ id + ",'" +tp+ NCODE+ ocm.EscapeSQL(text) +"',"+ocm.timeStamp()+")" );
			else
				db.ExecuteUpdate( "update \"_en_richtext\" set text =N'" + ocm.EscapeSQL(text) + "',\"timestamp\"="+ocm.timeStamp()+"  where id=" + id );
		}

		/// <summary>
		/// Returns the field's extended date/time format, or "D3" for auto date/create fields with
		/// no format; callers treat formats starting with D as dates.
		/// </summary>
		private string getFieldFormat( XmlNode f, string extp) {
			string	ff = ocm.xml.getAttr("format",f );
			if (ff != "") ff = ocm.getExtDateTime( ff ); else
				if (extp.Equals("date")||extp.Equals("create")) ff = "D3";
			return ff;
		}

		/// <summary>
		/// Prefixes every term with the alias: "id='1' and v=2" with alias df gives "df.id='1' and
		/// df.v=2".
		/// </summary>
		private string addAlias( string s1, string alias ) {
			string[] s =ocm.Split( s1, " and " );
			string  rts="";
			foreach (string s2 in s)
				if ( !s2.Trim().Equals( "" ) )
					rts = rts + " and " + alias + "."+ s2.Trim();
			rts = rts == "" ? "" : rts.Substring(5);
			return rts;
		}
		
		/// <summary>
		/// The XML-table key is "id=" plus the resolved value attribute of the selected PK node, or
		/// "" without a PK.
		/// </summary>
		private string getKeyXML( XmlNode t )
		{
			if ( oXML.selectNode( "PK",t ) != null )
				return  "id=" + getValue( oXML.getAttr("value") );
			else
				return "";
		}

		/// <summary>
		/// Drops the three characters "id=" added by getKeyXML.
		/// </summary>
		private string extractKeyXML(string key)
		{
			return key.Equals( "" ) ? "" : key.Substring( 3 );
		}

		/// <summary>
		/// A table named _XML_, in any case, stores its fields as one XML document in _en_richtext.
		/// </summary>
		private bool isXMLdb( XmlNode t ) { return oXML.getAttr("name",t).ToUpper().Equals("_XML_"); }

		private void getXML( String id )
		{
		}

		/// <summary>
		/// Read Form for processing readform( duplicated code, for speed )
		/// </summary>
		private void processReadForm( String alias,bool isReadOnly ) 
		{
			ArrayList	pending = new ArrayList();
			oXML = ocm.xml;
			int		i;
			String	tp;
			string	v, ff, val;
			XmlNode	tab = oXML.selectNode("//Form/Database/Table[@alias='"+alias+"']");
			XmlNodeList fl = oXML.selectNodes(FIELDS(alias));
			bool xmldb = isXMLdb(tab);
			scondition =xmldb?getKeyXML(tab) : getKeyValues(oXML.selectNodes("//Form/Database/Table[@alias='" + alias +"']/PK"),alias);

			ocm.setargv("_KEY."+alias,addAlias(scondition,alias));
			if ( isNotNullKey( scondition ) && fl != null ) 
			{
				sfield ="";
				// The table's condition attribute narrows the read further.
				if ((ff = oXML.getAttr("condition", tab )) != "") scondition = scondition + " and " + ff;
				if (xmldb)
				{
					string xkey = extractKeyXML(scondition);
					if ( isRichText( xkey ) )
					{
						com.entree.utility.xmldom t = new com.entree.utility.xmldom();
						t.loadXML(getRichtext( xkey ));
						foreach (XmlNode f in fl)
						{
							String f_id = oXML.getAttr("id",f);
							if (t.selectNode("//Field[@id='" + f_id + "']") != null)
							{
								val = t.getAttr("value");
								v = "";
								ff = oXML.getAttr("auto", f).ToLower();
								if (!ff.Equals("password"))
								{
									ff = getFieldFormat( f,ff );
									if (ff != "") {
										if (ff[0] == 'D' )	v = ocm.getDateTime( val, ff );
									} else	v = val ;
								}
								oXML.setAttr("value",v,f );
								oXML.setAttr("prevalue",v,f );
								tp = oXML.getAttr( "tp" ).ToLower();
								if (!v.Equals(""))
									if ( tp.Equals("selectbox") || tp.Equals("radiobtn"))
										setSubList(f, v );
									else if ( tp.Equals("checkbtn") )
										setCheckBtn( f, v, isReadOnly );
									else if ( isAttachment(tp) )
										getAttachment( f,v );
									else if ( tp.Equals("html")) 
										getRichtext( f, v );
							} 
						}
					}
				}
				else
				{
					String name = oXML.getAttr("name", tab);
					foreach (XmlNode f in fl) 
					{
						String fie_id = oXML.getAttr("id",f);
						// Reserved column names get quoted, e.g. df.size becomes df."size", before
						// the alias is stripped.
						fie_id = handleDbReservedWord(fie_id);
						if ( !fie_id.Equals( "" ) ) sfield =sfield+","+getFieldname( fie_id );
					}
					if ( sfield != "" ) {
						db.Execute("select " +sfield.Substring(1)+" from "+name+" where "+scondition );
					
						if (db.next()) {
							i = 1;
							// i follows the field order used to build sfield, so result column i
							// belongs to field f.
							foreach (XmlNode f in fl) {
								v = "";
								ff = oXML.getAttr("auto",f).ToLower();
								if (!ff.Equals("password"))
								{
									ff = getFieldFormat( f,ff );
									if (ff != "") {
										if (ff[0] == 'D' )	v = ocm.getDateTime( db.rsDateTime( i ), ff );
									} else	v = db.rs( i );
								}
								oXML.setAttr("value",v,f );
								oXML.setAttr("prevalue",v,f );
								tp = oXML.getAttr( "tp" ).ToLower();
								if (!v.Equals(""))
									if ( tp.Equals("selectbox") || tp.Equals("radiobtn"))
										setSubList(f, v );
									else if ( tp.Equals("checkbtn") )
										setCheckBtn( f, v, isReadOnly );
									else if ( isAttachment(tp) )		pending.Add( new object[] { "atth", f, v } );
									else if ( tp.Equals("html")) pending.Add( new object[] { "html", f, v } );
								++i;
							}
						}
						// The result set closes before the deferred attachment and rich-text
						// queries run.
						db.rsClose();
					}
				}
			}
			else if ( !ocm.argv( "_Action" ).Equals( "_NEW" )) {
				XmlNode sec;
				if ((sec = oXML.selectNode("//Form//Section[@id = '"+alias+"']")) != null)
				{
					// Hides the Section for this alias when no record key exists; selectNode made
					// it the current node.
					oXML.setAttr("hi", "true");
					if (oXML.selectNode(ocm.getBtn("Cancel"), sec) != null) {
						bool show = true;
						int show_cancel = ocm.toInt(ocm.Application("ShowCancelButton"));
						// ShowCancelButton is a bit mask: bit 2 keeps the Cancel button visible on
						// _OPEN and bit 4 on _EDIT, e.g. 6 keeps it visible on both.
						if (ocm.argv("_Action").Equals("_OPEN") && (show_cancel & 2) != 0 ||
							ocm.argv("_Action").Equals("_EDIT") && (show_cancel & 4) != 0)
							show = false;
						// selectNode moved the current node to the Cancel button, so this hides
						// the button itself.
						if (show) oXML.setAttr("hi","true");
					}
				}
			}
			else
				foreach (XmlNode f in fl) {
					v = oXML.getAttr("value",f );
					tp = oXML.getAttr( "tp" ).ToLower();
					if (!v.Equals(""))
						if ( isAttachment(tp) )		pending.Add( new object[] { "atth", f, v } );
						else if ( tp.Equals("html")) pending.Add( new object[] { "html", f, v } );
				}

			foreach (object[] obj in pending) {
				tp = (string)obj[0];
				if (tp.Equals( "html"))
					getRichtext( (XmlNode)obj[1], (String)obj[2] );
				else
					getAttachment((XmlNode)obj[1],(String)obj[2]);
			}
			// Ref-based values resolve last so they can use the keys and values just read.
			fieldReference(false);
		}

		public void addArgv( xmldom xml ) 
		{
			oXML = xml;addArgv( );
		}

		/// <summary>
		/// Go over	all arguments and add it to content
		/// </summary>
		public void addArgv( ) {
			string s,val;
			foreach (XmlNode t in oXML.selectNodes("//TabPage")) {
				if ( (s = oXML.getAttr("id",t)) == "" )  { s = "1"; oXML.setAttr("id",s,t); }
				if ( ( val = ocm.argv("_tabpage_"+s)) != "")
					oXML.setAttr("value",val,t);
				else {
					val = oXML.getAttr("value",t);
					if (val.Equals("")) val = "1";
					ocm.setargv("_tabpage_"+s,val);
				}
			}
			
			System.Collections.ArrayList	v =  new System.Collections.ArrayList();
			string ss;
			XmlNode	hdnn = oXML.addElem( "Hidden", oXML.selectNode("/Content/Form") );
			foreach (XmlNode f in oXML.selectNodes("//Field[starts-with(@id,'_')]"))
			{
				ss = oXML.getAttr("id",f);
				v.Add( ss );
				// add _FIELDID to hidden
				if ( ocm.isArgv( ss ) ) oXML.setAttr( "value",ocm.argv( ss ),f );
			}

			foreach (String arg in ocm.getArgv()) {
				if ( arg.Length > 0 && arg[0] == '_' && v.Contains( arg ) == false && ocm.argv( arg ).Length > 0  && arg.IndexOf( "_UID" ) < 0 ) {
					v.Add( arg );
					oXML.addElem( arg, ocm.argv( arg ), hdnn );
				}
			}

			v.Clear();
		}

		/// <summary>
		/// Reads every table, then the views, then the hidden arguments, in that order.
		/// </summary>
		public void readForm( bool isReadOnly ) 
		{
			foreach (XmlNode t in ocm.xml.selectNodes("//Form/Database/Table")) processReadForm( ocm.xml.getAttr("alias",t),isReadOnly );
			readView();
			addArgv();
		}

		/// <summary>
		/// The _REFRESH argument "true" re-reads every table, while a comma list re-reads only
		/// those aliases; an empty value re-reads none, but views and hidden arguments are rebuilt
		/// either way.
		/// </summary>
		public virtual void refreshForm( bool isRead ) 
		{
			string refarg = ocm.argv("_REFRESH");
			string[] a = refarg.Split( new char[] { ',' } );
			if ( a.Length > 0) 
			{
				if ( a[0].ToLower( ) == "true" ) 
				{
					foreach (XmlNode t in ocm.xml.selectNodes("//Form/Database/Table")) 
						processReadForm( ocm.xml.getAttr("alias",t),isRead );
				}
				else if (a[0] != "")
				{
					for ( int i = 0; i < a.Length; i++ )
						processReadForm( a[i],isRead );
				}
			}

			readView();
			addArgv();
		}

		///<summary> process Tag ref where the value is updated by a SELECT
		///		e.g. user.loginid can assignt userid </summary>
		public virtual void fieldReference( bool aall ) {
			XmlNode	f, s;
			string fm, ref_val;

			foreach (XmlNode f1 in oXML.selectNodes("Form//Field[@ref]"))
			{
				// For ref "$df.id" with key "df.id='5'" the field gets 5.
				ref_val = trimQuote( getValue( oXML.getAttr( "ref",f1 ) ) ).Replace("''","'");
				if ( !string.Equals( ref_val, "") )
				{
					oXML.setAttr("value", ref_val,f1);
					oXML.setAttr("prevalue","",f1);
				}
			}

			XmlNodeList nl = oXML.selectNodes("Form//Field/Ref");

			if ( nl != null ) {
				for ( int i = 0; i < nl.Count; i++ )
				{
					s = nl.Item(i);
					f = s.ParentNode;

					fm = getFieldFormat( f,"");
					string icols = null;
					string sql = oXML.getAttr("sql",  s);
					if (sql.Length>1&& sql.Substring(0,1).Equals("~"))
					{
						icols = oXML.getAttr("value", s);
						sql = "{CALL " + processTable(sql.Substring(1))+"}";
						db.Execute( sql );
					}
					else
						db.Execute( "select " + processTable(oXML.getAttr("value",  s)) + " from " + processTable(oXML.getAttr("sql",  s)) );
					while ( db.next() )
					{
						if (icols==null)
							if (!fm.Equals("") && fm.Substring(0,1).Equals( "D" )) 
								ref_val = ocm.getDateTime( db.rsDateTime(1),fm );
							else
								ref_val = db.rs(1);
						else
							if (!fm.Equals("") && fm.Substring(0,1).Equals( "D" )) 
							ref_val = ocm.getDateTime( db.rsDateTime(icols),fm );
						else
							ref_val = db.rs(icols);
						oXML.setAttr("value", ref_val,f);
					} 
					s = null;
				}
			}

			nl = null;
		}

		/// <summary>
		/// Error message fragments, in several languages, reporting a full-text query that
		/// contained only ignored words; displayPage treats an ODBC error containing one as an
		/// empty result instead of showing it.
		/// </summary>
		static readonly 
			string[]FULLTEXTIGNOREMSG={
								  "查询只含有被忽略的词","查詢只包含了被忽略的字",
								  "The query contained only ignored words",
								  "查询子句只包含被忽略的词","查詢條件只包含忽略的字",
								  "A clause of the query contained only ignored words"};

		public virtual void getSubList( XmlNode v ) { getSubList( v, null ); }

		/// <summary>
		/// Fills a SubList with Row elements from its table attribute. form is 1 when the value
		/// column equals the caption column (one select column) and 2 otherwise. With table "users
		/// where active=1", cp "name" and value "id", the query is select distinct name,id from
		/// users where active=1 and not(name is NULL) order by name. The afilter condition
		/// restricts the list; psql is the same query without it, used to add the row for the
		/// current value sf when the filter hid it.
		/// </summary>
		public virtual void getSubList( XmlNode v, String sf ) {
			bool	hasMatchedValue = false;
			String	f, nullvalue, ss, psql=null;

			if (oXML == null) oXML = ocm.xml;
			nullvalue = oXML.getAttr("nullvalue",v);
			bool acceptnull = nullvalue.Equals("");
			string cp = oXML.getAttr("cp",v );
			String	value = oXML.getAttr("value",v ).ToUpper( );
			int	form = value.Equals(cp.ToUpper( ))?1:2;

			String	sql = processTable(oXML.getAttr("table",v ));
			string afilter = oXML.getAttr("afilter",v );
			if ( !afilter.Equals( "" ) ) afilter = processTable( afilter );

			// check sql for "order by" clause
			int orderBy = sql.ToLower().IndexOf("order by");
			// An existing order by stays; its columns are added to the distinct select list,
			// leaving out those equal to the caption or value column.
			if (orderBy > 0)
			{
				String[] field = ocm.Split( sql.Substring(orderBy + 8),"," );
				f = cp.ToUpper( );
				for (int i=0;i<field.Length; i++) {
					field[i] = field[i].Trim().ToUpper();
					int j = field[i].IndexOf( " " );

					if ( j > 0 ) field[i] = field [i].Substring( 0, j );
					if ( field[i].Equals( f ) || field[i].Equals( value ) ) field[i] = null;
				}

				ss = "";
				for ( int i = 0; i < field.Length; i++ ) if ( field[ i ] != null ) ss = ss + "," + field[ i ];
				
				string sel = "select distinct " + cp + ( form == 1 ? ""	: "," + oXML.getAttr("value",v ) ) + ss + " from ";
				psql = sel + sql;
				if ( afilter.Equals( "" ) )
					sql = sel + sql;
				else
					sql = sel + sql.Substring( 0, orderBy ) + ( sql.IndexOf( "where" ) >= 0 ? " and (" : " where (" ) + afilter + ") " + sql.Substring( orderBy );
			}
			else
			{
				sql = "select distinct " + cp +
					(form == 1 ? "" : "," + oXML.getAttr("value",v )) +
					" from " + sql + (sql.IndexOf( "where" ) >= 0 ? " and ":" where ");
				f = "not(" + cp + " is NULL) order by " + cp;

				psql = sql + f;
				if ( !afilter.Equals( "" ) ) sql = sql + " (" + afilter + ") and ";
				sql = sql + f;
			}
			

			db.Execute(sql);
			while ( db.next() ) {
				// Setting the current node makes addElem create the Row as a child of this
				// SubList.
				oXML.node = v;
				oXML.addElem("Row","");
				oXML.setAttr("cp",db.rs(1) );
				// A null value is written as is when nullvalue is empty; otherwise nullvalue
				// replaces it.
				if (acceptnull || !db.rsIsNull(form))
				{
					String rowValue = db.rs(form);
					oXML.setAttr("value",rowValue );
					if (sf!=null && sf.Equals(rowValue)) hasMatchedValue=true;
				}else
					oXML.setAttr("value",nullvalue );
				oXML.setAttr("src","db");
			}

			// add row which is not satisfied with afilter
			if (sf!=null && !hasMatchedValue && !afilter.Equals(""))
			{
				db.Execute(psql);
				while (db.next())
				{
					if (db.rs(form).Equals(sf))
					{
						oXML.node = v;
						oXML.addElem("Row","");
						oXML.setAttr("cp",db.rs(1) );
						oXML.setAttr("value",db.rs(form) );
						break;
					}
				}
			}

			db.rsClose();
		}

		/// <summary>
		/// Replaces %1%, %2%, ... in the first "|" piece with the unquoted values of the following
		/// pieces, e.g. "id %1%|$df.id" gives id 5 when the key holds df.id='5'.
		/// </summary>
		public string parseReference( string s ) {
			if ( string.Equals( s, "" ) ) return "";

			String[]	refValue = s.Split( new char[] {'|'} );

			for ( int i = 1; i < refValue.Length; i++)
				refValue[0] = refValue[0].Replace("%"+i+"%",trimQuote( getValue( refValue[i].Trim( ) ) ).Replace("''","'") );

			return refValue[0];

		}

		/// <summary>
		/// Resolves every "|" piece to its unquoted value.
		/// </summary>
		public string[] processSubstArray( string s ) {
			String[]	refValue = s.Split( new char[] {'|'} );
			for ( int i = 0; i < refValue.Length; i++ )
				refValue[i] = trimQuote( getValue( refValue[i].Trim( ) ) ).Replace("''","'");
			return refValue;
		}

		public string processSqlSubst( string s ) { return processTable( s ); }

		/// <summary>
		/// Like parseReference but keeps SQL quoting, so "select * from t where id=%1%|$df.id"
		/// gives ...id='5'.
		/// </summary>
		private string processTable( string s ) {
			if ( string.Equals( s, "" ) ) return "";

			String[]	refValue = s.Split( new char[] {'|'} );

			for ( int i = 1; i < refValue.Length; i++)
				refValue[0] = refValue[0].Replace("%"+i+"%",getValue( refValue[i].Trim( )));

			return refValue[0];
		}

		/// <summary>
		/// Get the value for node
		/// </summary>
		/// <param name="s"> the value defined in stylesheet </param>
		/// <returns> the real value </returns>
		string	getValue( string s ) { return getValue(s,false); }
		/// <summary>
		/// Resolves a value token to SQL text. Empty gives ''. docACL(x) and wfapi(id) call the
		/// document ACL or read a workflow attribute. Names starting "_" resolve to the ACL join
		/// for _ACL, the raw session list for _GUIDList/_PTIDList, otherwise a session value, an
		/// argument or a field value, quoted and escaped. "$alias.col" reads the record key,
		/// "#name" quotes an argument, and a dotted id reads the field value, falling back to its
		/// argument. Any other text is returned as is, and unresolved tokens give ''.
		/// </summary>
		string	getValue( string s, bool alsoTryArgv) {

			if ( string.Equals( s, "" ) ) return "''";
			if ( s.IndexOf( "docACL(" ) == 0 ) {
					// Searching from index 7 skips the "docACL(" prefix; without a closing
					// parenthesis the token falls through to ''.
					int c = s.IndexOf(")",7);
					if ( c >= 0 ) return ocm.getDocumentACL( s.Substring(  7, c-7 ) );
			} else if (s.IndexOf("wfapi(") == 0) {
				int c = s.IndexOf(")");
				if (c > 0) {
					string nmWFAttr = s.Substring("wfapi(".Length, c - "wfapi(".Length);
					if (oXML.selectNode("//Workflow/ProcessInstanceAttribute[@id='" + nmWFAttr + "']") != null)
						return "'" + ocm.EscapeSQL(oXML.getAttr("value")) + "'";
				}
			} else if ( s[0] == '_' ) {
				if (s == "_ACL") return GetACL();
				if (s == "_GUIDList" || s == "_PTIDList" )	return ocm.Session( s.Substring( 1 ) );
				if ( ocm.isSession(s.Substring(1)) ) return "'" + ocm.EscapeSQL(ocm.Session( s.Substring( 1 ) )) + "'";
				if ( ocm.isArgv( s ) ) return "'" + ocm.EscapeSQL(ocm.argv( s )) + "'";
				if ( oXML.selectNode("//Field[@id='"+s+"']") !=null ) return "'" + ocm.EscapeSQL(oXML.getAttr( "value" ))+"'";
			}
			else if ( s[0] == '$' ) { s = s.Substring(1);
				// "$df.id" looks up df.id in "_KEY.df" and returns its literal, e.g. '5'.
				s = extractDockey("_KEY."+getAlias(s),s);
				return string.Equals( s,"" ) ? "''" : s;
			}
			else if (s[0] == '#') return "'"+ ocm.EscapeSQL(ocm.argv( s.Substring(1) ))+"'";
			else if (s.IndexOf(".") >= 0) {
				if ( oXML.selectNode("//Field[@id='"+s+"']") !=null ) {
					string n = oXML.getAttr("value");
					if ( n.Length == 0 && ocm.isArgv( s ) ) n = ocm.argv(s);
					return "'" + ocm.EscapeSQL(n)+"'";
				}
			}
			else	
				if ( s != "" ) return s;

			return "''";
		}

		///<summary>Extract the alias from field id</summary>
		private string getAlias( string s) {
			int pos = s.IndexOf(".");
			if ( pos >= 0 )	return s.Substring( 0, pos );

			return "";
		}
		///<summary> check whether parent ID exists  </summary>
		private bool viewParentID( XmlNode v ) {

			XmlNode s = v.ParentNode;
			if (s != null) return oXML.getAttr("id",s).Equals("detail");

			return false;
		}

		/// <summary>
		/// When an external xml file is to be rendered, call this function.
		/// </summary>
		/// <param name="xml"> The external XML bo </param>
		public void readView( xmldom xml ) {
			oXML = xml;
			readView( );
			oXML  = ocm.xml;
		}

		/// <summary>
		/// Fills every View of oXML. Ref values are resolved first so view SQL substitution sees
		/// them, and stored per-user page sizes are loaded. For each view: shared state is reset, a
		/// changed page size is saved, the SQL parts load through getSQL, processSearchFields adds
		/// search conditions, each header column adds to the select list and row template, then a
		/// calendar, tree or paged list is built and captions, selection, grouping and pagination
		/// are added. Sort, filter, order and selected-row arguments are kept in a Hidden element
		/// for the next request.
		/// </summary>
		public virtual void readView( ) {
			fieldReference(false);
			XmlNode	vphidden, vpdata;
			String	id,view_name="",kk,lvtp;
			int		i,j,ii,f,maxNrow;
			string	kv;
			string	p = "", s = "";

			view_name="";

			maxNrow = ocm.toInt( ocm.Application( "MaxUserViewNrow" ) );
			if (maxNrow <= 0)
				htUserNrow = null;
			else
			{
				htUserNrow = new Hashtable();

				// retrieve records from _en_viewnrow
				try {
					db.Execute("select * from \"_en_viewnrow\" where ugid='" + ocm.Session("UID") + 
						"' and enid=N'" + ocm.EscapeSQL(ocm.argv("_enid"))+"'");
					while ( db.next() ) htUserNrow[db.rs("viewname")] = db.rs("nrow"); 
				}catch (Exception) {htUserNrow = null;}
			}

			foreach (XmlNode v in oXML.selectNodes("//View")) {
				view_name = oXML.getAttr("name",v );
				scondition = sfield = spattern = sfield_ext = sOrder = sViewXML = "";
				vphidden = oXML.addElem("Hidden",v);
				oXML.setAttr("selectrow",ocm.argv( view_name+"row"+ocm.argv("_enid") ),v );

				lvtp = oXML.getAttr( "tp",v ).ToLower();

				// add view pagesize record
				if ( htUserNrow != null && view_name.Length > 0 && ocm.argv("_enid").Equals( ocm.Session( "~prvEnid" ) ) && ocm.isArgv( view_name + "PageSize" ) ) {
					string cpg, ppg = ocm.argv( view_name + "PageSize" );
					cpg = ocm.argv( "$PRE."+ view_name + "PageSize" );
					if ( !ppg.Equals( cpg ) ) {
						ii = ocm.toInt( ppg );
						if ( ii > 0 ) {
							// Requests above MaxUserViewNrow are capped, e.g. limit 50 and request
							// 200 store 50.
							if ( ii > maxNrow ) ppg = "" + maxNrow;
							htUserNrow[ view_name ] = ppg;
							System.Collections.ArrayList	prm = new System.Collections.ArrayList();
							prm.Add( ppg );
							prm.Add( ocm.Session("UID") );
							prm.Add( ocm.argv("_enid") );
							prm.Add( view_name );

							// No updated row means no stored size yet, so the same parameters, in
							// the same order, are inserted.
							if ( db.ExecuteNonQuery("update \"_en_viewnrow\" set nrow=? where ugid=? and enid=? and viewname=?",prm,null) <= 0)
								db.ExecuteNonQuery("insert into \"_en_viewnrow\" (nrow,ugid,enid,viewname) values (?, ?, ?, ?)",prm,null);
						}
					}
				}

				if ( getSQL(v) ) 
				{
					if ( (vpdata = oXML.selectNode("./Data",v) ) == null )	vpdata = oXML.addElem("Data",v);
					isViewXML = !string.Equals(sViewXML,"");
					if ( !string.Equals(scondition,"") || !viewParentID(v) ) 
					{
						DB	vdb;
						bool	useSeperateConnection;
						// Views with an xml attribute read a file through xmlDB; without a shared
						// connection a new DB is opened; otherwise the shared db is reused and
						// only its result set is closed at the end.
						if ( isViewXML ) {
							vdb = new com.entree.utility.xmlDB();
							vdb.createDB( ocm.Application( "ROMEpath" ) + "xml/" + sViewXML );
							useSeperateConnection=true;
						} else if ( ocm.io.db == null ) {
							vdb = new DB(ocm);
							useSeperateConnection=true;
						} else {
							vdb = ocm.io.db;
							useSeperateConnection=false;
						}

						// Bit 1 means run the query and bit 2 means the search criteria changed,
						// in which case the first page is shown.
						i = processSearchFields(view_name,v);

						if ( (i&2) != 0 ) f = 1; else f = getPage( view_name );
						
						processFilter( view_name );
						foreach (XmlNode c in oXML.selectNodes("Header//Col",v ))
						{
							sVwPattern = sVwToken = "";

							id = oXML.getAttr("id",c);
							// Nested header columns use the "|^" separator so processConstructView
							// places their values inside the preceding column.
							bool child = c.ParentNode.Name == "Col";
							// Column types choose the row-template entry: cbx gives a checkbox
							// (C), ico an icon link (X), acl an ACL link (A), and anything else a
							// data column plus an optional exid column and link (L).
							if ( oXML.getAttr("tp",c).ToLower() == "cbx") getCheckBox(oXML.selectNode("Link",c));
							else if ( oXML.getAttr("tp",c).ToLower() == "ico") processLink(oXML.selectNode("Link",c),"X");
							else if ( oXML.getAttr("tp",c).ToLower() == "acl") processLink(oXML.selectNode("Link",c),"A");
							else {

								getField(id,child?"|^":"|",oXML.getAttr("extp"));
								getField(oXML.getAttr("exid"),"");
								processLink(oXML.selectNode("Link",c),"L");
							}
						}

						// Trees are unpaged (nrow -1); their parent and child columns, with skey
						// as the default child, go into the extra select columns and name the
						// columns constructTree reads.
						if ( lvtp == "tree" ) {
							oXML.setAttr( "nrow", "-1", v );
							String tp = oXML.getAttr( "parent",v ), k = oXML.getAttr( "child",v );
							if ( k.Length <= 0 ) k = skey;
							p = getFieldname( k );
							s = getFieldname( tp );
							this.sfield_ext = sfield_ext + "|" + tp + "|" + k;
						}

						// Drops the leading "|" left by the appends.
						if ( !string.Equals(sfield_ext,"") ) sfield_ext = sfield_ext.Substring( 1 );

						if ( lvtp == "calendar" ) {
							sfield_ext = sfield_ext + "|" + getFieldname( oXML.getAttr( "startdate",v ) );
							if ( oXML.hasAttr( "enddate",v ) )	sfield_ext = sfield_ext + "|" + getFieldname( oXML.getAttr( "enddate",v ) );
							if ( (i&1) != 0 )
								readCalendar(vdb,v,vpdata,mergeFields(sfield.Substring(1),sfield_ext),stable,scondition);
						}
						else	{
							kk = getSortString( v,view_name,ocm.argv( view_name+"ColumnSort" ), ocm.argv( view_name+"ColumnSortext" ), ocm.argv( view_name+"Order" ) );
							if ( (i&1) != 0 )
							{
								// Returns { page count, row count } and leaves the page's full
								// result set open on vdb for the builders below.
								int[] lastpage = displayPage( vdb, skey, mergeFields(this.sfield.Substring(1),sfield_ext ), stable, scondition, kk ,f ,v );
								i = lastpage[0];	// max page
								if (lvtp == "tree") { 
									if (i != 0)	constructTree(vdb,vpdata,p,s,v);
									collapseExpand( view_name, vphidden, vpdata, "tg_"+view_name );
								}
								else {
									// f is the page addPagination marks; a page beyond the last
									// counts as page 1.
									if ( f > i ) f = 1;
									if ( i != 0 ) 
									{
										j = constructView(vdb, vpdata, v);
										// The larger of the counted rows and the rows actually
										// built becomes totalcnt.
										if ( j > lastpage[1])	lastpage[1] = j;
									}
									oXML.setAttr( "totalcnt",""+lastpage[1],v );

									//Translate Attribution for display
									string trns = "cp";
									if ( !ocm.Application("ViewTotalCountCaption").Equals("") ) 
									{
										oXML.setAttr( "cpTotalCnt",ocm.Application("ViewTotalCountCaption"), v );
										trns = trns + "|cpTotalCnt";
									}

									oXML.setAttr( "cpPrevPage","Previous Page", v );
									oXML.setAttr( "cpNextPage","Next Page", v );
									oXML.setAttr( "cpGotoPage","Goto Page", v );
									oXML.setAttr( "cpGoClick","GO", v );
									trns = trns + "|cpPrevPage|cpNextPage|cpGotoPage|cpGoClick";

									oXML.setAttr( "cpPageText","Page", v );
									oXML.setAttr( "cpPageOf","of", v );
									oXML.setAttr( "cpPageUnit","&nbsp;", v );
									if ( view_name != "" ) {
										oXML.setAttr( "cpPageSize","Number of Records per Page :", v );
										if ( htUserNrow != null && htUserNrow[ view_name ] != null ) oXML.setAttr( "userpagesize",(String)htUserNrow[view_name], v );
									}
									oXML.setAttr( "cpPageTo","To Page", v );
									// translate lists the caption attributes set above, some with
									// a style after the comma.
									trns = trns + "|cpPageText,PgStyle3|cpPageOf,PgStyle3|cpPageUnit,PgStyle3|cpPageSize,PgStyle3|cpPageTo,PgStyle3";
									oXML.setAttr("translate",trns,v);

									// Rows of a select-type view whose first column value occurs
									// in the "<id>_selected" argument (substring test) are marked
									// selected.
									if (oXML.getAttr("tp",v).Equals("select")) {							
										kv = ocm.argv(oXML.getAttr("id",v)+"_selected");
										oXML.setAttr("selected",ocm.argv(oXML.getAttr("id",v)+"_selected"),vpdata); 
										foreach (XmlNode n in oXML.selectNodes("Data/Row",v))
											if (kv.IndexOf( oXML.getAttr("value",n.FirstChild) )>=0)
												oXML.setAttr("selected","true",n);
									}
									// A first header column with group="true" groups consecutive
									// rows by its values.
									if ( oXML.selectNode( "Header/Col[position() = 1 and @group='true']", v ) != null )
										addGroup( v, oXML.selectNode( "Row", vpdata ), v, 1, "", "" );

									// Add pagination if required
									addPagination(v, f, lastpage[0]);
								}

								XmlNode nClip = getInfoSpaceClipNode( v, "Element" );
								if ( nClip != null && oXML.hasAttr( "morelink", nClip ) ) {
									string pgst = oXML.getAttr( "pgstyle", v );
									// On portal info-space pages the "more" link is switched off
									// when no rows remained, unless pgstyle is 2 with more than
									// one page.
									if ( hasMoreRows <= 0 && ( !pgst.Equals( "2" ) || i <= 1 ) ) oXML.setAttr( "morelink", "false", nClip );
								}
							}
						}
						if ( useSeperateConnection ) vdb.close( ); else vdb.rsClose( );
					}	// end of if there is key

					// Sets the noRecord message when the view produced no rows, unless the view
					// has norecord="false".
					if ( oXML.selectNode("Data/Row",v) == null & !oXML.getAttr("norecord",v).ToLower( ).Equals("false") ) ocm.msg = "noRecord";
					setViewparam( view_name+"ColumnSort", vphidden );
					setViewparam( view_name+"Filter", vphidden );
					setViewparam( view_name+"Order", vphidden );
					setViewparam( view_name+"row"+ocm.argv("_enid"), vphidden );
				}	//end of get sql from xml
				else if (lvtp.Equals("tree"))
					collapseExpand( view_name, vphidden, oXML.selectNode("Data", v), "tg_"+view_name );

				// A header column with a sync attribute names a value; when a data cell in that
				// column position equals it, that row becomes the selected row "view_<rowid>".
				if ( oXML.selectNode("Header//Col[@sync != '']",v) != null ) {
					string	synid = oXML.getAttr("sync");
					// oXML.node is the header Col just matched by the selectNode above.
					int idx = getColumnNo(oXML.node);
					if ( oXML.selectNode("Data//Col[position() = "+idx+" and @value = " +
						getValue( synid ) + "]", v ) != null )
						oXML.setAttr("selectrow", view_name+"_"+oXML.getAttr( "id", oXML.node.ParentNode),v);
				}
			}
		}

		/// <summary>
		/// Counts steps back to Header through previous siblings and, for nested columns, parents;
		/// the first top-level column gives 1.
		/// </summary>
		int getColumnNo( XmlNode n ) {
			int i = 0;
			while ( !n.Name.Equals( "Header" ) ) {
				if ( n.PreviousSibling != null ) n = n.PreviousSibling; else n = n.ParentNode;
				++i;
			}

			return i;
		}
		/// <summary>
		/// Marks tree rows that have child rows and whose "tg_&lt;view&gt;_&lt;rowid&gt;" argument
		/// is "1" as expanded, and records that argument in the Hidden element so the state
		/// survives the next request.
		/// </summary>
		public void collapseExpand( string vname, XmlNode pdata, XmlNode v, string lv ) {
			if ( v == null ) return;
			String exp = "", expv = "tg_"+vname+"_";
			foreach (XmlNode n in oXML.selectNodes(".//Row", v )) {
				exp = expv + oXML.getAttr( "id", n );
				if ( ocm.argv( exp ) == "1" && oXML.selectNode("Row",n)!=null ) {
					oXML.setAttr("expand","true", n);
					oXML.addElem( exp, "1", pdata );
				}
			}
		}

		///<summary>set previous view name and user input filter for query next time</summary>
		public void setViewparam( string key, XmlNode p ) {
			string	s = ocm.argv( key );
			if ( s != "" ) oXML.addElem( key, s, p );
		}

		/// <summary>
		/// Builds tree rows: each row goes under the Row whose id equals its parent column value,
		/// or at the top when none exists yet, so a parent must arrive before its children to nest
		/// them. Stops after topRows rows and marks hasMoreRows.
		/// </summary>
		private void constructTree(DB db,XmlNode pdata, string vkey, string vparent, XmlNode nView) {
			int	i = 0;
			XmlNode	n;
			XmlNodeList	cols;

			cols =oXML.selectNodes("Header/Col", nView);
			while ( db.next() ) {
				if (i++ >= topRows)
				{
					if (hasMoreRows<=0) hasMoreRows = 1;
					break;
				}
				if ( (oXML.node = pdata.SelectSingleNode("descendant::Row[@id='"+db.rs(vparent)+"']")) == null ) oXML.node = pdata;
				n = oXML.addElem( "Row" );
				oXML.setAttr( "id",db.rs( vkey ) );
				processConstructView(db,n,cols);
			}
		}

		/// <summary>
		/// Adds one Row per result row, each with a new rowid GUID, stopping at topRows. When more
		/// rows exist, the returned count is topRows+1 because the counter advances before the
		/// limit test.
		/// </summary>
		private int constructView(DB db,XmlNode pdata, XmlNode nView) {
			int	i = 0;
			XmlNode	n;
			XmlNodeList	cols;

			cols =oXML.selectNodes("Header/Col", nView);
			while ( db.next() ) {
				if (i++ >= topRows)
				{
					if (hasMoreRows<=0) hasMoreRows = 1;
					break;
				}
				oXML.node = pdata;
				n = oXML.addElem( "Row" );
				oXML.setAttr( "rowid", ocm.CreateGUID() );
				processConstructView(db,n,cols);
			}
			return i;
		}

		/// <summary>
		/// Tags consecutive rows with nested Group elements by the values of grouped columns: a new
		/// Group starts whenever column col's value changes, and the next column is grouped inside
		/// it when it is also marked group. Empty values show as [blank]. Returns the first row
		/// whose previous-column value differs from plv, so the caller continues there; rows AAB
		/// give Group A for rows 1-2 and Group B for row 3.
		/// </summary>
		private XmlNode addGroup( XmlNode v, XmlNode row, XmlNode gp, int col, string pval, string plv ) {
			bool hascl = oXML.selectNode( "Header/Col[position() =" + (col + 1) + " and @group='true']", v ) != null ;

			XmlNode newgp;
			string gpid = "";
			while( row != null ) {
				string tp = oXML.getAttr("value", oXML.selectNode("Col[" + col +"]",row) ).Trim();
				if ( tp.Equals("") ) tp = "[blank]";
				if ( col > 1 && !plv.Equals( oXML.getAttr("value", oXML.selectNode("Col[" + (col - 1) +"]",row) ).Trim() ) ) return row;
				if ( !tp.Equals( pval ) ) {
					newgp = oXML.addElem("Group",gp);
					oXML.setAttr("value", tp );
					gpid = ocm.CreateGUID();
					oXML.setAttr("id", gpid );
					if ( hascl ) {
						row = addGroup( v, row, newgp, col + 1, "", tp );
						continue;
					}
				}
				oXML.setAttr("id", gpid ,row);
				row = row.NextSibling;
				pval = tp;
			}

			return row;
		}

		// get transform attrib for sub-element.
		private XmlNode propagateTranslateAttrib( XmlNode ndParent, string elename ) {
			if (ndParent!=null && elename!=null && oXML.hasAttr("datatranslate", ndParent) )
			{
				XmlNode	ndChild;
				String	sa = oXML.getAttr( "datatranslate", ndParent );
				for ( ndChild = ndParent.FirstChild; ndChild!=null; ndChild = ndChild.NextSibling )
					if ( ndChild.Name.Equals( elename ) ) oXML.setAttr( "translate", sa, ndChild );
			}
			return ndParent;
		}

		// get col transform attrib.
		private XmlNode propagateTranslateAttrib( XmlNodeList nl, int iCol, XmlNode nd ) {
			XmlNode	n=null;
			if ( nl != null && nl.Count > iCol ) {
				n = nl.Item(iCol);
				string	s = oXML.getAttr( "datatranslate", n );
				if (!s.Equals("")) oXML.setAttr("translate", s, nd );
				oXML.getAttr("translate", nd );
			}
			return n;
		}

		/// <summary>
		/// Builds one row's cells from spattern. Link entries (first char L, C, A, X or W) hold a
		/// template whose {$} placeholders are filled, in order, from the columns named in the
		/// following entries; C, A and X create cells prefixed #, % or ~, while L and W set href on
		/// the last added cell. Data entries fill their {$} from the result row by position,
		/// counter a running across the row; a leading "^" puts the cell inside the preceding link
		/// cell.
		/// </summary>
		private void processConstructView(DB db, XmlNode prow,XmlNodeList nlCols) 
		{
			String sdata;
			string dt;

			int		i, j, k, ii, pos, a;
			char	c;
			string[]	s;
			XmlNode	col=null, href=null, hdrCol=null;
			XmlNodeList	colsBase = null;
			int		icChildCnt = 0;
			int		iColSeq = 0;

			s = spattern.Substring(1).Split( new char[] { '|' } );
			a = 0;
			i = 0;

			while ( i < s.Length ) 
			{
				c = s[i][0];
				if (c == 'L' || c == 'C' || c == 'A' || c=='X' || c == 'W' ) 
				{
					j = 1;
					k = 1; //anchor index
					sdata = "";
					do 
					{
						ii = 0;
						if ( (pos = s[i].IndexOf( "{$}", j )) >= 0 )
						{
							dt = "";
							try {
								dt = db.getResultSetDataType( s[i+k] );

								// for numeric value, remove callback string quote characters
								if (!bQuotedNum && db.isNumericType( dt ) || db.isDateTimeType( dt )) 
									if (pos > 0 && s[i][pos-1] == '\'' && s[i][pos+3] == '\'') { pos-- ; ii = 2; }
							} catch (Exception e) { tools.printErr(e, "getResultSetDataType()"); }

							if ( db.isDateTimeType( dt ) ) dt = ocm.saveDateTime( db.rsDateTime(s[i+k])); else {
								dt = db.rs(s[i+k]);
								// Values inside javascript links have backslashes, quotes and
								// double quotes escaped; W entries leave their fourth value as is.
								if ( c == 'L' || ( c =='W' && k != 4 ) ) {
									// replace certain characters for javascript;
									dt = ocm.replaceAll(dt, "\\", "\\\\");
									dt = ocm.replaceAll(dt, "'", "\\'");
									dt = ocm.replaceAll(dt, "\"", "\\&quot;");
								}
							}

							sdata = sdata + s[ i ].Substring(j, pos-j) + dt;
							// Moves past the "{$}" and any skipped closing quote.
							j = pos + 3 + ii;
							++k;
						}
					} while ( pos >= 0 );

					sdata = sdata + s[i].Substring(j);
					col = null;

					if (c == 'C') col = oXML.addViewCol( prow,"#"+sdata );
					else if (c == 'A') col = oXML.addViewCol( prow,"%"+sdata);
					else if (c == 'X') col = oXML.addViewCol( prow,"~"+sdata);
					else oXML.setAttr("href", sdata);
					// skip columns
					i+=k;
					if ( col!= null ) { 
						hdrCol = propagateTranslateAttrib( nlCols, iColSeq++, col );
						colsBase = null;
						icChildCnt = 0;
					}
				}
				else {
					j = 0;
					sdata = "";
					bool trim_tab = false;
					if ( s[i][0] == '^' ) { trim_tab = true ; j = 1; }

					do 
					{
						ii = 0;
						if ( ( pos = s[i].IndexOf( "{$}", j )) >= 0 ) 
						{
							if ( pos >= 2 )
							{
								// A two-character format ending in D-code before {$}, e.g.
								// "D3{$}", renders the column as a date with that format.
								if ( s[i][pos-2] == 'D' ) 
									sdata = sdata + s[i].Substring(j, pos-j-2) + ocm.getDateTime(db.rsDateTime(a+1),s[i].Substring(pos-2, 2));
								else
									sdata = sdata + s[i].Substring(j, pos-j) + db.rs(a+1);
							}
							else
							{
								try {
									if (!bQuotedNum && db.isNumericType( db.getResultSetDataType(a+1) ) 
										&& pos > 0 && s[i][pos-1] == '\'' && s[i][pos+3] == '\'') { pos-- ; ii = 2; }
								}catch (Exception ) {}

								sdata = sdata + s[i].Substring(j, pos-j) + db.rs(a+1); 
							}
							j = pos + 3 + ii;
							// Data placeholders take result columns 1, 2, ... in the order
							// getField added them to sfield.
							++a;
						}
					} while ( pos >= 0 );

					col = null;

					if ( trim_tab ) {
						col = oXML.addViewCol( href, sdata + s[i].Substring(j));

						// propagate <Col> datatranslate attrib. to component <Col><Col>
						if (hdrCol != null) {
							if (colsBase==null) colsBase = oXML.selectNodes("Col",hdrCol);
							propagateTranslateAttrib( colsBase, icChildCnt++, col );
						}
					}
					else {
						href = oXML.addViewCol(prow,sdata + s[i].Substring(j));
						hdrCol = propagateTranslateAttrib(nlCols, iColSeq++, href);
						colsBase = null;
						icChildCnt = 0;
					}
					i++;
				}
			}
		}

		/// <summary>
		/// Adds the "|" separated names in f2 to the comma list f1, skipping empty names, names
		/// that occur again later in f2 and names already in f1. For f1 "a,b" and f2 "b|c|c" the
		/// result is "a,b,c".
		/// </summary>
		private string mergeFields(string f1, string f2) {
			if ( f2 == null || string.Equals(f2, "")) return f1;
			string[] s1, s2;
			int i, j, l;
			bool flag;
			s1 = f1.Split(new char[] { ',' });
			s2 = f2.Split(new char[] { '|' });
			l = s2.Length;

			for (i = 0; i < l; ++i) {
				flag = true;
				for (j = i + 1; j < l; ++j)
					if (s2[i].Equals(s2[j])) {
						flag = false;
						break;
					}
				if (flag) {
					for (j = 0; j < s1.Length; ++j) {
						if (s2[i].Equals(s1[j])) {
							flag = false;
							break;
						}
					}
					if (flag) {
						if (!s2[i].Equals("")) f1 = f1 + "," + s2[i];
					}
				}
			}
			return f1;
		}

		/// <summary>
		/// process filter string.  the filter string -  will be  view_name + Filter from ocm.
		/// </summary>
		/// <param name="vname"> the view name </param>
		private void processFilter( string vname ) {
			// The "<view>Filter" argument is appended to the view condition as raw SQL.
			string s = ocm.argv(vname + "Filter");
			if (!string.Equals(s, "")) scondition =scondition + " and " + s;
		}

		/// <summary>
		/// decides which page to display
		/// </summary>
		/// <param name="vname"> the view name </param>
		private int getPage( string vname ) {
			int		i=1;
			if ( !ocm.argv( vname + "PageNumber" ).Equals("" ) )i = ocm.toInt(ocm.argv( vname + "PageNumber" ));
			String	s = ocm.argv( vname + "NextPage" );

			if ( string.Equals( s, "prev" ) ) { if (i > 1) --i; } else if ( string.Equals( s, "next" ) ) ++i;

			return i;
		}

		private string appendcommaString( String s )
		{
			if (!string.Equals(s, "")) return "," + s;
			else return "";
		}

		private bool isViewCol( XmlNode v, string id ) {
			foreach (XmlNode c in oXML.selectNodes("Header//Col",v))
				if ( id.Equals( oXML.getAttr("id",c) ) || id.Equals( oXML.getAttr("sortID",c) ) ) return true;
			return false;
		}

		/// <summary>
		/// Returns the order-by clause. A user sort is used only when it names a view column and an
		/// order of asc or desc; it moves the stp marker to that column and disables grouping.
		/// Otherwise the SQL/Order default is used and the column marked stp in the XML is stored
		/// as the current sort. For sort df.title and order desc the result is " order by df.title
		/// desc". Returns "" when neither exists.
		/// </summary>
		private string getSortString(XmlNode v,String vname, String sSort, String sSortext, String OrderString ) {
			string s = "";
			// a sort is a column of the view, its order asc or desc
			if ( !isViewCol( v, sSort ) ) sSort = "";
			if ( !isViewCol( v, sSortext ) ) sSortext = "";
			if ( !OrderString.ToLower().Equals("asc") && !OrderString.ToLower().Equals("desc") ) OrderString = "";

			if (!sSort.Equals("") || !sOrder.Equals(""))
				if (!string.Equals(sSort, "" )) {
					s = " order by " + sSort + " " + OrderString;
					s = s+appendcommaString( sSortext );

					// Clears the marker on the previously sorted column, which selectNode made
					// current.
					if ( oXML.selectNode("Header/Col[@stp != '']",v) != null ) oXML.removeAttr("stp");
					setFieldattr( sSort, "stp", OrderString, v );
				}
				else {	// get default column sorted attr from XML
					XmlNode nColumnSort = oXML.selectNode("Header/Col[@stp != '']",v);
					if ( nColumnSort != null ) {
						ocm.setargv( vname + "ColumnSort", oXML.getAttr("id", nColumnSort) );
						ocm.setargv( vname + "Order", oXML.getAttr("stp", nColumnSort) );
					}
					s = " order by " + sOrder;
				}

			// disable group if sort is applied.
			if ( !sSort.Equals( "" ) ) {
				foreach (XmlNode n in oXML.selectNodes("Header/Col",v)) oXML.removeAttr("group", n);
			}

			return s;
		}

		/// <summary>
		/// Removes the order items that contain sort, e.g. "a,b desc,c" without b gives "a,c".
		/// </summary>
		private string	trimSortOrder(string order, string sort)
		{
			if (string.Equals( sort, "")) return order;
			string s = "";

			string[] corders = order.Split(new char[] {','});
			for (int i=0; i < corders.Length; i++)
			{
				if (corders[i].IndexOf(sort) < 0)
					s = s + "," + corders[i];
			}
			return string.Equals(s,"") ? "" : s.Substring(1);
		}

		/// <summary>
		/// A view's own Database element wins over the form's.
		/// </summary>
		private XmlNode getDBNode( XmlNode v ) {
			if (oXML.selectNode("./Database",v) == null ) return oXML.selectNode("//Form/Database"); 

			return oXML.selectNode("Database",v );
		}

		/// <summary>
		/// The argument overrides the attribute; "#null" in any case means an empty search and is
		/// kept as "#null" in the node's value.
		/// </summary>
		private string getSearchValue( XmlNode s,String vname, String fname )
		{
			string value1 = oXML.getAttr(vname,s);
			string vfname = ocm.isArgv(fname) ? ocm.argv(fname) : null;

			if (vfname!=null && vfname.ToLower().Equals("#null") ) {
				value1 = "";
				oXML.setAttr("value", "#null", s);
			}
			else if (vfname!=null) value1 = vfname;

			return value1.Trim( );
		}

		/// <summary>
		/// process search variables in string enum
		/// </summary>
		private int processSearchFields(string vname,XmlNode v) {
			int		ret = 1;
			String spatt="", value1,pvalue;
			string type,key_name, format;

			String	sdf = ocm.Application("DefaultSearchType");

			foreach (XmlNode s in oXML.selectNodes(".//Field[@disable = 'true']", v) ) {
				key_name = oXML.getAttr("id",s);
				oXML.setAttr("id", vname+"_sch_"+key_name,s);
				oXML.setAttr("extp", "search",s);
				if (ocm.isArgv(vname+"_sch_"+key_name)) {
					value1 = ocm.argv(vname+"_sch_"+key_name);
					oXML.setAttr( "value",value1,s);
				} else value1 = "";
				format = oXML.getAttr("stp",s);
				if (format.Equals("dateRange") || format.Equals("range"))
				{
					value1 = ocm.argv(vname+"_sch_"+key_name+"_to_");
					if (!value1.Equals(""))
						oXML.setAttr("value_to",value1,s);
				}
			}

			foreach (XmlNode s in oXML.selectNodes(".//Field[not(@disable = 'true')]", v) ) {
				key_name = oXML.getAttr("id",s);
				oXML.setAttr("id", vname+"_sch_"+key_name,s);

				type = oXML.getAttr("stp",s);
				if ( oXML.getAttr("cp").Equals("") ) oXML.setAttr("cp", getFieldattr( key_name, "cp", v ),s);

				value1 = getSearchValue(s, "value",vname+"_sch_"+key_name);
				pvalue = getSearchValue(s, "value","$PRE."+vname+"_sch_"+key_name);
				// A value differing from the one rendered last time sets bit 2 so readView resets
				// to the first page.
				if ( !value1.Equals( pvalue ) ) ret |= 2;
				oXML.setAttr( "extp","search",s );
				oXML.setAttr( "value",value1,s );
	
				// Range types are processed even with an empty "from" value so a lone "to" bound
				// still applies.
				if ( !string.Equals(value1, "" ) || type.Equals("dateRange") || type.Equals("range") ) {
					format = oXML.getAttr("format",s).ToLower();
					// Marks the chosen option when the search field is a select list.
					setSubList(s, value1);
					if (oXML.getAttr("tp",s).Equals("CheckBtn")) 
					{
						String[]	argvs = ocm.Split(value1, ",");
						string	instr = null;
						for (int i=0; i<argvs.Length; i++)
						{
							if (i==0) instr = "'" + ocm.EscapeSQL(argvs[i]) + "'";
							else instr = instr + ",'"+ ocm.EscapeSQL(argvs[i]) + "'" ;
						}
						if (instr!=null)
							spatt = spatt + " and " + key_name + " in (" + instr + ")";
					}
					else if (type.Equals("dateRange") || type.Equals("range") || format.IndexOf("date")>=0)
					{
						if (type.Equals("dateRange") || type.Equals("range") )
							pvalue = getSearchValue(s,"value_to",vname+"_sch_"+key_name+"_to_");
						else
							pvalue = value1;

						oXML.setAttr( "value_to",pvalue,s );
						if (!value1.Equals(""))
							spatt = spatt + " and "+key_name + " >= " + getSearchFieldValue(value1,s,0);
						if (!pvalue.Equals(""))
							if (oXML.getAttr("format").Equals("date"))
								spatt = spatt + " and "+key_name + " < " + getSearchFieldValue(pvalue,s,1);
							else
								spatt = spatt + " and "+key_name + " <= " + getSearchFieldValue(pvalue,s,0);
					}
					else if (oXML.getAttr("format",s).ToLower().IndexOf("date")>=0)
					{
						format = ocm.getSearchDate(key_name,value1,format);
						if (!string.Equals( format,"")) spatt = spatt + " and " + format;
					}
					else
					{
						if (type.Equals("") && oXML.getAttr("tp",s).Equals("TextBox"))
							type = sdf;

						if ( type.Equals( "fulltext" ) ) spatt = spatt + " and " + ocm.fulltextSql(db,key_name,value1);
						else {
							if ((oXML.selectNode("./SubList[@nullvalue and @nullvalue = '"+value1+"']",s) != null) )
								value1 = " is NULL ";
							else
								if ( string.Equals(type, "exact") ) value1 = "=" + getSearchFieldValue(value1, s,0);
								else if (string.Equals(type, "wild")) value1 = " like N'%"+ocm.EscapeSQL(value1)+"%'";
								else if (type.Equals("pattern")) value1 = " like N'"+ocm.EscapeSQL(value1)+"'";
								else value1 = " like N'"+ocm.EscapeSQL(value1)+"%'";

							// On DB2 the column is cast with CHAR() before the comparison.
							if ( ocm.Application( "dbtype" ).Equals( "DB2" ) ) {
								spatt = spatt + " and CHAR(" + key_name +")" + value1;
							}
							else
								spatt = spatt + " and "+key_name + value1;
						}
					}
				}
			}

			if ( spatt.Equals( "" ) && oXML.getAttr("search",v).Equals( "manual") ) 
			{
				// With search="manual" and no criteria, bit 1 is cleared so no query runs and the
				// noRecord message is suppressed; nodefault does the same only on a page's first
				// visit.
				ret &= ~1;
				oXML.setAttr("norecord","false",v);
			}
			if ( spatt.Equals( "" ) && oXML.getAttr("search",v).Equals( "nodefault") 
				&& !ocm.argv("_enid").Equals(ocm.Session("~prvEnid")) ) 
			{
				ret &= ~1;
				oXML.setAttr("norecord","false",v);
			}


			// spatt starts with " and ", which is dropped when no earlier condition exists.
			if (string.Equals(scondition, "")) scondition = string.Equals(spatt,"") ? "" :spatt.Substring(5);
			else scondition += spatt;

			return ret;
		}

		/// <summary>
		/// For the stp marker, a sortable column whose sortID matches is preferred; otherwise the
		/// column is found by id.
		/// </summary>
		private void setFieldattr(String sfield,String attr, String sValue,XmlNode v)
		{
			XmlNode	s = null;
			//get from col with sort=true and sortid=xxx
			if ( attr.Equals("stp") )
				s = oXML.selectNode("Header/Col[@sort='true' and @sortID='"+sfield+"']",v);
			if ( s == null )
				s = oXML.selectNode("Header/Col[@id='"+sfield+"']",v);

			if (s != null)
				oXML.setAttr(attr,sValue,s);
		}

		private string getFieldattr(String sfield,String attr, XmlNode v) {
			return oXML.getAttr(attr,oXML.selectNode("Header/Col[@id='"+sfield+"']",v));
		}

		/// <summary>
		/// Checkbox columns take their value template from the link's key definition.
		/// </summary>
		private void getCheckBox( XmlNode link ) {
			if (link == null) return;

			String	key = oXML.getAttr("key",link);
			String	alias = oXML.getAttr("alias",link);
			extractLink( link, key, alias );
			spattern = spattern + "|C" + sVwPattern +sVwToken ;
		}

		/// <summary>
		/// Appends a javascript link template, coded tp, to spattern. A _popup enid calls
		/// popupReturn with the column's and key's values; key "workflowkey" calls workflowOpen
		/// with five workflow columns under code W; any other link calls func (default docSubmit)
		/// with enid, alias, key pattern, action (default _OPEN), param and appid. A func starting
		/// with "$" gets "this," as its first argument, and the &amp;quot; entities keep the quotes
		/// valid inside the href attribute.
		/// </summary>
		private void processLink( XmlNode link,string tp ) {
			int len;

			if (link == null) return;
			String key = oXML.getAttr("key",link );
			string action = oXML.getAttr( "action" );
			if ( string.Equals( action, "" ) ) action = "_OPEN";
			string	alias = oXML.getAttr("alias") ;
			if (string.Equals(alias, "" )) alias = "df";
			// An enid taken from a column becomes a {$} filled per row.
			string enid = getLink_enid( oXML.getAttr("enid") );

			if ( enid == "_popup" ) {
				String flinkfield = oXML.getAttr("id", link.ParentNode);
				sVwToken += "|" + getFieldname(flinkfield);
				sfield_ext += "|" + flinkfield;

				flinkfield = oXML.getAttr("key", link);
				sVwToken += "|" + getFieldname(flinkfield);
				sfield_ext += "|" + flinkfield;

				spattern = spattern + "|" + tp + "javascript:popupReturn('{$}','{$}')" + sVwToken;
			} else if ( key == "workflowkey" ) {
				String[] s = new String[] { "\"_id\"", "\"_class\"", "\"_dockey\"","\"_docvalue\"","\"_action\"" };
				for (len = 0; len < s.Length; ++len) {
					sfield_ext = sfield_ext+"|"+alias+"."+s[len];
					sVwToken = sVwToken+"|" +s[len];
				}
				key=ocm.argv("_KEY."+alias);

				tp = "W";
				spattern = spattern + "|" + tp + "javascript:workflowOpen('{$}','{$}','{$}','{$}','{$}')" + sVwToken;
			}
			else {
				extractLink( link, key, alias );
				String s_func = oXML.getAttr( "func", link );
				if ( s_func == "" ) s_func = "docSubmit";
				String pattern = "";
				if (s_func[0] == '$')
					pattern =  "this,";

				spattern = spattern + "|" + tp + "javascript:"+ s_func + "(" + pattern + "&quot;" + enid + "&quot;,&quot;" + alias + "&quot;,&quot;" +
					ocm.replaceAll(sVwPattern, "\"", "\\&quot;" ) + 
					( !string.Equals(action,"") ? "&quot;,&quot;" + action : "" )+ "&quot;,&quot;" + 
					oXML.getAttr("param", link) + "&quot;,&quot;" +
					ocm.replaceAll(oXML.getAttr("appid", link), "\"", "\\&quot;" ) + "&quot;)" + sVwToken;
			}

			if ( ( len = alias.IndexOf( "|" ) ) >= 0 ) key = ocm.argv( "_KEY." + ( len >= 0 ? alias.Substring(0,len-1) : alias ) );
		}

		///<summary>check link and all function which need to change the enid.</summary>
		private string getLink_enid( string enid ) {
			string	s = null;
			int i;
			i = enid.ToUpper().IndexOf(" AS ");
			if ( i > 0 ) s = enid.Substring(i + 4); else if ( enid.IndexOf( "." ) >= 0 ) s = getFieldname( enid );
			if ( s == null ) return enid;
			sVwToken = sVwToken + "|" + s;
			sfield_ext = sfield_ext+"|"+enid;
			return "{$}";
		}

		/// <summary>
		/// Sets the link's key condition template: dockey uses the table PKs, viewkey the view's
		/// Select columns, column the column's own fields, columnvalue the keycol attribute. Any
		/// other key, e.g. df.id, gives sVwPattern df.id='{$}' with token id; "expr AS name" reads
		/// the value from column name.
		/// </summary>
		private void extractLink(XmlNode link, String key, String alias) {
			if ( key == "dockey" ) getDocKey( alias );
			else if ( key == "viewkey" ) getViewKey();
			else if ( key == "column" ) getColumn(link.ParentNode);
			else if ( key == "columnvalue" ) getColumnValue();
			else {
				String lnk_s, lnk_t;
				int i = key.ToUpper().IndexOf(" AS ");

				if ( i > 0 ) {
					lnk_s = key.Substring( 0, i );
					lnk_t = key.Substring(i+4);
				}
				else	{
					lnk_s = key; lnk_t = getFieldname(key );
				}
				sVwPattern = lnk_s + EqKEY;
				sVwToken = sVwToken + "|" + lnk_t;
				sfield_ext = sfield_ext + "|" + key;
				ocm.argv("_KEY."+getAlias(lnk_s));
			}
		}

		/// <summary>
		/// Turns the Select key list "df.id, df.v" into "df.id='{$}' and df.v='{$}'" with tokens id
		/// and v, and adds the columns to the extra select list.
		/// </summary>
		private void getViewKey() {
			string	kk="", kv="";

			String[] kn = skey.Split( new char[]{','} );
			for (int i = 0; i < kn.Length; i++) {
				kn[i] = kn[i].Trim();

				sfield_ext = sfield_ext+"|"+kn[i];
				kk = kk + " and " + kn[i] + EqKEY;
				kv = kv +"|" + getFieldname( kn[i] );

				ocm.argv("_KEY."+getAlias(kn[i]));
			}

			if (!string.Equals(kk ,"")) { sVwPattern = kk.Substring(4); sVwToken += kv; }
		}

		/// <summary>
		/// Builds the key template from the PKs of each "|" separated alias; getKey returns
		/// "template|col1|col2", split at its first "|".
		/// </summary>
		private void getDocKey(String alias) {
			string	fsk, kk="", kv="";
			int		j;

			String[] kn = alias.Split( new char[] {'|'} );
			for (int i=0; i<kn.Length; i++) {
				fsk = getKey( oXML.selectNodes("//Form/Database/Table[@alias='" + kn[i] + "']/PK") );
				j = fsk.IndexOf("|");
				kk = kk + " and " + fsk.Substring(0, j);
				kv += fsk.Substring(j);
				ocm.argv("_KEY."+getAlias(kn[i]));
			}

			if (!string.Equals(kk ,"")) { sVwPattern = kk.Substring(5); sVwToken += kv; }
		}

		/// <summary>
		/// Uses the column's id and exid expressions, split on "+"; quoted literal parts are
		/// skipped and every other part adds a key term and a token.
		/// </summary>
		private void getColumn(XmlNode n) {
			if ( n == null ) return;
			string kk="", kv="", kg="";

			string[] ff = new string[] { "id", "exid" };

			for (int i = 0; i < 2; ++i) {
				kg = oXML.getAttr(ff[i],n);
				if ( !string.Equals(kg,"") ) {
					String[] kn = kg.Split( new char[]{'+'} );
					for (int j = 0; j < kn.Length; ++j) {
						kn[j] = kn[j].Trim();
						if ( kn[j][0] != '\'') {
							sfield_ext = sfield_ext + "," + kn[j];
							kk = kk + " and " + kn[j] + EqKEY;
							kv = kv + "|" + getFieldname( kn[j] );
						}
					}
				}
			}
			string alias = oXML.getAttr("alias",oXML.selectNode("Link",n) );
			if ( !string.Equals(kk ,"")) { sVwPattern = kk.Substring(5); sVwToken += kv; }
		}

		/// <summary>
		/// The link value is just the keycol column's value.
		/// </summary>
		private void getColumnValue() {
			string kg = oXML.getAttr("keycol");
			sVwPattern = "{$}";
			sfield_ext = sfield_ext + "," + kg;
			sVwToken = sVwToken + "|" + getFieldname( kg );
		}

		/// <summary>
		/// Drops the alias: "df.title" gives title, and a name without a dot is returned whole.
		/// </summary>
		private string getFieldname(string field) { return field.Substring(field.IndexOf(".") + 1); }

		/// <summary>
		/// Loads the view's SQL element into the shared state: Select into skey, From into stable,
		/// Order, Group, the top row limit, distinct, an optional xml source, and a condition built
		/// from Where/Key, Where and Filter. A form Database in mode "tc" joins tcdocument for the
		/// current _AppID. Returns false without an SQL element or with an empty Select.
		/// </summary>
		private bool getSQL(XmlNode v) {
			if ( v == null ) return false;
			if ( oXML.selectNode("SQL",v) == null ) return false;

			sViewXML = oXML.getAttr( "xml" );

			skey = oXML.getNodeValue( "SQL/Select",v );
			if ( skey.Equals("") ) return false;
			stop = oXML.getAttr( "top" );
			topRows = ocm.toInt(stop);
			// Zero or a missing top value means no row limit.
			if (topRows <= 0) topRows = Int32.MaxValue;
			hasMoreRows = 0;
			sdistinct = oXML.getAttr( "distinct" );
			stable = processTable( oXML.getNodeValue( "SQL/From",v));
			sOrder = oXML.getNodeValue( "SQL/Order",v);
			sGroup = oXML.getNodeValue( "SQL/Group",v);

			scondition = getKeyValue( oXML.selectNodes( "SQL/Where/Key",v));
			string s2 = processTable(oXML.getNodeValue("SQL/Where",v));
			string s3 = processTable(oXML.getNodeValue("SQL/Filter",v));
			if ( s2 != null && !s2.Equals( "" ) )
				scondition = scondition + (string.Equals(scondition, "") ? "" : " and ") + s2;
			if ( s3 != null && !s3.Equals( "" ) )
				scondition = scondition + (string.Equals(scondition, "") ? "" : " and ") + s3;

			// if document mode "tc", joined the tcdocument
			if ( oXML.selectNode("//Form/Database")!=null && oXML.getAttr("mode").Equals("tc") )
				stable = stable + " join tcdocument tc on tc.objid=df.objid and tc.pobjid=N'"+ocm.EscapeSQL(ocm.argv("_AppID"))+"'";

			return true;
		}

		private string getKeyValue( XmlNodeList kl ) { return getKeyValue(kl,""); }
		/// <summary>
		/// Builds "col=value and ..." from PK nodes: a value attribute is resolved through
		/// getValue, otherwise the column's literal is read from "_KEY.&lt;alias&gt;". Identity PKs
		/// (id="true") lose their quotes unless QuoteSqlNumber is on, so key "df.id='7'" gives
		/// id=7. Returns "" when every value is empty, which marks a new record.
		/// </summary>
		private string getKeyValues( XmlNodeList kl,string alias ) 
		{ 
			string v, f;
			string key = "";
			string stp;
			bool	bIsNull = true;

			//get all keys' value
			foreach (XmlNode n in kl) 
			{
				v = oXML.getAttr("value",n);
				f = oXML.getAttr("name"); 
				stp = oXML.getAttr("id");

				if (!string.Equals(v,"")) {
					v = getValue(v,true);
					if (!v.Equals("''")) 
					{
						bIsNull = false;
						if (!bQuotedNum && stp.Equals("true") && v.Length >= 2 && v.Substring(0,1).Equals("'") )
							v = v.Substring(1,v.Length-2);
					}
					key = key + " and " + f + "=" + v;
				} else if (!string.Equals(f,"")) {
					v = getValue("$" + alias + "." + f);
					if (!v.Equals("''")) 
					{
						bIsNull = false;
						if (!bQuotedNum && stp.Equals("true") && v.Length >= 2 && v.Substring(0,1).Equals("'") )
							v = v.Substring(1,v.Length-2);
					}
					key = key + " and " + f + "=" + v;
				}
			}
			return !(key.Equals("") || bIsNull) ? key.Substring(5) : "";
		}
		//add selector equal getFieldValue
		private string getKeyValue( XmlNodeList kl,string alias ) { 
			string v, f;
			string key = "";

			for (int i = 0; i < kl.Count; i++) {
				v = oXML.getAttr("value",kl.Item(i));
				f = oXML.getAttr("name"); 

				if ( !string.Equals(v,"") ) {
					v = getValue(v);
					key = key + " and " + f + "=N" + v;
				} else if ( !string.Equals(f,"") && !string.Equals(alias,"")) {
					v = getValue( "$" + alias + "." + f );
					if ( !string.Equals(v,"''")) key = key + " and " + f + "=N" + v;
				}
			}
			return string.Equals(key ,"") ? "" : key.Substring(5);
		}

		/// <summary>
		/// Builds "alias.col='{$}' and ...|col1|col2" from PK nodes, with the alias taken from
		/// their Table, and adds the key columns to the extra select list; at least one PK node
		/// must be passed.
		/// </summary>
		private string getKey( XmlNodeList kl ) {
			string f, v;
			string k1, k2, alias;

			k1 = "";
			k2 = "";
			alias = oXML.getAttr("alias",kl.Item(0).ParentNode );
			for (int i = 0; i < kl.Count; i++) {
				v = oXML.getAttr("value",kl.Item(i));
				f = getFieldname( oXML.getAttr("name") );
				k1 = k1 + " and " + alias + "." + f + EqKEY;
				k2 = k2 + "|" + f;
				sfield_ext = sfield_ext+"|"+alias+"."+f;
			}

			return k1.Substring(5) + k2;
		}

		private void getField( String sInputfield, String seperator) { getField(sInputfield, seperator, ""); }

		/// <summary>
		/// Adds a column expression to the row template: parts split on "+" that aren't quoted
		/// become select columns and {$} placeholders (preceded by the date format for extp), while
		/// quoted parts become literal text. "df.first + ' ' + df.last" adds df.first,df.last to
		/// sfield and "{$} {$}" to spattern. Exceptions are printed to the console and ignored.
		/// </summary>
		private void getField(string sInputfield, string seperator,string extp) {
			try {
				int k, l;
				if ( string.Equals(sInputfield, "" ) ) return;
				if ( !string.Equals(seperator, "") ) spattern += seperator;
				String[] allfields = sInputfield.Split(new char[]{'+'});
				for (int i = 0; i < allfields.Length; i++) {
					allfields[i] = allfields[i].Trim();
					if ( allfields[i][0] != '\'') {
						this.sfield = this.sfield + "," + allfields[i];
						if ( !string.Equals(extp,"") ) spattern += ocm.getExtDateTime( extp );
						this.spattern = this.spattern + "{$}";
					} else {
						l = 0;
						k = allfields[i].Length;
						if (k >= 1 && allfields[i][0] == '\'' ) l = 1;
						if (k >= 2 && allfields[i][k-1] == '\'' ) k--;
						this.spattern = this.spattern + allfields[i].Substring(l, k-l ).Replace("\\'","'");
					}
				}
			} catch (Exception ee) { System.Console.WriteLine( ee.Message ); }
		}

		/// <summary>
		/// Cuts the text just before the last "order", e.g. "select x order by y" gives "select x".
		/// </summary>
		private string trimOrder(string s) {
			if ( s == "" ) return "";
			int k = s.ToLower().LastIndexOf("order");
			return (k >= 0) ? s.Substring(0, k -1) : s;
		}

		/// <summary>
		/// Stores the view's from, where and order text on the view node; a leading "order by "
		/// preceded only by spaces is dropped, so " order by df.title desc" becomes "df.title
		/// desc".
		/// </summary>
		private void keepViewSql(XmlNode ndPage,String sqlfrom,String sqlwhere,String sqlorder,String sqlgroup) {
			oXML.setAttr("sqlfrom",sqlfrom, ndPage);
			oXML.setAttr("sqlwhere",sqlwhere, ndPage);
			String	s = sqlorder.ToUpper();
			int	i = s.IndexOf("ORDER BY ");
			if ( i > 0 ) {
				int j = i - 1;
				while ( j >= 0 ) if ( s[j] == ' ' ) j--; else break;
				if ( j < 0 ) sqlorder = sqlorder.Substring( i + 9 );
			}
			oXML.setAttr("sqlorder", sqlorder, ndPage);
		}

		/// <summary>
		/// Display view page
		/// </summary>
		private int[] displayPage(DB db,String skey,String sfield,String stable,String scon,String sOrder,
			int PageNum,XmlNode ndPage) 
		{
			int[]	rt = {-1,-1};
			int		i,j,k,start,lastp,cnt=0;
			string  sub_sfield,rowKey;
			string	sqlcommand;
			string	nrow="",kk;
			string[]	v = null;
			string	s11,vname,paging;

			string	s1;
			vname = oXML.getAttr("name",ndPage);
			// get nrow
			nrow = oXML.getAttr( "nrow", ndPage );
			paging = oXML.getAttr( "paging", ndPage );
			if ( oXML.getAttr("pgstyle").Equals("") ) {
				s1 = ocm.Application("DefaultPaginationStyle");
				if ( s1.Length > 0 ) oXML.setAttr( "pgstyle", s1 );
			}

			// Page size comes from the view's nrow, then the user's stored size, then
			// DefaultViewNrow, then DefaultNrow.
			if ( nrow.Equals( "" ) ) {
				if ((htUserNrow!=null) && vname.Length > 0) {
					String	uval = (String)htUserNrow[ vname ];
					if ( uval != null ) nrow = uval;
				}

				if ( nrow.Equals( "" ) ) nrow = ocm.Application( "DefaultViewNrow" );
				if ( nrow.Equals( "" ) ) nrow = DefaultNrow;
				oXML.setAttr( "nrow", nrow );
			}
			i = Int32.Parse( nrow );
			if (i > 0 && paging.Equals( "3" )) {
				i = -1; // infinite nrow
				oXML.setAttr( "jump2page",""+PageNum );
			}

			if (!isViewXML)
			{
				// A condition starting with "order " is an order clause and is appended without
				// where.
				if ( !scon.Equals( "" ) )
					if ( scon.Length <= 6 || !scon.Substring(0,6).Equals("order " ))
						s11 = " where " + scon;
					else
						s11 = " " + scon;
				else	s11 = "";

				if (!sGroup.Equals("")) s11 = s11 + " group by "+sGroup;

				// count page
				if ( i < 0 ) 
					sqlcommand = "Select " + sfield +" From "+stable+s11+sOrder;
				else
				{
					v = skey.Split(new char[] { ',' });
					
					if (sdistinct.Equals("key")) s1 = " DISTINCT "; else s1 = " ";

					sqlcommand = "Select " + s1 + skey + " From " +
						stable + s11 + sOrder;
				}
		
				keepViewSql(ndPage, stable, scon, sOrder,sGroup);

				// do query
				try {
					db.Execute( sqlcommand, true );
				} catch ( System.Data.Odbc.OdbcException ie ) {
					bool maybeFullText = true;
					// Any ODBC error matching FULLTEXTIGNOREMSG returns an empty result silently;
					// other errors show in the info-space Section caption, or are rethrown
					// elsewhere.
					for ( j=0; maybeFullText && j < ie.Errors.Count; j++ ) {
						for ( int jj=0; maybeFullText && jj<FULLTEXTIGNOREMSG.Length; jj++ ) {
							if ( ie.Errors[j].Message.IndexOf(FULLTEXTIGNOREMSG[jj]) >= 0 ) maybeFullText = false;
						}
					}

					if ( maybeFullText ) {
						XmlNode	nf = getInfoSpaceClipNode( ndPage, "Section" );
						if ( nf != null ) oXML.setAttr( "cp", ie.Message, nf ); else throw ie;
					}

					rt[0] = 0;
					rt[1] = 0;
					return rt;
				}
				// Unpaged: the full query stays open for the builders and hasMoreRows marks it.
				if ( i < 0 ) {
					hasMoreRows = -1;
					return rt;
				}

				if (PageNum < 1) PageNum = 1;
				start = (PageNum - 1) * i;
				lastp = start + i;	// unreachable last page

				// Composite keys join row conditions with " or "; single keys use a comma list.
				if ( v.Length > 1 )	s11 = " or ";	else s11 = ",";

				sub_sfield = "";
				cnt = 0;
				string dt;
				while ( db.next( ) ) {
					if (cnt >= topRows)
					{
						hasMoreRows = 1;
						break;
					}

					// Keys of the first page are also collected and discarded once the page start
					// is reached; when the requested page lies beyond the last row, start is never
					// reached and the first page's keys remain, so page 1 is shown.
					if (cnt == start) sub_sfield = "";
					if ( cnt < i || ( start <= cnt && cnt < lastp ) ) {
						j = 0;
						rowKey = "";
						string aa;
						while ( j < v.Length ) {
							// Key literals follow the column type: dates through saveDateTime,
							// numerics bare unless QuoteSqlNumber, everything else quoted and
							// escaped.
							if ( db.isDateTimeType( dt=db.oRS.GetFieldType(j).FullName ) ) aa = ocm.saveDateTime(db.rsDateTime(j+1));
							else if ( !bQuotedNum && db.isNumericType( dt ) ) aa = db.rs(j+1);
							else
								aa = "'"+ocm.EscapeSQL(db.rs(j+1))+"'";

							if (v.Length<=1)	rowKey = aa;
							else if ( j == 0 )
								rowKey = v[j] + "=" + aa;
							else
								rowKey = rowKey + " and " + v[j] + "=" + aa;

							j++;
						}
						sub_sfield = sub_sfield + s11 + rowKey;
					} else if (paging.Equals("2") && cnt > lastp)	// until last page+1
						break;
					cnt++;
				}

				if ( !sub_sfield.Equals( "" ) ) if ( v.Length > 1 ) sub_sfield = "(" + sub_sfield.Substring(s11.Length) + ")"; else sub_sfield = v[0] + " in (" + sub_sfield.Substring(s11.Length) + ")";
			
				// query
				if ( sub_sfield == "" ) {
					rt[0] = rt[1] = 0;
					return rt;
				}

				// An optional Where2 element replaces the view condition in the second query;
				// selectNode left it as oXML.node.
				if (oXML.selectNode(".//Where2",ndPage) != null) 
				{
					kk = oXML.node.InnerText;
					if ( !kk.Equals("") ) kk = "(" + kk + ")";
					db.Execute( "Select " + sfield +" From " + stable + " Where " + sub_sfield +" and "+kk+sOrder );
				}
				else {
					if ( !scon.Equals( "" ) )
						if ( scon.Length <= 6 || !scon.Substring(0,6).Equals("order " ))
							s11 = " and " + scon;
						else
							s11 = " " + scon;
					else s11 = "";
					if (!sGroup.Equals("")) s11 = s11 + " group by "+sGroup;

					db.Execute( "Select " + sfield +" From " + stable + " Where " + sub_sfield + s11 + sOrder );
				}

				// Ceiling division: 25 rows at 10 per page give 3 pages.
				rt[0] = cnt/i + (cnt%i>0 ? 1 : 0);
				rt[1] = cnt ;
				return rt;
			}
			else {
				// xmlDB takes "fields|source" as its query text.
				db.Execute( sfield + "|" + stable );
				if ( i < 0 ) return rt;

				cnt = db.nrows;
				// A page past the end falls back to page 1; earlier rows are skipped with next(),
				// and nrows is cut at the page end so reading stops there.
				if ( (PageNum - 1) * i > cnt ) PageNum = 1;
				for ( j = ( PageNum - 1 ) * i; j > 0; j-- ) db.next();

				k = PageNum * i;
				if ( k < db.nrows ) db.nrows = k;

				rt[0] = cnt/i + (cnt % i > 0 ? 1 : 0);
				rt[1] = cnt;

				return rt;
			}
		}

		/// <summary>
		/// Index in the Monday-first weekDay list; an unknown name gives 0.
		/// </summary>
		private int getWeekDay(string s) {
			for (int i = 0; i < 7; ++i) if (weekDay[i] == s) return i;
			return 0;
		}

		/// <summary>
		/// Adds wd leading Day cells, tagged prev, for the days before the first of the month; a
		/// month starting on a Wednesday (wd 2) gets the preceding Monday and Tuesday.
		/// </summary>
		private void fillAdjacient(XmlNode date, int wd,DateTime dt) {
			dt = dt.AddDays(-wd);
			while (wd > 0) {
				oXML.addElem("Day",date);
				getCDate( dt );
				oXML.setAttr("tp","prev");
				wd--;
				dt = dt.AddDays(1);
			}
		}

		/// <summary>
		/// Adds the calendar Title with year and month, 24 Year choices from year-12 to year+11 and
		/// the 12 month names.
		/// </summary>
		private XmlNode addYearMonth(XmlNode pdata,int month,int year) {
			XmlNode	n = oXML.addElem("Title",pdata);
			oXML.setAttr("year", year.ToString());
			oXML.setAttr("month", month.ToString());
			for (int i = year - 12; i < year + 12; ++i) oXML.addElem("Year",i.ToString(),n);
			for (int i = 0; i < 12; ++i) oXML.addElem("Month",sMonth[ i ],n);
			return n;
		}

		/// <summary>
		/// Fills the Day cell just added: day, month, weekday name, red/pink colouring for
		/// Sunday/Saturday, a red border for today and lunar text when enabled.
		/// </summary>
		private void getCDate(DateTime dd)
		{
			oXML.setAttr("id",dd.Day.ToString());
			oXML.setAttr("idm",dd.Month.ToString());
			oXML.setAttr("cp",dd.DayOfWeek.ToString());
			if (dd.DayOfWeek == DayOfWeek.Sunday) oXML.setAttr("cpcolor","red");
			else if (dd.DayOfWeek == DayOfWeek.Saturday) oXML.setAttr("cpcolor","pink");

			if (dd.CompareTo(calToday)==0) 
				oXML.setAttr("bdcolor","red");

			if (cDate!=null) oXML.setAttr("cday",cDate.GetChinaInfo(dd).AllInfo);
		}

		/// <summary>
		/// Builds a Monday-first month grid with previous/next month links and returns the SQL
		/// condition for the shown window: start column in [first day, first day of next month),
		/// or, with an end column, rows ending on or after the first day and starting before the
		/// window end. The display window is recorded for readCalendar.
		/// </summary>
		private string  generateMonth(XmlNode pdata,int month,int year,string col,string endcol) {
			int		wday, i=1;
			XmlNode	wrow;

			DateTime	dbeg = new DateTime(year,month,1);
			wday = getWeekDay(dbeg.DayOfWeek.ToString());
			int		days = DateTime.DaysInMonth(year,month);
			calDispStDt = dbeg;
			calDispEdDt = dbeg.AddDays(days);
			string	cond;
			if ( endcol != null && endcol.Length > 0 ) cond = "(" + endcol + " >= " + ocm.saveDateTime(dbeg) + " and " + col + " < " +  ocm.saveDateTime(calDispEdDt) + ")"; else cond = "(" + col + " >= " + ocm.saveDateTime(dbeg) + " and " + col + " < " +  ocm.saveDateTime(calDispEdDt) + ")";

			wrow = addYearMonth(pdata,month,year);
			foreach (string i1 in weekDay) {
				oXML.addElem("Day",wrow);
				oXML.setAttr("cp",i1);
				if (i1.Equals("Sunday")) oXML.setAttr("cpcolor","red");
				else if (i1.Equals("Saturday")) oXML.setAttr("cpcolor","pink");
			}

			int prvm,nxtm,prvyr,nxtyr;
			if (month==1)
			{
				prvm = 12;
				prvyr = year-1;
			}
			else
			{
				prvm = month-1;
				prvyr = year;
			}

			if (month==12)
			{
				nxtm = 1;
				nxtyr = year+1;
			}
			else
			{
				nxtm = month+1;
				nxtyr = year;
			}
			oXML.setAttr("prv","month",wrow);
			oXML.setAttr("prvyear",prvyr.ToString(),wrow);
			oXML.setAttr("prvmonth",prvm.ToString(),wrow);
			oXML.setAttr("prvday","1",wrow);
			oXML.setAttr("nxt","month",wrow);
			oXML.setAttr("nxtyear",nxtyr.ToString(),wrow);
			oXML.setAttr("nxtmonth",nxtm.ToString(),wrow);
			oXML.setAttr("nxtday","1",wrow);
				
			wrow = oXML.addElem("Week",pdata);
			fillAdjacient(wrow,wday,dbeg);
			bool	bCurrMonth = true;
			// Days continue past the month end, tagged next, until the last week row is full; no
			// further week row is opened once the month has ended.
			while(true) {
				oXML.addElem("Day",wrow);
				getCDate(dbeg);
				if (!bCurrMonth) oXML.setAttr("tp","next");
				if ( ++i > days ) { bCurrMonth = false; i = 1; }
				dbeg = dbeg.AddDays(1);
				if (++wday >= 7) {
					if (bCurrMonth)	{	wrow = oXML.addElem("Week",pdata); wday = 0;	}
					if (!bCurrMonth) 	break;
				}
			}

			return	cond;
		}

		/// <summary>
		/// Moves to the Monday of the week holding stday (Sunday counts as day 6), builds one week
		/// row with links seven days back and forward, and returns the condition for [Monday, next
		/// Monday).
		/// </summary>
		private string  generateWeek(XmlNode pdata,int month,int year,int stday,string col,string endcol) {
			
			XmlNode	n;

			DateTime	dbeg = new DateTime(year,month,stday);
			// DayOfWeek counts Sunday as 0, so subtracting 1 and wrapping -1 to 6 makes Monday 0.
			int		wday = (int)dbeg.DayOfWeek-1;
			if (wday<0) wday += 7;
			dbeg = dbeg.AddDays(-wday);	// get to beginning of this week
			month = dbeg.Month; year = dbeg.Year; stday = dbeg.Day;
			int		days = DateTime.DaysInMonth(year,month);
			XmlNode	wrow;

			n = addYearMonth(pdata,month,year);
			wrow = oXML.addElem("Week",pdata);

			DateTime	dnxt, dprv;
			dnxt = dbeg.AddDays(7);
			dprv = dbeg.AddDays(-7);

			oXML.setAttr("prv","week",n);
			oXML.setAttr("prvyear",dprv.Year.ToString(),n);
			oXML.setAttr("prvmonth",dprv.Month.ToString(),n);
			oXML.setAttr("prvday",dprv.Day.ToString(),n);
			oXML.setAttr("nxt","week",n);
			oXML.setAttr("nxtyear",dnxt.Year.ToString(),n);
			oXML.setAttr("nxtmonth",dnxt.Month.ToString(),n);
			oXML.setAttr("nxtday",dnxt.Day.ToString(),n);

			calDispStDt = dbeg;
			calDispEdDt = dnxt;
			string	cond;
			if ( endcol != null && endcol.Length > 0 ) cond = "(" + endcol + " >= " + ocm.saveDateTime(dbeg) + " and " + col + " < " +  ocm.saveDateTime(dnxt) + ")"; else cond = "(" + col + " >= " + ocm.saveDateTime(dbeg) + " and " + col + " < " +  ocm.saveDateTime(dnxt) + ")";

			foreach (string wd in weekDay) {
				oXML.addElem("Day",wrow);
				getCDate(dbeg);
				dbeg = dbeg.AddDays(1);
			}

			return	cond;
		}

		/// <summary>
		/// Builds a single-day grid with links to the adjacent days and returns the condition for
		/// that day.
		/// </summary>
		private string generateDay(XmlNode pdata,int month,int year,int today,string col,string endcol) {
			XmlNode n;
			DateTime	dprv, dnxt;

			DateTime	dbeg = new DateTime(year,month,today);
			n = oXML.addElem("Title",pdata);
			oXML.setAttr("year",year.ToString());
			oXML.setAttr("cp",sMonth[ month - 1 ]);
			oXML.addElem("Week",pdata);
			oXML.addElem("Day");
			getCDate(dbeg);

			calDispStDt = dbeg;
			calDispEdDt = dbeg.AddDays(1);
			string	cond;
			if ( endcol != null && endcol.Length > 0 ) cond = "(" + endcol + " >= " + ocm.saveDateTime(dbeg) + " and " + col + " < " +  ocm.saveDateTime(calDispEdDt) + ")"; else cond = "(" + col + " >= " + ocm.saveDateTime(dbeg) + " and " + col + " < " +  ocm.saveDateTime(calDispEdDt) + ")";

			dprv = dbeg.AddDays(-1);
			dnxt = dbeg.AddDays(1);
			oXML.setAttr("prv","day", n);
			oXML.setAttr("prvyear", dprv.Year.ToString(), n);
			oXML.setAttr("prvmonth", dprv.Month.ToString(), n);
			oXML.setAttr("prvday", dprv.Day.ToString(), n);
			oXML.setAttr("nxt", "day", n);
			oXML.setAttr("nxtyear", dnxt.Year.ToString(), n);
			oXML.setAttr("nxtmonth", dnxt.Month.ToString(), n);
			oXML.setAttr("nxtday", dnxt.Day.ToString(), n);

			return cond;
		}

		/// <summary>
		/// Month and year come from "&lt;view&gt;_cal_month" and "&lt;view&gt;_cal_year"; missing
		/// or unparsable values fall back to the current date.
		/// </summary>
		private int getMonth(string v) {
			try { 
				return System.Convert.ToInt16( ocm.argv(v+"_cal_month") );
			} catch { return System.DateTime.Now.Month; }
		}
		private int getYear(string v) {
			try { 
				return System.Convert.ToInt16( ocm.argv(v+"_cal_year") );
			} catch { return System.DateTime.Now.Year; }
		}
		/// <summary>
		/// The view type argument "_&lt;view&gt;_cal_tp" defaults to month, and the default is
		/// stored back.
		/// </summary>
		private string getType(string v) {
			string	s = ocm.argv("_"+v+"_cal_tp");
			if (s == "") {
				s = "month";
				ocm.setargv("_"+v+"_cal_tp", s);
			}
			return s;
		}
		/// <summary>
		/// Day comes from "_&lt;view&gt;_cal_day", with today's day used and stored when it is
		/// missing or unparsable.
		/// </summary>
		private int getDay(string v) {
			try { 
				return System.Convert.ToInt16( ocm.argv("_"+v+"_cal_day") );
			} catch { 
				int	i = System.DateTime.Now.Day;
				ocm.setargv("_"+v+"_cal_day", i);
				return i;
			}
		}

		/// <summary>
		/// Builds the calendar grid for the chosen type, then queries the rows inside the window
		/// (with the view condition and order) and places each row on every visible Day cell from
		/// its start up to its end, clipped to the window. Days of week listed in skipdow (0 =
		/// Sunday, as in DayOfWeek) get no rows. The first cell gets a built Row and later cells
		/// reuse the same node through appendNode.
		/// </summary>
		private void readCalendar(DB db,XmlNode v,XmlNode pdata,string sfield,string stable,string scon) {
			XmlNodeList	vCols = oXML.selectNodes("Header/Col", v);
			if ( oXML.getAttr("stp",v).Equals("lunar") || ocm.argv("_lunar").Equals("true") )
				cDate = new com.entree.utility.ClsChinaDay();
			calToday = System.DateTime.Today.Date;

			string	viewname = oXML.getAttr("name",v);
			int		month = getMonth(viewname);
			int		year = getYear(viewname);
			string	tp = getType(viewname);
			int		day = getDay(viewname);

			oXML.setAttr("caltp",tp,v);
			string	condition="";

			string	startdate = oXML.getAttr( "startdate",v );
			String	enddate = oXML.getAttr( "enddate",v );
			string[] skipdow = ocm.Split(oXML.getAttr( "skipdow",v ),",");

			bool[]	dowPresent = new bool[7];
			int	i = 0;
			while (i<7)
				dowPresent[i++] = true;
			for ( int w = 0; w < skipdow.Length; w++ ) {
				if ( skipdow[w].Trim().Length > 0 )
				{
					i = ocm.toInt( skipdow[w]);
					if ( i >= 0 && i < 7 ) dowPresent[i] = false;
				}
			}
			
			switch (tp) {
				case ("month") : 	
					condition = generateMonth(pdata,month,year,startdate,enddate); 
					break;
				case ("week") : 
					condition = generateWeek(pdata,month,year,day,startdate,enddate); 
					break;
				case ("day") : 
					condition = generateDay(pdata,month,year,day,startdate,enddate); 
					break;
			}

			if (!scon.Trim().Equals(""))
				condition = " where (" + scon + ") and " + condition;
			else
				condition = " where " + condition;
			if (!sOrder.Trim().Equals(""))
				condition = condition + " order by " + sOrder;
						
			string	startfield = getFieldname(startdate);
			string	endfield = null;
			if (enddate.Length > 0) endfield = getFieldname(enddate);

			db.Execute("Select " + sfield + " From " + stable + condition);
			while ( db.next() )
			{
				DateTime	st = db.rsDateTime( startfield );
				DateTime	end;
				// Without an end column an entry spans one day; the end date is inclusive, hence
				// the day added after truncating to its date.
				if ( endfield == null ) end = st.AddDays( 1 ); else end = db.rsDateTime( endfield ).Date.AddDays(  1 );

				if ( st.CompareTo( calDispStDt ) < 0 ) st = calDispStDt;
				if ( end.CompareTo( calDispEdDt ) > 0 ) end = calDispEdDt;

				XmlNode	n = null, row = null;
				for ( DateTime d = st; d.CompareTo( end ) < 0; d = d.AddDays( 1 ) ) {
					i = (int) d.DayOfWeek;
					if (dowPresent[i]) {
						// not(@tp) excludes the filler days of adjacent months.
						n = oXML.selectNode(".//Day[@id='"+d.Day+"' and @idm='"+d.Month+"' and not(@tp) ]",pdata);
						if (n != null)
							if ( row == null ) {
								row = oXML.addElem("Row",n);
								processConstructView( db, row, vCols );
							} else
								oXML.appendNode( row, n );
						else if (row != null) break;
					}
				}
			}
		}

		/// <summary>
		/// The form is read-only unless its open attribute is "edit".
		/// </summary>
		public virtual bool CheckReadOnly() {
			if (oXML == null) oXML = ocm.xml;
			string	open = oXML.getAttr( "open", oXML.selectNode( "//Form" ) );
			return !open.Equals( "edit" );
		}

		/// <summary>
		/// Join fragment substituted for _ACL; the outer query must alias its table v, and GUIDList
		/// is inserted as a ready-made SQL list.
		/// </summary>
		public virtual string GetACL() {
			return " JOIN _en_acl f on f.objid = v.objid inner join _en_aclentry e on f.pobjid = e.objid " +
				"where e.uid in (" + ocm.Session( "GUIDList" ) + ") and v.status='A' ";
		}

		/// <summary>
		/// Changes one hex character of id, at the 1-based position sort after any leading quote,
		/// to the letter at the same index in the replacement alphabet, so a cache key differs from
		/// its source id. "ab12" with sort 2 turns b (11) into T, giving "aT12"; non-hex characters
		/// are left alone.
		/// </summary>
		private string adjustGUID(string id, int sort) {
			string s;
			int i;
	
			if (sort > 0 && sort <= id.Length) {
				char[] c = id.ToCharArray();
				if (c[0] != '\'') sort--;					
				s = c[sort].ToString().ToUpper();
				i = "0123456789ABCDEF".IndexOf(s);
				if (i >= 0) {
					c[sort] = "GHJKLMNPQRSTUVWX"[i];
					id = new String(c);
				}
			}
			return id;
		}

		/// <summary>
		/// cache without parameters
		/// </summary>
		/// <param name="frm">The current form</param>
		/// <param name="xml">An XmlDom for caller to use</param>
		private string[] isNotCache(XmlNode frm, com.entree.utility.xmldom xml,bool cache) {
			DateTime xt = DateTime.MinValue;
			string key = "";
			string[] rt = new String[] { "", "", "" };
			if (oXML.getAttr("type",frm).Equals("inline")) {
				xml.loadXML(frm.OuterXml);
				return rt;
			}

			string s_style = "style", s_from;
			rt[0] = oXML.getAttr("id",frm);
			if (rt[0] == "_AppID")
			{
				string sstyle = oXML.getAttr( "style", frm );
				int i = ocm.toInt( sstyle );
				if ( i <= 0 ) i = 1;
				s_from = "_en_appstyle where appid='"+ocm.EscapeSQL(ocm.argv( rt[0] ))+"' and sort ="+i;
				key = ",\"timestamp\"";
				rt[0] = getValue(rt[0]);
				if (oXML.getAttr("static",frm)=="true")
				{
					string s = getRichtext( rt[0] );
					xml.loadXML(s.Equals("") ? "<Frame />" : s); 
					rt[0] = "";
					return rt;
				}
				rt[2] = rt[0];
				rt[0] = adjustGUID(rt[0],i);
			}
			else {
				if (isRichText(rt[0])) 
				{
					rt[1] = rt[0];
					rt[0] = ocm.argv( "_AppID" );
					rt[2] = rt[0];
					xml.loadXML(getRichtext(rt[1]));
					return rt;
				}
				else if ( isnullKey( rt[0] = getValue(rt[0]) ) ) {
					rt[0] = "'" + ocm.EscapeSQL(ocm.argv( "_DocID" ))+"'";
					s_from = "\"_sf_doc\" where id=" + rt[0];
					key = ",\"timestamp\"";
				}
				else {
					if ((s_style = oXML.getAttr("style",frm)) == "") s_style = "style";
					if ( string.Equals( s_from = processTable( oXML.getAttr( "from", frm ) ), "" ) ) {
						s_from = "\"_sf_doc\" where id=" + checkQuote(rt[0]);
						key = ",\"timestamp\"";
					}
				}
				rt[2] = rt[0];
			}
				
			if (key.Equals("")) rt[1] = db.getValue(s_style,s_from);
			else {	
				rt[1] = db.getValue(s_style,key,s_from); 
				if (!"".Equals(rt[1]) && !db.rsIsNull( 2 )) xt = db.rsDateTime(2);
				db.rsClose();
			}
				
			if (rt[1].Equals(""))
			{
				// With no stored layout, a minimal Frame holding one column with one content
				// element is used.
				xml.loadXML("<Frame><Column id=\"ABCDEFGHIJKLMNOPQRSTUVWXYZ012345\" wd=\"\" alg=\"\" tp=\"columnstyle\" style=\"\" sort=\"\" cp=\"\"><Element id=\"ABCDEFGHIJKLMNOPQRSTUVWXYZ123456\" wd=\"\" alg=\"\" tp=\"ebkContent\" style=\"default\" sort=\"1\" cp=\"\"/></Column></Frame>");
				return rt;
			}
			DateTime	dbkt, dbst;
			if (isRichText(rt[0])) {
				dbkt = getRichtextTime(rt[0]);
				dbst = getRichtextTime(rt[1]);
				if ( dbst.CompareTo( xt ) < 0 ) dbst = xt;
				if (dbst.CompareTo(dbkt) > 0 || oXML.timeStamp.CompareTo(dbkt) > 0) xml.loadXML(getRichtext(rt[1])); else { xml.loadXML(getRichtext(rt[0])); rt[0] = ""; }
			}
			else
				xml.loadXML(getRichtext(rt[1]));

			return rt;
		}

		/// <summary>
		/// Returns the rich-text key that caches a Block's rendering. Static blocks return the news
		/// html id. Otherwise the block's layout is loaded into xml only when no cache exists or
		/// the cache is not newer than both the layout and the document timestamp; an empty xml
		/// tells processFrame to use the cached text.
		/// </summary>
		private String isNotCacheDoc(XmlNode frm, com.entree.utility.xmldom xml)
		{
			if (oXML.getAttr("static",frm)=="true")
			{
				String	v;
				v = db.getValue("t.id", "\"_sf_news\" n join \"_en_richtext\" t on t.id=n.html where sort=1 and n.id=" + 
					oXML.getAttr("id") );
				db.rsClose();
				return v;
			}

			string	key = oXML.getAttr("id",frm);
			string	value;
			string	valueStyle = "style";
			string	from;
			if ( isnullKey( key = getValue(key) ) ) {
				key = "'" + ocm.EscapeSQL(ocm.argv( "_DocID" )) + "'";
				from = "\"_sf_doc\" where id=" + key;
			}
			else {
				if ((valueStyle = oXML.getAttr("style",frm)) == "") valueStyle = "style";
				if ( string.Equals( from = processTable( oXML.getAttr( "from", frm ) ), "" ) ) from = "\"_sf_doc\" where id=" + key;
			}
			value = db.getValue(valueStyle, ",\"timestamp\"", from);
			DateTime xt = db.rsDateTime( "timestamp" );
			db.rsClose();

			if ( value.Equals( "" ) | !isRichText( value ) ) xml.loadXML("<Frame />"); else if (isRichText(key)) {
				DateTime dbkt, dbst;
				dbkt = getRichtextTime(key);
				dbst = getRichtextTime(value);
				if (dbkt.CompareTo(dbst) <= 0 || dbkt.CompareTo(xt) <= 0) xml.loadXML(getRichtext(value));
			}
			else
				xml.loadXML(getRichtext(value));

			return key;
		}

		/// <summary>
		/// Moves a form Section's children into the frame Element whose tp equals the section's
		/// styleid, adds an internal Block with the news html when the section has an html
		/// attribute, and removes the section from the form.
		/// </summary>
		private void loadElement(XmlNode n, com.entree.utility.xmldom xml, string id) {
			XmlNode	m;
			if ( ( m  = xml.selectNode("//Element[@tp='" + oXML.getAttr("styleid",n) + "' ]" ) ) != null ) {
				foreach (XmlNode c in n.ChildNodes) xml.insertNode(c,m);
				string v = oXML.getAttr( "html", n );
				if (v != "")
				{
					xml.addElem("Block",m);
					v = db.getValue( "html", "\"_sf_news\" where id=" + checkQuote(id) + " and sort='" + v + "'" );
					xml.setAttr("tp", "internal");
					xml.setAttr("value",getRichtext(v));
				}
			}
			oXML.removeNode(n);
		}

		/// <summary>
		/// Moves a Block into the frame Element whose tp equals its styleid, then removes it from
		/// the form.
		/// </summary>
		private void loadBlock(XmlNode n, com.entree.utility.xmldom xml) {
			XmlNode	m;
			if ( ( m  = xml.selectNode("//Element[@tp='" + oXML.getAttr("styleid",n) + "' ]" ) ) != null ) xml.insertNode(n,m);
			oXML.removeNode(n);
		}

		/// <summary>
		/// Places a frame around the form. When isNotCache returns a cache key, the frame is
		/// rebuilt: preloaded sections go in first, their views are rendered with readView and the
		/// SQL definitions dropped, the remaining sections and blocks follow, and the result is
		/// cached as rich text. Otherwise the form's own sections and blocks are removed. Each
		/// non-internal Block is then rendered with its XSL and cached, or taken from cache, and
		/// the frame replaces the frame element (inline/replace) or is inserted into /Content/Form.
		/// </summary>
		public void processFrame(XmlNode frm, entreeBO BO) {
			string s;
			// Closes any open result before the frame queries start.
			db.rsClose();

			oXML = ocm.xml;
			com.entree.utility.xmldom rn = new com.entree.utility.xmldom();

			string[] n = isNotCache(frm,  rn,true);
			if (n[0] != "") {
				foreach (XmlNode no in oXML.selectNodes("//Section[@styleid != '' and @preload = 'true']")) loadElement(no, rn, n[2]);
				readView(rn);
				foreach (XmlNode v in rn.selectNodes("//Element/View"))
					if ( rn.selectNode( "SQL",v ) != null ) rn.removeNode();

				foreach (XmlNode no in oXML.selectNodes("//Section[@styleid != '' and not(@preload = 'true') ]")) loadElement(no, rn, n[2]);
				foreach (XmlElement v in rn.selectNodes("//Element/View")) {
					if (!v.HasAttribute("style")) rn.setAttr("style",rn.getAttr("style",v.ParentNode),v);
					if (rn.selectNode("Hidden",v) != null) rn.removeNode();

					// Row expand attributes are removed from the copy before it is cached.
					foreach (XmlNode no in rn.selectNodes("//Row/@expand"))
						rn.removeAttr( "expand", no );
				}

				foreach (XmlNode no in oXML.selectNodes("//Block[not(@tp='internal')]")) loadBlock(no,rn); 
				setRichText( n[0], rn.dom.OuterXml,"A");
			}
			else {
				foreach (XmlNode no in oXML.selectNodes("//Section[@styleid != ''] | //Block")) oXML.removeNode(no);
			}

			foreach (XmlNode no in rn.selectNodes("//Block[not(@tp='internal')]")) {
				string	v;
				com.entree.utility.xmldom x = new com.entree.utility.xmldom();

				v = isNotCacheDoc(no, x);
				if (x.RootNode() != null) {
					BO.reloadXMLPage(v, x);
					s = x.transformNode( ocm.Application( "xslpath" ) + rn.getAttr( "xsl", no ) );
					setRichText( v, s ,"P");
				}
				else
					s = getRichtext( v );
		
				rn.setAttr("value",s,no);
			}

			s = oXML.getAttr("type",frm);
			if (s.Equals("inline") || s.Equals("replace")) oXML.replaceNode(rn.selectNode("/Frame"),frm); else oXML.insertNode(rn.selectNode("/Frame"),oXML.selectNode("/Content/Form"));
		}

		/// <summary>
		/// The upload argument is "x|fileid|size". Moves the uploaded file from UploadPath into
		/// UploadPath+subdirectory as "&lt;fileprefix&gt;_&lt;fileid&gt;", replacing an existing
		/// file of that name and creating the directory when needed, then records it.
		/// </summary>
		public String attachmentUpload( String id, String file, String name, String tp, String water, string subdirectory, string fileprefix ) {
			String s = ocm.argv( file );
			String[] sp = s.Split(new char[] {'|'});
			String path = ocm.Application( "UploadPath" );
			System.IO.FileInfo f = new System.IO.FileInfo( path + sp[1] );
			
			String op = path + subdirectory, id2;
			id2 = fileprefix + "_" + sp[1];

			if ( System.IO.File.Exists( op + id2 ) ) System.IO.File.Delete( op + id2 ); else
				if ( !System.IO.Directory.Exists(op) ) System.IO.Directory.CreateDirectory( op );
			f.MoveTo( op + id2 );
			f = null;


			return processAttachmentUpload(id, op, ocm.Application( "UploadRef" ) + subdirectory, id2, sp[2], name, tp,water);
		}

		/// <summary>
		/// Moves the uploaded file into the folder prepareUploadPath gives, asking again with true
		/// and retrying once when the move fails; no move happens when that folder is UploadPath
		/// itself.
		/// </summary>
		public String attachmentUpload( String id, String file, String name, String tp, String water ) {
			String s = ocm.argv( file );
			String[] sp = s.Split(new char[] {'|'});
			String[] path = ocm.prepareUploadPath(false);

			// so that it will not keep well establish file structure
			if (!path[0].Equals( ocm.Application( "UploadPath" ))) {
				try {
					System.IO.File.Move( ocm.Application( "UploadPath" ) + sp[1], path[0] + sp[1] );
				}
				catch(Exception) {
					path = ocm.prepareUploadPath(true);
					System.IO.File.Move( ocm.Application( "UploadPath" ) + sp[1], path[0] + sp[1] );
				}
			}

			return processAttachmentUpload(id, path[0], path[1], sp[1], sp[2], name, tp, water);
		}

		/// <summary>
		/// Records an attachment row with its size in kilobytes (bytes/1000, invariant "0.#", so
		/// 2500 gives 2.5) and the current date. Images are processed by MImage, with the watermark
		/// setting named by water, writing a "thn_" thumbnail next to the file.
		/// </summary>
		private String processAttachmentUpload(String id,string path,string refpath, string fileid, string filesize, string name, string tp, string water) {
			decimal fsize = Convert.ToDecimal(filesize) / 1000;

			db.ExecuteUpdate("insert into \"_en_attachobject\" (pid, tp, id, name, \"size\", \"date\", folder, path) values ('"+
				ocm.EscapeSQL(trimQuote(id))+sept+tp+sept+fileid+sept+ocm.EscapeSQL(ocm.argv(name))+sept+fsize.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)+"'," + ocm.saveDateTime(DateTime.Now) +" ,'"+ path + sept + refpath.Replace("\\", "/") +"')");
			if (tp.ToLower()=="image") 
			{
				string	sw = "";
				com.entree.utility.MImage	img;
				if ((sw = ocm.Application(water)) == "") img = new com.entree.utility.MImage( ); else img = new com.entree.utility.MImage( sw );

				img.GenImages( path+fileid, path+fileid , path + "thn_" + fileid );
			}

			return fileid;
		}

		/// <summary>
		/// Deletes the attachment's file, and its "thn_" thumbnail for images, from the folder
		/// stored in its row, then deletes the row.
		/// </summary>
		public void attachmentDelete( String type, String key) {
			string	kk = trimQuote(key);
			key =addQuote(key);

			string	op = db.getValue("folder","\"_en_attachobject\" where id ="+key);
			System.IO.FileInfo f = new System.IO.FileInfo( op + kk );
			f.Delete();
			if ( type == "image" ) {
				f = new System.IO.FileInfo( op +"thn_" + kk );
				f.Delete();
			}

			db.ExecuteUpdate("delete from \"_en_attachobject\" where id="+key );
		}

		/// <summary>
		/// Copies an attachment file, and its thumbnail for images, into absPath under a new id
		/// (GUID, or prefix_GUID plus the original extension) and inserts a row for it under
		/// parentID with the source's type and size. Returns "" when the source row is missing;
		/// otherwise newID is returned whether or not the file was found.
		/// </summary>
		public String attachmentCopy( String imageID, String parentID,String absPath, String refPath,String name,String prefix) {
			String s1, s2;
			// getValue reads tp and leaves the row current, so db.rs below reads size, folder and
			// name from it.
			s1 = db.getValue("tp",",\"size\", folder, name","\"_en_attachobject\" where id='"+imageID+"'");
			if (!s1.Equals("")) 
			{
				string	newID=ocm.CreateGUID();
				if (prefix != "") newID =  prefix + "_"+ newID + (imageID.LastIndexOf('.') > 0 ? imageID.Substring(imageID.LastIndexOf('.')) : "");
				System.IO.FileInfo f1 = new System.IO.FileInfo(db.rs("folder")+imageID);
				if (f1.Exists) 
				{
					if (!System.IO.Directory.Exists(absPath)) System.IO.Directory.CreateDirectory(absPath);
					f1.CopyTo(absPath+newID,true);
					if (s1.Equals( "image"))
					{
						System.IO.FileInfo f2 = new System.IO.FileInfo(db.rs("folder")+"thn_"+imageID);
						if (f2.Exists)
							f2.CopyTo(absPath + "thn_" + newID,true);
					}
					if ( name == null ) name = db.rs("name" );

					s2 = "insert into \"_en_attachobject\" (pid, tp, id, folder, path, name, \"date\", \"size\") values ('"+
						parentID + sept + db.rs("tp") + sept + newID + sept + absPath + sept +
						refPath + sept + ocm.EscapeSQL(name) + "'," + ocm.saveDateTime(DateTime.Now) +"," +db.rs("size")+")";
					db.ExecuteUpdate( s2 );
				}
				return newID;
			}
			else	return "";
		}

		/// <summary>
		/// Moves an attachment file, and its thumbnail for images, to absPath and updates the row's
		/// folder and path; nothing changes when the row or file is missing.
		/// </summary>
		public void attachmentMove( String imageID, String absPath, String refPath) {
			String	s1, s2;

			s1 = db.getValue("tp",",\"size\", folder, name","\"_en_attachobject\" where id='"+imageID+"'");
			if (!s1.Equals(""))
			{
				System.IO.FileInfo f1 = new System.IO.FileInfo(db.rs("folder")+imageID);
				if (f1.Exists)
				{
					if (!System.IO.Directory.Exists(absPath)) System.IO.Directory.CreateDirectory(absPath);
					f1.MoveTo(absPath+imageID);
					if (s1.Equals( "image")) 
					{
						System.IO.FileInfo f2 = new System.IO.FileInfo(db.rs("folder")+"thn_"+imageID);
						if (f2.Exists)
							f2.MoveTo(absPath + "thn_" + imageID);
					}

					s2 = "update \"_en_attachobject\" set  folder='" + absPath+
						"', path ='" +refPath+ "' where id='"+imageID+"'";
					db.ExecuteUpdate( s2 );
				}
			}
		}

		/// <summary>
		/// Sums stored sizes for parent key key; "0 KBytes" when none.
		/// </summary>
		public String attachmentSize( String key ) {
			key = addQuote( key );

			string	v = db.getValue("sum(\"size\")","\"_en_attachobject\" where pid=" + key );
			if ( string.Equals(v, "" )) v = "0";
			return v + " KBytes";
		}

		/// <summary>
		/// id is an SQL list of class ids. Deletes ACL entries whose role contains a role name of
		/// those classes, the roles, the classes, and then the applications of the classes through
		/// delApplication.
		/// </summary>
		public void delAppClass( String id ) {
			if ( !id.Equals( "" ) ) {
				ArrayList ar = new ArrayList();
				id = " in (" + id + ")";
				db.Execute("select rolename from \"_en_approle\" where classid " + id);
				while ( db.next( ) ) ar.Add( db.rs("rolename") );
				foreach (string s in ar) 
					db.ExecuteUpdate("delete from \"_en_aclentry\" where \"role\" like '%" + s + "%'");
				db.ExecuteUpdate("delete from \"_en_approle\" where classid" + id);
				db.ExecuteUpdate("delete from \"_en_appclass\" where classid" + id);
				string	cv = db.getList("objid","\"_en_application\" where classid" + id);
				delApplication( cv);				
			}
		}

		/// <summary>
		/// Delete portal
		/// Remove all webs in this portal.
		/// </summary>
		/// <param name="objid"> the portal objid </param>
		public void delPortal( String objid ) {
			if ( !objid.Equals( "" ) ) {
				string	gl = db.getList("pid","\"_en_grouplist\" where objid in (" + objid + ")" );
				string	al = db.getList("objid","\"_en_application\" where pobjid in (" + gl + ")");

				delApplication( al );
				db.ExecuteUpdate("delete from \"_en_aclentry\" where objid in (" + gl + ")");
				db.ExecuteUpdate("delete from \"_en_group\" where objid in (" + gl + ")");
				db.ExecuteUpdate("delete from \"_en_grouplist\" where pid in (" + gl + ")");
			}
		}

		/// <summary>
		/// Delete application
		/// Remove all Documents in this app.
		/// </summary>
		/// <param name="objid"> the app objid </param>
		public void delApplication( String objid ) {
			// Documents and their ACL entries go first, then the application's entries and rows.
			if ( !objid.Equals( "" ) ) {
				delDocument( objid );
				db.ExecuteUpdate("delete from \"_en_aclentry\" where objid in ("+objid+")");
				db.ExecuteUpdate("delete from \"_en_application\" where objid in (" + objid +")");
			}
		}

		public void delDocument( String objid ) {
			if ( !objid.Equals( "" ) ) {
				db.ExecuteUpdate("delete from \"_en_aclentry\" where objid in (select id from \"_sf_doc\" where appid in("+objid+"))");
				db.ExecuteUpdate("delete from \"_sf_doc\" where appid in(" + objid + ")");
			}
		}

		/// <summary>
		/// Quotes reserved column names, keeping any alias prefix: df.size gives df."size" in lower
		/// case; other names are returned unchanged.
		/// </summary>
		private string handleDbReservedWord( string s ) {
			string ls,d ="";
			ls = s.ToLower();
			int j = ls.LastIndexOf( '.' );

			if (j>=0) 
			{
				d = ls.Substring( 0, j+1 );
				ls = ls.Substring( j+1 );
			}
			
			if (ls.Equals( "uid" ) || ls.Equals( "role" ) || ls.Equals( "sequence" ) || ls.Equals( "timestamp" ) 
				|| ls.Equals( "date" ) || ls.Equals("size") || ls.Equals("comment")) return d+"\"" + ls + "\"";

			return s;
		}

		/// <summary>
		/// if default key exists, return it.
		/// </summary>
		/// <returns>the default associated key and its value</returns>
		public String getDefaultKey( ) {
			if ( oXML.selectNode( "//Database/Table[@default='true']" ) != null ) 
				return "_KEY." + oXML.getAttr( "alias" );
			else if ( oXML.selectNode( "//Database/Table" ) != null ) 
				return "_KEY." + oXML.getAttr( "alias" );
			else return "";
		}

		public String getDefaultKeyValue( ) { return getDefaultKeyValue( getDefaultKey( ) ); }

		/// <summary>
		/// Returns the key with each quote turned into \'' and its terms sorted.
		/// </summary>
		public String getDefaultKeyValue( String key ) {
			string	s = ocm.argv( key );

			if ( !s.Equals( "" ) ) return sortKey( s.Replace("'","\\''") );

			return "";
		}

		/// <summary>
		/// sort s by alphabet
		/// </summary>
		/// <param name="key"> key to be sorted </param>
		/// <returns> key in order </returns>
		public string sortKey( String key ) {
			string[] s1 = ocm.Split( key, "and" );
			for ( int i = 0; i < s1.Length; i++ )
				s1[i] = s1[i].Trim( );
			System.Array.Sort( s1 );

			string	s = "";
			for ( int i = 0; i < s1.Length; i++ ) s = s + " and " + s1[i];
			return s1.Length > 0 ? s.Substring(5) : "";
		}

		/// <summary>
		/// Hashes a password with a salt. digestAttrib is "[MD5:]source": "keyArg,field" takes the
		/// salt from that record key with quotes removed, any other source names an argument, and
		/// an empty attribute uses the session UID. The salt is prepended before hashing, MD5 or
		/// the default digest; an empty value is returned unchanged.
		/// </summary>
		public string genValueDigest( String sVal, String digestAttrib ) {
			string	uid, prefix, suffix, retVal;

			prefix = "";
			suffix = "";
			uid = ocm.Session("UID");
			suffix = digestAttrib.Trim();
			if (!suffix.Equals( "" )) {
				int idx = suffix.IndexOf( ":" );
				if ( idx >= 0 ) {
					prefix = suffix.Substring( 0, idx );
					suffix = suffix.Substring( idx+1 );
				}

				idx = suffix.IndexOf(",");
				if ( idx >= 0 ) {
					uid = extractDockey(suffix.Substring( 0, idx ), suffix.Substring( idx+1 ) );
					if (uid.Length > 2 && uid.Substring(0, 1).Equals("'") && uid.Substring(uid.Length-1).Equals("'"))
						uid = uid.Substring( 1, uid.Length-2 );
				}
				else
					uid = ocm.argv( suffix );
			}

			retVal = sVal;
			if (!retVal.Equals( "" )) {
				if (prefix.ToUpper().Equals( "MD5" ))
					retVal = ocm.GetMd5Digest(uid + retVal);
				else
					retVal = ocm.GetDigest(uid + retVal);
			}

			return retVal;
		}

		/// <summary>
		/// Gives every Attachment field without a value a new key so uploads can attach before the
		/// record is saved.
		/// </summary>
		public void preGenAttachmentKey() {
			XmlNodeList	unum;
			if ( ( unum = oXML.selectNodes( "//Field[@tp='Attachment' and (@value='' or not(@value))]" ) ) != null )
				foreach (XmlNode t in unum)
					oXML.setAttr( "value", ocm.CreateGUID( false ), t );			
		}

		/// <summary>
		/// Only on the info-space, personal info and portlet display pages: walks up to the
		/// enclosing _sub_form Section and from there to the nearest ancestor named selem; returns
		/// null elsewhere or when not found.
		/// </summary>
		private XmlNode	getInfoSpaceClipNode( XmlNode vnode, String selem ) {
			XmlNode	n = null;
			if ( ocm.argv( "_enid" ).Equals("_sf_infoSpace") || ocm.argv("_enid").Equals("_sf_perInfo") || ocm.argv("_enid").Equals("_sf_portletDisplay") ) {
				n = vnode.ParentNode;
				for ( ; n != null ; n = n.ParentNode ) {
					if ( n.Name.Equals("Section") && oXML.getAttr("id",n).Equals( "_sub_form" ) ) break;
				}

				for (; n != null; n = n.ParentNode) {
					if (n.Name.Equals(selem))  break;
				}
			}

			return n;
		}

		///<summary>Add pagination</summary>
		private void addPagination(XmlNode v, int cpage, int npage) {
			if ( npage > 1 || oXML.getAttr("pgstyle",v).Equals("3" ) ) {
				XmlNode	p = oXML.addElem( "Pagination",v );
				if ( cpage == npage ) oXML.setAttr( "hdnxtpg", "true" );
				if ( cpage == 1 ) oXML.setAttr( "hdprvpg", "true" );
				for (int i=1; i<=npage; i++) {
					oXML.node = p;
					oXML.addElem( "row" );
					oXML.setAttr( "Value", "" + i );
					oXML.setAttr( "Display", "" + i );
					if ( i == cpage ) oXML.setAttr( "Selected","true" );
				}
			}
		}

		/// <summary>
		/// when paging is jump2page, after the whole set had been read, resolve the actual page to display.
		/// </summary>
		public void postProcessPagination() {
			unchecked {
				XmlNode	vpdata, v1, p;
				int j,cnt,i1,k,x,npage;
				XmlNodeList	vp = oXML.selectNodes("//View[@paging='3' and @jump2page]");
				foreach (XmlNode v in vp) {
					vpdata = oXML.selectNode("./Data",v);
					if (vpdata != null) {
						j = ocm.toInt(oXML.getAttr("jump2page",v));
						if ( j <= 0 ) j = 1;
						i1 = ocm.toInt(oXML.getAttr("nrow",v));
						if ( i1 > 0 ) {
							k = ( j-1) * i1;			// begins at
							x = k+i1;					// ends at
							cnt = 0;
							v1 = vpdata.FirstChild;		// loop until [ k, k+nrow )
							while (v1!=null){
								for (; v1!=null && !v1.Name.Equals("Row"); v1 = v1.NextSibling) ;
								if (v1!=null) {
									cnt ++;
									if ( k < cnt && cnt <= x ) v1 = v1.NextSibling;
									else {
										p = v1.NextSibling;
										oXML.removeNode(v1);
										v1 = p;
									}
								}
							}
							oXML.setAttr("totalcnt",cnt.ToString(),v);
							npage = cnt / i1 + ( cnt % i1 > 0 ? 1 : 0 );
							addPagination(v, j, npage);
						}
					}
					oXML.removeAttr("jump2page",v);
				}
			}
		}

		/// <summary>
		/// should be call after db.commit(), notify copy or removed files
		/// </summary>
		public void commitAttachmentFiles() {
			int i;

			if (pendingAttOldName!=null) {
				for ( i = 0; i < pendingAttOldName.Count; i++)
					System.IO.File.Copy((string)pendingAttOldFldr[i]+(string)pendingAttOldName[i],(string)pendingAttNewFldr[i]+(string)pendingAttNewName[i]);

				pendingAttOldName.Clear();
				pendingAttOldFldr.Clear();
				pendingAttNewName.Clear();
				pendingAttNewFldr.Clear();
			}

			string	verAttObj, objkey, tranid, objpid, objtype, path, s;

			verAttObj = ocm.Session("E2DBVerAttObj");
			if (verAttObj.Length <= 0) {
				try {
					db.Execute("select status from \"_en_attachobject\" where 0=1");
					verAttObj = "1";
				} catch (Exception) {
					verAttObj = "0";
				}
				ocm.setSession("E2DBVerAttObj", verAttObj);
			}

			if (verAttObj.Equals("1")) 
			{
				ArrayList	pidList = new ArrayList();
				ArrayList	delImages = new ArrayList();
				tranid = "'"+ocm.EscapeSQL(ocm.argv("_TranID"))+"'";

				ArrayList	ai;
				foreach (XmlNode t in oXML.selectNodes("//Field[@tp='Attachment' or @tp='ImageRef']")) {
					objkey = ocm.argv(oXML.getAttr("id",t));
					pidList.Add( objkey );
					objkey = "'"+ocm.EscapeSQL(objkey)+"'";

					// Pending-delete rows are gathered before the updates below change any status.
					db.Execute("select id, pid, tp, folder, status from \"_en_attachobject\" where status='PENDING_DELETE' and pid = " + 
						objkey + " and LogID=" + tranid );
					while (db.next())
					{
						ai = new ArrayList();
						ai.Add(db.rs("id"));
						ai.Add(db.rs("pid"));
						ai.Add(db.rs("tp"));
						ai.Add(db.rs("folder"));
						ai.Add(db.rs("status"));
						delImages.Add(ai);
					}
				}

				for (i=0; i<pidList.Count; i++)
				{
					objkey = "'"+ ocm.EscapeSQL((String)pidList[i]) +"'";
					s="update \"_en_attachobject\" set status='', LogID='' where status='PENDING_UPLOAD'" + 
						" and pid = "+ objkey + " and LogID=" + tranid;
					db.ExecuteUpdate(s);
					s="update \"_en_attachobject\" set status='', LogID='' where status='PENDING_UPLOAD'" + 
						" and pid in (select id from \"_en_attachobject\" where pid = "+ objkey + ") and LogID=" + tranid;
					db.ExecuteUpdate(s);
					s="delete from \"_en_attachobject\" where status='PENDING_REPLACE'" + 
						" and pid = "+ objkey + " and LogID=" + tranid;
					db.ExecuteUpdate(s);
					s="delete from \"_en_attachobject\" where status='PENDING_REPLACE'" + 
						" and pid in (select id from \"_en_attachobject\" where pid = "+ objkey + ") and LogID=" + tranid;
					db.ExecuteUpdate(s);
				}

				ArrayList delfile = new ArrayList();
				bool	bKeepAtt = ocm.Application("KeepAllAttachment").ToLower( ) == "true";
				for ( i = 0; i < delImages.Count; i ++ )
				{
					ai = (ArrayList)delImages[i];
					objkey = ai[0].ToString();
					objpid = ai[1].ToString();
					objtype = ai[2].ToString();
					path = ai[3].ToString();

					db.ExecuteUpdate( "delete from \"_en_attachobject\" where status='PENDING_DELETE' and id='"+objkey
						+"' and pid='"+objpid+"' and LogID=" + tranid );

					// Another row with the same id, such as a copied record, keeps the physical
					// file.
					db.Execute("select id from \"_en_attachobject\" where id='"+ objkey +"'");
					if (!db.next() && !bKeepAtt)		// Check the physical file will never exists, remove it
					{
						delfile.Add(path+objkey);
						if (objtype.Equals( "image" ))
							delfile.Add(path+"thn_"+objkey);
					}
				}

				System.IO.FileInfo	fileInfo;
				for (i=0; i<delfile.Count; i++)
				{
					objkey = delfile[i].ToString();
					try {
						fileInfo = new System.IO.FileInfo(objkey);
						if (fileInfo.Exists) fileInfo.Delete(); else ocm.logMessage("\""+objkey+"\" not exists.");
					} catch (Exception e ) {
						ocm.logMessage("Delete physical file \""+objkey+ "\" fail: "+e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Only copy the current record attachments.  Part of staging a masterobject.
		/// </summary>
		private void prepareCopyAllAttachments( XmlNodeList fl )
		{
			string	sPreSql = null, np;
			int	j;
			ArrayList	recs = new ArrayList();
			Hashtable	htids = new Hashtable();

			foreach (XmlNode f in fl) 
			{
				// only process attachment, indeed can't process HTML, as well
				if (isAttachment(oXML.getAttr("tp",f).ToLower()))
				{
					htids.Clear();
					np = ocm.CreateGUID(false);
					// The helper returns null when a set has no rows, and ?? keeps the statement
					// from an earlier set.
					sPreSql = prepareCopyOneSetAttachments( ocm.argv( oXML.getAttr("id",f) ),np,htids,recs) ?? sPreSql;
					foreach (String s in htids.Keys)
						prepareCopyOneSetAttachments(s, (string)htids[s], null, recs);

					oXML.setAttr("value",np,f);
					ocm.setargv(oXML.getAttr("id",f),np);
				}
			}

			if ( recs.Count > 0 && sPreSql!=null ) for ( j = 0; j < recs.Count; j++ ) db.ExecuteNonQuery(sPreSql,(ArrayList)recs[j],null);
		}

		/// <summary>
		/// Reads every row with pid sOldPid and queues a parameter list per row for the insert it
		/// returns. Columns are visited from last to first; the first row also builds the column
		/// and "?" lists and finds the PID, ID, FOLDER and PATH positions. Each copy gets a new
		/// GUID id with the original extension, the new pid, the current upload folder and
		/// reference path; dates are formatted with the database pattern and nulls stay null.
		/// Returns null when no rows exist.
		/// </summary>
		private string prepareCopyOneSetAttachments( string sOldPid, string sNewPid, Hashtable htIds, ArrayList recs) 
		{
			bool	collectCol = true;
			int	iCol_Pid=0, iCol_ID=0, iCol_Folder=0, iCol_Path=0;
			string	fldrelm = "(";
			string	d = "insert into \"_en_attachobject\" ";
			string	valuestr = "";
			string	dv;

			string[] rt = ocm.prepareUploadPath(false);
			string	path = rt[0];
			string	refpath = rt[1];
			db.Execute( "select * from \"_en_attachobject\" where pid=?", new ArrayList( new string[] { sOldPid } ));
			while ( db.next() ) {
				ArrayList	rec = new ArrayList();
				for ( int k = db.getResultSetColumnCount( ); k > 0 ; k-- ) {
					if ( collectCol ) {
						dv = db.getResultSetColumnName( k );
						d += ( fldrelm + dv ); 
						valuestr += (fldrelm + "?");
						// After the first column, valuestr is "(?", two characters, so later items
						// use a comma.
						if (valuestr.Length <= 2) fldrelm = ",";

						dv = dv.ToUpper();
						if ( dv.Equals( "PID" ) ) iCol_Pid = k;
						else if ( dv.Equals( "ID" ) ) iCol_ID = k;
						else if ( dv.Equals( "FOLDER" ) ) iCol_Folder = k;
						else if ( dv.Equals( "PATH" ) ) iCol_Path = k;						
					}
					// The position checks run after the positions are recorded in the same pass,
					// so the first row is mapped too.
					if (k == iCol_ID) {
						string	tt = db.rs( k );
						pendingAttOldName.Add(tt);
						int	iExtSep = tt.LastIndexOf(".");
						dv = ocm.CreateGUID() +
							( ( iExtSep > 0 ) ? tt.Substring(iExtSep) : "");
						pendingAttNewName.Add(dv);
						if (htIds!=null) htIds[ tt ] = dv;
					} else if ( k == iCol_Pid ) dv = sNewPid; else if ( k == iCol_Path ) dv = refpath; else if ( k == iCol_Folder ) {
						dv = path;
						pendingAttNewFldr.Add(path);
						pendingAttOldFldr.Add(db.rs( k ));
					} else if ( db.rsIsNull(k) ) dv = null; else if (db.isDateTimeType( db.getResultSetDataType(k) )) dv = db.rsDateTime(k).ToString( ocm.dbDateTimePattern( ) ); else dv = db.rs(k);

					rec.Add(dv);
				}
				recs.Add(rec);
				collectCol = false;
			}
			db.rsClose();

			return ( collectCol ) ? null : d + ") values "+valuestr+")";
		}
		/// <summary>
		/// Monday-first names, matching generateWeek's Monday start and getWeekDay's indexes.
		/// </summary>
		static readonly String[] weekDay = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
		static readonly String[] sMonth = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

		/// <summary>
		/// Substring test against "RadioBtn|SelectBox|CheckBtn", so the three type names and
		/// fragments such as "Box" return true.
		/// </summary>
		public bool isOption( String s ) { return "RadioBtn|SelectBox|CheckBtn".IndexOf( s ) >= 0; }

	}
}
