/*
 * Turns the time fields chosen on a form into a concrete time range on a given date.
 * ValidateTimeRange picks a ComputingAlgorithm from which of From, To/Now and Duration/Around are
 * filled, then either stores it in ComputingAlgorithmValue or returns the error text. GetTimeRange
 * applies that algorithm to a date and a current time, sets IsUndefined, and returns the range
 * with its end one millisecond early. ToString describes the same choice in words.
 * ValidateTimeRange, or a direct set of ComputingAlgorithmValue, must come before GetTimeRange,
 * because until then the value is Undefined and the range comes back with default dates.
 */
using System;
using EVRIVIK.DataAccess;
using static EVRIVIK.Reflection.EnumElement;

namespace EVRIVIK.Business
{
    /// <summary>
    /// Class used to define a time range
    /// by element selected on UI
    /// and to compute the date range
    /// </summary>
    public class TimeRangeDefinition
    {
        /// <summary>
        /// ComputeAlgorithm throws ApplicationExceptions carrying these texts, and
        /// ValidateTimeRange hands them back to the caller.
        /// </summary>
        private const string TIME_AMBIGUOUS = "Ambiguous in combination of times 'From-Duaration-To'.";

        private const string TIME_UNDEFINED_DURATION = "Undefined 'Duration' value.";
        private const string TIME_UNDEFINED_FROM = "Undefined 'From' value.";
        private const string TIME_UNDEFINED_FROM_TO = "Undefined 'From' and 'To' value.";
        private const string TIME_UNDEFINED_FROM_DURATION = "Undefined 'From' and 'Duration' value.";
        private const string TIME_UNDEFINED_FROM_AROUND = "Undefined 'From' and 'Around' value.";
        private const string TIME_UNDEFINED_AROUND = "Undefined 'Around' value.";
        
        /// <summary>
        /// Enum defines possible time combination as selected on UI
        /// </summary>
        [DefaultValue(ComputingAlgorithm.Undefined)]
        public enum ComputingAlgorithm
        {
            /// <summary>
            /// Undefined is value 0 and so the default, which means a new instance has no algorithm
            /// until one is assigned.
            /// </summary>
            Undefined,
            BasedOnFromTo,
            BasedOnFromNow,
            BasedOnFromDurationValue,
            BasedOnFromDurationNow,
            BasedOnFromDurationTo,
            BasedOnFromAroundValue,
            BasedOnDurationValueTo,
            BasedOnDurationValueNow
        }
        /// <summary>
        /// Written by ValidateTimeRange on success and read by GetTimeRange and ToString.
        /// </summary>
        public ComputingAlgorithm ComputingAlgorithmValue { get; set; }

        /// <summary>
        /// Enum defines possible duration modifiers
        /// as selected on UI
        /// </summary>
        [DefaultValue(DurationType.Undefined)]
        public enum DurationType
        {
            Undefined = -1,
            [DisplayName("Duration")]
            Duration = 0,
            [DisplayName("Around")]
            Around = 1
        }

        /// <summary>
        /// Value of the duration
        /// as selected on UI
        /// </summary>
        public DurationType DurationTypeValue { get; set; }

        /// <summary>
        /// Value of the around or duration field
        /// </summary>
        public int DurationAroundValue { get; set; }

        /// <summary>
        /// Was the input field From filled with value?
        /// </summary>
        public bool IsFromUsed { get; set; }

        /// <summary>
        /// Was the input field TO filled with value?
        /// </summary>
        public bool IsNowUsed { get; set; }

        /// <summary>
        /// Hours for 'From'
        /// </summary>
        public int HrsFrom { get; set; }

        /// <summary>
        /// Minutes for 'From'
        /// </summary>
        public int MinFrom { get; set; }

        /// <summary>
        /// Hours for 'To'
        /// </summary>
        public int HrsTo { get; set; }

        /// <summary>
        /// Minutes for 'To'
        /// </summary>
        public int MinTo { get; set; }

