/*
 * Keeps running statistics over numeric samples of type T: a decimal sum, a count, the smallest
 * and largest value seen and the last value added. Each Add path updates the sum, then runs
 * HandleMinMax, which calls the optional callbacks when an extreme moves, then updates count and
 * last value. The min and max fields start at opposite ends of T's range, read once by reflection,
 * so the first sample replaces both. Results are converted from decimal back to T through
 * Convert.ChangeType.
 */
using System;

namespace EVRIVIK.Statistics
{
    public class AggregatedValue<T> where T : IComparable, IConvertible
    {
        public delegate void NotifyNewMaxHandler();
        public delegate void NotifyNewMinHandler();

        private decimal m_Sum;
        private T m_Min;
        private T m_Max;
        private int m_Count;
        private T m_LastValue;

        private static T s_T_Min;
        private static T s_T_Max;

        /// <summary>
        /// Reads T's public static MinValue and MaxValue fields; a type lacking either makes the
        /// first use of AggregatedValue&lt;T&gt; fail with NotSupportedException, which the runtime
        /// wraps in a TypeInitializationException.
        /// </summary>
        static AggregatedValue()
        {
            if ((typeof(T).GetField("MinValue", System.Reflection.BindingFlags.Static  | System.Reflection.BindingFlags.Public) != null) &&
                (typeof(T).GetField("MaxValue", System.Reflection.BindingFlags.Static  | System.Reflection.BindingFlags.Public) != null)) 
            {
                s_T_Min = (T)typeof(T).GetField("MinValue", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(null);
                s_T_Max = (T)typeof(T).GetField("MaxValue", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(null);
            }
            else throw new NotSupportedException("The data type " + typeof(T).FullName + " is unsupported.");
        }

        public AggregatedValue()
        {
            Init();
        }

        public AggregatedValue(T dValue) : this()
        {
            Add(dValue);
        }

        private void Init()
        {
            // Inverted sentinels: for int, m_Min starts at int.MaxValue and m_Max at int.MinValue,
            // so Add(5) sets both to 5.
            m_Min = s_T_Max;
            m_Max = s_T_Min;
        }

        private void HandleMinMax(T value, NotifyNewMaxHandler maxHandler = null, NotifyNewMinHandler minHandler = null)
        {
            HandleMinMax(value, value, maxHandler, minHandler);
        }

        /// <summary>
        /// Takes separate candidates so a merged aggregate can offer its own min and max; each
        /// handler fires at most once per call and only on a strict improvement, so an equal value
        /// raises nothing.
        /// </summary>
        private void HandleMinMax(T maxValue, T minValue, NotifyNewMaxHandler maxHandler = null, NotifyNewMinHandler minHandler = null)
        {
            if (m_Min.CompareTo(minValue) > 0)
            {
                m_Min = minValue;
                if (minHandler != null) minHandler();
            }

            if (m_Max.CompareTo(maxValue) < 0)
            {
                m_Max = maxValue;
                if (maxHandler != null) maxHandler();
            }
        }

        private void HandleSum(T value, int cnt)
        {
            // Weights the sample by cnt: adding 2.5 with cnt 4 adds 10 to the sum.
            m_Sum += FromT<decimal>(value) * cnt;
        }

        public void Add(T value, NotifyNewMaxHandler maxHandler = null, NotifyNewMinHandler minHandler = null)
        {
            Add(value, 1, maxHandler, minHandler);
        }

        /// <summary>
        /// Min, max and last value see the sample once whatever cnt is, while sum and count are
        /// scaled by it.
        /// </summary>
        public void Add(T value, int cnt, NotifyNewMaxHandler maxHandler = null, NotifyNewMinHandler minHandler = null)
        {
            HandleSum(value, cnt);
            HandleMinMax(value, maxHandler, minHandler);
            m_Count += cnt;
            m_LastValue = value;
        }

        public void Add(AggregatedValue<T> value, NotifyNewMaxHandler maxHandler = null, NotifyNewMinHandler minHandler = null)
        {
            // Sum
            m_Sum += value.m_Sum;

            // Min max
            HandleMinMax(value.m_Max, value.m_Min, maxHandler, minHandler);

            // Count
            m_Count += value.m_Count;

            m_LastValue = value.m_LastValue;
        }

        /// <summary>
        /// Turns a plain T into a new aggregate holding that one sample.
        /// </summary>
        public static implicit operator AggregatedValue<T>(T value)
        {
            return new AggregatedValue<T>(value);
        }

        public T Sum
        {
            get
            {
                // If the decimal total doesn't fit T, the conversion throws and the getter returns
                // T's MaxValue instead.
                try
                {
                    return ToT(m_Sum);
                }
                catch
                {
                    return s_T_Max; // overflow..
                }
            }
        }

        public T Min
        {
            get
            {
                // With no samples the sentinels are still in place, so default(T) is returned in
                // their stead.
                if (m_Count == 0) return default(T);
                else return m_Min;
            }
        }

        public T Max
        {
            get
            {
                if (m_Count == 0) return default(T); 
                else return m_Max;
            }
        }

        public int Count
        {
            get
            {
                return m_Count;
            }
        }

        public T Average
        {
            get
            {
                // The quotient is converted back to T, so integral types round: a sum of 7 over 2
                // samples gives 3.5, which Convert rounds to 4.
                if (m_Count == 0) return default(T);
                else return ToT(m_Sum / m_Count);
            }
        }

        public T LastValue
        {
            get
            {
                return m_LastValue;
            }
        }

        private static F FromT<F>(T value) where F : IConvertible
        {
            return (F)Convert.ChangeType(value, typeof(F), System.Globalization.CultureInfo.CurrentCulture);
        }

        private static T ToT(IConvertible value)
        {
            return (T)Convert.ChangeType((IConvertible)value, typeof(T), System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
