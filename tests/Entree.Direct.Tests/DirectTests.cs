using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.UI;
using System.Xml;
using com.entree.utility;
using Xunit;

namespace Entree.Direct.Tests
{
	/// <summary>
	/// what the engine offers its applications' code and no page of the tree calls, called as such code calls it:
	/// io's cascade deletes of the administration on a database of its own (entree_direct_&lt;pid&gt;, from Entree/entree.sql),
	/// DB.checkID, CRC32, a picture's thumbnail without the watermark, a view over an XML file queried again, the tree of portals,
	/// a document kept after its xmldom
	/// </summary>
	public class DirectTests : IDisposable
	{
		/// <summary>
		/// The process id in the name keeps two test runs on one server from sharing a database or
		/// a temp file.
		/// </summary>
		readonly string root = AppDomain.CurrentDomain.BaseDirectory, name = "entree_direct_" + Process.GetCurrentProcess().Id;

		/// <summary>
		/// xUnit builds one instance per test, so every test gets a freshly created and seeded
		/// database, dropped again in Dispose.
		/// </summary>
		public DirectTests()
		{
			while (!File.Exists(Path.Combine(root, "Backend.sln"))) root = Path.GetDirectoryName(root);
			// An empty db runs the client with no database, which must be the case while the
			// test's own database doesn't exist yet.
			Sql("DROP DATABASE IF EXISTS " + name + "; CREATE DATABASE " + name + " CHARACTER SET utf8mb4", "");
			Sql(File.ReadAllText(Path.Combine(root, "Entree/entree.sql")));
		}

		public void Dispose() => Sql("DROP DATABASE IF EXISTS " + name, "");

		/// <summary>
		/// Statements go in on standard input, so several can be sent at once. -N -B prints
		/// tab-separated rows without headers, one line per row. A non-zero exit throws with the
		/// client's error text. A null db means the test's database.
		/// </summary>
		string Sql(string sql, string db = null)
		{
			var p = Process.Start(new ProcessStartInfo("mariadb", "--protocol=tcp -h127.0.0.1 -ubackend -pbackend -N -B " + (db ?? name))
				{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
			p.StandardInput.Write(sql);
			p.StandardInput.Close();
			string o = p.StandardOutput.ReadToEnd(), e = p.StandardError.ReadToEnd();
			p.WaitForExit();
			if (p.ExitCode != 0) throw new Exception(e);
			return o.Trim();
		}

		/// <summary>
		/// ANSI_QUOTES makes a double-quoted name an identifier, which is why the table below is
		/// passed as "\"_en_extlink\"".
		/// </summary>
		DB Db() => new DB("Driver={MariaDB Unicode};Server=127.0.0.1;Port=3306;Database=" + name
			+ ";User=backend;Password=backend;InitStmt=SET SESSION sql_mode='ANSI_QUOTES,NO_BACKSLASH_ESCAPES'", "false");

		[Fact]
		public void CheckIdFindsAnIdOrAddsANewOne()
		{
			var ocm = new common(new Page());
			// An id already in _en_extlink comes back as it is.
			Assert.Equal("SEVILLA", Db().checkID(ocm, "SEVILLA", "linkid", "\"_en_extlink\""));
			// An id that isn't there, even one with a quote, adds a row without appid. The single
			// value read back proves exactly one such row was added, with the returned id.
			string id = Db().checkID(ocm, "O'BRIEN", "linkid", "\"_en_extlink\"");
			Assert.Equal(id, Sql("SELECT linkid FROM _en_extlink WHERE appid IS NULL"));
		}

		[Fact]
		public void AdminDeletesAnApplicationClassAndAPortalWithAllTheyHold()
		{
			// A document of AP02 with an ACL entry, and PT01 listed as holding itself and WG01.
			// The rest comes from entree.sql.
			Sql("INSERT INTO _sf_doc (id, appid) VALUES ('D01', 'AP02'); INSERT INTO _en_aclentry (entryid, objid, uid, role) VALUES ('ED1', 'D01', 'U01', 'rd');"
				+ "INSERT INTO _en_grouplist (objid, pid) VALUES ('PT01', 'PT01'), ('PT01', 'WG01')");
			var ocm = new common(new Page());
			// io works on the database it is given, here the test's own.
			ocm.io.db = Db();

			ocm.io.delAppClass("'CL02'"); // Places: its class, its application, the application's documents and their ACL entries
			// Each SELECT prints its own line, so the newline is replaced to compare both results
			// as one string.
			Assert.Equal("CL01 AP01", Sql("SELECT GROUP_CONCAT(classid) FROM _en_appclass; SELECT GROUP_CONCAT(objid) FROM _en_application").Replace('\n', ' '));
			Assert.Equal("0 0", Sql("SELECT COUNT(*) FROM _sf_doc; SELECT COUNT(*) FROM _en_aclentry WHERE objid IN ('AP02', 'D01')").Replace('\n', ' '));
			// AP01's entries stay, so only the deleted application's entries go.
			Assert.Equal("2", Sql("SELECT COUNT(*) FROM _en_aclentry WHERE objid = 'AP01'"));

			ocm.io.delPortal("'PT01'"); // the portal, its workgroup, their applications and ACL entries
			Assert.Equal("0 0 0 0", Sql("SELECT COUNT(*) FROM _en_group; SELECT COUNT(*) FROM _en_application; SELECT COUNT(*) FROM _en_grouplist; "
				+ "SELECT COUNT(*) FROM _en_aclentry WHERE objid IN ('PT01', 'AP01')").Replace('\n', ' '));
			// Deleting a portal leaves the application classes.
			Assert.Equal("CL01", Sql("SELECT classid FROM _en_appclass"));
		}

		[Fact]
		public void Crc32OfAStream()
		{
			// 0xCBF43926 is the standard CRC-32 check value of "123456789".
			Assert.Equal(0xCBF43926u, new CRC32().getCrc32(new MemoryStream(Encoding.ASCII.GetBytes("123456789"))));
			Assert.Equal(0xB26B8940u, new CRC32().getCrc32(new MemoryStream(Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray()))); // three reads
		}

		[Fact]
		public void ThumbnailOfAJpegWithoutAWatermarkIsTheSources()
		{
			// A directory of its own, deleted with everything in it at the end.
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name)).FullName;
			using (var b = new Bitmap(640, 480)) b.Save(Path.Combine(dir, "p.jpg"), ImageFormat.Jpeg);
			// w.jpg is never created, so the thumbnail is made without a watermark.
			new MImage().GenImages(Path.Combine(dir, "p.jpg"), Path.Combine(dir, "w.jpg"), Path.Combine(dir, "thn_p.jpg"));
			// 640 x 480 scaled to a width of 100 keeps the proportion: 480 * 100 / 640 = 75.
			using (var t = Image.FromFile(Path.Combine(dir, "thn_p.jpg"))) Assert.Equal((100, 75), (t.Width, t.Height));
			Directory.Delete(dir, true);
		}

