using System;
using System.IO;
using System.Xml;
using com.entree.kernel;
using com.entree.utility;

namespace contacts
{
	/// <summary>
	/// The contact form's BO (entree.xml: contacts_form class="contactsBO"): deletes a contact (the default BO deletes
	/// nothing) and copies one (the custom action _COPY); both go on to the next page through _URL. It sends a contact
	/// as a vCard (the custom action _VCARD) and attaches the file uploaded to the contact's files. As the class of the
	/// page's sub-form (Section _sub_form) it lists the other contacts of the city.
	/// </summary>
	public class contactsBO : entreeBO
	{
		string key()
		{
			return "'" + ocm.EscapeSQL(ocm.io.extractDockey("_KEY.df", "df.id", true)) + "'";
		}

		public override void deleteForm()
		{
			db.ExecuteUpdate("delete from contacts where id = " + key());
			ocm.setargv("_URL", "contacts_list");
		}

		/// <summary>
		/// the file uploaded in v.upload ("name|fileid|size", from common.processPost) joins the files of the contact
		/// (df.files, the key of its attachments), pending until the contact is saved
		/// </summary>
		void upload()
		{
			string[] f = ocm.argv("v.upload").Split('|');
			if (f.Length < 3) return;
			if (ocm.argv("df.files").Equals("")) ocm.setargv("df.files", ocm.CreateGUID());
			ocm.setargv("$UPLOADNAME", f[0]);
			bool image = Array.IndexOf(new string[] { ".jpg", ".jpeg", ".jpe", ".gif" }, Path.GetExtension(f[0]).ToLower()) >= 0;
			string id = ocm.io.attachmentUpload(ocm.argv("df.files"), "v.upload", "$UPLOADNAME", image ? "image" : "file", "Watermark");
			db.ExecuteUpdate("update \"_en_attachobject\" set status='PENDING_UPLOAD', logid='" + ocm.EscapeSQL(ocm.argv("_TranID")) + "' where id='" + id + "'");
			ocm.setargv("v.upload", null);
		}

		public override void refreshForm(bool isRead)
		{
			upload();
			base.refreshForm(isRead);
		}

		public override void saveForm()
		{
			upload();
			base.saveForm();
		}

		public override void dispatcher()
		{
			if (ocm.argv("_Action").Equals("_VCARD"))
			{
				db.Execute("select name, email, phone from contacts where id = " + key());
				if (!db.next()) return;
				string file = ocm.Application("xmlCache") + ocm.Session("token") + "/contact.vcf";
				File.WriteAllText(file, "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:" + db.rs("name") + "\r\nEMAIL:" + db.rs("email") + "\r\nTEL:" + db.rs("phone") + "\r\nEND:VCARD\r\n");
				ocm.setargv("$CONTENT_STREAM_FILENAME", file);
				ocm.setargv("$CONTENT_STREAM_DISPNAME", db.rs("name"));
				db.rsClose();
				return;
			}
			if (!ocm.argv("_Action").Equals("_COPY")) return;
			ocm.isAclAllowTo("cr", ocm.argv("_AppID"));
			string id = ocm.CreateGUID();
			db.ExecuteUpdate("insert into contacts (id, name, email, phone, city, note, kind, company, street, zip, bio) select '" + id
				+ "', name, email, phone, city, note, kind, company, street, zip, '" + ocm.CreateGUID() + "' from contacts where id = " + key());
			ocm.setargv("_KEY.df", "df.id='" + id + "'");
			ocm.setargv("_URL", "contacts_form|action=_EDIT");
		}

		public override void infoPostDispatch(XmlNode nd, string clipid)
		{
			XmlNode city = oXML.selectNode("//Field[@id='df.city']");
			if (city == null) return;
			db.Execute("select name from contacts where city = N'" + ocm.EscapeSQL(oXML.getAttr("value", city)) + "' and id <> " + key() + " order by name");
			while (db.next())
			{
				oXML.addElem("Field", nd);
				oXML.setAttr("rd", "true");
				oXML.setAttr("value", db.rs("name"));
			}
			db.rsClose();
		}
	}

	/// <summary>The export's BO (contacts_export class="exportBO"): the page goes out as a spreadsheet to download.</summary>
	public class exportBO : entreeBO
	{
		public override void displayForm(bool isReadOnly)
		{
			base.displayForm(isReadOnly);
			ocm.setargv("$CONTENT_TYPE", "application/vnd.ms-excel; charset=UTF-8");
			ocm.setargv("$CONTENT_DISPOSITION", "attachment; filename=contacts.xls");
		}
	}

	/// <summary>The site's system log (setting entreeSysLog): a row of the table syslog for each request.</summary>
	public class syslogBO : entreeSysLogBO
	{
		public override void tblog_operation(DateTime startdt, string userid, string clientip, string clientname, string serverip,
			DateTime enddt, Exception ex, string appname, string appid, string enid, string action, string prjid, string prjappcp,
			string prvappname, string prvappid, string prvenid, string prvaction, string prvprjid, string prvprjappcp)
		{
			db.ExecuteUpdate("insert into syslog (startdt, enddt, userid, clientip, appid, enid, action, module, error) values ("
				+ ocm.saveDateTime(startdt) + "," + ocm.saveDateTime(enddt) + "," + ocm.SqlValue(userid, false) + "," + ocm.SqlValue(clientip, false) + ","
				+ ocm.SqlValue(appid, false) + "," + ocm.SqlValue(enid, false) + "," + ocm.SqlValue(action, false) + "," + ocm.SqlValue(prjappcp, true) + ","
				+ ocm.SqlValue(ex == null ? null : ex.Message, true) + ")");
		}
	}
}
