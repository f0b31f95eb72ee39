using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using netDumbster.smtp;
using Xunit;

namespace Entree.Tests
{
	/// <summary>
	/// The sample site served as its users reach it: a copy of Entree/site on a database of its own (entree_test_&lt;class&gt;_&lt;pid&gt;,
	/// loaded from Entree/entree.sql and Entree/workflow.sql), started with Entree/serve on a free port of 127.0.0.1; its mail goes to
	/// Mail, a stand-in SMTP server on 127.0.0.1 that keeps what it receives. A subclass sets settings in its copy of web.config.
	/// </summary>
	public class Site : IDisposable
	{
		public readonly string Root, Db, Url;
		public readonly SimpleSmtpServer Mail = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
		readonly string web;
		readonly Process host;

		public Site() : this(new (string, string)[0]) { }

		protected Site(params (string key, string value)[] settings)
		{
			Root = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(Root, "Backend.sln"))) Root = Path.GetDirectoryName(Root);
			// Class name and process id keep apart the databases of Site, of GuestSite and of
			// concurrent test runs.
			Db = "entree_test_" + GetType().Name.ToLowerInvariant() + "_" + Environment.ProcessId;
			// Run with no database selected, since Db may not exist yet. A leftover of the same
			// name is dropped first.
			Sql("DROP DATABASE IF EXISTS " + Db + "; CREATE DATABASE " + Db + " CHARACTER SET utf8mb4", null);
			Sql(File.ReadAllText(Path.Combine(Root, "Entree/entree.sql")), Db);
			Sql(File.ReadAllText(Path.Combine(Root, "Entree/workflow.sql")), Db);
			web = Path.Combine(Path.GetTempPath(), Db);
			// A leftover copy is removed first, since File.Copy does not overwrite and would
			// throw.
			if (Directory.Exists(web)) Directory.Delete(web, true);
			copy(Path.Combine(Root, "Entree/site"), web);
			string config = Path.Combine(web, "web.config");
			File.WriteAllText(config, File.ReadAllText(config).Replace("Database=entree;", "Database=" + Db + ";"));
			File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:2525", "127.0.0.1:" + Mail.Configuration.Port));
			foreach (var (key, value) in settings)
				File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "(key=\"" + key + "\" value=\")[^\"]*", "${1}" + value));
			// Port 0 lets the OS pick a free port, which is released at once so the server can
			// bind it.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			Url = "http://127.0.0.1:" + port;
			host = Process.Start(new ProcessStartInfo("bash", new[] { Path.Combine(Root, "Entree/serve"), port.ToString(), web })
				{ RedirectStandardOutput = true, RedirectStandardError = true });
			// Both streams are drained so the server can't block on a full pipe. The lines
			// themselves are dropped.
			host.OutputDataReceived += (s, e) => { };
			host.ErrorDataReceived += (s, e) => { };
			host.BeginOutputReadLine();
			host.BeginErrorReadLine();
			using (var c = new HttpClient())
				for (var until = DateTime.Now.AddSeconds(90); ; Thread.Sleep(500))
				{
					try { if (c.GetAsync(Url + "/login.aspx").Result.StatusCode == HttpStatusCode.OK) break; }
					catch (AggregateException) { }
					// A host that has exited fails at once instead of waiting out the 90 s.
					if (DateTime.Now > until || host.HasExited) throw new Exception("entree did not start at " + Url);
				}
		}

		static void copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
			foreach (string d in Directory.GetDirectories(from))
				if (Path.GetFileName(d) != "App_Data") copy(d, Path.Combine(to, Path.GetFileName(d)));
		}

		/// <summary>runs SQL on the test's database (or on none), returns its rows as tab-separated lines</summary>
		public string Sql(string sql, string db)
		{
			// -N -B gives rows without column names, with values separated by tabs. A null db
			// connects with no database selected.
			var p = Process.Start(new ProcessStartInfo("mariadb", "--local-infile=1 --protocol=tcp -h127.0.0.1 -ubackend -pbackend -N -B " + (db ?? ""))
				{ WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
			p.StandardInput.Write(sql);
			p.StandardInput.Close();
			string o = p.StandardOutput.ReadToEnd(), e = p.StandardError.ReadToEnd();
			p.WaitForExit();
			// A failing statement throws with the client's error text.
			if (p.ExitCode != 0) throw new Exception(e);
			// Trim drops the final newline, so a single value comes back bare ("4"), and several
			// rows stay joined by "\n".
			return o.Trim();
		}

		public string Sql(string sql) => Sql(sql, Db);

		public Browser Browser() => new Browser(Url);

		/// <summary>a browser signed in (as alice, the editor, unless said)</summary>
		public Browser SignIn(string login = "alice", string password = "alice123")
		{
			var b = Browser();
			b.SignIn(login, password);
			return b;
		}

		public void Dispose()
		{
			// Kill(true) also ends the processes the serve script started.
			// InvalidOperationException means the host had already exited.
			try { host.Kill(true); host.WaitForExit(10000); } catch (InvalidOperationException) { }
			Mail.Stop();
			Sql("DROP DATABASE IF EXISTS " + Db, null);
			Directory.Delete(web, true);
		}
	}

	/// <summary>
	/// One Site is built for all the classes of the collection and disposed after the last one.
	/// Their tests run one after another on the same database.
	/// </summary>
	[CollectionDefinition("site")]
	public class SiteCollection : ICollectionFixture<Site> { }

	/// <summary>the site with the two settings that the sample ships empty: the guest (anonymous links) and the timeout page; its
	/// workflow sends no to-dos (WFSendToDoBU off: a step's pending users are not expanded from its groups)</summary>
	public class GuestSite : Site
	{
		public GuestSite() : base(("AllowAnonymousAccount", "guest"), ("TimeoutPage", "timeout.html"), ("WFSendToDoBU", "")) { }
	}

	[CollectionDefinition("guest site")]
	public class GuestSiteCollection : ICollectionFixture<GuestSite> { }

	/// <summary>
	/// A browser on the site: keeps its cookie, follows redirects, and posts the page's form back the way entree.js does
	/// (every field of the page, with the arguments a click sets).
	/// </summary>
	public class Browser
	{
		readonly HttpClient client;
		public string Page = "", Location = "";
		public HttpResponseMessage Response;

		public Browser(string url)
		{
			// The cookie container keeps the session between requests.
			client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url) };
		}

		string read(HttpResponseMessage r)
		{
			Response = r;
			// RequestMessage is the last request after any redirects, so Location is where the
			// browser ended up.
			Location = r.RequestMessage.RequestUri.AbsolutePath;
			return Page = r.Content.ReadAsStringAsync().Result;
		}

		public string Get(string path) => read(client.GetAsync(path).Result);

		public string Post(string path, IDictionary<string, string> form) => read(client.PostAsync(path, new FormUrlEncodedContent(form)).Result);

		public string SignIn(string login, string password)
		{
			Get("/entree.aspx");
			return Post("/login.aspx", new Dictionary<string, string> { ["loginid"] = login, ["password"] = password });
		}

		/// <summary>the page's form fields: hidden and text inputs, text areas, the option selected in each list</summary>
		public Dictionary<string, string> Fields()
		{
			var d = new Dictionary<string, string>();
			// Attributes must come in the order type, name, value. Other input types are not
			// collected, and a later field with the same name wins.
			foreach (Match m in Regex.Matches(Page, "<input type=\"(?:hidden|text)\" name=\"([^\"]*)\" value=\"([^\"]*)\""))
				d[WebUtility.HtmlDecode(m.Groups[1].Value)] = WebUtility.HtmlDecode(m.Groups[2].Value);
			foreach (Match m in Regex.Matches(Page, "<textarea name=\"([^\"]*)\">([^<]*)</textarea>"))
				d[WebUtility.HtmlDecode(m.Groups[1].Value)] = WebUtility.HtmlDecode(m.Groups[2].Value);
			foreach (Match m in Regex.Matches(Page, "<select name=\"([^\"]*)\">(.*?)</select>", RegexOptions.Singleline))
				d[WebUtility.HtmlDecode(m.Groups[1].Value)] = WebUtility.HtmlDecode(Regex.Match(m.Groups[2].Value, "<option value=\"([^\"]*)\" selected").Groups[1].Value);
			return d;
		}

		public string Submit(params (string name, string value)[] set) => SubmitTo("/entree.aspx", set);

		/// <summary>the sample's contact id on its record form (contacts_form), opened with action</summary>
		public string OpenContact(string id, string action = "_OPEN") =>
			Submit(("_enid", "contacts_form"), ("_Action", action), ("_KEY.df", "df.id='" + id + "'"));

		/// <summary>Submit with a file chosen in the file field name (the page's form is multipart)</summary>
		public string Upload(string name, string file, byte[] data, params (string name, string value)[] set)
		{
			var d = Fields();
			foreach (var (n, v) in set) d[n] = v;
			var c = new MultipartFormDataContent();
			foreach (var f in d) c.Add(new StringContent(f.Value), f.Key);
			c.Add(new ByteArrayContent(data), name, file);
			return read(client.PostAsync("/entree.aspx", c).Result);
		}

		public string SubmitTo(string path, params (string name, string value)[] set)
		{
			var d = Fields();
			foreach (var (n, v) in set) d[n] = v;
			return Post(path, d);
		}
	}
}
