/*
 * Converts TimePeriod values to and from JSON text through the nested TPS class, a property bag
 * that JSON works on. ToJSON casts a TimePeriod to TPS by implicit conversion. FromJSON
 * deserializes a TPS and implicitly converts it back with its base date, type and bounds.
 */
using System;
using EVRIVIK.IO;

namespace EVRIVIK.Business
{
    public static class TimePeriodSerialization
    {
        public static string ToJSON(this TimePeriod tp)
        {
            return JSON.Serialize((TPS)tp);
        }

        public static TimePeriod FromJSON(string json)
        {
            TimePeriod tp = JSON.Deserialize<TPS>(json);
            return tp;
        }

        public class TPS
        {
            public TPS()
            { }

            internal TPS(TimePeriod tp)
            {
                BaseDate = tp.BaseDate;
                DateFrom = tp.DateFrom;
                DateTo = tp.DateTo;
                Type = tp.Type;
                // Stores the period type's name as text too, but the conversion back to TimePeriod
                // reads only Type and ignores this string.
                PeriodTypeEnum = tp.Type.ToString();
            }
            public DateTime BaseDate { get; set; }
            public DateTime DateFrom { get; set; }
            public DateTime DateTo { get; set; }
            public TimePeriod.PeriodType Type { get; set; }
            public string PeriodTypeEnum { get; set; }

            public static implicit operator TPS(TimePeriod tp)
            {
                return new TPS(tp);
            }

            public static implicit operator TimePeriod(TPS src)
            {
                return new TimePeriod(src.BaseDate, src.Type, src.DateFrom, src.DateTo);
            }
        }
    }
}
