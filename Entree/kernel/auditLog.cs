/*
 * Records audit entries in zen_auditlog as a two-level tree: init writes a root row under a new
 * GUID and keeps its id, and each append writes a child row pointing to it. getMsg reads a row
 * back, expanding message codes through an XML message file.
 */
namespace com.entree.kernel
{
	public class auditLog
	{
		private com.entree.utility.DB db;
		private com.entree.utility.common ocm;
		/// <summary>
		/// Root id from the latest init; append uses it as pid, so init must run first.
		/// </summary>
		private string logid;
		private string userid;
		private com.entree.utility.xmldom oXML = new com.entree.utility.xmldom();

		public auditLog(com.entree.utility.common ocm, com.entree.utility.DB db)
		{
			this.ocm = ocm;
			this.db = db;
		}

		public void init(string msg)
		{
			init(0, msg, "");
		}

		public string init(string userid, string msg, string param)
		{
			this.userid = userid;
			return init(0, msg, param);
		}

		public string init(int tp, string msg, string param)
		{
			logid = ocm.CreateGUID(true);
			// Root rows get level 0 and the literal '' as parent id.
			insertLog(logid, "''", 0, tp, msg, param);
			return logid;
		}

		public string append(int tp, string msg)
		{
			return append(tp, msg, "");
		}

		public string append(string msg, string param)
		{
			return append(0, msg, param);
		}

		public string append(int tp, string msg, string param)
		{
			string id;
			id = ocm.CreateGUID(true);
			insertLog(id, logid, 1, tp, msg, param);
			return id;
		}

		private string trim(string s, int len)
		{
			if (s.Length > len)
				return s.Substring(0, len);
			else
				return s;
		}

		private void insertLog(string id, string pid, int lv, int tp, string msg, string param)
		{
			db.Execute("insert zen_auditlog (id, pid, lv, uid, msg, param, timestamp, type ) values ("
												   + id + "," + pid + "," + lv + ",'" + ocm.EscapeSQL(userid ?? "") + "','" + ocm.EscapeSQL(msg ?? "") + "','" + ocm.EscapeSQL(trim(param ?? "", 256)) + "'," + ocm.saveDateTime(System.DateTime.Now) + "," + tp + ")");
		}

		private static string quoteGuid(string id)
		{
			string s = (id ?? "").Trim();
			// Accepts the id with or without one pair of surrounding quotes, and throws unless the
			// rest parses as a GUID.
			if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'')
				s = s.Substring(1, s.Length - 2);
			System.Guid g;
			if (!System.Guid.TryParse(s, out g))
				throw new System.ArgumentException("id");
			return "'" + s + "'";
		}

		public string getMsg(string id)
		{
			string msg;
			string[] a;
			int i;
			oXML.loadFile(ocm.Application("vmError"));
			msg = db.getValue("msg", ",param", "zen_auditlog where id=" + quoteGuid(id));
			// If msg names no node, the stored text is returned as is.
			if (!(oXML.selectNode("//" + msg) == null))
			{
				// 有参数
				a = db.rs("param").Split('|');
				msg = oXML.node.InnerText;
				// 把%1%换掉
				for (i = 0; i < a.Length; i++)
					msg = msg.Replace("%" + System.Convert.ToString(i + 1) + "%", a[i]);
			}
			return msg;
		}

	}
}
