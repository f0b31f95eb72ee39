using System.Xml;
using com.entree.kernel;
using com.entree.utility;

namespace contacts
{
	/// <summary>
	/// The contact form's BO (entree.xml: contacts_form class="contactsBO"): deletes a contact (the default BO deletes
	/// nothing) and copies one (the custom action _COPY); both go on to the next page through _URL. As the class of the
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

		public override void dispatcher()
		{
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
}
