/*
 * Range checks as extension methods: each Between overload puts its two bounds in order and then
 * tests the value inclusively (the default) or exclusively, while each Within overload passes a
 * DateTime to the Contains method of a range object. The typed overloads for the numeric types,
 * DateTime and TimeSpan compare directly without boxing. Any other comparable value falls back to
 * the IComparable overload. The DateTime overload adds one rule of its own for a maximum of
 * DateTime.MinValue.
 */
using EVRIVIK.Business;

namespace EVRIVIK.Common
{
    // Extension methods are object-aware, so just "implementing" Between<T>(...) won't work
    // For generic methods we will defer to a more general method (Between(IComparable ...)), extending all objects,
    // plus specific versions where a pre-IComparable could help be optimized.

    public static class BetweenOperator
    {
        /// <summary>
        /// Compares by calling CompareTo on the bounds, never on lvalue, so the bounds must be
        /// non-null and all three values must be comparable with each other; a boxed int tested
        /// against long bounds, for instance, makes Int32.CompareTo throw ArgumentException.
        /// </summary>
        public static bool Between(this System.IComparable lvalue, System.IComparable rvalueMin, System.IComparable rvalueMax, bool inclusive = true)
        {
            // Reversed bounds are accepted: 5.Between(10, 1) orders them as min 1 and max 10 and
            // returns true.
            var min = (rvalueMin.CompareTo(rvalueMax) > 0) ? rvalueMax : rvalueMin;
            var max = (rvalueMax.CompareTo(rvalueMin) < 0) ? rvalueMin : rvalueMax;
            return inclusive ? (min.CompareTo(lvalue) <= 0 && max.CompareTo(lvalue) >= 0)
                            : (min.CompareTo(lvalue) < 0 && max.CompareTo(lvalue) > 0);
        }

        /// <summary>
        /// Endpoints count only in inclusive mode: 7.Between(1, 7) is true, while 7.Between(1, 7,
        /// false) is false.
        /// </summary>
        public static bool Between(this int lvalue, int rvalueMin, int rvalueMax, bool inclusive = true)
        {
            var min = (rvalueMin > rvalueMax) ? rvalueMax : rvalueMin;
            var max = (rvalueMax < rvalueMin) ? rvalueMin : rvalueMax;
            return inclusive ? (min <= lvalue && max >= lvalue) : (min < lvalue && max > lvalue);
        }

        public static bool Between(this long lvalue, long rvalueMin, long rvalueMax, bool inclusive = true)
        {
            var min = (rvalueMin > rvalueMax) ? rvalueMax : rvalueMin;
            var max = (rvalueMax < rvalueMin) ? rvalueMin : rvalueMax;
            return inclusive ? (min <= lvalue && max >= lvalue) : (min < lvalue && max > lvalue);
        }

        public static bool Between(this short lvalue, short rvalueMin, short rvalueMax, bool inclusive = true)
        {
            var min = (rvalueMin > rvalueMax) ? rvalueMax : rvalueMin;
            var max = (rvalueMax < rvalueMin) ? rvalueMin : rvalueMax;
            return inclusive ? (min <= lvalue && max >= lvalue) : (min < lvalue && max > lvalue);
        }

        public static bool Between(this byte lvalue, byte rvalueMin, byte rvalueMax, bool inclusive = true)
        {
            var min = (rvalueMin > rvalueMax) ? rvalueMax : rvalueMin;
            var max = (rvalueMax < rvalueMin) ? rvalueMin : rvalueMax;
            return inclusive ? (min <= lvalue && max >= lvalue) : (min < lvalue && max > lvalue);
        }

        /// <summary>
        /// Every comparison against NaN is false, so a NaN value or a NaN bound always yields false
        /// in both modes.
        /// </summary>
        public static bool Between(this float lvalue, float rvalueMin, float rvalueMax, bool inclusive = true)
        {
            var min = (rvalueMin > rvalueMax) ? rvalueMax : rvalueMin;
            var max = (rvalueMax < rvalueMin) ? rvalueMin : rvalueMax;
            return inclusive ? (min <= lvalue && max >= lvalue) : (min < lvalue && max > lvalue);
        }

        public static bool Between(this double lvalue, double rvalueMin, double rvalueMax, bool inclusive = true)
        {
            var min = (rvalueMin > rvalueMax) ? rvalueMax : rvalueMin;
            var max = (rvalueMax < rvalueMin) ? rvalueMin : rvalueMax;
            return inclusive ? (min <= lvalue && max >= lvalue) : (min < lvalue && max > lvalue);
        }

        public static bool Between(this decimal lvalue, decimal rvalueMin, decimal rvalueMax, bool inclusive = true)
        {
            var min = (rvalueMin > rvalueMax) ? rvalueMax : rvalueMin;
            var max = (rvalueMax < rvalueMin) ? rvalueMin : rvalueMax;
            return inclusive ? (min <= lvalue && max >= lvalue) : (min < lvalue && max > lvalue);
        }

        public static bool Between(this System.DateTime lvalue, System.DateTime rvalueMin, System.DateTime rvalueMax, bool inclusive = true)
        {
            var min = (rvalueMin > rvalueMax) ? rvalueMax : rvalueMin;
            // The ordering runs before the MinValue test, so max equals MinValue only when both
            // bounds are MinValue, and then the range becomes MinValue..MaxValue; x.Between(d,
            // DateTime.MinValue) with a later d checks MinValue..d instead, because MinValue ends
            // up as min.
            var max = (rvalueMax < rvalueMin) ? rvalueMin : rvalueMax;

            // DateTime.MinValue as upper bound means no upper limit
            if (max == System.DateTime.MinValue)
                max = System.DateTime.MaxValue;

            return inclusive ? (min <= lvalue && max >= lvalue) : (min < lvalue && max > lvalue);
        }

        /// <summary>
        /// Endpoint handling is left to the Contains method of the range object; the TimePeriod and
        /// TimeInterval overloads check through their TimeRange property.
        /// </summary>
        public static bool Within(this System.DateTime lvalue, TimeRange tr)
        {
            return tr.Contains(lvalue);
        }

        public static bool Within(this System.DateTime lvalue, TimePeriod tp)
        {
            return tp.TimeRange.Contains(lvalue);
        }

        public static bool Within(this System.DateTime lvalue, TimeInterval tp)
        {
            return tp.TimeRange.Contains(lvalue);
        }

        public static bool Within(this System.DateTime lvalue, DateRange tp)
        {
            return tp.Contains(lvalue);
        }

        /// <summary>
        /// Negative spans work as bounds; ordering and endpoint rules match the numeric overloads.
        /// </summary>
        public static bool Between(this System.TimeSpan lvalue, System.TimeSpan rvalueMin, System.TimeSpan rvalueMax, bool inclusive = true)
        {
            var min = (rvalueMin > rvalueMax) ? rvalueMax : rvalueMin;
            var max = (rvalueMax < rvalueMin) ? rvalueMin : rvalueMax;
            return inclusive ? (min <= lvalue && max >= lvalue) : (min < lvalue && max > lvalue);
        }
    }
}
