/*
 * Each test signs in, opens a page of the sample site and matches its HTML, mostly with regexes
 * that allow whitespace between tags. A few also read the database, or check a different output:
 * xml.aspx, an Excel export, or an AJAX loader.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Entree.Tests
{
	/// <summary>
	/// what a page of the sample site holds: computed fields, rules, frames, sub-forms, rich text, the page frame
	/// with its menu ACL, languages, a spreadsheet's headers, XML output and an AJAX page
	/// </summary>
	[Collection("site")]
	public class PageTests
	{
		readonly Site site;

		public PageTests(Site site) { this.site = site; }

		[Fact]
		public void ComputedFieldShowsTheRegionOfTheCity()
		{
			var b = site.SignIn();
			b.OpenContact("C01");
			// The Region shown is computed from C01's city.
			Assert.Matches(new Regex("<label>Region</label>\\s*<span class=\"value\">Comunidad de Madrid</span>"), b.Page);
		}

		[Fact]
		public void RulesHideAFieldOrAButtonAndMakeAFieldReadOnly()
		{
			var b = site.SignIn();
			b.OpenContact("C03");
			// C03 gets no Company field at all, while C01 shows it.
			Assert.DoesNotContain("<label>Company</label>", b.Page);
			b.OpenContact("C01");
			Assert.Matches(new Regex("<label>Company</label>\\s*<span class=\"value\">Aceites del Sur</span>"), b.Page);
			Assert.Contains(">Delete</button>", b.Page);
			var bob = site.SignIn("bob", "bob123");
			bob.OpenContact("C01");
			// The Delete button is shown to alice and hidden from bob on the same record.
			Assert.DoesNotContain(">Delete</button>", bob.Page);
			b.OpenContact("C01", "_EDIT");
			Assert.Contains("<input type=\"text\" name=\"df.name\"", b.Page);
			// In edit mode the name is an input, while the e-mail stays read-only text.
			Assert.Contains("<span class=\"value\">ana@example.com</span>", b.Page);
		}

		[Fact]
		public void FrameOfTheHomePageHoldsTheCallsAndTheNews()
		{
			var b = site.SignIn();
			for (int i = 0; i < 2; i++) // built, then from its cache (_en_richtext)
			{
				b.Submit(("_enid", "contacts_home"), ("_Action", "_OPEN"));
				// Next calls sit in the 60% column and the News rich text in the 40% one;
				// Singleline lets .* cross lines.
				Assert.Matches(new Regex("<div class=\"column\" style=\"width:60%\">\\s*<div class=\"element\">\\s*<h2>Next calls</h2>.*>Ana García</a>.*"
					+ "<div class=\"column\" style=\"width:40%\">\\s*<div class=\"element\">\\s*<h2>News</h2>\\s*<div class=\"block\"><p>Welcome to <b>Contacts</b>",
					RegexOptions.Singleline), b.Page);
			}
		}

		[Fact]
		public void SubFormsShowTheAddressAndTheOthersOfTheCity()
		{
			// Adds a second contact in C01's city, Madrid, for the sub-form that lists others of
			// the same city.
			site.Sql("insert into contacts (id, name, city) values ('D20', 'Zz Neighbour', 'Madrid')");
			var b = site.SignIn();
			b.OpenContact("C01");
			Assert.Matches(new Regex("<legend>In the same city</legend>\\s*<div class=\"field\">\\s*<label>\\s*</label>\\s*<span class=\"value\">Zz Neighbour</span>"), b.Page);
			Assert.Matches(new Regex("<legend>Address</legend>\\s*<div class=\"field\">\\s*<label>Street</label>\\s*<span class=\"value\">Calle Mayor 1</span>"), b.Page);
		}

		[Fact]
		public void RichTextIsSavedApartAndShownAsHtml()
		{
			var b = site.SignIn();
			b.OpenContact("C08", "_EDIT");
			// rt_df.bio posts the rich text, which is saved in _en_richtext under id BIOC08 rather
			// than in contacts.
			b.Submit(("_Action", "_SAVE"), ("rt_df.bio", "<b>Sails</b> in Palma"));
			Assert.Equal("<b>Sails</b> in Palma", site.Sql("select text from _en_richtext where id = 'BIOC08'"));
			b.OpenContact("C08");
			// On the opened record, the stored HTML is put into the page as is.
			Assert.Contains("<div class=\"richtext\"><b>Sails</b> in Palma</div>", b.Page);
		}

		[Fact]
		public void PageFrameListsPortalWorkgroupsApplicationsAndTheMenuOfTheUser()
		{
			var b = site.SignIn();
			Assert.Contains("portalSubmit('PT01')\">Entree</a>", b.Page);
			// Workgroup WG01 is listed under the portal with a leading ". ".
			Assert.Contains("portalSubmit('WG01')\">. Sales</a>", b.Page);
			Assert.Contains("appSubmit('AP01','_OPEN')\">Contacts</a>", b.Page);
			Assert.Contains("menuSubmit('contacts_form','_NEW','m_new')", b.Page);
			// Switching to WG01 with empty application, page and key lists that workgroup's
			// applications and menu.
			b.Submit(("_GID", "WG01"), ("_AppID", ""), ("_enid", ""), ("_KEY.df", ""));
			Assert.Contains("appSubmit('AP02','_OPEN')\">Places</a>", b.Page);
			// AP01 is not among them.
			Assert.DoesNotContain("appSubmit('AP01'", b.Page);
			Assert.Contains("menuSubmit('places_tree','_OPEN','p_tree')", b.Page);
			var bob = site.SignIn("bob", "bob123"); // the menu's ACL hides "New contact" from him
			Assert.Contains("menuSubmit('contacts_list','_OPEN','m_list')", bob.Page);
			Assert.DoesNotContain("menuSubmit('contacts_form','_NEW','m_new')", bob.Page);
		}

		[Fact]
		public void LanguageSwitchTranslatesThePageAndIsKeptForTheUser()
		{
			var b = site.SignIn("bob", "bob123");
			// _RELOADCACHE with _language es rebuilds the page in Spanish.
			b.Submit(("_language", "es"), ("_Action", "_RELOADCACHE"));
			Assert.Contains("Usuario:\u00a0Bob Reader", b.Page);
			Assert.Contains("<th>Teléfono</th>", b.Page);
			// The choice is stored as bob's default language.
			Assert.Equal("es", site.Sql("select deflanguage from _en_user where loginid = 'bob'"));
			// An empty _language clears the default, and the page returns to English.
			b.Submit(("_language", ""), ("_Action", "_RELOADCACHE"));
			Assert.Contains("<th>Phone</th>", b.Page);
			Assert.Equal("", site.Sql("select deflanguage from _en_user where loginid = 'bob'"));
		}

		[Fact]
		public void ExportIsSentAsASpreadsheet()
		{
			var b = site.SignIn();
			b.Submit(("_enid", "contacts_export"), ("_Action", "_OPEN"));
			// The export answers as an Excel file named contacts.xls, with rows as HTML table
			// cells and no menu.
			Assert.Equal("application/vnd.ms-excel", b.Response.Content.Headers.ContentType.MediaType);
			Assert.Equal("contacts.xls", b.Response.Content.Headers.ContentDisposition.FileName);
			Assert.Matches(new Regex("<td>Ana García</td>\\s*<td>ana@example.com</td>"), b.Page);
			Assert.DoesNotContain("class=\"menu\"", b.Page);
		}

		[Fact]
		public void XmlOutputIsThePageNotTransformed()
		{
			var b = site.SignIn();
			// xml.aspx answers the same request with the page's XML (views, rows and cols) rather
			// than HTML.
			b.SubmitTo("/xml.aspx", ("_enid", "contacts_list"), ("_Action", "_OPEN"));
			Assert.Equal("text/xml", b.Response.Content.Headers.ContentType.MediaType);
			Assert.Matches(new Regex("<View name=\"list\"[^>]*>.*<Row [^>]*>.*<Col value=\"Ana García\"", RegexOptions.Singleline), b.Page);
		}

		[Fact]
		public void AjaxPageAnswersWithItsLoaderThenItsContentAsXml()
		{
			var b = site.SignIn();
			b.Submit(("_enid", "contacts_card"), ("_Action", "_OPEN"), ("_KEY.df", "df.id='C01'"));
			// The first answer only loads the card by script and holds none of its data.
			Assert.Contains("<script>ajaxPage('contacts_card')</script>", b.Page);
			Assert.DoesNotContain("Ana García", b.Page);
			// The card's content comes from xml.aspx with _window ajax, while the other fields are
			// posted from the loader page.
			b.SubmitTo("/xml.aspx", ("_Action", "_OPEN"), ("_window", "ajax"));
			Assert.Matches(new Regex("<Page id=\"card\"[^>]*>\\s*<Field id=\"df.name\"[^>]* value=\"Ana García\""), b.Page);
		}
	}
}