		xmlDB Rows(string rows)
		{
			// createDB is given the path without ".xml". The file is deleted once it returns, so
			// the queries that follow run on what it loaded.
			string file = Path.Combine(Path.GetTempPath(), name);
			File.WriteAllText(file + ".xml", "<Rows>" + rows + "</Rows>");
			var db = new xmlDB();
			db.createDB(file);
			File.Delete(file + ".xml");
			return db;
		}

		[Fact]
		public void ViewOverXmlQueriedAgainReadsTheNewColumns()
		{
			var db = Rows("<Row code='AN' name='Andalucía'/>");
			db.Execute("v.code,v.name|//Row");
			// A second query with fewer columns. Its row must read the new column, not the one of
			// the first query.
			db.Execute("v.name|//Row");
			Assert.True(db.next());
			Assert.Equal("Andalucía", db.rs(1));
		}

		[Fact]
		public void TreeOfPortalsHoldsTheFirstOfEachLevel()
		{
			var db = Rows("<Row depth='0' objid='PT01' objname='Entree' link=''/><Row depth='1' objid='WG01' objname='Sales' link=''/>"
				+ "<Row depth='1' objid='WG02' objname='Support' link=''/><Row depth='0' objid='PT02' objname='Intranet' link=''/>");
			db.Execute("objid|//Row");
			var x = new xmldom();
			x.loadXML("<Clips/>");
			// Expected: each depth-0 row gets a Level holding the depth-1 rows after it until the
			// next depth 0. PT02 has none, so nothing follows its colon.
			x.genTree(null, db, "/Clips", "Portal");
			Assert.Equal("PT01:WG01,WG02 PT02:", string.Join(" ", x.selectNodes("/Clips/Portal/Level").Cast<XmlNode>()
				.Select(l => l.Attributes["id"].Value + ":" + string.Join(",", l.ChildNodes.Cast<XmlNode>().Select(c => c.Attributes["id"].Value)))));
		}

		// a document (or a node of it) kept when its xmldom is gone, as dispatch keeps the node of _en_xsltcp.xml it appends
		[MethodImpl(MethodImplOptions.NoInlining)]
		static XmlDocument Loaded()
		{
			var x = new xmldom();
			x.loadXML("<Content><Form/></Content>");
			return x.dom;
		}

		[Fact]
		public void DocumentOutlivesItsXmldom()
		{
			var d = Loaded();
			// Collecting and running finalizers first means any finalizer of the xmldom has run
			// before the document is read.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.Equal("<Content><Form /></Content>", d.OuterXml);
		}
	}
}
