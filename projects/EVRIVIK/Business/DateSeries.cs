/*
 * Computes the date range of one period in a configurable series of periods, and ranges shifted
 * back by whole periods. Callers set SeriesType, Units and, where the type needs them, StartDate,
 * CalendarWeekStart, DayOfCalendarMonthBegin or CalendarYearBegin, then call ComputeRangeUntil for
 * the period ending on a given day or NPeriodsBack for an earlier period. Both methods read the
 * same instance state, so one instance describes one series at a time. Ranges are first built with
 * an exclusive end, which is then pulled back by one millisecond or one day to give an inclusive
 * end.
 */
using System;
using System.Collections.Generic;
using EVRIVIK.DataAccess;
using static EVRIVIK.Reflection.EnumElement;

namespace EVRIVIK.Business
{
    /// <summary>
    /// Helper class to compute series of periods based on the end date of a series up till now
    /// THIS CLASS IS NOT DESIGNED TO WORK WITH MORE THAN ONE SERIES AT ONCE
    /// </summary>
    public class DateSeries
    {
        /// <summary>
        /// List of pre-defined comparison types
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// Infinite and FromStartDate ignore Units. Rolling types count back from the end date,
            /// Periodic types align to StartDate, and Calendar types align to the configured week,
            /// month or year start.
            /// </summary>
            [DisplayName("Unlimited")]
            Infinite = 0,
            [DisplayName("Starting from the selected date")]
            FromStartDate,
            [DisplayName("N days back")]
            RollingDays,
            [DisplayName("N weeks back")]
            RollingWeeks,
            [DisplayName("N months back")]
            RollingMonths,
            [DisplayName("N years back")]
            RollingYears,
            [DisplayName("Every N days starting from selected date")]
            PeriodicDays,
            [DisplayName("Every N weeks starting from selected date")]
            PeriodicWeeks,
            [DisplayName("Every N months starting from selected date")]
            PeriodicMonths,
            [DisplayName("Every N years starting from selected date")]
            PeriodicYears,
            [DisplayName("Within N weeks; based on selected first day of week")]
            CalendarWeeks,
            [DisplayName("Within N months; based on selected first day of month")]
            CalendarMonths,
            [DisplayName("Within N quarters")]
            CalendarQuarters,
            [DisplayName("Within N years; based on selected first day of year")]
            CalendarYears,
        }
        /// <summary>
        /// Computes the date range of the series period that ends at the given date
        /// </summary>
        /// <param name="dateUntil">Actual profile date in question</param>
        public TimeRange ComputeRangeUntil(DateTime dateUntil, bool useTime = true)
        {
            //add one day so the series can include today
            dateUntil = dateUntil.Date.AddDays(1);

            // MinValue is kept as the start for Infinite and for any value the switch does not
            // handle, which leaves the range open at its start.
            DateTime dateFrom = DateTime.MinValue;
            switch (SeriesType)
            {
                case Type.Infinite:
                    dateFrom = DateTime.MinValue;
                    break;
                case Type.FromStartDate:
                    // StartDate is an auto-property whose default is DateTime.MinValue, so that
                    // value is treated as "not set" here and in the periodic cases.
                    if (StartDate == DateTime.MinValue)
                        throw new InvalidOperationException("Need to have the starting date");
                    dateFrom = StartDate;
                    break;
                case Type.RollingDays:
                    // Rolling types subtract Units lengths from the exclusive end. For example,
                    // Units 3 and date 10 March give an exclusive end of 11 March and a start of 8
                    // March, so the range covers three days.
                    dateFrom = dateUntil.AddDays(-1 * m_Units);
                    break;
                case Type.RollingWeeks:
                    dateFrom = dateUntil.AddDays(-7 * m_Units);
                    break;
                case Type.RollingMonths:
                    dateFrom = dateUntil.AddMonths(-1 * m_Units);
                    break;
                case Type.RollingYears:
                    dateFrom = dateUntil.AddYears(-1 * m_Units);
                    break;
                case Type.PeriodicDays:
                    // With one-day periods every day is its own period, so StartDate is not
                    // needed.
                    if (m_Units == 1)
                    {
                        dateFrom = dateUntil.AddDays(-1);
                    }
                    else
                    {
                        if (StartDate == DateTime.MinValue)
                            throw new InvalidOperationException("For periodic day series, need to have the starting date");
                        // Days elapsed since StartDate, taken modulo Units, give how far into the
                        // current period the exclusive end lies, and a remainder of 0 means a full
                        // period ends on the date. Example: StartDate 1st, Units 5, date 12th
                        // gives end 13th and 12 % 5 = 2, so the start is the 11th, matching the
                        // periods 1–5, 6–10 and 11–15.
                        TimeSpan sp = dateUntil - StartDate;
                        int nDays = sp.Days % m_Units;
                        if (nDays == 0) nDays = m_Units;
                        dateFrom = dateUntil.AddDays(-1 * nDays);
                    }
                    break;
                case Type.PeriodicWeeks:
                    if (StartDate == DateTime.MinValue)
                        throw new InvalidOperationException("For periodic day series, need to have the starting date");
                    // Same rule as the day case, with a period length of Units*7 days.
                    TimeSpan ts = dateUntil - StartDate;
                    int nNumberOfDays = ts.Days % (m_Units * 7);
                    if (nNumberOfDays == 0) nNumberOfDays = m_Units * 7;
                    dateFrom = dateUntil.AddDays(-1 * nNumberOfDays);
                    break;
                case Type.PeriodicMonths:
                    if (StartDate == DateTime.MinValue)
                        throw new InvalidOperationException("For periodic day series, need to have the starting date");
                    dateFrom = StartDate;
                    // Steps forward from StartDate in blocks of Units months until reaching or
                    // passing the exclusive end, then takes the block before it. Example:
                    // StartDate 15 Jan, Units 2, date 20 Apr gives 15 Mar < 21 Apr and 15 May >=
                    // 21 Apr, so the start is 15 Mar. Each step is computed from StartDate rather
                    // than accumulated, so month-end clamping does not drift.
                    int nMonthSteps = 0;
                    do { dateFrom = StartDate.AddMonths(++nMonthSteps * m_Units); }
                    while (dateFrom < dateUntil);
                    dateFrom = StartDate.AddMonths((nMonthSteps - 1) * m_Units);
                    break;
                case Type.PeriodicYears:
                    if (StartDate == DateTime.MinValue)
                        throw new InvalidOperationException("For periodic day series, need to have the starting date");
                    dateFrom = StartDate;
                    // Same stepping as the month case, using blocks of Units years.
                    int nYearSteps = 0;
                    do { dateFrom = StartDate.AddYears(++nYearSteps * m_Units); }
                    while (dateFrom < dateUntil);
                    dateFrom = StartDate.AddYears((nYearSteps - 1) * m_Units);
                    break;
                case Type.CalendarWeeks:
                    // Units is ignored by the calendar types here. If the computed week start is
                    // not before the exclusive end, the start moves back one week so that it
                    // precedes the end.
                    dateFrom = TimePeriod.ThisWeekDayOfWeek(dateUntil, m_CalendarWeekStart);
                    if (dateFrom >= dateUntil) dateFrom = dateFrom.AddDays(-7);
                    break;
                case Type.CalendarMonths:
                    // Year and month come from the exclusive end, but move back when that end
                    // falls on the first of a year or month, so the month of the requested date
                    // itself is used. For date 31 Dec, the end is 1 Jan, the year drops by one,
                    // and the month goes 1 → 0 → 12.
                    int year = dateUntil.Year;
                    if (dateUntil.DayOfYear == 1)
                        year--;
                    int month = dateUntil.Month;
                    if (dateUntil.Day == 1)
                        month--;
                    if (month == 0)
                        month = 12;
                    // DayOfCalendarMonthBegin must exist in that month, or the DateTime
                    // constructor throws. If the begin day is not before the exclusive end, the
                    // previous month is used: begin day 15 and date 10 Mar give 15 Feb.
                    dateFrom = new DateTime(year, month, m_DayOfCalendarMonthBegin);
                    if (dateFrom >= dateUntil) dateFrom = dateFrom.AddMonths(-1);
                    break;
                case Type.CalendarQuarters:
                    // The quarter start is the DateFrom of a TimePeriod built on the exclusive end
                    // and initialised as QuarterToDate.
                    TimePeriod dp = new TimePeriod(dateUntil);
                    dp.Init(TimePeriod.PeriodType.QuarterToDate);
                    dateFrom = dp.DateFrom;
                    break;
                case Type.CalendarYears:
                    int year2 = dateUntil.Year;
                    if (dateUntil.DayOfYear == 1)
                        year2--;
                    // Only the month and day of CalendarYearBegin are used, and 29 Feb fails the
                    // constructor in non-leap years. Example: begin 1 Apr and date 10 Feb 2020
                    // give 1 Apr 2020, which is not before 11 Feb 2020, so the start becomes 1 Apr
                    // 2019.
                    dateFrom = new DateTime(year2, m_CalendarYearBegin.Month, m_CalendarYearBegin.Day);
                    if (dateFrom >= dateUntil) dateFrom = dateFrom.AddYears(-1);
                    break;
                default:
                    break;
            }

            // With useTime the end is 23:59:59.999 on the requested date; without it, the end is
            // midnight of the requested date.
            return new TimeRange() {DateFrom = dateFrom, DateTo = useTime ? dateUntil.AddMilliseconds(-1) : dateUntil.AddDays(-1)};
        }

