/*
 * Turns a Gregorian date into calendar labels. Lunar month, day, sexagenary year and zodiac animal
 * come from one shared ChineseLunisolarCalendar and are empty outside its range. Constellation and
 * weekday need only the Gregorian date and work for any date. LunarShort and LunarText are built
 * from LunarMonth and LunarDay.
 */
using System;
using System.Globalization;

namespace AltaVo.Helpers
{
    /// <summary>
    /// 农历、干支、生肖、星座、星期的显示文字（日历 / 万年历用）。
    /// 农历按 ChineseLunisolarCalendar 算，只支持 1901-02-19 到 2101-01-28；范围外的农历文字为空。
    /// </summary>
    public static class LunarHelper
    {
        private static readonly ChineseLunisolarCalendar Lunar = new ChineseLunisolarCalendar();
        private static readonly string[] MonthNames = { "正月", "二月", "三月", "四月", "五月", "六月", "七月", "八月", "九月", "十月", "冬月", "腊月" };
        private static readonly string[] DayTens = { "初", "十", "廿" };
        private static readonly string[] Digits = { "一", "二", "三", "四", "五", "六", "七", "八", "九", "十" };
        private const string Stems = "甲乙丙丁戊己庚辛壬癸";
        private const string Branches = "子丑寅卯辰巳午未申酉戌亥";
        private const string Zodiacs = "鼠牛虎兔龙蛇马羊猴鸡狗猪";
        // 星座从当月的哪一天起换成下一个；Constellations[m] 是 m 月起始日之后的星座（摩羯座跨年）。
        private static readonly int[] ConstellationStart = { 20, 19, 21, 20, 21, 22, 23, 23, 23, 24, 23, 22 };
        private static readonly string[] Constellations = { "摩羯座", "水瓶座", "双鱼座", "白羊座", "金牛座", "双子座", "巨蟹座", "狮子座", "处女座", "天秤座", "天蝎座", "射手座", "摩羯座" };

        public static bool IsSupported(DateTime date)
        {
            // The calendar's Get methods throw outside this range, so every lunar method checks it
            // first.
            return date >= Lunar.MinSupportedDateTime && date <= Lunar.MaxSupportedDateTime;
        }

        /// <summary>初一…三十。</summary>
        public static string LunarDay(DateTime date)
        {
            if (!IsSupported(date)) return string.Empty;
            int day = Lunar.GetDayOfMonth(date);
            // 10, 20 and 30 are handled apart because day % 10 is 0 and Digits[-1] would throw;
            // e.g. day 21 gives DayTens[2] + Digits[0] = 廿一, and day 5 gives 初五.
            if (day == 10) return "初十";
            if (day == 20) return "二十";
            if (day == 30) return "三十";
            return DayTens[day / 10] + Digits[day % 10 - 1];
        }

        /// <summary>正月…腊月；闰月前加「闰」。</summary>
        public static string LunarMonth(DateTime date)
        {
            if (!IsSupported(date)) return string.Empty;
            int month = Lunar.GetMonth(date);
            // GetMonth counts the leap month as its own month: with a leap after the 4th month,
            // GetLeapMonth is 5, month 5 is 闰四月 and every month from it on is one less.
            int leap = Lunar.GetLeapMonth(Lunar.GetYear(date));
            if (leap > 0 && month >= leap)
            {
                return (month == leap ? "闰" : string.Empty) + MonthNames[month - 2];
            }
            // With no leap month in the year, or before it, GetMonth runs 1 to 12 and maps
            // straight onto the names.
            return MonthNames[month - 1];
        }

        /// <summary>月 + 日，例如「闰四月初一」；范围外为空。</summary>
        public static string LunarText(DateTime date)
        {
            return LunarMonth(date) + LunarDay(date);
        }

        /// <summary>日历格子里的短文字：初一写月份，其余写日。</summary>
        public static string LunarShort(DateTime date)
        {
            string day = LunarDay(date);
            return day == "初一" ? LunarMonth(date) : day;
        }

        /// <summary>干支纪年，例如「甲辰年」。</summary>
        public static string StemBranchYear(DateTime date)
        {
            if (!IsSupported(date)) return string.Empty;
            int year = Lunar.GetSexagenaryYear(date);
            // The sexagenary year is 1 to 60, and its stem (1 to 10) and branch (1 to 12) are
            // 1-based, hence the − 1 when indexing.
            return Stems[Lunar.GetCelestialStem(year) - 1].ToString() + Branches[Lunar.GetTerrestrialBranch(year) - 1] + "年";
        }

        /// <summary>生肖，一个字。</summary>
        public static string Zodiac(DateTime date)
        {
            if (!IsSupported(date)) return string.Empty;
            return Zodiacs[Lunar.GetTerrestrialBranch(Lunar.GetSexagenaryYear(date)) - 1].ToString();
        }

        /// <summary>星座，例如「水瓶座」。</summary>
        public static string Constellation(DateTime date)
        {
            // Days before the month's start day take index month − 1, later ones index month; e.g.
            // 10 January gives 摩羯座, 25 January 水瓶座, and 25 December reaches index 12, which is why
            // the array has 13 entries.
            return date.Day < ConstellationStart[date.Month - 1] ? Constellations[date.Month - 1] : Constellations[date.Month];
        }

        /// <summary>星期日…星期六。</summary>
        public static string WeekdayName(DateTime date)
        {
            // DayOfWeek numbers Sunday as 0, matching the first character of the string.
            return "星期" + "日一二三四五六"[(int)date.DayOfWeek];
        }
    }
}
