/*
 * Formatting, inspection, truncation and UNIX-time helpers for DateTime and TimeSpan.
 * DateTimeExtenders tests and aligns dates and converts them to seconds from
 * DateTimeValue._UNIXTimeZero, and DateTimeUtils.FromUNIXTime maps the same reserved sentinel
 * numbers back. TimeExtenders formats a TimeSpan through one composite format that receives ten
 * fixed arguments. DateTimeUtils maps short preset codes to concrete formats before it falls back
 * to the caller's format string.
 */
using System;

using static EVRIVIK.Reflection.EnumElement;

namespace EVRIVIK.Common
{
    public static class DateTimeExtenders
    {
        #region Public methods

        public static string AsXMLDate(this DateTime dt)
        {
            return dt.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        public static string AsISODateTime(this DateTime dt)
        {
            // The zz specifier writes only the signed hour offset, such as +02, with no minutes.
            return dt.ToString("yyyy-MM-ddTHH:mm:sszz");
        }

        /// <summary>
        /// Any value on the first day DateTime can hold, DateTime.MinValue included, counts as
        /// having no date.
        /// </summary>
        public static bool HasDate(this DateTime dt)
        {
            return dt.Date > DateTime.MinValue;
        }

        /// <summary>
        /// Exact midnight counts as no time, so HasDateTime is false for any value at 00:00:00,
        /// even one with a real date.
        /// </summary>
        public static bool HasTime(this DateTime dt)
        {
            return dt.TimeOfDay.Ticks > 0;
        }

        public static bool HasDateTime(this DateTime dt)
        {
            return HasDate(dt) && HasTime(dt);
        }

        public static DateTime DateValue(this DateTime dt)
        {
            return dt.Date;
        }

        public static TimeSpan TimeValue(this DateTime dt)
        {
            return dt.TimeOfDay;
        }

        public static DateTime AlignYear(this DateTime dt)
        {
            // Building a new DateTime drops the time and leaves Kind as Unspecified, whereas
            // AlignDay keeps Kind because it uses Date.
            return new DateTime(dt.Year, 1, 1);
        }

        public static DateTime AlignMonth(this DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, 1);
        }

        public static DateTime AlignDay(this DateTime dt)
        {
            return dt.Date;
        }

        public static DateTime AlignHour(this DateTime dt)
        {
            // Subtracts the minute, second and millisecond components, so 10:37:12.345 becomes
            // 10:00:00; ticks below one millisecond are kept.
            var newdt = dt.AddMinutes(-1 * dt.Minute);
            newdt = newdt.AddSeconds(-1 * dt.Second);
            return newdt.AddMilliseconds(-1 * dt.Millisecond);
        }

        public static DateTime AlignMinute(this DateTime dt)
        {
            return dt.AddSeconds(-1 * dt.Second).AddMilliseconds(-1 * dt.Millisecond);
        }

        public static DateTime AlignSecond(this DateTime dt)
        {
            return dt.AddMilliseconds(-1 * dt.Millisecond);
        }

        /// <summary>
        /// Only month and minute depend on case ('M' versus 'm'); year, day, hour and second accept
        /// either case, and any other character returns dt unchanged.
        /// </summary>
        public static DateTime Align(this DateTime dt, char part)
        {
            switch (part)
            {
                case 'Y':
                case 'y':
                    return dt.AlignYear();
                case 'M':
                    return dt.AlignMonth();
                case 'D':
                case 'd':
                    return dt.AlignDay();
                case 'H':
                case 'h':
                    return dt.AlignHour();
                case 'm':
                    return dt.AlignMinute();
                case 'S':
                case 's':
                    return dt.AlignSecond();
            }
            return dt;
        }

        public static Int32 ToUNIXTime(this DateTime dt)
        {
            // The sentinels are tested before the subtraction. -2147483647 is reserved for null
            // dates and comes back from FromUNIXTime as DateTime.MinValue. Ordinary values
            // truncate toward zero, so 90.9 seconds becomes 90.
            if (dt == DateTimeValue.InfiniteFuture) return Int32.MaxValue;
            if (dt == DateTimeValue.InfinitePast) return Int32.MinValue;
            if (dt.IsNullValue()) return -2147483647;
            return (Int32)(dt - DateTimeValue._UNIXTimeZero).TotalSeconds;
        }

        #endregion
    }

