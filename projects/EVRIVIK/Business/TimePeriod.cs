/*
 * Computes named calendar date ranges relative to a base date and holds each as a from/to pair
 * with a type tag. The ranges cover today, weeks starting Sunday, months, quarters, half years and
 * years. A new period is Custom, with both bounds unset and a base date of today. Init(PeriodType)
 * derives both bounds from the base date, while Init(from, to), InitMonth and InitIfFoundReturn
 * set them directly or from parsed input. Every derived range other than All ends one second
 * before its boundary, and Label, Contains and CountTime read DateTime.MinValue as an unset bound.
 * Static helpers build a throwaway period to read off week boundaries, and DatePeriod is a
 * subclass whose copies keep their own type.
 */
namespace EVRIVIK.Business
{
    #region using directives

    using System;
    using System.Collections.Generic;
    using Reflection;
    using System.Globalization;
    using Common;

    #endregion using directives

    /// <summary>
    /// Gives preferred time period to select.
    /// </summary>
    public class TimePeriod: ICloneable
    {
        #region PeriodType enum

        /// <summary>
        /// Selects the range Init(PeriodType) computes. The DisplayName attributes supply the text
        /// Label and ToString show through ToEnumElement; Today, Yesterday, Tomorrow, Custom and
        /// All carry none.
        /// </summary>
        public enum PeriodType
        {
            Today,
            Yesterday,
            Tomorrow,
            
            [EnumElement.DisplayName("This calendar week to day")]
            WeekToDay,

            [EnumElement.DisplayName("Within a week from date")]
            Week,

            [EnumElement.DisplayName("Last calendar week")]
            LastWeek,
            [EnumElement.DisplayName("Last calendar week to day")]
            LastWeekToDay,

            [EnumElement.DisplayName("This calendar week")]
            ThisWeek,

            [EnumElement.DisplayName("Next calendar week")]
            NextWeek,

            [EnumElement.DisplayName("Week forward from date")]
            WeekForward,

            [EnumElement.DisplayName("Week back/forward from date")]
            WeekForwardBack,

            [EnumElement.DisplayName("2 weeks starting this week")]
            BiWeeklyStartingThisWeek,

            [EnumElement.DisplayName("2 weeks starting last week")]
            BiWeeklyStartingLastWeek,

            [EnumElement.DisplayName("2 weeks ending this week")]
            BiWeeklyEndingThisWeek,

            [EnumElement.DisplayName("2 weeks ending last week")]
            BiWeeklyEndingLastWeek,

            /// <summary>
            /// The explicit 15 equals what implicit numbering already gives here, and every later
            /// member counts up from it; a member inserted above this one would also take 15 and
            /// duplicate this value.
            /// </summary>
            [EnumElement.DisplayName("This calendar month to date")]
            MonthToDate = 15,

            [EnumElement.DisplayName("Within a month from date")]
            Month,

            [EnumElement.DisplayName("Last calendar month")]
            LastMonth,

            [EnumElement.DisplayName("Last calendar month to date")]
            LastMonthToDate,
            
            [EnumElement.DisplayName("Month forward from date")]
            MonthForward,

            [EnumElement.DisplayName("Month back/forward from date")]
            MonthForwardBack,

            [EnumElement.DisplayName("This calendar month")]
            MonthCurrent,

            [EnumElement.DisplayName("Next calendar month")]
            NextMonth,

            [EnumElement.DisplayName("Last 3 calendar months")]
            Last3Months,

            [EnumElement.DisplayName("Last 6 calendar months")]
            Last6Months,

            [EnumElement.DisplayName("Last 9 calendar months")]
            Last9Months,

            [EnumElement.DisplayName("Last 12 calendar months")]
            Last12Months,

            [EnumElement.DisplayName("3 months from date")]
            WithinLast3Months,

            [EnumElement.DisplayName("6 months from date")]
            WithinLast6Months,

            [EnumElement.DisplayName("9 months from date")]
            WithinLast9Months,

            [EnumElement.DisplayName("This quarter to date")]
            QuarterToDate,

            [EnumElement.DisplayName("This quarter")]
            ThisQuarter,

            [EnumElement.DisplayName("Last quarter")]
            Quarter1Back,

            [EnumElement.DisplayName("2 quarters back")]
            Quarter2Back,
            [EnumElement.DisplayName("3 quarters back")]
            Quarter3Back,
            [EnumElement.DisplayName("4 quarters back")]
            Quarter4Back,
            [EnumElement.DisplayName("Last quarter to date")]
            LastQuarterToDate,
            [EnumElement.DisplayName("90 days back to date")]
            Last90Days,

            [EnumElement.DisplayName("This half year")]
            ThisHalfYear,

            [EnumElement.DisplayName("This half year to date")]
            HalfYearToDate,

            [EnumElement.DisplayName("Last half year")]
            LastHalfYear,

            [EnumElement.DisplayName("Last half year to date")]
            LastHalfYearToDate,

            [EnumElement.DisplayName("This calendar year to date")]
            YearToDate,

            [EnumElement.DisplayName("Last calendar year")]
            LastYear,

            [EnumElement.DisplayName("Within year from date")]
            Year,

