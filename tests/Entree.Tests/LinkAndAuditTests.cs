/*
 * Checks external links and logging. A link opens within a session, or, without one, after the
 * login page. One request adds rows to both _en_log and syslog.
 */
using System.Collections.Generic;
using Xunit;

namespace Entree.Tests
{
	/// <summary>external links (_en_extlink) opened signed in and by signing in; the audit and system logs</summary>
	[Collection("site")]
	public class LinkAndAuditTests
	{
		readonly Site site;

		public LinkAndAuditTests(Site site) { this.site = site; }

		[Fact]
		public void ExternalLinkOpensItsPageSignedInOrAfterSigningIn()
		{
			var alice = site.SignIn();
			alice.Get("/entree.aspx?LINKID=ANA");
			Assert.Contains("<span class=\"value\">Ana García</span>", alice.Page);

			var b = site.Browser();
			b.Get("/entree.aspx?LINKID=ANA");
			// Not signed in, the link is sent to the login page.
			Assert.Equal("/login.aspx", b.Location);
			// Posting the login to the URL the redirect ended on, query included, then opens the
			// linked page.
			b.Post(b.Response.RequestMessage.RequestUri.PathAndQuery, new Dictionary<string, string> { ["loginid"] = "bob", ["password"] = "bob123" });
			Assert.Equal("/entree.aspx", b.Location);
			Assert.Contains("<span class=\"value\">Ana García</span>", b.Page);
		}

		[Fact]
		public void EachRequestIsWrittenToTheAuditLogAndTheSystemLog()
		{
			var b = site.SignIn("bob", "bob123");
			string count = "SELECT COUNT(*) FROM syslog WHERE userid = 'U02' AND enid = 'contacts_form' AND action = '_OPEN' AND module = 'Contacts' AND error IS NULL";
			// syslog keeps earlier requests too, so the test compares counts taken before and
			// after.
			string before = site.Sql(count);
			b.OpenContact("C04");
			Assert.Equal("bob\tBob Reader\t_OPEN\tcontacts_form\tU02\tAP01",
				site.Sql("SELECT userid, username, action, pageto, realuid, appid FROM _en_log WHERE id = '" + b.Fields()["_LogID"] + "'"));
			Assert.Equal(int.Parse(before) + 1, int.Parse(site.Sql(count)));
		}
	}
}