    public static class TimeExtenders
    {
        public static string DisplayedAsFormattedTime(this TimeSpan ts, string format)
        {
            if (format.IsNullOrEmpty()) return ts.ToString();

            // Argument indexes: {0} days, {1} whole total hours, {2} hour part, {3} total minutes,
            // {4} minute part, {5} total seconds truncated, {6} total seconds rounded up, {7}
            // second part, {8} total milliseconds, {9} millisecond part; for 1 day 2:03:04.5, {1}
            // is 26 and {2} is 2.
            return String.Format(format,
                ts.Days,
                (Int32)ts.TotalHours, ts.Hours,
                (Int32)ts.TotalMinutes, ts.Minutes,
                (Int32)ts.TotalSeconds, (Int32)Math.Ceiling(ts.TotalSeconds), ts.Seconds,
                (Int32)ts.TotalMilliseconds, ts.Milliseconds);
        }

        public static string DisplayedAsFloatingTime(this TimeSpan ts, string daysPrecision, string hrsPrecision, string minPrecision, string secPrecision, string msecPrecision)
        {
            string format;
            // Picks the format for the largest non-zero component, and a null argument selects the
            // built-in default, so 0:03:20 gives "3 min 20 sec"; a negative span has no positive
            // component and uses the millisecond format.
            if (ts.Days > 0)
            {
                format = daysPrecision ?? "{0} days {2} hrs {4} min";
            }
            else if (ts.Hours > 0)
            {
                format = hrsPrecision ?? "{2} hrs {4} min";
            }
            else if (ts.Minutes > 0)
            {
                format = minPrecision ?? "{4} min {7} sec";
            }
            else if (ts.Seconds > 0)
            {
                format = secPrecision ?? "{7} sec {9} msec";
            }
            else
            {
                format = msecPrecision ?? "{9} msec";
            }
            return ts.DisplayedAsFormattedTime(format);
        }

        public static string DisplayedAsFloatingTime(this TimeSpan ts)
        {
            return ts.DisplayedAsFloatingTime(null, null, null, null, null);
        }
    }

    public static class DateTimeUtils
    {
        public const string PresetFloatingTime = "FLT";
        public const string PresetFormattedTime = "FT";
        public const string PresetDate = "DT";
        public const string PresetDateTime = "DTT";
        public const string PresetISODateTime = "ISO";
        public const string PresetXMLDateTime = "XML";

        public static string DisplayUsingDateTimeFormat(this DateTime input, string format)
        {
            if (format.IsNullOrEmpty()) return input.ToString();

            // Presets match exactly and by case. Any other string goes to DateTime.ToString, which
            // throws FormatException for an invalid format.
            if (format == PresetDate) return input.ToString("MM/dd/yyyy");
            if (format == PresetDateTime) return input.ToString("MM/dd/yyyy HH:mm:ss");
            if (format == PresetISODateTime) return input.ToString("yyyy-MM-ddTHH:mm:sszz");
            if (format == PresetXMLDateTime) return input.ToString("yyyy-MM-ddTHH:mm:ss");
            return input.ToString(format);
        }

        public static string DisplayUsingTimeFormat(this TimeSpan input, string format)
        {
            if (format.IsNullOrEmpty()) return input.ToString();

            if (format == PresetFloatingTime) return input.DisplayedAsFloatingTime();
            // The FT preset prints the hour, minute, second and millisecond parts, such as
            // 01:02:03.004, and leaves out whole days. Any other string is used as a composite
            // format over the ten arguments, not as a TimeSpan format.
            if (format == PresetFormattedTime) return input.DisplayedAsFormattedTime("{2:00}:{4:00}:{7:00}.{9:000}");
            return input.DisplayedAsFormattedTime(format);
        }

        public static DateTime FromUNIXTime(int time)
        {
            // Reverses the sentinels of ToUNIXTime: Int32.MaxValue and Int32.MinValue give the
            // infinite dates, and -2147483647 gives DateTime.MinValue.
            if (time == 0) return DateTimeValue._UNIXTimeZero;
            if (time == Int32.MaxValue) return DateTimeValue.InfiniteFuture;
            if (time == Int32.MinValue) return DateTimeValue.InfinitePast;
            if (time == -2147483647) return DateTime.MinValue;

            return DateTimeValue._UNIXTimeZero.AddSeconds(time);
        }
    }
}