        /// <summary>
        /// Starts true and is recomputed by each GetTimeRange call from whether the produced dates
        /// are default values.
        /// </summary>
        private bool m_bIsUndefined = true;
        /// <summary>
        /// Is the time range not defined?
        /// </summary>
        public bool IsUndefined
        {
            get { return m_bIsUndefined; }
            set { m_bIsUndefined = value; }
        }

        /// <summary>
        /// Maps the combination of DurationTypeValue, IsFromUsed, IsNowUsed and DurationAroundValue
        /// to one algorithm, or throws ApplicationException when the combination cannot give a
        /// range. A DurationType value not listed in the switch yields Undefined without an error.
        /// </summary>
        private ComputingAlgorithm ComputeAlgorithm()
        {
            ComputingAlgorithm eAlgorithm = ComputingAlgorithm.Undefined;

            switch (DurationTypeValue)
            {
                case DurationType.Around:
                    // Around needs both From and a positive value, and the range is then centred
                    // on From.
                    if (IsFromUsed)
                    {
                        if (DurationAroundValue > 0)
                        {
                            eAlgorithm = ComputingAlgorithm.BasedOnFromAroundValue;
                        }
                        else
                        {
                            throw new ApplicationException(TIME_UNDEFINED_AROUND);
                        }
                    }
                    else
                    {
                        throw new ApplicationException(TIME_UNDEFINED_FROM);
                    }
                    break;

                case DurationType.Duration:
                    // Duration with From: a positive value plus IsNowUsed gives a fixed-length
                    // range starting at From, while a positive value without IsNowUsed must agree
                    // with To.
                    if (IsFromUsed)
                    {
                        if (DurationAroundValue > 0)
                        {
                            if (IsNowUsed)
                            {
                                eAlgorithm = ComputingAlgorithm.BasedOnFromDurationValue;
                            }
                            else
                            {
                                // Compares minutes since midnight. From 8:30 with duration 90
                                // gives 510 + 90 = 600, which equals To 10:00, so the input is
                                // accepted; any mismatch is rejected as ambiguous.
                                if (((HrsFrom * 60) + MinFrom + DurationAroundValue) == ((HrsTo * 60) + MinTo))
                                {
                                    eAlgorithm = ComputingAlgorithm.BasedOnFromDurationTo;
                                }
                                else
                                {
                                    throw new ApplicationException(TIME_AMBIGUOUS);
                                }
                            }
                        }
                        else
                        {
                            // With no positive duration, the range ends at Now or at To, depending
                            // on IsNowUsed.
                            if (IsNowUsed)
                            {
                                eAlgorithm = ComputingAlgorithm.BasedOnFromDurationNow;
                            }
                            else
                            {
                                eAlgorithm = ComputingAlgorithm.BasedOnFromDurationTo;
                            }
                        }
                    }
                    else
                    {
                        // Without From, a positive duration counts back from Now or from To.
                        if (DurationAroundValue > 0)
                        {
                            if (IsNowUsed)
                            {
                                eAlgorithm = ComputingAlgorithm.BasedOnDurationValueNow;
                            }
                            else
                            {
                                eAlgorithm = ComputingAlgorithm.BasedOnDurationValueTo;
                            }
                        }
                        else
                        {
                            // With neither From nor a positive duration, IsNowUsed being true
                            // leaves the result Undefined without an error; an exception is thrown
                            // only when it is false.
                            if (!IsNowUsed)
                            {
                                throw new ApplicationException(TIME_UNDEFINED_DURATION);
                            }
                        }
                    }
                    break;

                case DurationType.Undefined:
                    // With no duration type, From is required and IsNowUsed chooses Now over To as
                    // the end.
                    if (IsFromUsed)
                    {
                        if (IsNowUsed)
                        {
                            eAlgorithm = ComputingAlgorithm.BasedOnFromNow;
                        }
                        else
                        {
                            eAlgorithm = ComputingAlgorithm.BasedOnFromTo;
                        }
                    }
                    else
                    {
                        throw new ApplicationException(TIME_UNDEFINED_FROM_TO);
                    }
                    break;
            }
            
            return eAlgorithm;
        }