            [EnumElement.DisplayName("Last calendar year to date")]
            LastYearToDate,

            [EnumElement.DisplayName("This calendar year")]
            ThisYear,

            [EnumElement.DisplayName("Next calendar year")]
            NextYear,

            [EnumElement.DisplayName("Year forward from date")]
            YearForward,

            [EnumElement.DisplayName("Year back/forward from date")]
            YearForwardBack,

            /// <summary>
            /// Never computed: Init(PeriodType) throws for it, and it is the type that Init(from,
            /// to), InitMonth and the default constructor leave.
            /// </summary>
            Custom,
            /// <summary>
            /// Leaves both bounds at DateTime.MinValue, so Contains accepts every date and Label
            /// shows only "All".
            /// </summary>
            All,
        }
        #endregion PeriodType enum

        #region PeriodTypes property

        /// <summary>
        /// Re-evaluated through EnumElement on each read; nothing is cached in this class.
        /// </summary>
        public static List<PeriodType> PeriodTypes
        {
            get { return EnumElement.GetList<PeriodType>(); }
        }
        #endregion PeriodTypes property

        #region DefaultDate property

        /// <summary>
        /// Taken when the instance is built, and changeable only through a constructor. Every
        /// Init(PeriodType) case is computed from this value.
        /// </summary>
        private DateTime m_BaseDate = DateTime.Today;
        public DateTime BaseDate
        {
            get { return m_BaseDate; }
        }

        #endregion DefaultDate property

        #region Type property

        /// <summary>
        /// Starts as Custom, so a new instance reads as a custom range until Init(PeriodType) or
        /// InitIfFoundReturn picks a predefined type.
        /// </summary>
        private PeriodType m_Type = PeriodType.Custom;
        public PeriodType Type
        {
            get { return m_Type; }
        }

        #endregion Type property

        #region DateFrom property

        /// <summary>
        /// Defaults to DateTime.MinValue, which Label, Contains and CountTime treat as an unset
        /// bound.
        /// </summary>
        private DateTime m_DateFrom;
        public DateTime DateFrom
        {
            get { return m_DateFrom; }
        }

        #endregion DateFrom property

        #region DateTo property

        /// <summary>
        /// Contains reads this as an inclusive end. Computed periods store the boundary minus one
        /// second, and DateTime.MinValue means open-ended.
        /// </summary>
        private DateTime m_DateTo;
        public DateTime DateTo
        {
            get { return m_DateTo; }
        }

        #endregion DateTo property

        #region TimeRange property

        /// <summary>
        /// Each read builds a fresh TimeRange from the two bounds, so changing the returned object
        /// does not alter this period. Writing replaces both bounds but keeps Type, so Label still
        /// shows the old type's name over the new dates.
        /// </summary>
        public TimeRange TimeRange
        {
            get { return new TimeRange { DateFrom = m_DateFrom, DateTo = m_DateTo }; }
            set
            {
                m_DateFrom = value.DateFrom;
                m_DateTo = value.DateTo;
            }
        }

        #endregion TimeRange property

        #region TimeSpan property

        /// <summary>
        /// Delegates to a TimeRange built from the current bounds on every read.
        /// </summary>
        public TimeSpan TimeSpan
        {
            get { return TimeRange.TimeSpan; }
        }

        #endregion TimeSpan property

        #region Label property

        /// <summary>
        /// All gives "All". Any other type gets its display name plus ": " unless it is Custom,
        /// followed by a from/to, from-only or until-only phrase depending on which bounds differ
        /// from DateTime.MinValue. A Custom period with both bounds unset yields an empty string.
        /// </summary>
        public string Label
        {
            get
            {
                var result = "";
                switch (m_Type)
                {
                    case TimePeriod.PeriodType.All:
                        result = "All";
                        break;
                    default:
                        if (m_Type != TimePeriod.PeriodType.Custom)
                            result += m_Type.ToEnumElement().DisplayName + ": ";
                        // Only the date part is printed, so a computed end of 23:59:59 shows as
                        // its own day. A Custom period covering month 3 reads "from" day 1 "to"
                        // day 31 of that month.
                        if (m_DateFrom != DateTime.MinValue && m_DateTo != DateTime.MinValue)
                        {
                            result += string.Format("from {0:MM-dd-yyyy} to {1:MM-dd-yyyy}",
                                                                        m_DateFrom, m_DateTo);
                        }
                        else if (m_DateFrom != DateTime.MinValue && m_DateTo == DateTime.MinValue)
                        {
                            result += string.Format("from {0:MM-dd-yyyy}", m_DateFrom);
                        }
                        else if (m_DateTo != DateTime.MinValue && m_DateFrom == DateTime.MinValue)
                        {
                            result += string.Format("until {0:MM-dd-yyyy}", m_DateTo);
                        }
                        break;
                }
                return result;
            }
        }

        #endregion Label property

        #region ICloneable Members

