/*
 * Signs in through Browser and checks where each answer lands, using Location (the path of the
 * last response after redirects) and what its HTML holds.
 */
using System.Collections.Generic;
using Xunit;

namespace Entree.Tests
{
	/// <summary>the signed-in user's first page, the login page's refusal, no session sent to sign in</summary>
	[Collection("site")]
	public class FirstPageTests
	{
		readonly Site site;

		public FirstPageTests(Site site) { this.site = site; }

		[Fact]
		public void SignedInUserLandsOnThePortalWithItsMenuAndTheSampleList()
		{
			var b = site.Browser();
			b.SignIn("alice", "alice123");
			Assert.Equal("/entree.aspx", b.Location);
			Assert.Contains("Alice Editor", b.Page);
			Assert.Contains("appSubmit('AP01','_OPEN')\">Contacts</a>", b.Page);
			Assert.Contains("menuSubmit('contacts_form','_NEW','m_new')\">New contact</a>", b.Page);
			Assert.Contains("df.id='C01'", b.Page);
			Assert.Contains(">Ana García</a>", b.Page);
			Assert.Contains(">Jorge Romero</a>", b.Page);
			Assert.DoesNotContain("Lucía Navarro", b.Page); // the eleventh is on page 2
			// Posts the page's own fields back with listPageNumber set to 2.
			b.Submit(("listPageNumber", "2"));
			Assert.Contains(">Lucía Navarro</a>", b.Page);
		}

		[Fact]
		public void WrongPasswordIsRefusedAtTheLoginPage()
		{
			var b = site.Browser();
			b.SignIn("alice", "bob123");
			Assert.Equal("/login.aspx", b.Location);
			Assert.Contains("Wrong login or password.", b.Page);
			// The failed sign-in made no session, so the portal sends this request back to the
			// login page.
			b.Get("/entree.aspx");
			Assert.Equal("/login.aspx", b.Location);
		}

		[Fact]
		public void RequestWithoutSessionIsSentToTheLoginPage()
		{
			var b = site.Browser();
			// With no cookie, this asks for the list directly; the answer is the login form and
			// none of the list's rows.
			b.Post("/entree.aspx", new Dictionary<string, string> { ["_enid"] = "contacts_list", ["_Action"] = "_OPEN" });
			Assert.Equal("/login.aspx", b.Location);
			Assert.Contains("name=\"password\"", b.Page);
			Assert.DoesNotContain("Ana García", b.Page);
		}
	}
}
