/*
 * Gives a day's Chinese lunar date as text: GetChinaInfo reads the year's stem and branch, the
 * month and the day from ChineseLunisolarCalendar and joins them, with dayText writing the day.
 */
using System;
using System.Globalization;

namespace com.entree.utility
{
	/// <summary>the Chinese lunar date of a day, as text (calendar views with stp='lunar')</summary>
	public class ClsChinaDay
	{
		static readonly ChineseLunisolarCalendar cal = new ChineseLunisolarCalendar();
		const string STEM = "甲乙丙丁戊己庚辛壬癸";
		const string BRANCH = "子丑寅卯辰巳午未申酉戌亥";
		const string DIGIT = "一二三四五六七八九十";
		static readonly string[] MONTH = { "正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "臘" };

		public class ChinaInfo
		{
			public string AllInfo;
		}

		public ChinaInfo GetChinaInfo(DateTime d)
		{
			int year = cal.GetYear(d), month = cal.GetMonth(d), leap = cal.GetLeapMonth(year), sb = cal.GetSexagenaryYear(d);
			bool isLeapMonth = leap > 0 && month == leap;
			// The calendar counts a leap month as a month of its own, so months from it on shift
			// down one; with leap=5, month 5 becomes 4 and is marked leap.
			if (leap > 0 && month >= leap) month--;
			ChinaInfo c = new ChinaInfo();
			c.AllInfo = STEM[cal.GetCelestialStem(sb) - 1].ToString() + BRANCH[cal.GetTerrestrialBranch(sb) - 1] + "年"
				+ (isLeapMonth ? "閏" : "") + MONTH[month - 1] + "月" + dayText(cal.GetDayOfMonth(d));
			return c;
		}

		static string dayText(int d)
		{
			if (d == 10) return "初十";
			if (d == 20) return "二十";
			if (d == 30) return "三十";
			// The decade picks the prefix and (d-1)%10 the digit: d=23 gives index 2; tens are
			// handled above, since d=10 here would give index 9 under the second prefix.
			return (d < 10 ? "初" : d < 20 ? "十" : d < 30 ? "廿" : "卅") + DIGIT[(d - 1) % 10];
		}
	}
}
