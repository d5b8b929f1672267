/*
 * Models a date range whose ends may each be unset, and formats it as text or tests dates against
 * it. An end equal to default(DateTime) counts as unset. ToString and ToStringShort choose their
 * wording by which ends are set and by PresentationMode. Contains treats an unset end as open.
 * CopyFrom copies both dates and the formatting settings, and Clone builds on it. TimeInterval
 * derives a range from a start and a length, and DateRange only retypes Clone.
 */
using System;
using EVRIVIK.Common;

namespace EVRIVIK.Business
{
public class TimeRange
{
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }

    public bool IsValid
    {
        // Valid means both ends are set; a half-open range counts as invalid here, though the
        // formatting methods and Contains still handle it.
        get { return IsFromValid && IsToValid; }
    }

    public bool IsFromValid
    {
        get { return DateFrom != default(DateTime); }
    }

    public bool IsToValid
    {
        get { return DateTo != default(DateTime); }
    }

    public TimeSpan TimeSpan
    {
        // This is negative when DateTo precedes DateFrom, and an unset end counts as tick zero.
        get { return new TimeSpan(DateTo.Ticks - DateFrom.Ticks); }
    }

    public string DateMask = "MM/dd/yyyy";
    public string DateMaskShort = "MM/dd/yy";

    public enum PresentationModeOption
    {
        Simple,
        Elaborate
    }
    /// <summary>
    /// Simple gives plain text such as "from - to", while Elaborate wraps the values in braces and
    /// single quotes.
    /// </summary>
    public PresentationModeOption PresentationMode = PresentationModeOption.Simple;

    public override string ToString()
    {
        if (!IsValid)
        {
            // The doubled braces in the Elaborate formats print as literal braces.
            if (IsToValid)
                return string.Format(PresentationMode == PresentationModeOption.Simple ? "To {0}" : "{{Until '{0}'}}", DateTo.ToString(DateMask));
            else if (IsFromValid)
                return string.Format(PresentationMode == PresentationModeOption.Simple ? "From {0}" : "{{From '{0}'}}", DateFrom.ToString(DateMask));
            else
                return "Invalid or not specified";
        }

        return string.Format(PresentationMode == PresentationModeOption.Simple ? "{0} - {1}" : "{{From '{0}' to '{1}'}}", DateFrom.ToString(DateMask), DateTo.ToString(DateMask));
    }

    public string ToStringShort()
    {
        if (!IsValid)
        {
            // This wording with only DateTo set ignores PresentationMode, unlike ToString.
            if (IsToValid)
                return string.Format("Until {0}", DateTo.ToString(DateMaskShort));
            else if (IsFromValid)
                return string.Format(PresentationMode == PresentationModeOption.Simple ? "From {0}" : "{{From '{0}'}}", DateFrom.ToString(DateMaskShort));
            else if (DateTo.IsNullValue() && DateFrom.IsNullValue())
                return "Not specified";
            else
                return "Invalid or not specified";
        }

        return string.Format(PresentationMode == PresentationModeOption.Simple ? "{0} - {1}" : "{{From '{0}' to '{1}'}}", DateFrom.ToString(DateMaskShort), DateTo.ToString(DateMaskShort));
    }

    /// <summary>
    /// Both bounds are inclusive, and an unset end leaves that side open, so a range with neither
    /// end set contains every date.
    /// </summary>
    public bool Contains(DateTime dt)
    {
        if(IsFromValid)
        {
            if (dt < DateFrom)
                return false;
        }

        if (IsToValid)
        {
            if (dt > DateTo)
                return false;
        }

        return true;
    }

    public void CopyFrom(TimeRange tr)
    {
        // Formatting settings are copied along with the dates, so a clone prints the same way as
        // its source.
        DateMask                = tr.DateMask;
        DateMaskShort           = tr.DateMaskShort;
        PresentationMode        = tr.PresentationMode;
        DateFrom                = tr.DateFrom;
        DateTo                  = tr.DateTo;
    }

    public TimeRange Clone()
    {
        TimeRange tr = new TimeRange();
        tr.CopyFrom(this);
        return tr;
    }
}

/// <summary>
/// A time span from a start: its TimeRange runs from Start to Start + Length.
/// </summary>
public class TimeInterval
{
    public DateTime Start { get; set; }
    public TimeSpan Length { get; set; }

    public TimeRange TimeRange
    {
        // A new range is built on each read and uses the default masks and Simple mode.
        get { return new TimeRange { DateFrom = Start, DateTo = Start + Length }; }
    }
}

public class DateRange : TimeRange
{
    /// <summary>
    /// Because `new` hides the base Clone, a DateRange comes back only through a DateRange-typed
    /// reference.
    /// </summary>
    public new DateRange Clone()
    {
        DateRange tr = new DateRange();
        tr.CopyFrom(this);
        return tr;
    }
}

}
