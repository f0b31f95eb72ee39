/*
 * Drives the sample site through a signed-in Browser and checks a contact's files end to end. A
 * picture and a text are uploaded into the edited contact A1, attached by the save, listed as
 * links and downloaded, while direct SQL through the shared Site reads the attachment and
 * download-log tables. A hand-inserted attachment checks the 403 refusals, and C02 checks the
 * vCard its BO returns.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Entree.Tests
{
	/// <summary>
	/// a contact's files - uploaded while it is edited, attached when it is saved, a picture with its thumbnail and
	/// the site's watermark, downloaded by who sees the contact's page and logged - and the file a BO sends (a vCard)
	/// </summary>
	[Collection("site")]
	public class AttachmentTests
	{
		// a picture of 200 x 150 (GIF)
		static readonly byte[] Photo = Convert.FromBase64String("R0lGODdhyACWAIAAADBgyAAAACwAAAAAyACWAIAwYMgAAAAC24SPqcvtD6OctNqLs968+w+G4kiW5omm6sq27gvH8kzX9o3n+s73/g8MCofEovGITCqXzKbzCY1Kp9Sq9YrNarfcrvcLDovH5LL5jE6r1+y2+w2Py+f0uv2Oz+v3/L7/DxgoOEhYaHiImKi4yNjo+AgZKTlJWWl5iZmpucnZ6fkJGio6SlpqeoqaqrrK2ur6ChsrO0tba3uLm6u7y9vr+wscLDxMXGx8jJysvMzc7PwMHS09TV1tfY2drb3N3e39DR4uPk5ebn6Onq6+zt7u/g4fLz9PX29/jy9XAAA7");
		/// <summary>
		/// 1500 ASCII bytes cut from 60 repeats of a 27-character sentence (1620 characters); the
		/// save stores its size as 1.5.
		/// </summary>
		static readonly byte[] Text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("Call Nora about the order. ", 60)).Substring(0, 1500));

		readonly Site site;

		public AttachmentTests(Site site) { this.site = site; }

		Browser Edit(string login, string id, string name)
		{
			// INSERT IGNORE keeps a row that already has this id and raises no error; the password
			// follows the sample's login + "123" form.
			site.Sql("INSERT IGNORE INTO contacts (id, name) VALUES ('" + id + "', '" + name + "')");
			var b = site.SignIn(login, login + "123");
			b.OpenContact(id, "_EDIT");
			return b;
		}

		static byte[] Download(Browser b, string url)
		{
			b.Get(url);
			return b.Response.Content.ReadAsByteArrayAsync().Result;
		}

		/// <summary>
		/// A GIF header holds the logical screen width at byte 6 and the height at byte 8, each a
		/// 16-bit value with its low byte first.
		/// </summary>
		static (int, int) GifSize(byte[] gif) => (BitConverter.ToUInt16(gif, 6), BitConverter.ToUInt16(gif, 8));

		[Fact]
		public void UploadedFilesAreAttachedWhenTheContactIsSavedAndDownloadedWithThePicturesThumbnail()
		{
			var b = Edit("alice", "A1", "Nora Files");
			b.Upload("v.upload", "nora.gif", Photo, ("_Action", "_REFRESH"), ("REFRESHACTION", "true")); // Attach
			Assert.Contains("nora.gif</a>", b.Page);
			// Until the contact is saved, the uploaded file waits with status PENDING_UPLOAD.
			Assert.Equal("PENDING_UPLOAD", site.Sql("SELECT status FROM _en_attachobject WHERE name = 'nora.gif'"));
			// The _default_ fields name the page to show after the save; the links below are read
			// from it.
			b.Upload("v.upload", "nora.txt", Text, ("_Action", "_SAVE"), ("_default_enid", "contacts_form"), ("_default_Action", "_OPEN"));
			// CONCAT_WS skips only NULLs, so the empty status after the save leaves a trailing
			// space on each row; the last row's space is lost to Sql's Trim.
			Assert.Equal("nora.gif image 0.3 \nnora.txt file 1.5", site.Sql("SELECT CONCAT_WS(' ', a.name, a.tp, a.size, a.status) FROM _en_attachobject a "
				+ "JOIN contacts c ON a.pid = c.files WHERE c.id = 'A1' ORDER BY a.name"));

			// Links in page order are the picture's href, its thumbnail's src, then the text's
			// href; &amp; is turned back into & before they are requested.
			var links = Regex.Matches(b.Page, "(?:href|src)=\"(entree.aspx\\?ATTID=[^\"]*)\"").Select(m => m.Groups[1].Value.Replace("&amp;", "&")).ToArray();
			Assert.Equal(3, links.Length); // the picture, its thumbnail, the text
			Assert.Equal(Text, Download(b, links[2]));
			Assert.Equal("text/plain", b.Response.Content.Headers.ContentType.MediaType);
			var picture = Download(b, links[0]);
			Assert.Equal("image/gif", b.Response.Content.Headers.ContentType.MediaType);
			// The served picture keeps 200 x 150 even though its bytes change.
			Assert.Equal((200, 150), GifSize(picture));
			Assert.NotEqual(Photo, picture); // the watermark
			Assert.Contains("ATTID=thn_", links[1]);
			// The thumbnail is half size, so 200 x 150 gives 100 x 75.
			Assert.Equal((100, 75), GifSize(Download(b, links[1])));
			// Each download above adds one log row: picture, thumbnail and text make 3 for user
			// U01.
			Assert.Equal("3", site.Sql("SELECT COUNT(*) FROM _en_logattachment l JOIN contacts c ON l.pid = c.files WHERE c.id = 'A1' AND l.userid = 'U01'"));
		}

		[Fact]
		public void DownloadIsRefusedWithoutASessionAndOutsideTheUsersPage()
		{
			site.Sql("INSERT IGNORE INTO contacts (id, name, files) VALUES ('A2', 'Olga Files', 'FA2'); "
				+ "INSERT IGNORE INTO _en_attachobject (id, pid, tp, name, status) VALUES ('A2.txt', 'FA2', 'file', 'olga.txt', '')");
			var nobody = site.Browser();
			// WINID is sent empty, and with no session cookie the answer is 403 rather than a
			// page.
			nobody.Get("/entree.aspx?ATTID=A2.txt&WINID=");
			Assert.Equal(403, (int)nobody.Response.StatusCode);
			var bob = site.SignIn("bob", "bob123");
			// bob is signed in but has opened no page holding this attachment, so he is refused
			// too.
			bob.Get("/entree.aspx?ATTID=A2.txt&WINID=");
			Assert.Equal(403, (int)bob.Response.StatusCode);
		}

		[Fact]
		public void BOSendsTheContactAsAVCard()
		{
			var b = site.SignIn("bob", "bob123");
			b.OpenContact("C02");
			b.Submit(("_Action", "_VCARD"));
			Assert.Equal("text/vcard", b.Response.Content.Headers.ContentType.MediaType);
			// The header is read unvalidated; the name is percent-encoded UTF-8, so the space
			// gives %20 and í gives %C3%AD.
			Assert.Contains("filename=\"Bruno%20D%C3%ADaz.vcf\"", b.Response.Content.Headers.NonValidated["Content-Disposition"].ToString());
			// Lines end with CRLF, and the whole body is compared.
			Assert.Equal("BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Bruno Díaz\r\nEMAIL:bruno@example.com\r\nTEL:600100102\r\nEND:VCARD\r\n", b.Page);
		}
	}
}