        /// <summary>
        /// Copies through the copy constructor. DatePeriod re-implements ICloneable, so on a
        /// DatePeriod instance its own version runs instead.
        /// </summary>
        object ICloneable.Clone()
        {
            return new TimePeriod(this);
        }
        /// <summary>
        /// Goes through the interface rather than the copy constructor directly. For a DatePeriod
        /// held as a TimePeriod, interface mapping then reaches DatePeriod's implementation, the
        /// result is a DatePeriod and the cast still succeeds.
        /// </summary>
        public TimePeriod Clone()
        {
            return (TimePeriod)((ICloneable)this).Clone();
        }

        #endregion
        
        #region Constructors

        /// <summary>
        /// Base date today, type Custom, both bounds DateTime.MinValue.
        /// </summary>
        public TimePeriod()
        {
        }

        /// <summary>
        /// Only the base date is set, and the bounds stay unset until an Init call. Any time of day
        /// in baseDate carries into ranges built with AddDays, such as Today or WeekForward.
        /// </summary>
        public TimePeriod(DateTime baseDate)
        {
            m_BaseDate = baseDate;
        }

        /// <summary>
        /// Copies all four fields, so the copy keeps the source's base date rather than today's.
        /// </summary>
        public TimePeriod(TimePeriod tpSource)
        {
            m_BaseDate = tpSource.m_BaseDate;
            m_DateFrom = tpSource.m_DateFrom;
            m_DateTo = tpSource.m_DateTo;
            m_Type = tpSource.m_Type;
        }

        /// <summary>
        /// Stores the given values as they are, with no range computed, no check and no one-second
        /// adjustment.
        /// </summary>
        internal TimePeriod(DateTime baseDate, PeriodType pt, DateTime dateFrom, DateTime dateTo)
        {
            m_BaseDate = baseDate;
            m_DateFrom = dateFrom;
            m_DateTo = dateTo;
            m_Type = pt;
        }

        #endregion Constructors

        #region Init methods

        /// <summary>
        /// Sets custom date range.
        /// Sets the type of the time period to custom.
        /// </summary>
        /// <param name="dtFrom"></param>
        /// <param name="dtTo"></param>
        public void Init(DateTime dtFrom, DateTime dtTo)
        {
            // Neither the order of the bounds nor their time of day is checked or adjusted; dtTo
            // is stored as given and Contains treats it as inclusive.
            m_DateFrom = dtFrom;
            m_DateTo = dtTo;
            // Resets any predefined type, so Label drops the display-name prefix.
            m_Type = PeriodType.Custom;
        }

        /// <summary>
        /// Sets custom date range same way as Init and return self.
        /// </summary>
        /// <param name="dtFrom"></param>
        /// <param name="dtTo"></param>
        /// <returns>self</returns>
        public TimePeriod InitReturn(DateTime dtFrom, DateTime dtTo)
        {
            // Delegates so both overloads keep the same Custom reset.
            Init(dtFrom, dtTo);
            return this;
        }

        /// <summary>
        /// A null dictionary returns this unchanged. The type is looked up under one key and, if
        /// that throws, under "Type"; when neither yields a valid name the type stays as it was.
        /// Enum.Parse also accepts a numeric string. Parsed DateFrom and DateTo entries are applied
        /// last, so they overwrite any range just computed from the type.
        /// </summary>
        public TimePeriod InitIfFoundReturn(Dictionary<string, object> items)
        {
            if (items != null)
            {
                PeriodType? pt = null;
                try
                {
                    // A missing key makes the Dictionary indexer throw KeyNotFoundException, and
                    // an unknown name makes Enum.Parse throw. Both land in the catch below, which
                    // moves on to the second key.
                    pt = ((PeriodType)Enum.Parse(typeof(PeriodType), items[""]?.ToString()??""));
                }
                catch
                {
                    try
                    {
                        pt = ((PeriodType)Enum.Parse(typeof(PeriodType), items["Type"]?.ToString()??""));
                    }
                    catch
                    {
                    }
                }
                // Custom has no computed range, so only the type is set and the stored dates apply.
                if (pt == PeriodType.Custom) m_Type = PeriodType.Custom;
                else if (pt != null) Init((PeriodType)pt);
                // DateTime.TryParse uses the current culture. A missing, null or unparsable entry
                // leaves that bound as it was.
                DateTime dt;
                if(items.ContainsKey("DateFrom") && DateTime.TryParse(items["DateFrom"]?.ToString()??"", out dt))
                {
                    m_DateFrom = dt;
                }
                if(items.ContainsKey("DateTo") && DateTime.TryParse(items["DateTo"]?.ToString()??"", out dt))
                {
                    m_DateTo = dt;
                }
            }
            return this;
        }

        /// <summary>
        /// Sets the date range to the standard predefined range.
        /// </summary>
        /// <param name="type">Must not be PeriodType.Custom</param>
        public TimePeriod InitReturn(PeriodType type)
        {
            // Throws ArgumentException for Custom, as Init does.
            Init(type);
            return this;
        }
 