        /// <summary>
        /// Validates state of time variables
        /// </summary>
        /// <param name="validationError">Text of validation error in case of error</param>
        /// <returns>TRUE - validation success, FALSE otherwise</returns>
        public bool ValidateTimeRange(ref string validationError)
        {
            // ComputingAlgorithmValue is assigned only when ComputeAlgorithm returns, so on
            // failure it keeps its previous value and only validationError changes. Only
            // ApplicationException is caught, and other exceptions propagate.
            try
            {
                ComputingAlgorithmValue = ComputeAlgorithm();
                return true;
            }
            catch (ApplicationException exc)
            {
                validationError = exc.Message;
                return false;
            }
        }

        /// <summary>
        /// Converts definition into time range
        /// </summary>
        /// <returns>Date range</returns>
        public TimeRange GetTimeRange()
        {
            // Uses today's date, and the current clock time for the Now-based algorithms.
            TimeRange timeRange = GetTimeRange(DateTime.Today, DateTime.Now);
            return timeRange;
        }

        /// <summary>
        /// Converts definition into time range
        /// </summary>
        /// <returns>Date range</returns>
        public TimeRange GetTimeRange(DateTime selectedDate)
        {
            // selectedDate supplies the day, while the current clock time still supplies Now.
            TimeRange timeRange = GetTimeRange(selectedDate, DateTime.Now);
            return timeRange;
        }

        /// <summary>
        /// Converts definition into time range
        /// </summary>
        /// <returns>Date range</returns>
        public TimeRange GetTimeRange(DateTime selectedDate, DateTime selectedTime)
        {
            // Hours and minutes are added to selectedDate as it stands, so any time of day already
            // on it shifts every From and To. selectedTime is used only by the Now-based
            // algorithms.
            TimeRange timeRange = new TimeRange();

            switch (ComputingAlgorithmValue)
            {
                case ComputingAlgorithm.Undefined:
                    // Undefined gives default DateTime values, which the checks below recognise as
                    // an undefined range.
                    timeRange.DateFrom = new DateTime();
                    timeRange.DateTo = new DateTime();
                    break;

                case ComputingAlgorithm.BasedOnFromTo:
                    timeRange.DateFrom = selectedDate.AddHours(HrsFrom).AddMinutes(MinFrom);
                    // BasedOnFromTo ends at the entered To time on selectedDate.
                    timeRange.DateTo = selectedDate.AddHours(HrsTo).AddMinutes(MinTo);
                    break;

                case ComputingAlgorithm.BasedOnFromNow:
                    timeRange.DateFrom = selectedDate.AddHours(HrsFrom).AddMinutes(MinFrom);
                    timeRange.DateTo = selectedTime;
                    break;

                case ComputingAlgorithm.BasedOnFromDurationValue:
                    timeRange.DateFrom = selectedDate.AddHours(HrsFrom).AddMinutes(MinFrom);
                    // From 9:00 with duration 45 gives 9:00 to 9:45, before the millisecond
                    // adjustment.
                    timeRange.DateTo = timeRange.DateFrom.AddMinutes(DurationAroundValue);
                    break;

                case ComputingAlgorithm.BasedOnFromDurationNow:
                    timeRange.DateFrom = selectedDate.AddHours(HrsFrom).AddMinutes(MinFrom);
                    // DurationAroundValue is not used here; the range runs from From to the given
                    // current time.
                    timeRange.DateTo = selectedTime;
                    break;

                case ComputingAlgorithm.BasedOnFromDurationTo:
                    timeRange.DateFrom = selectedDate.AddHours(HrsFrom).AddMinutes(MinFrom);
                    // To is used directly because ComputeAlgorithm accepts this algorithm only
                    // when To equals From plus the duration, or when the duration is not positive.
                    timeRange.DateTo = selectedDate.AddHours(HrsTo).AddMinutes(MinTo);
                    break;

                case ComputingAlgorithm.BasedOnFromAroundValue:
                    // Spans DurationAroundValue minutes on each side of From: From 12:00 with 15
                    // gives 11:45 to 12:15.
                    timeRange.DateFrom = selectedDate.AddHours(HrsFrom).AddMinutes(MinFrom - DurationAroundValue);
                    timeRange.DateTo = timeRange.DateFrom.AddMinutes(DurationAroundValue * 2);
                    break;

                case ComputingAlgorithm.BasedOnDurationValueNow:
                    timeRange.DateTo = selectedTime;
                    // Counts back from selectedTime: 14:10 with 30 gives 13:40 to 14:10.
                    timeRange.DateFrom = selectedTime.AddMinutes(-DurationAroundValue);
                    break;

                case ComputingAlgorithm.BasedOnDurationValueTo:
                    timeRange.DateTo = selectedDate.AddHours(HrsTo).AddMinutes(MinTo);
                    // MinTo minus the value may go negative, and AddMinutes carries it into the
                    // hours: To 10:00 with 90 gives 8:30 to 10:00.
                    timeRange.DateFrom = selectedDate.AddHours(HrsTo).AddMinutes(MinTo - DurationAroundValue);
                    break;

                default:
                    break;
            }

            // IsUndefined ends up true only when both dates are still default values.
            if (timeRange.DateFrom != new DateTime() || 
                timeRange.DateTo != new DateTime())
            {
                IsUndefined = false;
            }
            else
            {
                IsUndefined = true;
            }

            //Floor the datetime to subtract the milliseconds
            if (timeRange.DateTo != DateTime.MinValue)
                timeRange.DateTo = timeRange.DateTo.AddMilliseconds(-1);

            return timeRange;
        }


