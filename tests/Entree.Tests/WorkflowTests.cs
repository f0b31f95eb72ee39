/*
 * Moves contacts through the approval workflow as different signed-in users, then reads the
 * outcome from three places: the page's workflow fieldset, the _en_wk_* tables, and mail caught by
 * the test SMTP server. Each test inserts its own contact id, W1 to W6, so flows in the shared
 * database don't meet. The helpers open the approval page, click a workflow button found by its
 * caption, read the current step, and wait for a mail. The batch test runs the reprocess page and
 * empties the standby and delegation tables afterward, whatever the outcome.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using netDumbster.smtp;
using Xunit;

namespace Entree.Tests
{
	/// <summary>
	/// a contact's flow through the diagram approval.xml on the page contacts_approval (alice submits, bob
	/// approves, carol stands in for bob), the flow's commands, and the batch of delegations and standby users
	/// </summary>
	[Collection("site")]
	public class WorkflowTests
	{
		readonly Site site;

		public WorkflowTests(Site site) { this.site = site; }

		/// <summary>a new contact's approval page, opened by login</summary>
		Browser open(string login, string id)
		{
			// INSERT IGNORE leaves an existing row alone, so a second user opening the same id
			// reaches the same contact; each password is the login followed by 123.
			site.Sql("INSERT IGNORE INTO contacts (id, name) VALUES ('" + id + "', 'Wendy " + id + "')");
			var b = site.SignIn(login, login + "123");
			b.Submit(("_enid", "contacts_approval"), ("_Action", "_OPEN"), ("_KEY.df", "df.id='" + id + "'"));
			return b;
		}

		/// <summary>clicks the workflow's button cp with a comment</summary>
		static void act(Browser b, string cp, string comment)
		{
			// Each button is rendered as a workflowSubmit call whose first argument, captured
			// here, is the action id posted back as _wkaction, and whose third is the caption cp.
			var m = Regex.Match(b.Page, "workflowSubmit\\('(\\w+)','[^']*','" + cp + "'\\)");
			Assert.True(m.Success, "no button " + cp);
			b.Submit(("_wkaction", m.Groups[1].Value), ("wkflow_Comment", comment));
		}

		static string legend(Browser b) => Regex.Match(b.Page, "class=\"workflow\">\\s*<legend>([^<]*)<").Groups[1].Value.Trim();

		/// <summary>
		/// Reads the flow status; the tests expect E once the last step is passed and T after
		/// termination.
		/// </summary>
		string flow(string id) => site.Sql("SELECT status FROM _en_wk_flow WHERE docvalue LIKE '%" + id + "%'");

		SmtpMessage mailTo(string address, string text)
		{
			// Polls up to 50 times with 100 ms between tries, about five seconds, because the mail
			// can arrive after the page returns; the latest matching mail wins.
			for (int i = 0; i < 50; i++, Thread.Sleep(100))
			{
				var m = site.Mail.ReceivedEmail.LastOrDefault(e => e.ToAddresses[0].Address == address && e.Subject.Contains(text));
				if (m != null) return m;
			}
			throw new Exception("no mail to " + address + " about " + text);
		}

		[Fact]
		public void ContactWalksFromDraftThroughApprovalToTheEnd()
		{
			var alice = open("alice", "W1");
			Assert.Equal("Draft", legend(alice));
			Assert.Contains("Pending Process: Draft, Alice Editor", alice.Page);
			// The apostrophe in the comment must come back unchanged in the history cell checked
			// below.
			act(alice, "Submit", "Ring O'Brien first");
			Assert.Equal("Approval", legend(alice));
			Assert.Contains("Pending Process: Approval, Bob Reader", alice.Page);
			Assert.Contains("<td>Ring O'Brien first</td>", alice.Page);
			Assert.DoesNotContain("workflowSubmit(", alice.Page); // alice is not the step's recipient
			// The open log row, with no actionby yet, has its to-do addressed to U02.
			Assert.Equal("U02", site.Sql("SELECT t.touid FROM _en_mc_todo t JOIN _en_wk_log l ON l.todoid = t.objid WHERE l.actionby IS NULL AND l.docvalue LIKE '%W1%'"));

			// The mailed link carries a LINKID; following it after sign-in opens the same contact.
			var link = Regex.Match(mailTo("bob@localhost", "Contact Wendy W1").MessageParts[0].BodyData, "http://\\S+LINKID=\\w+").Value;
			var bob = site.SignIn("bob", "bob123");
			bob.Get(link);
			Assert.Contains("Wendy W1", bob.Page);
			act(bob, "Approve", "Fine");
			Assert.Equal("Approved", legend(bob));
			Assert.Contains("<td>Approve: Bob Reader</td>", bob.Page);
			Assert.Equal("E", flow("W1"));
			mailTo("alice@localhost", "Contact Wendy W1"); // the end tells the author
		}

		[Fact]
		public void RejectedContactGoesBackToItsAuthor()
		{
			var alice = open("alice", "W2");
			act(alice, "Submit", "");
			var bob = open("bob", "W2");
			act(bob, "Reject", "No phone");
			Assert.Equal("Draft", legend(bob));
			Assert.DoesNotContain("workflowSubmit(", bob.Page);
			// Reopening replaces alice's page from before the rejection with the current step.
			alice.Submit(("_Action", "_OPEN"));
			Assert.Contains("Pending Process: Draft, Alice Editor", alice.Page);
			Assert.Contains("<td>No phone</td>", alice.Page);
			act(alice, "Submit", "Phone added");
			Assert.Equal("Approval", legend(alice));
		}

		[Fact]
		public void StepTakenAlreadyIsRefused()
		{
			var alice = open("alice", "W3");
			alice.Submit(("_Action", "_OPEN"));
			var page = alice.Page;
			act(alice, "Submit", "once");
			// Putting back the earlier page makes the second post reuse the action id of the
			// first.
			alice.Page = page; // the page before the step, posted again
			act(alice, "Submit", "twice");
			Assert.Contains("This step has been taken already (Alice Editor).", alice.Page);
			// Only one Submit is logged, so the repeat is refused before anything is written.
			Assert.Equal("1", site.Sql("SELECT count(*) FROM _en_wk_log WHERE docvalue LIKE '%W3%' AND actionname = 'Submit'"));
		}

		[Fact]
		public void PickedUsersAreKeptToTheStepsRecipients()
		{
			var alice = open("alice", "W6");
			// A1 is posted directly with two picked users; only U02 is kept as pending, and UW01
			// is dropped.
			alice.Submit(("_wkaction", "A1"), ("wkflow_Comment", ""), ("$WFACTUSR.A1", "U02,UW01")); // carol is no approver
			Assert.Equal("U02", site.Sql("SELECT p.id FROM _en_wk_logpending p JOIN _en_wk_log l ON l.id = p.logid WHERE l.actionby IS NULL AND l.docvalue LIKE '%W6%'"));
		}

		[Fact]
		public void FlowIsTerminatedStartedAgainAndDeleted()
		{
			var alice = open("alice", "W4");
			// Terminating sets status T and removes the buttons; starting again returns to Draft
			// with the history kept; deleting removes both the flow and its log rows.
			alice.Submit(("_Action", "_WFTERMINATE"));
			Assert.Equal("T", flow("W4"));
			Assert.Contains("<td>TERMINATE: Alice Editor</td>", alice.Page);
			Assert.DoesNotContain("workflowSubmit(", alice.Page);
			alice.Submit(("_Action", "_WFSTART"));
			Assert.Equal("Draft", legend(alice));
			Assert.Contains("<td>TERMINATE: Alice Editor</td>", alice.Page); // the history stays
			Assert.Contains("workflowSubmit('A1'", alice.Page);
			alice.Submit(("_Action", "_WFDELETE"));
			Assert.Equal("", site.Sql("SELECT id FROM _en_wk_flow WHERE docvalue LIKE '%W4%'"));
			Assert.Equal("", site.Sql("SELECT id FROM _en_wk_log WHERE docvalue LIKE '%W4%'"));
		}

		[Fact]
		public void BatchHandsStepsToStandbyUsersAndDelegates()
		{
			act(open("alice", "W5"), "Submit", "");
			string log = site.Sql("SELECT id FROM _en_wk_log WHERE actionby IS NULL AND docvalue LIKE '%W5%'");
			// Pending types for UW01 on the open step, sorted: B after the standby pass, and B
			// plus D after the delegation pass.
			string carol() => site.Sql("SELECT tp FROM _en_wk_logpending WHERE id = 'UW01' AND logid = '" + log + "' ORDER BY tp");
			var batch = site.Browser();
			try
			{
				// The step is made an hour overdue and an active standby from U02 to UW01 is added
				// before the batch runs; the batch answers with its counts.
				site.Sql("UPDATE _en_wk_log SET duedt = now() - INTERVAL 1 HOUR WHERE id = '" + log + "';"
					+ "INSERT INTO _en_wk_standby (fromuid, touid, status, diagid, priority) VALUES ('U02', 'UW01', 'A', '', -1)");
				Assert.Equal("delegation 1, standby 1", batch.Get("/reprocess.aspx").Trim());
				Assert.Equal("B", carol());
				mailTo("carol@localhost", "Contact Wendy W5");
				// The standby is swapped for a delegation from U02 to UW01, valid from a day
				// before now to a day after.
				site.Sql("DELETE FROM _en_wk_standby; INSERT INTO _en_wk_delegation (fromuid, touid, tp, status, startdt, enddt, diagid)"
					+ " VALUES ('U02', 'UW01', 'WF', 'A', now() - INTERVAL 1 DAY, now() + INTERVAL 1 DAY, '')");
				batch.Get("/reprocess.aspx");
				Assert.Equal("B\nD", carol());
			}
			finally
			{
				// Emptied even when an assertion fails, so later tests in the collection start
				// without standby or delegation rows.
				site.Sql("DELETE FROM _en_wk_standby; DELETE FROM _en_wk_delegation");
			}
			// Once added as a recipient, carol can approve the step, which ends the flow.
			act(open("carol", "W5"), "Approve", "");
			Assert.Equal("E", flow("W5"));
		}
	}
}