        /// <summary>
        /// Sets the date range to the standard predefined range.
        /// </summary>
        /// <param name="type">Must not be PeriodType.Custom</param>
        public void Init(PeriodType type)
        {
            // The check runs before any field is touched, so a rejected call leaves the period
            // unchanged.
            if (type == PeriodType.Custom)
                throw new ArgumentException("Custom type is not allowed.");

            // Type is stored before the switch, so if the default branch throws, Type has already
            // changed while the bounds keep their old values.
            m_Type = type;

            // All skips both the switch and the final one-second step; subtracting a second from
            // DateTime.MinValue would throw ArgumentOutOfRangeException.
            if (m_Type == PeriodType.All)
            {
                m_DateFrom = DateTime.MinValue;
                m_DateTo = DateTime.MinValue;
            }
            else
            {
                // Each case sets DateFrom and an exclusive boundary in DateTo, which the step
                // after the switch pulls back one second. Bounds built with AddDays, AddMonths or
                // AddYears from the base date keep its time of day; bounds built with new
                // DateTime(year, month, 1) start at midnight.
                switch (type)
                {
                    case PeriodType.Today:
                        // A base date at midnight gives midnight of that day through 23:59:59 of
                        // the same day after the final adjustment.
                        m_DateFrom = m_BaseDate;
                        m_DateTo = m_DateFrom.AddDays(1D);
                        break;

                    // Runs from one day before the base date up to the base date, whose boundary
                    // becomes one second earlier.
                    case PeriodType.Yesterday:
                        m_DateTo = m_BaseDate;
                        m_DateFrom = m_DateTo.AddDays(-1D);
                        break;
                    case PeriodType.Tomorrow:
                        m_DateFrom = m_BaseDate.AddDays(1D);
                        m_DateTo = m_DateFrom.AddDays(1D);
                        break;

                    // Weeks start on Sunday. DayOfWeek numbers Sunday as 0, so subtracting it
                    // steps back to that week's Sunday: a Wednesday (3) goes back 3 days, and a
                    // Sunday stays put.
                    case PeriodType.WeekToDay:
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = m_BaseDate.AddDays((int)m_BaseDate.DayOfWeek * -1);
                        break;
                    case PeriodType.Week:
                        m_DateFrom = m_BaseDate.AddDays(-7D);
                        m_DateTo = m_BaseDate.AddDays(1D);
                        break;
                    // The base week's Sunday minus seven days gives the previous Sunday, and the
                    // range runs seven days up to the base week's Sunday.
                    case PeriodType.LastWeek:
                        m_DateFrom = m_BaseDate.AddDays((int)m_BaseDate.DayOfWeek * -1);
                        m_DateFrom = m_DateFrom.AddDays(-7D);
                        m_DateTo = m_DateFrom.AddDays(7D);
                        break;
                    // The WeekToDay span shifted one week back, from last week's Sunday to the
                    // same weekday as the base date last week.
                    case PeriodType.LastWeekToDay:
                        m_DateTo = m_BaseDate.AddDays(1);
                        m_DateTo = m_DateTo.AddDays(-7D);
                        m_DateFrom = m_BaseDate.AddDays((int)m_BaseDate.DayOfWeek * -1);
                        m_DateFrom = m_DateFrom.AddDays(-7D);
                        break;

                    case PeriodType.ThisWeek:
                        m_DateFrom = m_BaseDate.AddDays((int)m_BaseDate.DayOfWeek * -1);
                        m_DateTo = m_DateFrom.AddDays(7D);
                        break;
                    case PeriodType.NextWeek:
                        m_DateFrom = m_BaseDate.AddDays((int)m_BaseDate.DayOfWeek * -1);
                        m_DateFrom = m_DateFrom.AddDays(7D);
                        m_DateTo = m_DateFrom.AddDays(7D);
                        break;
                    case PeriodType.WeekForward:
                        m_DateFrom = m_BaseDate;
                        m_DateTo = m_BaseDate.AddDays(7D);
                        break;
                    case PeriodType.WeekForwardBack:
                        m_DateFrom = m_BaseDate.AddDays(-7D);
                        m_DateTo = m_BaseDate.AddDays(7D);
                        break;
                    // For a Wednesday base, runs from the Sunday three days back to the Sunday
                    // fourteen days after it.
                    case PeriodType.BiWeeklyStartingThisWeek:
                        m_DateFrom = m_BaseDate.AddDays((int)m_BaseDate.DayOfWeek * -1);
                        m_DateTo = m_DateFrom.AddDays(14);
                        break;
                    case PeriodType.BiWeeklyStartingLastWeek:
                        m_DateFrom = m_BaseDate.AddDays((int)m_BaseDate.DayOfWeek * -1).AddDays(-7);
                        m_DateTo = m_DateFrom.AddDays(14);
                        break;
                    // Ends where the base week ends and starts on the Sunday before the base week,
                    // covering the previous and current weeks.
                    case PeriodType.BiWeeklyEndingThisWeek:
                        m_DateFrom = m_BaseDate.AddDays((int)m_BaseDate.DayOfWeek * -1);
                        m_DateTo = m_DateFrom.AddDays(7);
                        m_DateFrom = m_DateFrom.AddDays(-7);
                        break;
                    // Covers the two weeks before the base week, from two Sundays before it up to
                    // the base week's Sunday.
                    case PeriodType.BiWeeklyEndingLastWeek:
                        m_DateFrom = m_BaseDate.AddDays((int)m_BaseDate.DayOfWeek * -1);
                        m_DateTo = m_DateFrom.AddDays(7);
                        m_DateFrom = m_DateFrom.AddDays(-14);
                        m_DateTo = m_DateTo.AddDays(-7);
                        break;

                    // Runs from midnight on day 1 of the base month through the end of the base
                    // date.
                    case PeriodType.MonthToDate:
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = new DateTime(m_BaseDate.Year, m_BaseDate.Month, 1);
                        break;
                    // With a base on day 30 of month 3, the boundary is day 31 of month 3. The
                    // start is day 31 of month 2, which AddMonths clamps to 28 or 29.
                    case PeriodType.Month:
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = m_DateTo.AddMonths(-1);
                        break;
                    // The calendar-month cases measure back from midnight on day 1 of the base
                    // month, so the base month itself is excluded. Last3Months with a base in
                    // month 5 covers months 2, 3 and 4.
                    case PeriodType.LastMonth:
                        m_DateTo = new DateTime(m_BaseDate.Year, m_BaseDate.Month, 1);
                        m_DateFrom = m_DateTo.AddMonths(-1);
                        break;
                    case PeriodType.Last3Months:
                        m_DateTo = new DateTime(m_BaseDate.Year, m_BaseDate.Month, 1);
                        m_DateFrom = m_DateTo.AddMonths(-3);
                        break;
                    case PeriodType.Last6Months:
                        m_DateTo = new DateTime(m_BaseDate.Year, m_BaseDate.Month, 1);
                        m_DateFrom = m_DateTo.AddMonths(-6);
                        break;
                    case PeriodType.Last9Months:
                        m_DateTo = new DateTime(m_BaseDate.Year, m_BaseDate.Month, 1);
                        m_DateFrom = m_DateTo.AddMonths(-9);
                        break;
                    case PeriodType.Last12Months:
                        m_DateTo = new DateTime(m_BaseDate.Year, m_BaseDate.Month, 1);
                        m_DateFrom = m_DateTo.AddMonths(-12);
                        break;
                    // The start is day 1 of the previous month. The boundary is the day after the
                    // base date moved back one month, and AddMonths clamps any day the shorter
                    // month lacks.
                    case PeriodType.LastMonthToDate:
                        m_DateFrom = new DateTime(m_BaseDate.Year, m_BaseDate.Month, 1);
                        m_DateFrom = m_DateFrom.AddMonths(-1);
                        m_DateTo = m_BaseDate.AddDays(1D).AddMonths(-1);
                        break;
                    // Unlike Last3Months, these run back from the day after the base date, not
                    // from day 1 of the base month.
                    case PeriodType.WithinLast3Months:
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = m_DateTo.AddMonths(-3);
                        break;
                    case PeriodType.WithinLast6Months:
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = m_DateTo.AddMonths(-6);
                        break;
                    case PeriodType.WithinLast9Months:
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = m_DateTo.AddMonths(-9);
                        break;

                    // No day is added to the end here, so after the final adjustment the range
                    // stops one second before the same day of the month a month later.
                    case PeriodType.MonthForward:
                        m_DateFrom = m_BaseDate;
                        m_DateTo = m_BaseDate.AddMonths(1);
                        break;
                    case PeriodType.MonthForwardBack:
                        m_DateFrom = m_BaseDate.AddMonths(-1);
                        m_DateTo = m_BaseDate.AddMonths(1);
                        break;
                    case PeriodType.MonthCurrent:
                        m_DateFrom = new DateTime(m_BaseDate.Year, m_BaseDate.Month, 1);
                        m_DateTo = m_DateFrom.AddMonths(1);
                        break;
                    case PeriodType.NextMonth:
                        m_DateFrom = new DateTime(m_BaseDate.Year, m_BaseDate.Month, 1);
                        m_DateFrom = m_DateFrom.AddMonths(1);
                        m_DateTo = m_DateFrom.AddMonths(1);
                        break;

                    // Quarter supplies the current quarter's start; its end is discarded and
                    // replaced by the day after the base date.
                    case PeriodType.QuarterToDate:
                        Quarter(0, out m_DateFrom, out m_DateTo);
                        m_DateTo = m_BaseDate.AddDays(1);
                        break;
                    case PeriodType.ThisQuarter:
                        // Quarter returns the quarter's last day at midnight. Adding a day reaches
                        // the next quarter's first day, which the final step turns into 23:59:59
                        // of the last day.
                        Quarter(0, out m_DateFrom, out m_DateTo);
                        m_DateTo = m_DateTo.AddDays(1);
                        break;
                    // Negative offsets walk back across years: with a base in quarter 1, -1 yields
                    // quarter 4 of the previous year.
                    case PeriodType.Quarter1Back:
                        Quarter(-1, out m_DateFrom, out m_DateTo);
                        m_DateTo = m_DateTo.AddDays(1);
                        break;
                    case PeriodType.Quarter2Back:
                        Quarter(-2, out m_DateFrom, out m_DateTo);
                        m_DateTo = m_DateTo.AddDays(1);
                        break;
                    case PeriodType.Quarter3Back:
                        Quarter(-3, out m_DateFrom, out m_DateTo);
                        m_DateTo = m_DateTo.AddDays(1);
                        break;
                    case PeriodType.Quarter4Back:
                        Quarter(-4, out m_DateFrom, out m_DateTo);
                        m_DateTo = m_DateTo.AddDays(1);
                        break;
                    // The current quarter-to-date shifted back three months at both ends, with
                    // AddMonths clamping days the earlier month lacks.
                    case PeriodType.LastQuarterToDate:
                        Quarter(0, out m_DateFrom, out m_DateTo);
                        m_DateTo = m_BaseDate.AddDays(1);
                        m_DateFrom = m_DateFrom.AddMonths(-3);
                        m_DateTo = m_DateTo.AddMonths(-3);
                        break;
                    // Starts 90 days before the base date and ends with the base date's own day,
                    // so it spans 91 days.
                    case PeriodType.Last90Days:
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = m_BaseDate.AddDays(-90);
                        break;

                    // Months 1 to 6 form the first half and 7 to 12 the second. A base in month 9
                    // gives day 1 of month 7 through the end of month 12.
                    case PeriodType.ThisHalfYear:
                        m_DateFrom = new DateTime(m_BaseDate.Year, m_BaseDate.Month < 7 ? 1 : 7, 1);
                        m_DateTo = m_DateFrom.AddMonths(6);
                        break;
                    case PeriodType.HalfYearToDate:
                        m_DateFrom = new DateTime(m_BaseDate.Year, m_BaseDate.Month < 7 ? 1 : 7, 1);
                        m_DateTo = m_BaseDate.AddDays(1D);
                        break;
                    // Moves the current half's start back six months. A second-half base gives
                    // months 1 to 6 of the same year; a first-half base gives months 7 to 12 of
                    // the previous year.
                    case PeriodType.LastHalfYear:
                        m_DateFrom = new DateTime(m_BaseDate.Year, m_BaseDate.Month < 7 ? 1 : 7, 1);
                        m_DateFrom = m_DateFrom.AddMonths(-6);
                        m_DateTo = m_DateFrom.AddMonths(6);
                        break;
                    case PeriodType.LastHalfYearToDate:
                        m_DateFrom = new DateTime(m_BaseDate.Year, m_BaseDate.Month < 7 ? 1 : 7, 1);
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = m_DateFrom.AddMonths(-6);
                        m_DateTo = m_DateTo.AddMonths(-6);
                        break;

                    case PeriodType.YearToDate:
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = new DateTime(m_BaseDate.Year, 1, 1);
                        break;
                    // Runs from midnight on day 1 of the previous year to the end of its last day.
                    case PeriodType.LastYear:
                        m_DateTo = new DateTime(m_BaseDate.Year, 1, 1);
                        m_DateFrom = m_DateTo.AddYears(-1);
                        break;
                    // The start keeps the base date's time of day and lies exactly one year
                    // earlier, while the end covers the base date.
                    case PeriodType.Year:
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = m_BaseDate.AddYears(-1);
                        break;
                    case PeriodType.YearForward:
                        m_DateFrom = m_BaseDate;
                        // Starts at the base date and ends one year plus a day after it.
                        m_DateTo = m_DateFrom.AddYears(1).AddDays(1);
                        break;
                    // Reaches back one year from the base date and forward to one year and one day
                    // past it, the same end YearForward uses.
                    case PeriodType.YearForwardBack:
                        m_DateFrom = m_BaseDate.AddYears(-1);
                        m_DateTo = m_BaseDate.AddYears(1).AddDays(1);
                        break;
                    // Year-to-date moved back one year at both ends; AddYears turns day 29 of
                    // month 2 into day 28.
                    case PeriodType.LastYearToDate:
                        m_DateTo = m_BaseDate.AddDays(1D);
                        m_DateFrom = new DateTime(m_BaseDate.Year, 1, 1);
                        m_DateTo = m_DateTo.AddYears(-1);
                        m_DateFrom = m_DateFrom.AddYears(-1);
                        break;
                    case PeriodType.ThisYear:
                        m_DateFrom = new DateTime(m_BaseDate.Year, 1, 1);
                        m_DateTo = m_DateFrom.AddYears(1);
                        break;
                    case PeriodType.NextYear:
                        m_DateFrom = new DateTime(m_BaseDate.Year, 1, 1);
                        m_DateFrom = m_DateFrom.AddYears(1);
                        m_DateTo = m_DateFrom.AddYears(1);
                        break;

                    // Reached only by a PeriodType value with no case above, such as a number cast
                    // to the enum. Every named member besides Custom and All is handled above.
                    default:
                        throw new NotImplementedException();
                }
                //To make 'to' exclusive and avoid overlapping.
                m_DateTo = m_DateTo.AddSeconds(-1);
            }
        }