        /// <summary>
        /// Returns the time range for the first set time range, that starts exactly N series before the supplied one and has the same length
        /// </summary>
        public TimeRange NPeriodsBack()
        {
            // The shorter overloads fill in StartDate as the start and Units as the count n.
            return NPeriodsBack(this.Units);
        }

        public TimeRange NPeriodsBack(int n)
        {
            return NPeriodsBack(this.StartDate, n);
        }
        
        public TimeRange NPeriodsBack(DateTime dateFrom)
        {
            return NPeriodsBack(dateFrom, this.Units);
        }

        public TimeRange NPeriodsBack(DateTime dateFrom, int n)
        {
            return NPeriodsBack(new TimeRange() { DateFrom = dateFrom }, n);
        }

        public TimeRange NPeriodsBack(TimeRange period)
        {
            return NPeriodsBack(period, this.Units);
        }

        /// <summary>
        /// Moves period.DateFrom back by n*Units units and makes the result one series length
        /// (Units units) long; CalendarQuarters counts 3 months per unit. Only DateFrom and the
        /// time of day of DateTo are read from period. Example: RollingWeeks, Units 2, n 1 and
        /// DateFrom 15 Mar give 1 Mar with an exclusive end of 15 Mar, so the result is 1–14 Mar.
        /// </summary>
        public TimeRange NPeriodsBack(TimeRange period, int n)
        {
            // A nonzero time of day on DateTo marks the range as time-based, which decides the
            // form of the end below.
            bool isTimeComponentAlsoUsed = period.DateTo.TimeOfDay.TotalMilliseconds > 0;
            DateTime from = period.DateFrom;
            DateTime to = period.DateTo;

            switch (m_SeriesType)
            {
                case Type.RollingDays:
                case Type.PeriodicDays:
                    from = period.DateFrom.AddDays(-1 * m_Units * n);
                    to = from.AddDays(m_Units);
                    break;
                case Type.RollingWeeks:
                case Type.PeriodicWeeks:
                case Type.CalendarWeeks:
                    from = period.DateFrom.AddDays(-7 * m_Units * n);
                    to = from.AddDays(m_Units*7);
                    break;
                case Type.RollingMonths:
                case Type.PeriodicMonths:
                case Type.CalendarMonths:
                    from = period.DateFrom.AddMonths(-1 * m_Units * n);
                    to = from.AddMonths(m_Units);
                    break;
                case Type.CalendarQuarters:
                    from = period.DateFrom.AddMonths(-3 * m_Units * n);
                    to = from.AddMonths(m_Units * 3);
                    break;
                case Type.RollingYears:
                case Type.PeriodicYears:
                case Type.CalendarYears:
                    from = period.DateFrom.AddYears(-1 * m_Units * n);
                    to = from.AddYears(m_Units);
                    break;
                default:
                    // Infinite and FromStartDate have no period length, so they cannot be shifted.
                    throw new InvalidOperationException("This method can work only with periodic date series");
            }
            //end date is minus one day (or minus 1 milisecond if including time comp)
            to = to.AddDays(-1);
            // Time-based ranges end one millisecond before the exclusive end rather than one day
            // before it, so the example ends at 14 Mar 23:59:59.999 instead of 14 Mar 00:00.
            if (isTimeComponentAlsoUsed)
                to = to.AddDays(1).AddMilliseconds(-1);

            return new TimeRange() { DateFrom = from, DateTo = to };
        }

