/*
 * Wraps one ODBC connection, an optional transaction and a single current data reader behind
 * query, update and column-access helpers. Each command closes the previous reader first and
 * enlists the pending transaction, so a caller gets one result set at a time. Column accessors
 * count from 1 and turn errors into empty or fallback values, while execution errors are logged
 * and rethrown as EntreeKernelException with the SQL text appended.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Collections;
using System.IO;
using com.entree.kernel;

namespace com.entree.utility
{
public class DB
{
  OdbcConnection dbconn;
  OdbcTransaction dbtran;
  public OdbcDataReader oRS;
  string conn;
  int iTimeout;
  string dbtype;

	/// <summary>
	/// Best-effort cleanup: closes the reader, rolls back any open transaction and closes the
	/// connection, swallowing errors.
	/// </summary>
	~DB()
	{
		try
		{
			if (oRS!=null && !oRS.IsClosed)
			   oRS.Close();
			if (dbtran!=null && dbtran.Connection!=null)
			{
				try {dbtran.Rollback();} catch{}
				dbtran=null;
			}
			if (dbconn!=null && dbconn.State.ToString()=="Open")
			   dbconn.Close();
		}
		catch{}		
	}

	bool isTrace=false;
	string logfilename=null;
	/// <summary>
	/// Prints each traced statement and, when a log file is set, appends it with a timestamp; file
	/// write errors are ignored.
	/// </summary>
	void trace(string s)
	{
		tools.print(s);
		if (logfilename!=null) 
		{
			StreamWriter stmw=null;
			try
			{
				stmw = new StreamWriter (logfilename, true);
				stmw.WriteLine(System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " - " + s);
			}
			catch (Exception)
			{ }	
			finally
			{
				if (stmw!=null) {stmw.Close(); stmw=null;}
			}
		}
	}

	public int nrows;

	public DB()
	{}

  	/// <summary>
  	/// A SqlTimeout that does not parse as an integer gives -1, which leaves each command's default
  	/// timeout in place; an empty SqlLogFile disables file logging.
  	/// </summary>
  	public DB(common ocm)
	{
	  	conn = ocm.Application("connection");
		dbtype = ocm.Application("dbtype");
		string x=ocm.Application("SqlTimeout");
		try
		{
			iTimeout = int.Parse(x);
		}
		catch(Exception)
		{
			iTimeout = -1;
		}
		createDB(ocm.Application("Trace"));
		x=ocm.Application ("SqlLogFile");
		if (x.Length>0) logfilename=x;
	}

	public DB(string s,string trace)
	{
	  	conn = s;
		dbtype = "";
		iTimeout = -1;
		createDB(trace);
	}

	public DB(string trace)
	{
		iTimeout = -1;
		createDB(trace);
	}

	public DB(string s,string trace,string tp,int tmout)
	{
	  	conn = s;
		dbtype = tp;
		iTimeout = tmout;
		createDB(trace);
	}

	/// <summary>
	/// Opens the connection at once, so a DB holds it until close. Session setup runs before
	/// isTrace is set, so those statements are not traced.
	/// </summary>
	public virtual void createDB(string trace)
	{
		if (dbtran!=null) dbtran = null;
		dbconn = new OdbcConnection (conn);
		dbconn.Open();
		initDbSession();
		if (trace.ToLower() == "true")
			isTrace=true;
	}

	public virtual string getIdentity(string idcol)
	{
		try
		{
			if (dbtype.Equals("DB2"))
				Execute("select IDENTITY_VAL_LOCAL() FROM SYSIBM.SYSDUMMY1");
			else if (dbtype.Equals("ORACLE"))
				Execute("select SEQ_"+unquote(idcol)+".CURRVAL FROM DUAL");
			else
				Execute("select @@IDENTITY");
			if (next())
				return rs(1);
			else
				return "";
		}
		catch(Exception e)
		{
			tools.printErr(e, "getIdentity()");
			return "";
		}
	}

	/// <summary>
	/// GetBytes with a null buffer returns the column's total length, which sizes the array for the
	/// second call. The bytes go to a new or truncated file, and the method returns the length, or
	/// -1 on error.
	/// </summary>
	public int rsBlob(int no, string filename)
	{
		int length;
		FileStream fs=null;
		try
		{
			length = (int)oRS.GetBytes(no-1,0,null,0,int.MaxValue);
			byte[] b = new byte[length];
			oRS.GetBytes(no-1,0,b,0,b.Length);
			fs = new FileStream(filename,FileMode.Create,FileAccess.Write);
			fs.Write(b,0,b.Length);
		}
		catch (Exception e)
		{
			tools.printErr(e, "rsBlob("+no+")");
			length=-1;
		}
		finally
		{	
			if (fs!=null)
				fs.Close();
		}
		return length;
	}

	public int rsBlob (string name, string filename)
	{
		return rsBlob(1+oRS.GetOrdinal(unquote(name)), filename);
	}

	/// <summary>
	/// On error it logs and returns a fixed fallback date instead of throwing.
	/// </summary>
	public DateTime rsDateTime (int no)
	{
		try
		{
			return oRS.GetDateTime(no-1);
		}
		catch(Exception e)
		{
			tools.printErr(e, "rsDateTime("+no+")");
			return DateTime.Parse("1/1/0666");
		}
	}

	public virtual DateTime rsDateTime (string no)
	{
		try
		{
			    return (DateTime) oRS[unquote(no)];
		}
		catch(Exception e)
		{
			tools.printErr(e, "rsDateTime("+no+")");
			return DateTime.Parse("1/1/0666");
		}
	}

	/// <summary>
	/// Column numbers start at 1 and are shifted to the reader's 0-based index. A database NULL
	/// becomes an empty string through DBNull.ToString, and the value is trimmed unless bTrim is
	/// false.
	/// </summary>
	public virtual string rs(int no, bool bTrim)
	{
		try
		{
			string x = oRS[no-1].ToString();
			if (x == null)
				return "";
			if (bTrim)
				return x.Trim();
			return x;
		}
		catch(Exception e)
		{
			tools.printErr(e, "rs("+no+")");
			return "";
		}
	}

	public virtual string rs(int no)
	{
		return rs(no, true);
	}

	public virtual string rs(string name, bool bTrim)
	{  
		try
		{
			string x = oRS[unquote(name)].ToString();
			if (x == null)
				return "";
			if (bTrim)
				return x.Trim();
			return x;
		}
		catch(Exception e)
		{
			tools.printErr(e, "rs("+name+")");
			return "";
		}
	}

	public virtual string rs(string name)
	{
		return rs(name, true);
	}

	public virtual bool rsIsNull(int no)
	{
		return oRS.IsDBNull(no-1);
	}

	public virtual bool rsIsNull(string name)
	{
		return rsIsNull(1+oRS.GetOrdinal(unquote(name)));
	}

	/// <summary>
	/// Closes the current reader first because the shared connection cannot run a new command while
	/// a reader is open on it.
	/// </summary>
	public virtual DataSet fillDataSet(string sSql)
	{
		DataSet objDs = new DataSet();
		try
		{
			if (isTrace)
			  trace(sSql);
			if (oRS != null)
			  oRS.Close();
			OdbcCommand objCom = new OdbcCommand(sSql, dbconn);
			OdbcDataAdapter objAdapter = new OdbcDataAdapter();
			if (iTimeout>=0)
				objCom.CommandTimeout=iTimeout;
			objCom.Transaction = dbtran;
			objAdapter.SelectCommand = objCom;
			objAdapter.Fill(objDs);
			return objDs;
		}
		catch(Exception e)
		{
			tools.printErr(e, sSql);
		    throw new EntreeKernelException(e.Message+"\n"+sSql);
		}
	}
	
	/// <summary>
	/// Returns an unfilled adapter bound to the connection and the pending transaction; the caller
	/// fills it.
	/// </summary>
	public virtual OdbcDataAdapter getDataAdapter(string sSql)
	{
		try
		{
			if (isTrace)
			  trace(sSql);
			if (oRS != null)
			  oRS.Close();
			OdbcCommand objCom = new OdbcCommand(sSql, dbconn);
			OdbcDataAdapter objAdapter = new OdbcDataAdapter();
			if (iTimeout>=0)
				objCom.CommandTimeout=iTimeout;
			objCom.Transaction = dbtran;
			objAdapter.SelectCommand = objCom;
			return objAdapter;
		}
		catch(Exception e)
		{
			tools.printErr(e, sSql);
		    throw new EntreeKernelException(e.Message+"\n"+sSql);
		}
	}

	/// <summary>
	/// Replaces oRS with the new result, so any earlier result set is lost. With bPassThruException
	/// the original exception is rethrown instead of being wrapped.
	/// </summary>
	public virtual void Execute (string sSql, bool bPassThruException)
	{
		try
		{
			if (isTrace)
			    trace(sSql);
			if (oRS != null)
			    oRS.Close();
			OdbcCommand objCom = new OdbcCommand(sSql, dbconn);
			if (iTimeout>=0)
				objCom.CommandTimeout=iTimeout;
			objCom.Transaction = dbtran;
			oRS = objCom.ExecuteReader();
		}
		catch(Exception e)
		{
			tools.printErr(e, sSql);
			if (bPassThruException)
				throw e;
		    throw new EntreeKernelException(e.Message+"\n"+sSql);
		}
	}

	public virtual void Execute (string sSql)
	{
		Execute(sSql, false);
	}

	/// <summary>
	/// Binds each list item, in order, to a positional ? marker as NVarChar.
	/// </summary>
	public virtual void Execute (string sSql, ArrayList param)
	{
		try
		{
			if (isTrace)
			    trace(sSql);
			if (oRS != null)
			    oRS.Close();
			OdbcCommand objCom = new OdbcCommand(sSql, dbconn);
			if (iTimeout>=0)
				objCom.CommandTimeout=iTimeout;
			objCom.Transaction = dbtran;
			foreach (Object o in param)
				objCom.Parameters.Add("", OdbcType.NVarChar).Value = o;
			oRS = objCom.ExecuteReader();
		}
		catch(Exception e)
		{
			tools.printErr(e, sSql);
		    throw new EntreeKernelException(e.Message+"\n"+sSql);
		}
	}

	public virtual int ExecuteNonQuery(string sSql, ArrayList paramSet1, ArrayList paramSet2)
	{
		return ExecuteNonQuery(sSql, paramSet1, paramSet2, false);
	}

	/// <summary>
	/// Binds paramSet1 and then paramSet2 as one positional sequence, so their combined count must
	/// match the ? markers. null becomes DBNull, byte arrays bind as VarBinary sized to their
	/// length, and other values bind as NVarChar.
	/// </summary>
	public virtual int ExecuteNonQuery(string sSql, ArrayList paramSet1, ArrayList paramSet2, bool bPassThruException)
	{
		int i=-1;
		try
		{
			if (isTrace)
			  trace(sSql);
			OdbcCommand objCom = new OdbcCommand();
			if (iTimeout>=0)
				objCom.CommandTimeout=iTimeout;
			objCom.Transaction = dbtran;
			objCom.Connection = dbconn;
			if (oRS != null)
			  oRS.Close();
			objCom.CommandText= sSql;
			if (paramSet1 != null)
			{
				for (int j=0; j<paramSet1.Count; j++)
				{
					OdbcParameter odbcParam;
					if (paramSet1[j] == null)
					{
						odbcParam = objCom.Parameters.Add("",OdbcType.NVarChar);
						odbcParam.IsNullable= true;
						odbcParam.Value=DBNull.Value;
					}
					else 
					{
						if (paramSet1[j].GetType().ToString().Equals("System.Byte[]"))
						{
							odbcParam = objCom.Parameters.Add("",OdbcType.VarBinary);
							byte[] o = (byte[])paramSet1[j];
							odbcParam.Size=o.Length;
							odbcParam.Direction=ParameterDirection.Input;
						}
						else
							odbcParam = objCom.Parameters.Add("", OdbcType.NVarChar);
						odbcParam.Value=paramSet1[j];
					}
				}
			}
			if (paramSet2 != null)
			{
				for (int j=0; j<paramSet2.Count; j++)
				{
					OdbcParameter odbcParam;
					if (paramSet2[j] == null)
					{
						odbcParam = objCom.Parameters.Add("",OdbcType.NVarChar);
						odbcParam.IsNullable= true;
						odbcParam.Value=DBNull.Value;
					}
					else
					{
						if (paramSet2[j].GetType().ToString().Equals("System.Byte[]"))
						{
							odbcParam = objCom.Parameters.Add("",OdbcType.VarBinary);
							byte[] o = (byte[])paramSet2[j];
							odbcParam.Size=o.Length;
							odbcParam.Direction=ParameterDirection.Input;
						}
						else
							odbcParam = objCom.Parameters.Add("", OdbcType.NVarChar);

						odbcParam.Value=paramSet2[j];
					}
				}
			}
			i = objCom.ExecuteNonQuery();
		}
		catch(Exception e)
		{
			tools.printErr(e, sSql);
			if (bPassThruException)
				throw e;
			throw new EntreeKernelException(e.Message+"\n"+sSql);
		}
		return i;
	}

	public virtual void ExecuteUpdate (string sSql, ArrayList param)
	{
		ExecuteUpdate(sSql, param, false);
	}

	public virtual void ExecuteUpdate (string sSql, ArrayList param, bool bPassThruException)
	{
		try
		{
			if (isTrace)
			  trace(sSql);
			OdbcCommand objCom = new OdbcCommand();
			if (iTimeout>=0)
				objCom.CommandTimeout=iTimeout;
			objCom.Transaction = dbtran;
			objCom.Connection = dbconn;

			if (oRS != null)
			  oRS.Close();
			objCom.CommandText= sSql;
			foreach (Object o in param)
			{
				OdbcParameter odbcParam;
				if (o == null) 
				{
					odbcParam = objCom.Parameters.Add("",OdbcType.NVarChar);
					odbcParam.IsNullable= true;
					odbcParam.Value=DBNull.Value;
				}
				else 
				{
					odbcParam = objCom.Parameters.Add("", OdbcType.NVarChar);
					// Collapses doubled quotes, so a value already escaped for a literal, such as
					// it''s, is stored as it's.
					odbcParam.Value=o.ToString().Replace("''", "'");
				}
			}
			objCom.ExecuteNonQuery();
		}
		catch(Exception e)
		{
			tools.printErr(e, sSql);
			if (bPassThruException)
				throw e;
		    throw new EntreeKernelException(e.Message+"\n"+sSql);
		}
	}
	
	public virtual void ExecuteUpdate (string sSql)
	{
		ExecuteUpdate(sSql, false);
	}

	public virtual void ExecuteUpdate (string sSql, bool bPassThruException)
	{
		try
		{
			if (isTrace)
			   trace(sSql);
			OdbcCommand objCom = new OdbcCommand(sSql, dbconn);
			if (iTimeout>=0)
				objCom.CommandTimeout=iTimeout;
			objCom.Transaction = dbtran;
			if (oRS != null)
			  oRS.Close();
			objCom.ExecuteNonQuery();
		}
		catch(Exception e)
		{
			tools.printErr(e, sSql);
			if (bPassThruException)
				throw e;
		    throw new EntreeKernelException(e.Message+"\n"+sSql);
		}
	}

	/// <summary>
	/// Returns false when nothing has been executed or the read fails, so read loops simply end.
	/// </summary>
	public virtual bool next()
	{
		try
		{
			if (oRS == null)
			  return false;	
			return oRS.Read();
		}		
		catch(Exception e)
		{
			tools.printErr(e, "next()");
			return false;			
		}
	}

	/// <summary>
	/// Rolls back any uncommitted transaction before closing the connection; further queries need
	/// createDB or a new instance.
	/// </summary>
	public virtual void close()
	{
		try
		{
			if (oRS != null)
			  oRS.Close();
			if (dbtran!=null && dbtran.Connection!=null)
			{
				try {dbtran.Rollback();} catch{}
				dbtran=null;
			}
			if (dbconn != null)
			  dbconn.Close();
		}
		catch(Exception e)
		{
			tools.printErr(e, "close()");
		}
	}

  	/// <summary>
  	/// Both arguments are pasted in as they are, so table may carry a WHERE clause; only the first
  	/// column of the first row is returned, or an empty string.
  	/// </summary>
  	public string getValue(string key, string table)
	{
		Execute("select "+key+" from "+table);
	  	if (next())
			return rs(1);
		else
			return "";
	}

  	public int getCount(string table)
	{
		Execute("select count(*) from "+table);
	  	if (next())
			return oRS.GetInt32(0);
		else
			return 0;
	}

	/// <summary>
	/// Prefixes key2 with a comma unless it is empty or already starts with one, e.g. key a and
	/// key2 b give select a,b; only column 1 is returned.
	/// </summary>
	public string getValue(string key, string key2, string table)
	{
	  	key2 = key2.Trim();
	  	if (key2!="" && key2[0]!=',')
			key2 = ","+key2;
		Execute("select "+key+key2+" from "+table);
	  	if (next())
			return rs(1);
		else
			return "";
	}

	/// <summary>
	/// Joins each row's value into a quoted, comma-separated list: rows x and y give 'x','y', and
	/// no rows give an empty string. key must be a single column name because it also reads the
	/// value.
	/// </summary>
	public string getList(string key, string table)
	{
	  	string sKey = "";
	  	key = key.Trim();
		Execute("select "+key+" from "+table);
	  	while (next())
			sKey+=",'"+rs(key)+"'";

		if (sKey =="")
			return "";

		return sKey.Substring(1);
	}
	
	/// <summary>
	/// Only one transaction exists at a time; a second call while one is open does nothing, and
	/// later commands enlist it until commit or rollback.
	/// </summary>
	public virtual void beginTran()
	{
		if (dbtran==null)
			dbtran = dbconn.BeginTransaction();
	}

	/// <summary>
	/// Closes any open reader before committing. dbtran is cleared even when Commit fails.
	/// </summary>
	public virtual void commitTran()
	{
		if (dbtran!=null)
		{
			try
			{
				if (oRS!=null && !oRS.IsClosed)
				   oRS.Close();
				dbtran.Commit();
			}
			catch(Exception e)
			{			
				tools.printErr(e, "commitTran()");
				throw new EntreeKernelException(e.Message);
			}
			finally
			{
				dbtran=null;
			}
		}
	}

	public virtual void rollbackTran()
	{ 
		if (dbtran!=null)
		{
			try
			{
				if (oRS!=null && !oRS.IsClosed)
				{
				   oRS.Close();
				   oRS = null;
				}
				dbtran.Rollback();
			}
			catch(Exception e)
			{		
				tools.printErr(e, "rollbackTran()");
				throw new EntreeKernelException(e.Message);
			}
			finally
			{
				dbtran=null;
			}
		}
	}

	/// <summary>
	/// Strips one pair of surrounding double quotes, so "Name" becomes Name; other strings pass
	/// through unchanged.
	/// </summary>
	public string unquote (string s)
	{
		if (s.Substring(0,1).Equals("\"") && 
			s.Substring(s.Length-1).Equals("\""))
			return s.Substring(1, s.Length-2);
		else
			return s;
	}

	/// <summary>
	/// Opens a new connection with the same settings; the transaction and the current reader are
	/// not carried over.
	/// </summary>
	public DB clone()
	{
		return new DB(conn, (isTrace) ? "true":"false", dbtype, iTimeout);
	}

	/// <summary>
	/// Looks svalue up with a bound parameter. When no row matches, a new GUID, not svalue, is
	/// inserted and returned; otherwise the stored key is returned.
	/// </summary>
	public string checkID
	  (common ocm, string svalue, string key, string table)
	{
	  Execute("select "+key+" from "+table+
		" where "+key+"=?", new ArrayList(new object[] {svalue}));
      if (!next()) 
	    {
		  string value = ocm.CreateGUID();
		  ExecuteUpdate("insert into "+table+" ("+key+") values ('"+value+"')");
          return value;
	    }
      else
        return rs(1);
	}

	public DataTable getResultSetSchemaTable()
	{
		return oRS.GetSchemaTable();
	}

	public int getResultSetColumnCount()
	{
		return oRS.FieldCount;
	}

	public string getResultSetColumnName(int i)
	{
		return oRS.GetName(i-1);
	}

	public string getResultSetDataType(int i)
	{
		return oRS.GetFieldType(i-1).FullName;
	}

	public string getResultSetDataType (string s)
	{
		return getResultSetDataType(1+oRS.GetOrdinal(unquote(s)));
	}

	/// <summary>
	/// WHERE 0=1 returns no rows but still exposes the schema. Each upper-cased column name maps to
	/// its precision for numeric types and to its size otherwise.
	/// </summary>
	public void getColumnMetaData(string table, Hashtable fd)
	{
		try
		{
			fd.Clear();
			this.Execute("SELECT * FROM "+table+" WHERE 0=1");
			string v;
			DataTable dt = oRS.GetSchemaTable();
			foreach (DataRow dr in dt.Rows )
			{
				v = dr["ColumnName"].ToString().ToUpper();
				if (isNumericType(dr["DataType"].ToString()))
					fd[v] = dr["NumericPrecision"].ToString();
				else
					fd[v] = dr["ColumnSize"].ToString();					
			}
		}
		catch(Exception e)
		{
		    tools.printErr(e, table);
			throw new EntreeKernelException(e.Message+"\ngetColumns() for "+table);
		}  
	}

	/// <summary>
	/// Uses the same schema query, mapping each upper-cased column name to its .NET type name.
	/// </summary>
	public void getColumnDataType(string table, Hashtable fd)
	{
		try
		{
			fd.Clear();
			this.Execute("SELECT * FROM "+table+" WHERE 0=1");
			string v;
			DataTable dt = oRS.GetSchemaTable();
			foreach (DataRow dr in dt.Rows )
			{
				v = dr["ColumnName"].ToString().ToUpper();
				fd[v] = dr["DataType"].ToString();					
			}
		}
		catch(Exception e)
		{
		    tools.printErr(e, table);
			throw new EntreeKernelException(e.Message+"\ngetColumns() for "+table);
		}  
	}


	public bool isDateTimeType(string sType)
	{
		return sType.Equals("System.DateTime");
	}


	public bool isNumericType(string sType)
	{
		switch (sType)
		{
			case "System.Byte":
				return true;
			case "System.Int16":
				return true;
			case "System.Int32":
				return true;
			case "System.Int64":
				return true;
			case "System.Double":
				return true;
			case "System.Decimal":
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// For ORACLE connections this sets the session's date and timestamp text formats, so dates
	/// handled as strings share one layout.
	/// </summary>
	void initDbSession()
	{
		if (dbtype.Equals("ORACLE"))
		{	
			ExecuteUpdate("ALTER SESSION SET NLS_DATE_FORMAT = 'YYYY/MM/DD HH24:MI:SS'");
			ExecuteUpdate("ALTER SESSION SET NLS_TIMESTAMP_FORMAT = 'YYYY/MM/DD HH24:MI:SS.FF'");
		}
	}

	public void rsClose()
	{
		if (oRS!=null && !oRS.IsClosed)
		   oRS.Close();
	}

	/// <summary>
	/// True while the current reader is still open.
	/// </summary>
	public bool rsInUse()
	{
		return (oRS!=null && !oRS.IsClosed);
	}

}
}