        #endregion Init methods

        #region CountTime methods

        /// <summary>
        /// Updates timings of the TimePeriod in order to keep/preserve time.
        /// </summary>
        public void CountTime()
        {
            // Acts only on a set end below DateTimeValue.InfiniteFuture whose time of day is
            // exactly midnight, as Init(from, to) and InitMonth can leave it. Such an end becomes
            // 23:59:59.997 of that same day, so a date-only end covers the whole day.
            if (m_DateTo != DateTime.MinValue && m_DateTo < DateTimeValue.InfiniteFuture)
            {
                if (m_DateTo.TimeOfDay.TotalMilliseconds == 0)
                {
                    m_DateTo = m_DateTo.AddDays(1).AddMilliseconds(-3);/*work around database problem*/
                }
            }
        }
        #endregion CountTime methods

        #region Contains methods

        /// <summary>
        /// Both bounds are inclusive. An unset DateTo makes the range open-ended; an unset DateFrom
        /// needs no special case, because every date is at least DateTime.MinValue.
        /// </summary>
        public bool Contains(DateTime dt)
        {
            return ((dt >= m_DateFrom) &&
                    (m_DateTo == DateTime.MinValue || dt <= m_DateTo));
        }

        #endregion

        #region Quarter methods

        /// <summary>
        /// Maps months 1 to 12 to quarters 1 to 4; months divisible by 3 close a quarter, and
        /// others round up. Month 5 gives 1 + 1 = 2, month 6 gives 2 + 0 = 2, and month 12 gives 4.
        /// </summary>
        private int CurrentQuarter()
        {
            return m_BaseDate.Month / 3 + (m_BaseDate.Month % 3 == 0 ? 0 : 1);
        }