        public Type SeriesType
        {
            get { return m_SeriesType; }
            set { m_SeriesType = value; }
        }
        private Type m_SeriesType = Type.Infinite;

        public DateTime StartDate
        {
            get; set;
        }


        public DayOfWeek CalendarWeekStart
        {
            get { return m_CalendarWeekStart; }
            set { m_CalendarWeekStart = value; }
        }
        /// <summary>
        /// First day of the week used by CalendarWeeks; Sunday by default.
        /// </summary>
        private DayOfWeek m_CalendarWeekStart = System.DayOfWeek.Sunday;

        public int DayOfCalendarMonthBegin
        {
            get { return m_DayOfCalendarMonthBegin; }
            set { m_DayOfCalendarMonthBegin = value; }
        }
        /// <summary>
        /// Day of the month on which CalendarMonths periods begin; 1 by default.
        /// </summary>
        private int m_DayOfCalendarMonthBegin=1;

        public DateTime CalendarYearBegin
        {
            get { return m_CalendarYearBegin; }
            set { m_CalendarYearBegin = value; }
        }
        /// <summary>
        /// Only the month and day are read; the year 1900 plays no part.
        /// </summary>
        private DateTime m_CalendarYearBegin = new DateTime(1900, 1, 1);

        public int Units
        {
            get { return m_Units; }
            set { m_Units = value; }
        }
        /// <summary>
        /// Number of days, weeks, months, quarters or years in one period; 1 by default.
        /// </summary>
        private int m_Units=1;
    }
}