        /// <summary>
        /// Gives a readable description of the time range definition.
        /// It overwrites the original ToString() for this object
        /// </summary>
        public override string ToString()
        {
            // Remains empty for algorithm values outside the switch.
            string sResult = "";

            // From and To are placed on today's date only so they can be formatted as HH:mm; the
            // date part is not shown.
            DateTime fromTime = DateTime.Today;
            fromTime = fromTime.AddHours(HrsFrom);
            fromTime = fromTime.AddMinutes(MinFrom);

            // toTime is the current time when IsNowUsed is set, and otherwise the entered To.
            DateTime toTime = DateTime.Now;
            if (!IsNowUsed)
            {
                toTime = DateTime.Today;
                toTime = toTime.AddHours(HrsTo);
                toTime = toTime.AddMinutes(MinTo);
            }

            switch (ComputingAlgorithmValue)
            {
                case ComputingAlgorithm.Undefined:
                    sResult = "Undefined";
                    break;

                case ComputingAlgorithm.BasedOnFromTo:
                    sResult = String.Format("From={0:HH:mm} to={1:HH:mm}", fromTime, toTime);
                    break;

                case ComputingAlgorithm.BasedOnFromNow:
                    sResult = String.Format("From={0:HH:mm} until now ({1:HH:mm})", fromTime, toTime);
                    break;

                case ComputingAlgorithm.BasedOnFromDurationValue:
                // The three From-with-duration algorithms share one text built from From and
                // DurationAroundValue, so the To or Now end is not shown.
                case ComputingAlgorithm.BasedOnFromDurationNow:
                case ComputingAlgorithm.BasedOnFromDurationTo:
                    sResult = String.Format("From={0:HH:mm} with duration={1} min", fromTime, DurationAroundValue);
                    break;

                case ComputingAlgorithm.BasedOnFromAroundValue:
                    // The placeholders are numbered, so the minutes come first in the text even
                    // though fromTime is argument 0, giving for example "15 min around 12:00".
                    sResult = String.Format("{1} min around {0:HH:mm}", fromTime, DurationAroundValue);
                    break;

                case ComputingAlgorithm.BasedOnDurationValueNow:
                    // toTime shows the current time here only when IsNowUsed is set; otherwise it
                    // shows the entered To.
                    sResult = String.Format("{0} min (duration) until now ({1:HH:mm})", DurationAroundValue, toTime);
                    break;

                case ComputingAlgorithm.BasedOnDurationValueTo:
                    sResult = String.Format("{0} min (duration) until {1:HH:mm}", DurationAroundValue, toTime);
                    break;

                default:
                    break;
            }

            return sResult;
        }

    }
}
