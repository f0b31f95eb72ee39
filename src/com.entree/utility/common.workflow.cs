using System;
using System.Collections;

namespace com.entree.utility
{
	/// <summary>
	/// The members of common that the workflow engine (workflow.cs) and entreeCommonBO call: users and groups,
	/// to-dos, notifications and mail.
	/// </summary>
	public partial class common
	{
		/// <summary>
		/// the SQL list of the ids that stand for a user: the user and every group above it in the org chart (_en_orgchart)
		/// </summary>
		public string GetUGIDList(string uid)
		{
			string list = "'" + EscapeSQL(uid) + "'";
			ArrayList seen = new ArrayList();
			DB db = new DB(this);
			try
			{
				string ids = db.getList("pid", "\"_en_orgchart\" where ugid='" + EscapeSQL(uid) + "' and pid is not null");
				while (!ids.Equals(""))
				{
					string next = "";
					db.Execute("select ugid, pid from \"_en_orgchart\" where id in (" + ids + ")");
					while (db.next())
					{
						string ugid = db.rs("ugid");
						if (seen.Contains(ugid)) continue;
						seen.Add(ugid);
						list += ",'" + EscapeSQL(ugid) + "'";
						if (!db.rsIsNull("pid")) next += ",'" + EscapeSQL(db.rs("pid")) + "'";
					}
					ids = next.Equals("") ? "" : next.Substring(1);
				}
			}
			finally
			{
				db.close();
			}
			return list;
		}

		/// <summary>the table that holds uid, fullname, pickorder and loginid of the users</summary>
		public string getUserProfileView()
		{
			return "\"_en_user\"";
		}

		public string getUID(string tp, string name, DB db)
		{
			throw new NotImplementedException("common.getUID");
		}

		public ArrayList getExpandedUID(ArrayList ugids, bool b, DB db)
		{
			throw new NotImplementedException("common.getExpandedUID");
		}

		public string[] linkToThisPage(string appid, string enidVar, bool b)
		{
			throw new NotImplementedException("common.linkToThisPage");
		}

		public void sendNotification(string msgid, string msgparam, string s1, string url0, string url1, string fromUid, string fromEmail,
			ArrayList rcpt, bool bu, bool todo, bool noti, string s2, string msgboxid, DB db, string desc, string todoSystemId, string s3)
		{
			throw new NotImplementedException("common.sendNotification");
		}

		public void removeToDo(string todoid, string uid, bool b)
		{
			throw new NotImplementedException("common.removeToDo");
		}

		public void removeBU(string id, string uid, bool b)
		{
			throw new NotImplementedException("common.removeBU");
		}

		public string getEmailAddress(DB db, string uid)
		{
			throw new NotImplementedException("common.getEmailAddress");
		}

		public bool isHoliday(DateTime d, string calendar)
		{
			throw new NotImplementedException("common.isHoliday");
		}

		public int sendMessage(string subject, string body, string from, string to, string cc, string bcc, string s, string[] attachments)
		{
			throw new NotImplementedException("common.sendMessage");
		}
	}
}