        /// <summary>
        /// Quarter 3 starts in month 7. The end is the quarter's last day at midnight rather than
        /// the next quarter's start, which is why callers add a day. A quarter outside 1 to 4 makes
        /// the DateTime constructor throw.
        /// </summary>
        private void Quarter(int year, int quarter, out DateTime dtBegin, out DateTime dtEnd)
        {
            int firstMonthOfTheQuarter = (quarter - 1) * 3 + 1;

            dtBegin = new DateTime(year, firstMonthOfTheQuarter, 1);
            dtEnd = dtBegin.AddMonths(3).AddDays(-1);
        }

        /// <summary>
        /// Steps the current quarter by the signed offset one quarter at a time, wrapping between 4
        /// and 1 and moving the year with it, then defers to the year/quarter overload. Zero enters
        /// neither loop and returns the base date's own quarter.
        /// </summary>
        private void Quarter(int quartersFromCurrent, out DateTime dtBegin, out DateTime dtEnd)
        {
            int year = m_BaseDate.Year;
            int iQuarter = CurrentQuarter(); //current quarter number

            if (quartersFromCurrent > 0)
            {
                while (quartersFromCurrent > 0)
                {
                    quartersFromCurrent--;
                    iQuarter++;
                    if (iQuarter > 4)
                    {
                        iQuarter = 1;
                        year++;
                    }
                }
            }
            else if (quartersFromCurrent < 0)
            {
                while (quartersFromCurrent < 0)
                {
                    quartersFromCurrent++;
                    iQuarter--;
                    if (iQuarter < 1)
                    {
                        iQuarter = 4;
                        year--;
                    }
                }
            }

            Quarter(year, iQuarter, out dtBegin, out dtEnd);
        }

