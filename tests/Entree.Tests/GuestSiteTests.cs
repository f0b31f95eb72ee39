using System.Collections.Generic;
using Xunit;

namespace Entree.Tests
{
	/// <summary>issue 11, on the site with AllowAnonymousAccount and TimeoutPage set: an anonymous external link, the timeout page</summary>
	[Collection("guest site")]
	public class GuestSiteTests
	{
		readonly GuestSite site;

		public GuestSiteTests(GuestSite site) { this.site = site; }

		[Fact]
		public void AnonymousExternalLinkOpensItsPageForTheGuest()
		{
			var guest = site.Browser();
			guest.Get("/entree.aspx?LINKID=SEVILLA");
			Assert.Contains("Signed in:\u00a0Guest", guest.Page);
			Assert.Contains("<span class=\"value\">Sevilla</span>", guest.Page);
		}

		[Fact]
		public void RequestWithoutItsSessionIsSentToTheTimeoutPage()
		{
			var b = site.Browser();
			b.Post("/entree.aspx", new Dictionary<string, string> { ["_enid"] = "contacts_list", ["_Action"] = "_OPEN" });
			Assert.Equal("/timeout.html", b.Location);
			Assert.Contains("<a href=\"login.aspx\">Sign in again</a>", b.Page);
			Assert.DoesNotContain("Ana García", b.Page);
		}
	}
}
