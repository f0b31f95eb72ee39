using System;
using System.Collections;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Xml;

namespace com.entree.utility
{
	/// <summary>
	/// The members of common that the workflow engine (workflow.cs) and entreeCommonBO call: users and groups, links,
	/// to-dos (_en_mc_todo), notifications by mail and the holiday calendars.
	/// </summary>
	public partial class common
	{
		/// <summary>
		/// the SQL list of the ids that stand for a user: the user and every group above it in the org chart (_en_orgchart)
		/// </summary>
		public string GetUGIDList(string uid)
		{
			// The user's own id always comes first, so the list is never empty and can go straight
			// into an "in (...)" clause.
			string list = "'" + EscapeSQL(uid) + "'";
			ArrayList seen = new ArrayList();
			DB db = new DB(this);
			try
			{
				// The climb works on org chart row ids: the pid of a row is the id of the row
				// above it.
				string ids = db.getList("pid", "\"_en_orgchart\" where ugid='" + EscapeSQL(uid) + "' and pid is not null");
				while (!ids.Equals(""))
				{
					string next = "";
					db.Execute("select ugid, pid from \"_en_orgchart\" where id in (" + ids + ")");
					while (db.next())
					{
						string ugid = db.rs("ugid");
						// A group met a second time is neither listed again nor climbed from, so a
						// loop in _en_orgchart still ends.
						if (seen.Contains(ugid)) continue;
						seen.Add(ugid);
						list += ",'" + EscapeSQL(ugid) + "'";
						if (!db.rsIsNull("pid")) next += ",'" + EscapeSQL(db.rs("pid")) + "'";
					}
					// next starts with a comma, which is dropped here; when no parent ids are left
					// the climb ends.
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

		/// <summary>the id of a user (tp "u", by login id) or of a group (tp "g", by name); "" when there is none</summary>
		public string getUID(string tp, string name, DB db)
		{
			// The name is trimmed before the lookup, so " jo " finds the login "jo".
			if (tp.Equals("u")) return db.getValue("\"uid\"", "\"_en_user\" where loginid=N'" + EscapeSQL(name.Trim()) + "'");
			return db.getValue("objid", "\"_en_group\" where objname=N'" + EscapeSQL(name.Trim()) + "'");
		}

		/// <summary>
		/// the users of a list of users and groups: a group stands for the users below it in the org chart (_en_orgchart);
		/// keepGroups keeps the groups in the list too
		/// </summary>
		public ArrayList getExpandedUID(ArrayList ugids, bool keepGroups, DB db)
		{
			ArrayList users = new ArrayList();
			foreach (string id in ugids)
			{
				// Any id without a row in _en_user counts as a group.
				bool isUser = !db.getValue("\"uid\"", "\"_en_user\" where \"uid\"='" + EscapeSQL(id) + "'").Equals("");
				// Ids keep the order in which they are first met, and each appears once.
				if ((isUser || keepGroups) && !users.Contains(id)) users.Add(id);
				if (isUser) continue;
				string ids = db.getList("id", "\"_en_orgchart\" where ugid='" + EscapeSQL(id) + "'");
				while (!ids.Equals(""))
				{
					string next = "";
					// The left join gives a null uid for child rows that are groups. They are not
					// added, even with keepGroups, but they are still walked for the users below
					// them.
					db.Execute("select o.id, u.\"uid\" from \"_en_orgchart\" o left join \"_en_user\" u on u.\"uid\" = o.ugid where o.pid in (" + ids + ")");
					while (db.next())
					{
						if (!db.rsIsNull("uid") && !users.Contains(db.rs("uid"))) users.Add(db.rs("uid"));
						next += ",'" + EscapeSQL(db.rs("id")) + "'";
					}
					ids = next.Equals("") ? "" : next.Substring(1);
				}
			}
			return users;
		}

		/// <summary>
		/// A link that opens this page again from outside (a mail): the page named by the argument enidVar in the
		/// application appid with this page's keys, through dispatch's LINKID. Gives {its URL, its title, the SQL that registers it in _en_extlink};
		/// bSql: the caller runs that SQL itself, on the application's database (every caller does).
		/// </summary>
		public string[] linkToThisPage(string appid, string enidVar, bool bSql)
		{
			// Each call makes a new LINKID, so every link gets its own _en_extlink row.
			string linkid = CreateGUID();
			string detail = "_enid=" + HttpUtility.UrlEncode(argv(enidVar)) + "&_Action=_OPEN&_AppID=" + HttpUtility.UrlEncode(appid);
			foreach (string k in getArgv())
				if (k.StartsWith("_KEY.") && !argv(k).Equals("")) detail += "&" + HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(argv(k));
			XmlNode form = xml.selectNode("/Content/Form");
			string title = form == null ? "" : xml.getAttr("title", form);
			// The setting entree is resolved against the URL of the current request, so a relative
			// path still gives an absolute link.
			return new string[] {
				new Uri(page.Request.Url, Application("entree")).AbsoluteUri + "?LINKID=" + linkid, title.Equals("") ? argv(enidVar) : title,
				"insert into \"_en_extlink\" (linkid, appid, linkdetail, anonymous) values ('" + linkid + "','" + EscapeSQL(appid) + "',N'" + EscapeSQL(detail) + "','N')" };
		}

		/// <summary>
		/// A notice of the workflow to each user of rcpt, under the id msgboxid (the id of the step's to-do; its link and
		/// text are kept in _en_wk_logbuparam under that id): todo or bu, a to-do in the message centre (_en_mc_todo);
		/// noti, a mail to the user's address with the link (url0, its title url1). Its text is the message msgid of the
		/// error XML with msgparam, else desc (the flow's description).
		/// </summary>
		public void sendNotification(string msgid, string msgparam, string s1, string url0, string url1, string fromUid, string fromEmail,
			ArrayList rcpt, bool bu, bool todo, bool noti, string s2, string msgboxid, DB db, string desc, string todoSystemId, string s3)
		{
			// The message id and its parameters are joined with '|' for getErrorMessage; a null
			// msgid uses desc as it is.
			string text = msgid == null ? desc : getErrorMessage(msgid + "|" + msgparam);
			string body = text + "\r\n\r\n" + url1 + ": " + url0 + "\r\n";
			foreach (string uid in rcpt)
			{
				if (uid == null || uid.Equals("")) continue;
				if (todo || bu)
				{
					string where = " where objid='" + EscapeSQL(msgboxid) + "' and touid='" + EscapeSQL(uid) + "'";
					// The old row is deleted first, so notifying the same user again for one to-do
					// leaves a single row with fresh dates.
					db.ExecuteUpdate("delete from \"_en_mc_todo\"" + where);
					db.ExecuteUpdate("insert into \"_en_mc_todo\" (objid, touid, fromuid, sent_date, recv_date) values ('" + EscapeSQL(msgboxid) + "','"
						+ EscapeSQL(uid) + "','" + EscapeSQL(fromUid) + "'," + timeStamp() + "," + timeStamp() + ")");
				}
				string to = noti ? getEmailAddress(db, uid) : "";
				// A failed mail is logged inside sendMessage, and the remaining recipients are
				// still served.
				if (!to.Equals("")) sendMessage(text, body, fromEmail, to, "", "", null, null);
			}
		}

		/// <summary>the to-do todoid leaves the list of uid (all: of everybody)</summary>
		public void removeToDo(string todoid, string uid, bool all)
		{
			io.db.ExecuteUpdate("delete from \"_en_mc_todo\" where objid='" + EscapeSQL(todoid) + "'" + (all ? "" : " and touid='" + EscapeSQL(uid) + "'"));
		}

		/// <summary>the bulletin id (kept in the message centre with the to-dos) leaves the list of uid (all: of everybody)</summary>
		public void removeBU(string id, string uid, bool all)
		{
			removeToDo(id, uid, all);
		}

		public string getEmailAddress(DB db, string uid)
		{
			return db.getValue("email", "\"_en_user\" where \"uid\"='" + EscapeSQL(uid) + "'");
		}

		/// <summary>a day off in the holiday calendar of that name ("" the default one): a Saturday, a Sunday or a day of _en_holiday</summary>
		public bool isHoliday(DateTime d, string calendar)
		{
			// Weekends are days off in every calendar and need no query.
			if (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) return true;
			// Only the date part of d is compared, so the time of day makes no difference.
			return !io.db.getValue("1", "\"_en_holiday\" where cldrname=N'" + EscapeSQL(calendar) + "' and holiday=" + saveDateTime(d.Date)).Equals("");
		}

		/// <summary>a mail handed to the SMTP server of the setting SmtpServer (host:port); 0 when it took it</summary>
		public int sendMessage(string subject, string body, string from, string to, string cc, string bcc, string s, string[] attachments)
		{
			// Any failure is logged and gives 1, including a malformed address rejected by the
			// MailMessage constructor.
			try
			{
				using (MailMessage m = new MailMessage(from, to, subject, body))
				{
					m.SubjectEncoding = m.BodyEncoding = Encoding.UTF8;
					if (!string.IsNullOrEmpty(cc)) m.CC.Add(cc);
					if (!string.IsNullOrEmpty(bcc)) m.Bcc.Add(bcc);
					// Each entry is a file path, read when the mail is built.
					if (attachments != null) foreach (string a in attachments) m.Attachments.Add(new Attachment(a));
					// "mail:2525" gives port 2525; with no colon the port is 25.
					string[] server = Application("SmtpServer").Split(':');
					using (SmtpClient c = new SmtpClient(server[0], server.Length > 1 ? toInt(server[1]) : 25)) c.Send(m);
				}
				return 0;
			}
			catch (Exception e)
			{
				logError(e);
				return 1;
			}
		}
	}
}