        #endregion Quarter methods

        #region object overriden functions

        /// <summary>
        /// The doubled braces print literal braces around the text, and all three dates are shown
        /// without time of day.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                   "{{'{0}'({1}) of '{2:yyyyMMdd}': from='{3:yyyyMMdd}' to='{4:yyyyMMdd}'}}"
                    , m_Type, m_Type.ToEnumElement().DisplayName
                    , m_BaseDate
		            , m_DateFrom, m_DateTo
                    );
        }


        #endregion

        #region StringMonth methods
        // compute month and year from string + (mask for it)
        public void InitMonth(string strMonth, string strMask)
        {
            // ParseExact with the invariant culture throws FormatException when strMonth does not
            // match strMask. Only the parsed year and month are kept.
            DateTime monthDatePlus30 = DateTime.ParseExact(strMonth, strMask, CultureInfo.InvariantCulture);
            DateTime refmonthDate = new DateTime(monthDatePlus30.Year, monthDatePlus30.Month, 1);
            // Day 1 plus one month minus one day is the month's last day at midnight. Init stores
            // it as given, so this end sits at midnight rather than 23:59:59; month 2 of a leap
            // year gives days 1 to 29.
            DateTime refmonthDatePlus1Month = refmonthDate.AddMonths(1).AddDays(-1);
            this.Init(refmonthDate, refmonthDatePlus1Month);
        }

        // compute month and year from integers
        public void InitMonth(int month, int year)
        {
            // The DateTime constructor throws ArgumentOutOfRangeException for a month outside 1 to
            // 12. Otherwise the range and the Custom type match the string overload.
            DateTime monthDatePlus30 = new DateTime(year, month, 1);
            DateTime refmonthDate = new DateTime(monthDatePlus30.Year, monthDatePlus30.Month, 1);
            DateTime refmonthDatePlus1Month = refmonthDate.AddMonths(1).AddDays(-1);
            this.Init(refmonthDate, refmonthDatePlus1Month);
        }

        #endregion StringMonth methods

        #region Common time constants for Model and Maintenance

        /// <summary>
        /// Each helper below builds a temporary period on asOfDate and reads one bound. This one
        /// returns the Sunday of the week before asOfDate's week, keeping asOfDate's time of day.
        /// </summary>
        public static DateTime BeginOfLastWeek(DateTime asOfDate)
        {
            TimePeriod tp = new TimePeriod(asOfDate);
            tp.Init(PeriodType.LastWeek);
            return tp.DateFrom;
        }
        /// <summary>
        /// Returns LastWeekToDay's end, one second before the moment one day after asOfDate less a
        /// week. With bUseTime, CountTime runs on that end first.
        /// </summary>
        public static DateTime LastWeekToday(DateTime asOfDate, bool bUseTime = true)
        {
            TimePeriod tp = new TimePeriod(asOfDate);
            tp.Init(PeriodType.LastWeekToDay);
            if(bUseTime)tp.CountTime();
            return tp.DateTo;
        }
        /// <summary>
        /// Offsets last week's Sunday by the DayOfWeek number, Sunday 0 through Saturday 6; Tuesday
        /// gives that Sunday plus 2 days.
        /// </summary>
        public static DateTime LastWeekDayOfWeek(DateTime asOfDate, DayOfWeek dayOfWeek)
        {
            TimePeriod tp = new TimePeriod(asOfDate);
            tp.Init(PeriodType.LastWeek);
            return tp.DateFrom.AddDays((double)dayOfWeek);
        }
        /// <summary>
        /// Returns last week's end, one second before the Sunday that starts asOfDate's week,
        /// passed through CountTime when bUseTime is true.
        /// </summary>
        public static DateTime EndOfLastWeek(DateTime asOfDate,bool bUseTime = true)
        {
            TimePeriod tp = new TimePeriod(asOfDate);
            tp.Init(PeriodType.LastWeek);
            if(bUseTime)tp.CountTime();
            return tp.DateTo;
        }
        /// <summary>
        /// WeekToDay's start is the Sunday of asOfDate's own week, the same start ThisWeek
        /// computes.
        /// </summary>
        public static DateTime BeginOfThisWeek(DateTime asOfDate)
        {
            TimePeriod tp = new TimePeriod(asOfDate);
            tp.Init(PeriodType.WeekToDay);
            return tp.DateFrom;
        }
        public static DateTime ThisWeekDayOfWeek(DateTime asOfDate, DayOfWeek dayOfWeek)
        {
            TimePeriod tp = new TimePeriod(asOfDate);
            tp.Init(PeriodType.WeekToDay);
            return tp.DateFrom.AddDays((double)dayOfWeek);
        }
        /// <summary>
        /// ThisWeek is used rather than WeekToDay because its end reaches the end of the week, not
        /// the end of asOfDate's day.
        /// </summary>
        public static DateTime EndOfThisWeek(DateTime asOfDate,bool bUseTime = true)
        {
            TimePeriod tp = new TimePeriod(asOfDate);
            tp.Init(PeriodType.ThisWeek);
            if(bUseTime)tp.CountTime();
            return tp.DateTo;
        }

        /// <summary>
        /// Adding a week to this week's Sunday gives the same start NextWeek computes.
        /// </summary>
        public static DateTime BeginOfNextWeek(DateTime asOfDate)
        {
            return BeginOfThisWeek(asOfDate).AddDays(7);
        }
        /// <summary>
        /// The chosen weekday of asOfDate's week, moved one week later.
        /// </summary>
        public static DateTime NextWeekDayOfWeek(DateTime asOfDate, DayOfWeek dayOfWeek)
        {
            return ThisWeekDayOfWeek(asOfDate, dayOfWeek).AddDays(7);
        }

        #endregion Common time constants for Model and Maintenance

    }

    /// <summary>
    /// Adds no fields or range logic; it reuses each TimePeriod constructor and re-implements
    /// ICloneable so copies keep the DatePeriod type.
    /// </summary>
    public class DatePeriod:TimePeriod, ICloneable
    #region Constructors
        {

        public DatePeriod()
        {
        }

        public DatePeriod(DateTime baseDate)
            :base(baseDate)
        {
        }

        public DatePeriod(DatePeriod tpSource)
            :base(tpSource)
        {
        }

        internal DatePeriod(DateTime baseDate, PeriodType pt, DateTime dateFrom, DateTime dateTo)
            :base(baseDate, pt, dateFrom, dateTo)
        {
        }

        #endregion Constructors
        #region ICloneable Members
        /// <summary>
        /// Because DatePeriod re-implements ICloneable, any call through ICloneable on a DatePeriod
        /// lands here, including the one inside TimePeriod.Clone.
        /// </summary>
        object ICloneable.Clone()
        {
            return new DatePeriod(this);
        }
        /// <summary>
        /// Hides TimePeriod.Clone for callers holding a DatePeriod reference; both return a
        /// DatePeriod copy, and only the declared return type differs.
        /// </summary>
        public new DatePeriod Clone()
        {
            return (DatePeriod)((ICloneable)this).Clone();
        }
        #endregion

    }
}
