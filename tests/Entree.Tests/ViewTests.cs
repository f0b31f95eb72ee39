/*
 * Signs in to the sample site with a scripted browser and checks the HTML of its views. The views
 * covered are a list's search, paging and sorting, the page size kept per user, a tree, a calendar
 * in month, week and day mode, an XML-fed view and drop-down lists. Each test starts its own
 * session on the shared Site fixture, so a row one test writes, such as the stored page size,
 * stays in the database for later sign-ins. Assertions match literal markup.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Entree.Tests
{
	/// <summary>the views of the sample site: list, page size, tree, calendar, a view over XML, drop-down lists</summary>
	[Collection("site")]
	public class ViewTests
	{
		/// <summary>
		/// Shared through the "site" collection; xUnit runs the tests of one collection one at a
		/// time, so they never meet in the database at once.
		/// </summary>
		readonly Site site;

		public ViewTests(Site site) { this.site = site; }

		[Fact]
		public void ListSearchesPagesAndSorts()
		{
			var b = site.SignIn();
			b.Submit(("list_sch_df.name", "Lu"));
			Assert.Contains(">Lucía Navarro</a>", b.Page);
			Assert.DoesNotContain(">Ana García</a>", b.Page);
			b.Submit(("list_sch_df.name", "")); // a new search starts at page 1
			// With the filter emptied the list spans more than one page, and the matching contact
			// sits on page 2, apart from the first row of page 1.
			b.Submit(("listPageNumber", "2"));
			Assert.Contains(">Lucía Navarro</a>", b.Page);
			Assert.DoesNotContain(">Ana García</a>", b.Page);
			b.Submit(("listPageNumber", "99")); // past the last page: the first
			Assert.Contains(">Ana García</a>", b.Page);
			Assert.Contains("<b>1</b>", b.Page);
			// Singleline lets .* cross line breaks, so the pattern checks only that the three city
			// cells come in descending order.
			b.Submit(("listColumnSort", "df.city"), ("listOrder", "desc"));
			Assert.Matches(new Regex("<td>Zaragoza</td>.*<td>Vigo</td>.*<td>Valencia</td>", RegexOptions.Singleline), b.Page);
		}

		[Fact]
		public void PageSizeOfTheUserIsKept()
		{
			var b = site.SignIn("bob", "bob123");
			b.Submit(("listPageSize", "4"));
			Assert.Equal(4, Regex.Matches(b.Page, "<input type=\"checkbox\"").Count);
			// site.Sql returns the row's columns joined by tabs: group U02, view list, 4 rows.
			Assert.Equal("U02\tlist\t4", site.Sql("select ugid, viewname, nrow from _en_viewnrow where enid = 'contacts_list'"));
			// A second sign-in still shows 4 rows, so the size is read back from that row and not
			// from the first browser's session.
			var again = site.SignIn("bob", "bob123");
			Assert.Equal(4, Regex.Matches(again.Page, "<input type=\"checkbox\"").Count);
		}

		[Fact]
		public void TreeOpensARegionToItsCities()
		{
			var b = site.SignIn();
			b.Submit(("_GID", "WG01"), ("_AppID", ""), ("_enid", ""), ("_KEY.df", ""));
			Assert.Contains(">Andalucía</a>", b.Page);
			Assert.DoesNotContain(">Sevilla</a>", b.Page);
			// The toggle opens only node AN, so its city appears while a city of another region
			// stays hidden.
			b.Submit(("tg_tree_AN", "1"));
			Assert.Contains(">Sevilla</a>", b.Page);
			Assert.DoesNotContain(">Bilbao</a>", b.Page);
		}

		[Fact]
		public void CalendarShowsTheCallsByMonthWeekAndDayWithTheLunarDate()
		{
			var b = site.SignIn();
			b.Submit(("_enid", "contacts_calendar"), ("_Action", "_OPEN"));
			b.Submit(("cal_cal_year", "2024"), ("cal_cal_month", "2"));
			Assert.Matches(new Regex("10\u00a0<small>甲辰年正月初一</small></div>\\s*<div>\\s*<a [^>]*>Ana García</a>"), b.Page);
			Assert.Contains(">Carmen Ruiz</a>", b.Page);
			// The week around the 8th holds the call of the 10th, but not the one shown in day
			// view on the 26th.
			b.Submit(("_cal_cal_tp", "week"), ("_cal_cal_day", "8"));
			Assert.Contains(">Ana García</a>", b.Page);
			Assert.DoesNotContain(">Carmen Ruiz</a>", b.Page);
			b.Submit(("_cal_cal_tp", "day"), ("_cal_cal_day", "26"));
			Assert.Contains(">Carmen Ruiz</a>", b.Page);
			Assert.DoesNotContain(">Ana García</a>", b.Page);
		}

		[Fact]
		public void ViewOverAnXmlFileShowsItsRows()
		{
			var b = site.SignIn();
			b.Submit(("_enid", "contacts_calendar"), ("_Action", "_OPEN"));
			Assert.Matches(new Regex("<td>2024/10/12</td>\\s*<td>Fiesta Nacional de España</td>"), b.Page);
		}

		[Fact]
		public void DropDownListsComeFromThePageAndFromTheDatabase()
		{
			var b = site.SignIn();
			// The type options are listed in the page, the city options come from the database,
			// and each select marks the contact's own value; regions never show as city options.
			b.OpenContact("C01", "_EDIT");
			Assert.Contains("<option value=\"client\" selected>Client</option>", b.Page);
			Assert.Contains("<option value=\"private\">Private</option>", b.Page);
			Assert.Contains("<option value=\"Madrid\" selected>Madrid</option>", b.Page);
			Assert.Contains("<option value=\"Vigo\">Vigo</option>", b.Page);
			Assert.DoesNotContain(">Andalucía</option>", b.Page);
		}
	}
}
