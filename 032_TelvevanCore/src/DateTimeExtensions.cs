/*
 * Extension helpers for dates: start and end of week and month, week and quarter numbers, text
 * checks, forgiving parsing, fixed-format output, clamped time differences and epoch timestamps in
 * several units. Week bounds follow the current thread culture's first day, while WeekOfYear
 * always counts Monday-to-Sunday weeks. The ToDateTime family returns a fallback instead of
 * throwing on bad input: a caller default, DateTime.MinValue or null. Timestamps come from the UTC
 * difference to 1970-01-01. The Stamp-to-date methods scale any shorter stamp up to 17 digits and
 * read it as ticks.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace Telvevan.Core
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// 获取dt().DayOfWeek本周的第一天（以当前区域设置的每周首日为准）
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime FirstDayOfWeek(this DateTime dt)
        {
            // The culture is read on every call, so the same date can give different week starts
            // on threads with different cultures.
            CultureInfo cultureInfo = Thread.CurrentThread.CurrentCulture;
            // DayOfWeek counts Sunday as 0, so the difference is how many days dt lies past the
            // culture's first day.
            int diff = dt.DayOfWeek - cultureInfo.DateTimeFormat.FirstDayOfWeek;
            // A negative gap means the week began in the previous Sunday-based week; adding 7
            // wraps it. Example: Sunday (0) with Monday (1) first gives -1, then 6, so Sunday goes
            // back six days to Monday.
            if (diff < 0)
            {
                diff += 7;
            }
            // Date drops the time of day, so the result is always midnight of the week's first
            // day.
            return dt.AddDays(-diff).Date;
        }

        /// <summary>
        /// 获取dt().DayOfWeek本周的最后一天（本周第一天之后的第六天）
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime LastDayOfWeek(this DateTime dt)
        {
            // The result is midnight of the sixth day after the week start, not the end of that
            // day.
            return dt.FirstDayOfWeek().AddDays(6);
        }



        /// <summary>
        /// 获取dt()本月的第一天
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime FirstDayOfMonth(this DateTime dt)
        {
            // Only year and month are kept, so the time of day is dropped and the result has an
            // Unspecified kind.
            return new DateTime(dt.Year, dt.Month, 1);
        }

        /// <summary>
        /// 获取dt()本月的最后一天
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime LastDayOfMonth(this DateTime dt)
        {
            // Stepping to the next month's first day and back one day handles every month length
            // and leap years. Any February 2024 date gives 2024-02-29 at midnight.
            return dt.FirstDayOfMonth().AddMonths(1).AddDays(-1);
        }


        /// <summary>
        /// 获取dt()本月的下个月第一天
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime FirstDayOfNextMonth(this DateTime dt)
        {
            // AddMonths from day 1 never has to clamp the day, so any December 2024 date gives
            // 2025-01-01.
            return dt.FirstDayOfMonth().AddMonths(1);
        }


        /// <summary>
        /// A new array is built on every read, so editing the returned array does not affect later
        /// reads. Index 0 is January.
        /// </summary>
        public static string[] Monthes { get { return new string[] { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" }; } }

        public static int SecondToMinute(this int second)
        {
            // Dividing by the decimal 60M avoids integer division, and Ceiling rounds a partial
            // minute up: 61 gives 2, 60 gives 1 and 0 gives 0. Negative input rounds toward zero,
            // so -61 gives -1.
            return Convert.ToInt32(Math.Ceiling(second / 60M));
        }

        /// <summary>
        /// 判断一个字符串是否为合法的yyyy-mm-dd格式日 ETP√
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsDate(this string value)
        {

            // The pattern is anchored, and the calendar check rejects impossible months or days
            // such as 2024-99-99.
            return Regex.IsMatch(value, @"^(\d{4})-(\d{1,2})-(\d{1,2})$")
                && DateTime.TryParseExact(value, "yyyy-M-d", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

        }

        /// <summary>
        /// The patterns check only the digit layout. Any format other than the exact text
        /// yyyyMMddHHmmssfff uses the pattern without the three trailing digits.
        /// </summary>
        public static bool IsDateTimeFormat(this string value, string format)
        {
            if (format == "yyyyMMddHHmmssfff")
            {
                return Regex.IsMatch(value, @"^(\d{4})(\d{1,2})(\d{1,2})((([0-1]?[0-9])|(2[0-3]))([0-5]?[0-9])([0-5]?[0-9])?)[0-9][0-9][0-9]$");
            }
            else
            {
                return Regex.IsMatch(value, @"^(\d{4})(\d{1,2})(\d{1,2})((([0-1]?[0-9])|(2[0-3]))([0-5]?[0-9])([0-5]?[0-9])?)$");
            }
        }



        /// <summary>
        /// 判断一个字符串是否为时间格式 ETP
        /// </summary>
        /// <param name="timeval"></param>
        /// <returns></returns>
        public static bool IsTime(this string timeval)
        {
            // Hours run 0-23, and minutes and the optional seconds run 0-59, each with one or two
            // digits. So 9:5 and 23:59:59 match, while 24:00 does not.
            return Regex.IsMatch(timeval, @"^((([0-1]?[0-9])|(2[0-3])):([0-5]?[0-9])(:[0-5]?[0-9])?)$");
        }

        /// <summary>
        /// 判断是否是时间格式 yyyy-MM-dd HH:mm:ss
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsDateTime(this string value)
        {
            // DateTime.TryParse uses the current culture and accepts many layouts, including a
            // date without a time.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            DateTime result;
            if (DateTime.TryParse(value, out result))
            {
                return true;
            }
            return false;
        }



        /// <summary>
        /// 将字符串值转换为时间--如果不能转化返回默认值
        /// </summary>
        /// <param name="value"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(this string value, DateTime defValue)
        {

            if (string.IsNullOrEmpty(value))
            {
                return defValue;
            }

            DateTime result;
            // Parsing follows the current thread culture, so text such as 03/04/2024 can read as
            // March or April depending on it.
            if (DateTime.TryParse(value, out result))
            {
                return result;
            }
            return defValue;
        }



        public static DateTime? ToDateTimeOrNull(this string value, DateTime? defValue = null)
        {

            if (string.IsNullOrEmpty(value))
            {
                return defValue;
            }

            // Same rules as ToDateTime(string, DateTime), but the fallback may be null, which is
            // also its default.
            if (DateTime.TryParse(value, out DateTime result))
            {
                return result;
            }
            return defValue;
        }

        public static DateTime? ToDateTimeOrNull(this object value, DateTime? defValue = null)
        {
            // A null value becomes a null string, which the string overload maps to defValue.
            return (value?.ToString()).ToDateTimeOrNull(defValue);
        }



        /// <summary>
        /// 将字符串值转换为时间,如果有问题返回DateTime.MinValue
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(this string value)
        {
            // DateTime.MinValue stands for failure here, so callers must compare the result
            // against it.
            return ToDateTime(value, DateTime.MinValue);
        }

        /// <summary>
        /// 将object值转换为时间,如果有问题返回DateTime.MinValue 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(this object value)
        {
            // Because value is typed object, this resolves to the object overload below, which
            // handles a boxed DateTime before trying text.
            return ToDateTime(value, DateTime.MinValue);
        }

        /// <summary>
        /// 将object值转换为时间,如果有问题返回默认值
        /// </summary>
        /// <param name="value"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(this object value, DateTime defValue)
        {
            // Null and text that is blank after trimming give defValue without any parsing.
            if (value == null || value.ToString().Trim().Length == 0)
            {
                return defValue;
            }

            try
            {
                // Unboxing works only for a boxed DateTime. Any other type throws
                // InvalidCastException, and the catch then parses the value's ToString text.
                return (DateTime)value;
            }
            catch
            {
                return ToDateTime(value.ToString(), defValue);
            }
        }



        /// <summary>
        /// 获取年月日字符串 yyyy-MM-dd
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static string GetDateString(this DateTime date)
        {
            return date.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// 获取时分秒字符串 HH:mm:ss
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static string GetTimeString(this DateTime date)
        {
            // In custom formats ':' is replaced by the current culture's time separator, while '-'
            // in the date formats is literal.
            return date.ToString("HH:mm:ss");
        }

        /// <summary>
        /// 获取完整的年月时分秒字符串 yyyy-MM-dd HH:mm:ss
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static string GetDateTimeString(this DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string GetDateTimeFString(this DateTime date)
        {
            // Seven f digits give full tick precision. They follow the seconds after the time
            // separator rather than a dot.
            return date.ToString("yyyy-MM-dd HH:mm:ss:fffffff");
        }

        public static int DiffSeconds(this DateTime value)
        {
            // The result is positive when value lies before local DateTime.Now.
            return DiffSeconds(DateTime.Now, value);
        }

        public static int DiffSeconds(DateTime value1, DateTime value2)
        {
            TimeSpan timepass = value1 - value2;
            // The total is clamped to the int range first, then the cast truncates toward zero:
            // 90.9 seconds gives 90 and -1.5 gives -1.
            if (timepass.TotalSeconds > int.MaxValue)
            {
                return int.MaxValue;
            }
            else if (timepass.TotalSeconds < int.MinValue)
            {
                return int.MinValue;
            }
            else
            {
                return (int)timepass.TotalSeconds;
            }
        }

        public static int DiffMinutes(this DateTime value)
        {
            return DiffMinutes(DateTime.Now, value);
        }

        /// <summary>
        /// Same clamping and truncation as DiffSeconds, applied to minutes.
        /// </summary>
        public static int DiffMinutes(DateTime value1, DateTime value2)
        {
            TimeSpan timepass = value1 - value2;
            if (timepass.TotalMinutes > int.MaxValue)
            {
                return int.MaxValue;
            }
            else if (timepass.TotalMinutes < int.MinValue)
            {
                return int.MinValue;
            }
            else
            {
                return (int)timepass.TotalMinutes;
            }
        }

        public static int DiffDays(this DateTime value)
        {
            return DiffDays(DateTime.Now, value);
        }

        public static int DiffDays(DateTime value1, DateTime value2)
        {
            // The time of day is not stripped, so whole days truncate on elapsed time. Example:
            // 23:00 to 01:00 the next day is 2 hours and gives 0, and 1 day 23 hours gives 1.
            TimeSpan timepass = value1 - value2;
            if (timepass.TotalDays > int.MaxValue)
            {
                return int.MaxValue;
            }
            else if (timepass.TotalDays < int.MinValue)
            {
                return int.MinValue;
            }
            else
            {
                return (int)timepass.TotalDays;
            }
        }

        /// <summary>
        /// dt换算为时间戳长度可选，默认时间戳长度是10位，格式从左至右是秒、毫秒，微秒，纳秒
        /// </summary>
        /// <param name="time"></param>  
        /// <param name="length">时间缀长度10、13、14、17 分别对应 秒、毫秒，微秒，纳秒级时间戳</param>
        /// <returns></returns>
        public static long ToStamp(this DateTime time, int length = 10)
        {
            // ToUniversalTime treats an Unspecified kind as local time, so a date built without a
            // kind is shifted by the local offset before the UTC epoch is subtracted.
            TimeSpan ts = time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // length picks the unit, and any value other than 17, 14 or 13 falls through to whole
            // seconds. 17 returns raw ticks of 100 ns, 14 divides the ticks by 1000, and 13 and 10
            // truncate the fraction.
            if (length == 17)
            {
                return ts.Ticks;
            }
            else if (length == 14)
            {
                return ts.Ticks / 1000;
            }
            else if (length == 13)
            {
                return (long)ts.TotalMilliseconds;
            }
            return (long)ts.TotalSeconds;
        }

        /// <summary>
        /// dt换算为时间戳长度可选，默认时间戳长度是10位，格式从左至右是秒、毫秒，微秒，纳秒
        /// </summary>
        /// <param name="time"></param>  
        /// <param name="length">时间缀长度10、13、14、17 分别对应 秒、毫秒，微秒，纳秒级时间戳</param>
        /// <returns></returns>
        public static long AddStamp(this DateTime time, int seconds, int length = 10)
        {
            TimeSpan ts = time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (length == 17)
            {
                // The offset is scaled to the same unit as the stamp. The long literals make the
                // multiplication 64-bit, so large offsets cannot overflow int. For example, 3600
                // seconds at length 13 adds 3,600,000.
                return ts.Ticks + seconds * 10000000L;
            }
            else if (length == 14)
            {
                return ts.Ticks / 1000 + seconds * 10000L;
            }
            else if (length == 13)
            {
                return (long)ts.TotalMilliseconds + seconds * 1000L;
            }
            return (long)ts.TotalSeconds + seconds;
        }

        /// <summary>
        /// timeStamp时间缀转换为DateTime
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        public static DateTime StampToDateTime(this long timeStamp)
        {
            // The base is 1970-01-01 passed through the current time zone conversion, so the
            // returned time is local.
            DateTime dateTimeStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            // A zero or negative stamp returns the base itself.
            if (timeStamp <= 0)
            {
                return dateTimeStart;
            }
            int len = timeStamp.ToString().Length;
            // Each digit short of 17 multiplies the stamp by 10, which turns it into ticks. A
            // 10-digit second stamp such as 1700000000 gains seven zeros, giving
            // 17,000,000,000,000,000 ticks, which is 1,700,000,000 seconds. A 13-digit millisecond
            // stamp gains four zeros.
            for (int i = len; i < 17; i++)
            {
                timeStamp *= 10;
            }
            TimeSpan toNow = new TimeSpan(timeStamp);
            return dateTimeStart.Add(toNow);
        }

        public static DateTime? StampToDateTimeOrNull(this long timeStamp)
        {
            // Same scaling as StampToDateTime, but a non-positive stamp gives null instead of the
            // epoch.
            if (timeStamp <= 0)
            {
                return null;
            }
            DateTime dateTimeStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            int len = timeStamp.ToString().Length;
            for (int i = len; i < 17; i++)
            {
                timeStamp *= 10;
            }
            TimeSpan toNow = new TimeSpan(timeStamp);
            return dateTimeStart.Add(toNow);
        }

        /// <summary>
        /// timeStamp时间缀转换为DateTime
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        public static DateTime StampToUtcTime(this long timeStamp)
        {
            // The locally converted epoch is turned back to UTC, so both the fallback and the
            // stamps added to it are UTC.
            DateTime dateTimeStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1)).ToUniversalTime();
            if (timeStamp <= 0)
            {
                return dateTimeStart;
            }
            int len = timeStamp.ToString().Length;
            for (int i = len; i < 17; i++)
            {
                timeStamp *= 10;
            }
            TimeSpan toNow = new TimeSpan(timeStamp);
            return dateTimeStart.Add(toNow);
        }


        public static int WeekOfYear(this DateTime t)/*获取日期所在的周次*/
        {
            DateTime onejan = new DateTime(t.Year, 1, 1);
            // Sunday (0) becomes 7, so Monday counts as 1 and Sunday closes the week.
            int firstDay = onejan.DayOfWeek == 0 ? 7 : (int)onejan.DayOfWeek;
            // Example: with 1 January on a Wednesday (3), diff is 5, so week 1 covers Wednesday to
            // Sunday.
            int diff = 7 - firstDay + 1;/*首周较整周的天数*/
            if (t.DayOfYear <= diff)/*若属首周*/ return 1;
            // Later days are counted in whole weeks after that first span. With diff 5, day 6
            // gives ceil(1/7)+1 = 2, day 12 gives ceil(7/7)+1 = 2, and day 13 gives 3.
            int weekCount = (int)Math.Ceiling((t.DayOfYear - diff) / 7.0) + 1;/*非首周周次*/
            return weekCount;
        }

        public static string ChineseWeekDay(this DateTime t)/*获取日期对应的星期*/
        {
            string[] days = new string[]
            {
                "周日" ,
                "周一" ,
                "周二" ,
                "周三" ,
                "周四" ,
                "周五" ,
                "周六" ,
            };
            // DayOfWeek runs from Sunday = 0 to Saturday = 6, matching the array order, so the
            // index is always in range.
            return days[( int )t.DayOfWeek];
        }

        public static int QuarterOfYear(this DateTime t)/*获取日期所在的季度*/
        {
            // Dividing by 3.0 keeps the fraction for Ceiling: April gives ceil(4/3.0) = 2, and
            // December gives 4.
            return (int)Math.Ceiling(t.Month / 3.0);
        }
    }
}
