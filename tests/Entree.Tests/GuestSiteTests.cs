/*
 * Runs against GuestSite, whose web.config names a guest account and a timeout page and turns
 * WFSendToDoBU off. It checks what an unsigned browser gets, and that a workflow step is not taken
 * by a user outside it.
 */
using System.Collections.Generic;
using Xunit;

namespace Entree.Tests
{
	/// <summary>on the site with AllowAnonymousAccount and TimeoutPage set: an anonymous external link, the timeout page;
	/// and a workflow without to-dos (WFSendToDoBU off there)</summary>
	[Collection("guest site")]
	public class GuestSiteTests
	{
		readonly GuestSite site;

		public GuestSiteTests(GuestSite site) { this.site = site; }

		[Fact]
		public void AnonymousExternalLinkOpensItsPageForTheGuest()
		{
			var guest = site.Browser();
			// With no sign-in, the link opens its page under the guest account.
			guest.Get("/entree.aspx?LINKID=SEVILLA");
			Assert.Contains("Signed in:\u00a0Guest", guest.Page);
			Assert.Contains("<span class=\"value\">Sevilla</span>", guest.Page);
		}

		[Fact]
		public void StepIsTakenOnlyByItsRecipientsWithoutToDos()
		{
			site.Sql("INSERT INTO contacts (id, name) VALUES ('W9', 'Wendy W9')");
			var alice = site.SignIn();
			alice.Submit(("_enid", "contacts_approval"), ("_Action", "_OPEN"), ("_KEY.df", "df.id='W9'"));
			// alice posts action A1 on W9's approval page with an empty comment.
			alice.Submit(("_wkaction", "A1"), ("wkflow_Comment", ""));
			var bob = site.SignIn("bob", "bob123");
			bob.Submit(("_enid", "contacts_approval"), ("_Action", "_OPEN"), ("_KEY.df", "df.id='W9'"));
			var carol = site.SignIn("carol", "carol123");
			carol.Page = bob.Page; // bob's page of his step, posted by carol
			carol.Submit(("_wkaction", "A2"), ("wkflow_Comment", ""));
			// carol's post leaves W9 with no Approve row in the workflow log.
			Assert.Equal("0", site.Sql("SELECT count(*) FROM _en_wk_log WHERE docvalue LIKE '%W9%' AND actionname = 'Approve'"));
		}

		[Fact]
		public void RequestWithoutItsSessionIsSentToTheTimeoutPage()
		{
			var b = site.Browser();
			b.Post("/entree.aspx", new Dictionary<string, string> { ["_enid"] = "contacts_list", ["_Action"] = "_OPEN" });
			// Without a session, the request lands on the configured timeout page instead of the
			// login page.
			Assert.Equal("/timeout.html", b.Location);
			Assert.Contains("<a href=\"login.aspx\">Sign in again</a>", b.Page);
			Assert.DoesNotContain("Ana García", b.Page);
		}
	}
}
