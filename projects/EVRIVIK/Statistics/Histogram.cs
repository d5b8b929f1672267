/*
 * Accumulates per-slot totals of a numeric value type and derives shares, peaks, tables and
 * weighted random sequences from them. The abstract base reaches its storage only through
 * GetValue, SetValue and GetKeys; HistogramArray backs them with a fixed array indexed from 0 to
 * width minus 1, and HistogramDictionary uses a dictionary plus a list that keeps first-seen key
 * order. CollectValue is the write path: it adds a value into the slot's total through decimal and
 * also feeds the shared AggregatedValue, which sees each collected value on its own rather than
 * slot totals. Exports and the sequence builder walk the keys in GetKeys order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using EVRIVIK.Common;

namespace EVRIVIK.Statistics
{
    public abstract class Histogram<TValue> where TValue : IComparable, IConvertible
    {
        protected abstract TValue GetValue(object slot);
        protected abstract void SetValue(object slot, TValue value);
        protected abstract List<object> GetKeys();

        /// <summary>
        /// Turns a slot's probability into an integer repeat count for BuildMatchingSequence.
        /// </summary>
        private class SequenceItem : ShuffleAlgorithm.IWeightDistributionSupport
        {
            private object m_Object;
            private double m_Probability;
            private int m_Weight;

            internal SequenceItem(object obj, double probability)
            {
                m_Object = obj;
                m_Probability = probability;

                // Truncates to whole percent with a floor of 1: 0.254 gives 25, and 0.004 gives 0,
                // raised to 1, so a slot with a zero total still appears in the sequence.
                int weight = (int)(m_Probability * 100);
                if (weight == 0) weight = 1;

                m_Weight = weight;
            }

            public object Object
            {
                get
                {
                    return m_Object;
                }
            }

            public int Weight
            {
                get
                {
                    return m_Weight;
                }
            }
        }

        /// <summary>
        /// Fed one value per CollectValue call, so its Max and Count describe individual collected
        /// values, not slot totals, while its Sum matches the total over all slots.
        /// </summary>
        private AggregatedValue<TValue> m_AV = new AggregatedValue<TValue>();

        public AggregatedValue<TValue> Aggregate
        {
            get
            {
                return m_AV;
            }
        }

        public TValue Sum
        {
            get
            {
                return m_AV.Sum;
            }
        }

        /// <summary>
        /// Largest single value passed to CollectValue, or default when nothing was collected.
        /// </summary>
        public TValue MaxValue
        {
            get
            {
                return m_AV.Max;
            }
        }

        /// <summary>
        /// Compares through decimal so that equality holds across the value type. The maximum is
        /// taken over the slot totals, so when nothing was collected every zero-valued slot matches.
        /// </summary>
        protected List<object> GetSlotsWithMaxValue()
        {
            List<object> max = new List<object>();
            List<object> keys = GetKeys();

            // Seeded with decimal.MinValue so negative totals can still be the maximum; with no
            // keys both loops are skipped and the list is empty.
            decimal dMax = decimal.MinValue;
            foreach (object key in keys) dMax = Math.Max(dMax, FromT<decimal>(GetValue(key)));
            foreach (object key in keys)
            {
                decimal dValue = FromT<decimal>(GetValue(key));
                if (dValue == dMax)
                {
                    max.Add(key);
                }
            }

            return max;
        }

        protected void CollectValue(object slot, TValue invalue)
        {
            // Reads the current total (default zero for an unused slot; a dictionary slot is
            // created here), adds in decimal and converts back; if the result doesn't fit TValue
            // the conversion throws before the aggregate is updated.
            SetValue(slot, ToT(FromT<decimal>(GetValue(slot)) + FromT<decimal>(invalue) ) );
            m_AV.Add(invalue);
       }

        protected double GetProbability(object slot)
        {
            // Share of the slot in the grand total: totals 1 and 3 give 0.25 and 0.75; a zero
            // total yields 0 rather than dividing.
            double total = FromT<double>(Sum);

            if (total == 0.0d) return 0.0d;

            return FromT<double>(GetValue(slot)) / total;
        }

        protected double GetRelativeToMax(object slot)
        {
            // Divides by MaxValue, the largest single collected value, and returns 0 when that is
            // zero, including before anything was collected.
            double max = FromT<double>(MaxValue);

            if (max == 0.0d) return 0.0d;

            return FromT<double>(GetValue(slot)) / max;
        }

        /// <summary>
        /// One row per key: the slot column holds key.ToString(), the value and probability columns
        /// are created only when IsNullOrEmpty() is false for their names, and each row fills just
        /// the columns that exist.
        /// </summary>
        public DataTable AsDataTable(string slotColumn, string valueColumn, string probabilityColumn)
        {
            DataTable dtResult = new DataTable();

            dtResult.Columns.Add(slotColumn);
            if (valueColumn.IsNullOrEmpty() == false) dtResult.Columns.Add(valueColumn, typeof(TValue));
            if (probabilityColumn.IsNullOrEmpty() == false) dtResult.Columns.Add(probabilityColumn, typeof(decimal));

            List<object> keys = GetKeys();

            decimal dOneHundered = FromT<decimal>(Sum);

            foreach (object key in keys)
            {
                DataRow row = dtResult.NewRow();
                TValue val = GetValue(key);

                row[slotColumn] = key.ToString();
                if (dtResult.Columns.Contains(valueColumn)) row[valueColumn] = val;
                // Share of Sum as decimal, e.g. totals 2 and 6 give 0.25 and 0.75; when Sum is
                // zero or negative every row gets 0.
                if (dtResult.Columns.Contains(probabilityColumn)) row[probabilityColumn] = (dOneHundered > decimal.Zero ? (FromT<decimal>(val) / dOneHundered) : decimal.Zero);

                dtResult.Rows.Add(row);
            }

            return dtResult;
        }

        protected Dictionary<TKey, TValue> AsDictionary<TKey>() where TKey : IConvertible
        {
            Dictionary<TKey, TValue> result = new Dictionary<TKey, TValue>();

            List<object> keys = GetKeys();
            foreach (object key in keys)
            {
                // Keys are converted with Convert.ChangeType; two keys that convert to the same
                // TKey leave the later one's value.
                result[(TKey)Convert.ChangeType(key, typeof(TKey), System.Globalization.CultureInfo.CurrentCulture)] = GetValue(key);
            }

            return result;
        }

        protected static F FromT<F>(TValue value) where F : IConvertible
        {
            return (F)Convert.ChangeType(value, typeof(F), System.Globalization.CultureInfo.CurrentCulture);
        }

        protected static TValue ToT(IConvertible value)
        {
            return (TValue)Convert.ChangeType((IConvertible)value, typeof(TValue), System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Each slot is repeated by its weight, that block is repeated until it reaches targetSize,
        /// and the result is shuffled down to targetSize. Example: weights 30 and 70 with
        /// targetSize 250 repeat the 100-item block three times, 300 items, before shuffling. If
        /// there are no keys, the block is empty and an empty list is returned.
        /// </summary>
        public List<object> BuildMatchingSequence(int targetSize)
        {
            // Non-positive sizes return an empty list before any probabilities are computed.
            if (targetSize <= 0) return new List<object>();

            // 1. Build collection of items with weight
            List<SequenceItem> lstItems = new List<SequenceItem>();

            List<object> keys = GetKeys();
            foreach (object key in keys)
            {
                double prob = GetProbability(key);

                lstItems.Add(new SequenceItem(key, prob));
            }

            // 2. Build the basic element resource
            List<object> lstResourceElements = new List<object>();

            foreach (SequenceItem item in lstItems)
            {
                for (int i = 0; i < item.Weight; i++)
                    lstResourceElements.Add(item.Object);
            }

            // 3. Build the complete sequence
            List<object> lstSequence = new List<object>();
            // Guards the loop below, which would never end if the block added nothing.
            if (lstResourceElements.Count == 0) return lstSequence;

            // Whole blocks are appended, so the list usually overshoots targetSize before
            // shuffling.
            while (lstSequence.Count < targetSize)
            {
                lstSequence.AddRange(lstResourceElements);
            }

            // 4. Shuffle it
            return ShuffleAlgorithm.Shuffle<object>(lstSequence, targetSize);
        }
    }

    public class HistogramArray<TValue> : Histogram<TValue>, IHistogramAccess<int, TValue> where TValue : IComparable, IConvertible
    {
        /// <summary>
        /// One slot per index, sized at construction; slots never grow, so an index outside 0 to
        /// width minus 1 throws on read or write.
        /// </summary>
        TValue[] m_Histogram;

        public HistogramArray(int nWidth)
        {
            m_Histogram = new TValue[nWidth];
        }

        /// <summary>
        /// Width equals the list length and slot i receives values[i].
        /// </summary>
        public HistogramArray(List<TValue> values) : this(values.Count)
        {
            Collect(values);
        }

        public void Collect(List<TValue> values)
        {
            for (int i = 0; i < values.Count; i++) Collect(i, values[i]);
        }

        public void Collect(int slot, TValue value)
        {
            CollectValue(slot, value);
        }

        public double Probability(int slot)
        {
            return GetProbability(slot);
        }

        public double RelativeToMax(int slot)
        {
            return GetRelativeToMax(slot);
        }

        public TValue this[int slot]
        {
            get
            {
                return GetValue(slot);
            }
        }

        public int Count
        {
            get
            {
                // The fixed width, not the number of slots that received values.
                return GetKeys().Count;
            }
        }

        protected override TValue GetValue(object slot)
        {
            return m_Histogram[(int)slot];
        }

        protected override void SetValue(object slot, TValue value)
        {
            m_Histogram[(int)slot] = value;
        }

        protected override List<object> GetKeys()
        {
            List<object> keys = new List<object>();

            for (int i = 0; i < m_Histogram.Length; i++)
                keys.Add(i);

            return keys;
        }

        public List<int> Keys
        {
            get
            {
                List<int> keys = new List<int>();

                List<object> k = GetKeys();
                foreach (int kk in k)
                {
                    keys.Add(kk);
                }

                return keys;
            }
        }

        /// <summary>
        /// Converts the base's boxed slot indexes back to int; several slots can tie for the
        /// maximum.
        /// </summary>
        public List<int> KeysWithMaxValues()
        {
            List<int> keys = new List<int>();

            List<object> k = GetSlotsWithMaxValue();
            foreach (int kk in k)
            {
                keys.Add(kk);
            }

            return keys;
        }

        public Dictionary<int, TValue> AsDictionary
        {
            get
            {
                return AsDictionary<int>();
            }
        }
    }

    public class HistogramDictionary<TKey, TValue> : Histogram<TValue>, IHistogramAccess<TKey, TValue> where TValue : IComparable, IConvertible
    {
        private Dictionary<TKey, TValue> m_Histogram = new Dictionary<TKey, TValue>();
        /// <summary>
        /// Records keys in the order they were first touched; GetKeys enumerates this list, which
        /// fixes the order of rows, keys and sequence blocks.
        /// </summary>
        private List<TKey> m_Keys = new List<TKey>(); // we need this for strong typing...

        public HistogramDictionary()
        {
        }

        public HistogramDictionary(Dictionary<TKey, TValue> values)
        {
            Collect(values);
        }

        public void Collect(Dictionary<TKey, TValue> values)
        {
            foreach (KeyValuePair<TKey, TValue> kvp in values) Collect(kvp.Key, kvp.Value);
        }

        public void Collect(TKey slot, TValue value)
        {
            CollectValue(slot, value);
        }

        public double Probability(TKey slot)
        {
            return GetProbability(slot);
        }

        public double RelativeToMax(TKey slot)
        {
            return GetRelativeToMax(slot);
        }

        public TValue this[TKey slot]
        {
            get
            {
                return GetValue(slot);
            }
        }

        public int Count
        {
            get
            {
                return m_Histogram.Count;
            }
        }

        public List<TKey> Keys
        {
            get
            {
                List<TKey> keys = new List<TKey>();

                List<object> k = GetKeys();
                foreach (TKey kk in k)
                {
                    keys.Add(kk);
                }

                return keys;
            }
        }

        public List<TKey> KeysWithMaxValues()
        {
            List<TKey> keys = new List<TKey>();

            List<object> k = GetSlotsWithMaxValue();
            foreach (object kk in k)
            {
                keys.Add((TKey)kk);
            }

            return keys;
        }

        public Dictionary<TKey, TValue> AsDictionary
        {
            get
            {
                // Returns the internal dictionary itself, not a copy; changes made through it
                // reach neither m_Keys nor the aggregate.
                return m_Histogram;
            }
        }

        /// <summary>
        /// Any read of an unknown key, including through the indexer, Probability or RelativeToMax,
        /// inserts it with default(TValue) and appends it to m_Keys, so it then counts in Count,
        /// Keys and every export.
        /// </summary>
        protected override TValue GetValue(object slot)
        {
            if (m_Histogram.ContainsKey((TKey)slot) == false)
            {
                m_Histogram.Add((TKey)slot, default(TValue));
                m_Keys.Add((TKey)slot);
            }
            return m_Histogram[(TKey)slot];
        }

        protected override void SetValue(object slot, TValue value)
        {
            // The same insertion as in GetValue keeps m_Keys and the dictionary in step.
            if (m_Histogram.ContainsKey((TKey)slot) == false)
            {
                m_Histogram.Add((TKey)slot, default(TValue));
                m_Keys.Add((TKey)slot);
            }
            m_Histogram[(TKey)slot] = value;

        }

        protected override List<object> GetKeys()
        {
            List<object> keys = new List<object>();

            foreach (TKey key in m_Keys)
                keys.Add(key);

            return keys;
        }
    }
}
