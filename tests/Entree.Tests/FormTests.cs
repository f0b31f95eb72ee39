/*
 * Exercises the record form's actions through a signed-in Browser. Its Submit posts every field of
 * the current page back with the given ones changed, so each step builds on the page the last
 * answer left. OpenContact posts contacts_form with an action and the key df.id='...'. Effects are
 * read back by Site.Sql as tab-separated lines. alice may edit, while bob may only read.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Entree.Tests
{
	/// <summary>a record's form on the sample site, open, new, edit, save, delete, execute, custom action, refresh, cancel, popup, keep</summary>
	[Collection("site")]
	public class FormTests
	{
		readonly Site site;

		public FormTests(Site site) { this.site = site; }

		[Fact]
		public void OpenShowsTheRecordReadOnly()
		{
			var b = site.SignIn();
			b.OpenContact("C01");
			Assert.Contains("<span class=\"value\">Ana García</span>", b.Page);
			Assert.Contains("<span class=\"value\">ana@example.com</span>", b.Page);
			// With no df.name input, a record opened with _OPEN shows its fields as text.
			Assert.DoesNotContain("name=\"df.name\"", b.Page);
			Assert.Contains("btnSubmit('_EDIT'", b.Page);
			Assert.DoesNotContain("btnSubmit('_SAVE'", b.Page);
		}

		[Fact]
		public void NewGivesAnEmptyFormAndIsRefusedToTheReader()
		{
			var b = site.SignIn();
			// An empty _KEY.df asks for a new record rather than an existing one.
			b.Submit(("_enid", "contacts_form"), ("_Action", "_NEW"), ("_KEY.df", ""));
			Assert.Contains("<input type=\"text\" name=\"df.name\" value=\"\"", b.Page);
			Assert.Contains("btnSubmit('_SAVE'", b.Page);
			var bob = site.SignIn("bob", "bob123");
			bob.Submit(("_enid", "contacts_form"), ("_Action", "_NEW"), ("_KEY.df", ""));
			// bob, the reader, is refused the new form.
			Assert.Contains("You are not allowed to do this.", bob.Page);
			Assert.DoesNotContain("name=\"df.name\"", bob.Page);
		}

		[Fact]
		public void EditGivesTheRecordToChange()
		{
			var b = site.SignIn();
			b.OpenContact("C01", "_EDIT");
			Assert.Contains("<input type=\"text\" name=\"df.name\" value=\"Ana García\"", b.Page);
			// The hidden $PRE field keeps each value as it was opened, beside the input that may
			// change it.
			Assert.Contains("name=\"$PRE.df.name\" value=\"Ana García\"", b.Page);
			Assert.Contains("btnSubmit('_SAVE'", b.Page);
			Assert.DoesNotContain("btnSubmit('_EDIT'", b.Page);
		}

		[Fact]
		public void SaveInsertsANewRecordUnderAGeneratedKey()
		{
			var b = site.SignIn();
			b.Submit(("_enid", "contacts_form"), ("_Action", "_NEW"), ("_KEY.df", ""));
			// The date is posted as 2024/03/05 and comes back from the database as 2024-03-05.
			b.Submit(("_Action", "_SAVE"), ("df.name", "Zoe Insert"), ("df.city", "Vigo"), ("df.nextcall", "2024/03/05"));
			// The generated key is 32 upper-case hex digits.
			Assert.Matches("^[0-9A-F]{32}\tVigo\t2024-03-05$", site.Sql("select id, city, nextcall from contacts where name = 'Zoe Insert'"));
		}

		[Fact]
		public void SaveUpdatesOnlyTheChangedFieldAndAuditsIt()
		{
			var b = site.SignIn();
			b.OpenContact("C04", "_EDIT");
			// note changes in the database after the form was opened. Only phone differs from its
			// $PRE value, so the save writes phone and leaves this note in place.
			site.Sql("update contacts set note = 'written meanwhile' where id = 'C04'");
			b.Submit(("_Action", "_SAVE"), ("df.phone", "699000004"));
			Assert.Equal("699000004\twritten meanwhile\tBilbao", site.Sql("select phone, note, city from contacts where id = 'C04'"));
			// A save's audit rows share a logid: one per changed field with its old and new value,
			// then a row whose field starts with >UPDATE and holds the table and the key, in sort
			// order.
			Assert.Equal("phone\t600100104\t699000004\n>UPDATE\tcontacts\tid='C04'", site.Sql(
				"select field, prevalue, postvalue from _en_logupdate where logid = (select logid from _en_logupdate where postvalue = '699000004') order by sort"));
		}

		[Fact]
		public void SaveRefusesADuplicateOfAUniqueKey()
		{
			var b = site.SignIn();
			b.Submit(("_enid", "places_form"), ("_Action", "_NEW"), ("_AppID", "AP02"), ("_KEY.df", ""));
			// code MAD already exists in places.
			b.Submit(("_Action", "_SAVE"), ("df.code", "MAD"), ("df.name", "Madrid bis"), ("df.parent", "MD"));
			Assert.Contains("This record already exists (code='MAD').", b.Page);
			// The refused save answers with the form still holding what was posted, and the stored
			// row is untouched.
			Assert.Contains("name=\"df.name\" value=\"Madrid bis\"", b.Page);
			Assert.Equal("Madrid", site.Sql("select name from places where code = 'MAD'"));
		}

		[Fact]
		public void DeleteGoesThroughTheApplicationsBO()
		{
			site.Sql("insert into contacts (id, name) values ('D05', 'Zz Delete me')");
			var b = site.SignIn();
			b.OpenContact("D05");
			b.Submit(("_Action", "_DELETE"));
			// Sql returns an empty string for no rows, so the row is gone; the contacts list is
			// shown next.
			Assert.Equal("", site.Sql("select id from contacts where id = 'D05'"));
			Assert.Contains("<h1>Contacts</h1>", b.Page);
		}

		[Fact]
		public void ExecuteRunsTheViewsDeleteOnTheCheckedRowsAndAFormsStatement()
		{
			site.Sql("insert into contacts (id, name) values ('D61', 'Zz Checked one'), ('D62', 'Zz Checked two'), ('D63', 'Zz Unchecked')");
			var b = site.SignIn();
			// Fills the search field of the list that follows sign-in, so only the two Zz Checked
			// rows are listed.
			b.Submit(("list_sch_df.name", "Zz Checked"));
			// Each row's checkbox name and value, HTML-decoded as a browser would post them.
			var boxes = Regex.Matches(b.Page, "name=\"(list_DEL_[^\"]*)\" value=\"([^\"]*)\"")
				.Select(m => (m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value))).ToList();
			Assert.Equal(2, boxes.Count);
			// The statement names the view before the bar and runs on the checked rows only, so
			// D63 is left.
			b.Submit(boxes.Append(("_Action", "_EXECUTE")).Append(("_statement", "list|delete from contacts")).ToArray());
			Assert.Equal("D63", site.Sql("select id from contacts where id like 'D6%'"));
			b.OpenContact("C02");
			// %1% takes the value named after the bar, here the form's df.id, C02.
			b.Submit(("_Action", "_EXECUTE"), ("_statement", "update contacts set nextcall = null where id = %1%|$df.id"));
			// The mariadb client prints NULL for a null column.
			Assert.Equal("NULL", site.Sql("select nextcall from contacts where id = 'C02'"));
			Assert.Contains("<span class=\"value\">Bruno Díaz</span>", b.Page);
		}

		[Fact]
		public void SaveAuditsValuesWithQuotesWhole()
		{
			var b = site.SignIn();
			b.OpenContact("C07", "_EDIT");
			b.Submit(("_Action", "_SAVE"), ("df.note", "'Yes', she said, 'call me'"));
			b.OpenContact("C07", "_EDIT");
			string note = new string('x', 255) + "'s"; // the audit keeps 256 characters
			b.Submit(("_Action", "_SAVE"), ("df.note", note));
			Assert.Equal(note, site.Sql("select note from contacts where id = 'C07'"));
			// Ordered by prevalue descending, the second save's row comes first: its new value is
			// cut to 256 characters, 255 x and one quote. The first save's row follows, with an
			// empty old value. The logids are those of saves that have a row holding id='C07', the
			// >UPDATE row.
			Assert.Equal("'Yes', she said, 'call me'\t" + note.Substring(0, 256) + "\n\t'Yes', she said, 'call me'", site.Sql("select prevalue, postvalue "
				+ "from _en_logupdate where field = 'note' and logid in (select logid from _en_logupdate where postvalue = 'id=''C07''') order by prevalue desc"));
		}

		[Fact]
		public void ExecuteRunsOnlyThePagesStatements()
		{
			var b = site.SignIn();
			b.OpenContact("C09");
			// A statement the page does not hold is refused, and the phone stays 600100109.
			b.Submit(("_Action", "_EXECUTE"), ("_statement", "update contacts set phone = '0' where id = 'C09'"));
			Assert.Contains("You are not allowed to do this.", b.Page);
			Assert.Equal("600100109", site.Sql("select phone from contacts where id = 'C09'"));
		}

		[Fact]
		public void CustomActionOfTheBOCopiesTheContactAndOpensTheCopy()
		{
			var b = site.SignIn();
			b.OpenContact("C12");
			// _COPY is handled by the contact's BO rather than by a form action.
			b.Submit(("_Action", "_COPY"));
			Assert.Contains("<input type=\"text\" name=\"df.name\" value=\"Mario Ortega\"", b.Page);
			// The copy's new key is read from the hidden _KEY.df of the form it opens.
			string copy = Regex.Match(b.Page, "name=\"_KEY.df\" value=\"df.id='([0-9A-F]{32})'\"").Groups[1].Value;
			Assert.Equal("Mario Ortega\tVigo", site.Sql("select name, city from contacts where id = '" + copy + "'"));
		}

		[Fact]
		public void RefreshRebuildsTheFormFromWhatIsPosted()
		{
			var b = site.SignIn();
			b.OpenContact("C05", "_EDIT");
			// REFRESHACTION rebuilds the form from the posted city and phone without saving.
			b.Submit(("REFRESHACTION", "true"), ("df.city", "Sevilla"), ("df.phone", "611"));
			Assert.Contains("<option value=\"Sevilla\" selected>", b.Page);
			// The region follows the posted city, not the stored one.
			Assert.Contains("<span class=\"value\">Andalucía</span>", b.Page);
			Assert.Contains("name=\"df.phone\" value=\"611\"", b.Page);
			// The table still holds the values from before the refresh.
			Assert.Equal("Zaragoza\t600100105", site.Sql("select city, phone from contacts where id = 'C05'"));
		}

		[Fact]
		public void RefreshComputesTheRegionOfACityWithAnApostrophe()
		{
			// The apostrophe is doubled inside the SQL literal, and the city is put under region
			// VC.
			site.Sql("insert ignore into places (code, name, parent) values ('ELI', 'L''Eliana', 'VC')");
			var b = site.SignIn();
			b.OpenContact("C11", "_EDIT");
			b.Submit(("REFRESHACTION", "true"), ("df.city", "L'Eliana"));
			// The region is found even with a quote in the city's name.
			Assert.Contains("<span class=\"value\">Comunitat Valenciana</span>", b.Page);
		}

		[Fact]
		public void CancelGoesBackPageByPage()
		{
			var b = site.SignIn();
			b.OpenContact("C03");
			b.Submit(("_Action", "_EDIT"));
			// Each _CANCEL goes back one page: from edit to the opened record, then to the list,
			// then, with nothing left, to a message.
			b.Submit(("_Action", "_CANCEL"));
			Assert.Contains("<span class=\"value\">Carmen Ruiz</span>", b.Page);
			b.Submit(("_Action", "_CANCEL"));
			Assert.Contains("<h1>Contacts</h1>", b.Page);
			b.Submit(("_Action", "_CANCEL"));
			Assert.Contains("There is no page to go back to.", b.Page);
		}

		[Fact]
		public void PopupClosesItselfAfterItsSave()
		{
			var b = site.SignIn();
			// _PopUP with _window pop opens the form in its own window without the site's menu.
			b.Submit(("_enid", "places_form"), ("_Action", "_NEW"), ("_PopUP", "1"), ("_window", "pop"), ("_AppID", "AP02"), ("_KEY.df", ""));
			Assert.DoesNotContain("class=\"menu\"", b.Page);
			// The _default_ fields name the page to open after the save, in the same pop window.
			b.Submit(("_Action", "_SAVE"), ("df.code", "CUE"), ("df.name", "Cuenca"), ("df.parent", "MD"),
				("_default_enid", "places_form"), ("_default_Action", "_OPEN"), ("_default_window", "pop"));
			b.Submit(); // the answer's script asks for the window's page (_RELOADCACHE)
			// The reloaded page calls closeme on load and shows the saved place.
			Assert.Contains("onload=\"closeme(&quot;reloadPage&quot;)\"", b.Page);
			Assert.Contains("<span class=\"value\">Cuenca</span>", b.Page);
			b.Submit(("_Action", "_CLOSE"));
			// _CLOSE answers with an empty page.
			Assert.Equal("", b.Page.Trim());
		}

		[Fact]
		public void KeptPageIsRestoredWithItsValues()
		{
			var b = site.SignIn();
			b.OpenContact("C06", "_EDIT");
			// _EDIT|CACHE keeps the page, refreshed with phone 622, while the user moves to the
			// list.
			b.Submit(("_Action", "_EDIT|CACHE"), ("REFRESHACTION", "true"), ("df.phone", "622"));
			b.Submit(("_enid", "contacts_list"), ("_Action", "_OPEN"));
			// _RESTORE brings the kept form back with its unsaved value, while the stored phone is
			// unchanged.
			b.Submit(("_enid", "contacts_form"), ("_Action", "_RESTORE"));
			Assert.Contains("<input type=\"text\" name=\"df.phone\" value=\"622\"", b.Page);
			Assert.Equal("600100106", site.Sql("select phone from contacts where id = 'C06'"));
		}
	}
}
