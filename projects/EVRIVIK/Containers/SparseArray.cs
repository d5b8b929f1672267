/*
 * Stores values at sparse non-negative long indices: a dictionary holds the assigned values, and a
 * parallel list keeps the same keys in ascending order. Set, Remove, Clear and Fill update both
 * together, so binary searches on the list can find neighbouring assigned indices. A read of an
 * unassigned index returns either a default value or the value at the nearest assigned index at or
 * below it, as chosen by AbsentValueBehavior. Range enumerators walk every index from start to
 * stop inclusive, assigned or not. Key/value and value enumerators register a validator, and
 * adding a new index, removing or clearing marks each registered validator dirty so its next
 * MoveNext throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EVRIVIK.Common;
using EVRIVIK.Containers;

namespace EVRIVIK.Containers
{
    public class SparseArray<TValue>
    {
        /// <summary>
        /// Kept sorted ascending and holding exactly the keys of m_Dictionary; _InsertionPoint,
        /// GetKnownPriorIndex and Remove rely on that order for BinarySearch.
        /// </summary>
        private List<long> m_KnownIndices = new List<long>();
        private Dictionary<long, TValue> m_Dictionary = new Dictionary<long, TValue>();
        /// <summary>
        /// Live enumerator validators keyed by their hash code, so NotifyIteratorsOnChange can
        /// reach each one and Dispose can remove it again.
        /// </summary>
        private Dictionary<int, EnumeratorValidator> m_Enumerators = new Dictionary<int, EnumeratorValidator>();
        /// <summary>
        /// True only when TValue is a reference type other than string; GetForUpdate refuses to run
        /// otherwise.
        /// </summary>
        private bool m_IsValueMutable;

        /// <summary>
        /// Called on every default read, so for mutable types each unassigned read yields a
        /// separate new instance.
        /// </summary>
        private Func<TValue> _DefaultValueHandler;

        public SparseArray()
        {
            _InitDefaultValue();
        }

        /// <summary>
        /// After the merge, the known-index list is rebuilt from the dictionary keys and sorted,
        /// which sets up the ordering invariant that every later operation depends on.
        /// </summary>
        public SparseArray(IDictionary<long, TValue> seedValues) : this()
        {
            m_Dictionary.Merge<long, TValue>(seedValues, true, true, false);
            m_KnownIndices.AddRange(m_Dictionary.Keys);
            m_KnownIndices.Sort();
        }

        #region Index utility functions
        /// <summary>
        /// Gives the list position where a new index belongs, or -1 meaning append at the end
        /// (empty list or index above the last). Example: known [2,5,9] and newIndex 7,
        /// BinarySearch returns ~2, and complementing it gives 2, so 7 goes in before 9. It is
        /// meant for indices not yet in the list.
        /// </summary>
        private int _InsertionPoint(long newIndex)
        {
            if (m_KnownIndices.Count == 0)
            {
                return -1;
            }
            if (newIndex < m_KnownIndices[0])
            {
                return 0;
            }
            else if (newIndex > m_KnownIndices.Last())
            {
                return -1;
            }
            return ~m_KnownIndices.BinarySearch(newIndex);
        }
        #endregion

        /// <summary>
        /// Returns the internal sorted list itself; callers must treat it as read-only because
        /// lookups assume it matches the dictionary keys.
        /// </summary>
        public List<long> GetKnownIndices()
        {
            return m_KnownIndices;
        }

        /// <summary>
        /// Because the list is sorted, its first and last entries are the smallest and largest
        /// assigned indices; when it is empty, both outputs stay -1 and the result is false.
        /// </summary>
        public bool GetKnownRange(out long min, out long max)
        {
            min = -1;
            max = -1;
            if (m_KnownIndices.IsNotEmpty())
            {
                min = m_KnownIndices.First();
                max = m_KnownIndices.Last();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the largest assigned index that is less than or equal to index, or -1 if there is
        /// none. Example with known [2,5,9]: 7 gives 5, 5 gives 5 (inclusive), 1 gives -1, and 12
        /// gives 9 via the shortcut for values above the last.
        /// </summary>
        public long GetKnownPriorIndex(long index)
        {
            if (index < 0)
            {
                throw new IndexOutOfRangeException();
            }
            if (m_KnownIndices.IsNullOrEmpty())
            {
                return -1;
            }
            if (index < m_KnownIndices.First())
            {
                return -1;
            }
            else if (index > m_KnownIndices.Last())
            {
                return m_KnownIndices.Last();
            }
            int i = m_KnownIndices.BinarySearch(index);
            if (i < 0)
            {
                // For a miss, ~i is the position of the first larger index, so the entry just
                // before it is the nearest smaller one; for 7 in [2,5,9], ~i is 2 and i becomes 1.
                i = ~i - 1;
            }
            if (i >= 0)
            {
                return m_KnownIndices[i];
            }
            return -1;
        }

        /// <summary>
        /// Value types and string get default(TValue), which is null for string. Other reference
        /// types go through Activator.CreateInstance, which needs a public parameterless
        /// constructor and throws when a default is first requested if there is none.
        /// </summary>
        private void _InitDefaultValue()
        {
            var tpValue = typeof(TValue);
            if (tpValue.IsValueType || tpValue.Equals(typeof(string)))
            {
                m_IsValueMutable = false;
                _DefaultValueHandler = () => default(TValue);
            }
            else
            {
                m_IsValueMutable = true;
                _DefaultValueHandler = () => (TValue)Activator.CreateInstance(tpValue);
            }
        }

        /// <summary>
        /// Get, the enumerables and GetValues treat any value other than Default as KnownPrior.
        /// </summary>
        public enum AbsentValueBehavior
        {
            /// <summary>
            /// If a requested index has no value, return the default value
            /// </summary>
            Default = 0,

            /// <summary>
            /// If a requested index has no value, use the last known prior value
            /// </summary>
            KnownPrior = 1
        }

        private TValue _DefaultValue
        {
            get { return _DefaultValueHandler(); }
        }

        /// <summary>
        /// Drives the indexer and every overload without an explicit behavior argument; as an unset
        /// enum it starts as Default.
        /// </summary>
        public AbsentValueBehavior DefaultBehavior { get; set; }

        public TValue DefaultValue
        {
            get { return _DefaultValue; }
        }

        /// <summary>
        /// Overwriting an assigned index only replaces the dictionary value and leaves open
        /// enumerators running. A new index is added to the dictionary and placed at its sorted
        /// position in the list, then every live enumerator is marked dirty.
        /// </summary>
        public void Set(long index, TValue value)
        {
            if (index < 0)
            {
                throw new IndexOutOfRangeException();
            }
            if (m_Dictionary.ContainsKey(index))
            {
                m_Dictionary[index] = value;
                return;
            }
            m_Dictionary.Add(index, value);
            int ipos = _InsertionPoint(index);
            if (ipos == -1)
            {
                m_KnownIndices.Add(index);
            }
            else
            {
                m_KnownIndices.Insert(ipos, index);
            }
            NotifyIteratorsOnChange();
        }

        /// <summary>
        /// Removing an index that was never assigned changes no data but still marks open
        /// enumerators dirty.
        /// </summary>
        public void Remove(long index)
        {
            if (index < 0)
            {
                throw new IndexOutOfRangeException();
            }
            m_Dictionary.Remove(index);
            var knownIndex = m_KnownIndices.BinarySearch(index);
            if (knownIndex >= 0)
            {
                m_KnownIndices.RemoveAt(knownIndex);
            }
            NotifyIteratorsOnChange();
        }

        public void Clear()
        {
            m_Dictionary.Clear();
            m_KnownIndices.Clear();
            NotifyIteratorsOnChange();
        }

        /// <summary>
        /// Reads go through Get and never store anything, even when a fresh default instance is
        /// returned.
        /// </summary>
        public TValue this[long index]
        {
            get { return Get(index, DefaultBehavior); }
            set { Set(index, value); }
        }

        public TValue Get(long index)
        {
            return Get(index, DefaultBehavior);
        }

        /// <summary>
        /// An assigned value wins first. Otherwise KnownPrior returns the nearest value at or below
        /// the index, falling back to the default when there is none. Example with {2:a,5:b} and
        /// KnownPrior: Get(4) is a, Get(1) is the default.
        /// </summary>
        public TValue Get(long index, AbsentValueBehavior behavior)
        {
            if (index < 0)
            {
                throw new IndexOutOfRangeException();
            }
            TValue value = default(TValue);
            if (m_Dictionary.TryGetValue(index, out value))
            {
                return value;
            }
            else if (behavior != AbsentValueBehavior.Default)
            {
                return GetKnownPrior(index);
            }
            return _DefaultValue;
        }


        /// <summary>
        /// Stores a default instance at an unassigned index before returning it, so changes made to
        /// the returned object persist in the array. Value types and strings are refused because
        /// the caller could only change a copy or an immutable value.
        /// </summary>
        public TValue GetForUpdate(long index)
        {
            if (!m_IsValueMutable)
            {
                throw new InvalidOperationException("This method can be used only with mutable values");
            }
            if (index < 0)
            {
                throw new IndexOutOfRangeException();
            }
            var value = default(TValue);
            if (m_Dictionary.TryGetValue(index, out value))
            {
                return value;
            }
            // Read once and passed to Set, so the stored object and the returned object are the
            // same instance.
            value = _DefaultValue;
            Set(index, value);
            return value;
        }

        /// <summary>
        /// Describes an index without changing the array. Example with {2:a,5:b}: GetEntry(4) gives
        /// IsAssigned false, a default Value, KnownPriorIndex 2 and KnownPriorValue a; with no
        /// prior, KnownPriorIndex is -1 and KnownPriorValue is another default.
        /// </summary>
        public Entry GetEntry(long index)
        {
            if (index < 0)
            {
                throw new IndexOutOfRangeException();
            }
            var value = default(TValue);
            if (m_Dictionary.TryGetValue(index, out value))
            {
                return new Entry()
                {
                    Index = index,
                    IsAssigned = true,
                    Value = value,
                    KnownPriorValue = value,
                    KnownPriorIndex = index
                };
            }
            var priorIndex = GetKnownPriorIndex(index);
            var priorValue = (priorIndex >= 0) ? m_Dictionary[priorIndex] : _DefaultValue;
            return new Entry()
            {
                Index = index,
                IsAssigned = false,
                Value = _DefaultValue,
                KnownPriorValue = priorValue,
                KnownPriorIndex = priorIndex
            };
        }

        /// <summary>
        /// Stores the entry's default Value when the index is unassigned; the returned Entry was
        /// built before that store, so it still reports IsAssigned false and the earlier prior
        /// fields.
        /// </summary>
        public Entry GetEntryForUpdate(long index)
        {
            var entry = GetEntry(index);
            if (!entry.IsAssigned)
            {
                Set(index, entry.Value);
            }
            return entry;
        }

        /// <summary>
        /// Fills the indices strictly between the entry's prior assigned index and its own index.
        /// Example: KnownPriorIndex 2 and Index 6 call Fill(3,5), and with no prior (-1) the fill
        /// starts at 0. The entry is a snapshot, so the array must not have gained values in that
        /// gap since it was taken.
        /// </summary>
        public void FillGap(Entry e, TValue value)
        {
            if (e.IsAssigned)
            {
                return;
            }
            Fill(e.KnownPriorIndex + 1, e.Index - 1, value);
        }

        /// <summary>
        /// Same gap rule as the Entry overload, but the prior index is looked up now; the target
        /// index itself is not filled.
        /// </summary>
        public void FillGap(long index, TValue value)
        {
            if (HasValue(index))
            {
                return;
            }
            var priorIndex = GetKnownPriorIndex(index);
            Fill(priorIndex + 1, index - 1, value);
        }

        /// <summary>
        /// Assigns value to every index from gapStartIndex to gapStopIndex inclusive; Fill(3,5)
        /// gives limit 3. An empty or reversed range returns without notifying enumerators.
        /// </summary>
        public void Fill(long gapStartIndex, long gapStopIndex, TValue value)
        {
            var limit = (int)(gapStopIndex - gapStartIndex + 1);
            if (limit <= 0)
            {
                return;
            }
            // Computed once for the whole run. Because the range is consecutive, any assigned
            // index inside it makes Dictionary.Add throw, so a completed fill never mixes with
            // existing indices and inserting at insertPoint + i keeps the list sorted.
            var insertPoint = _InsertionPoint(gapStartIndex);
            for (var i = 0; i < limit; ++i)
            {
                m_Dictionary.Add(gapStartIndex + i, value);
                if (insertPoint == -1)
                {
                    m_KnownIndices.Add(gapStartIndex + i);
                }
                else
                {
                    m_KnownIndices.Insert(insertPoint + i, gapStartIndex + i);
                }
            }
            NotifyIteratorsOnChange();
        }

        /// <summary>
        /// A snapshot of one index. For an assigned index the prior fields repeat its own index and
        /// value; for an unassigned one they describe the nearest assigned index below it, with
        /// KnownPriorIndex -1 when none exists.
        /// </summary>
        public class Entry
        {
            public long Index { get; internal set; }
            public TValue Value { get; internal set; }
            public bool IsAssigned { get; internal set; }
            public TValue KnownPriorValue { get; internal set; }
            public long KnownPriorIndex { get; set; }
        }

        /// <summary>
        /// A dirty flag shared between the array and one enumerator. Once set by NotifyChange it
        /// stays set, so every later Validate throws. Dispose unregisters it so later changes no
        /// longer reach it.
        /// </summary>
        internal class EnumeratorValidator : IDisposable
        {
            SparseArray<TValue> m_container;
            bool m_Dirty = false;

            internal EnumeratorValidator(SparseArray<TValue> container)
            {
                m_container = container;
                m_container.RegisterIterator(this);
            }

            internal void NotifyChange()
            {
                m_Dirty = true;
            }

            public void Validate()
            {
                if (m_Dirty)
                {
                    throw new InvalidOperationException("The underlying container has been modified.");
                }
            }

            public void Dispose()
            {
                if (m_container != null)
                {
                    m_container.UnregisterIterator(this);
                    m_container = null;
                }
            }
        }

        /// <summary>
        /// Registration and removal both use the validator's hash code as the key.
        /// </summary>
        private void RegisterIterator(EnumeratorValidator validator)
        {
            m_Enumerators[validator.GetHashCode()] = validator;
        }

        private void UnregisterIterator(EnumeratorValidator validator)
        {
            m_Enumerators.Remove(validator.GetHashCode());
        }

        private void NotifyIteratorsOnChange()
        {
            foreach (var validator in m_Enumerators.Values)
            {
                validator.NotifyChange();
            }
        }

        /// <summary>
        /// Counts assigned indices only, not the span between the smallest and largest.
        /// </summary>
        public int Count
        {
            get { return m_Dictionary.Count; }
        }

        public bool HasValue(long index)
        {
            if (index < 0)
            {
                throw new IndexOutOfRangeException();
            }
            return m_Dictionary.ContainsKey(index);
        }

        /// <summary>
        /// Inclusive like GetKnownPriorIndex, so an assigned index returns its own value; with no
        /// assigned index at or below it, the default is returned.
        /// </summary>
        public TValue GetKnownPrior(long index)
        {
            if (index < 0)
            {
                throw new IndexOutOfRangeException();
            }
            var priorIndex = GetKnownPriorIndex(index);
            if (priorIndex < 0)
            {
                return _DefaultValue;
            }
            return m_Dictionary[priorIndex];
        }

        /// <summary>
        /// Contains only assigned indices, added in ascending order from the sorted known-index
        /// list.
        /// </summary>
        public ListDictionary<long, TValue> GetSparseRange()
        {
            var result = new ListDictionary<long, TValue>();
            if (m_Dictionary.Count == 0)
            {
                return result;
            }
            foreach (var key in GetKnownIndices())
            {
                result.Add(key, m_Dictionary[key]);
            }
            return result;
        }

        /// <summary>
        /// Scans every known index and keeps those within start and stop inclusive; a reversed
        /// range yields an empty result.
        /// </summary>
        public ListDictionary<long, TValue> GetSparseRange(long indexStart, long indexStop)
        {
            if (indexStart < 0 || indexStop < 0)
            {
                throw new IndexOutOfRangeException();
            }
            var result = new ListDictionary<long, TValue>();
            if (m_Dictionary.Count == 0)
            {
                return result;
            }
            foreach (var key in GetKnownIndices())
            {
                if (key < indexStart || key > indexStop)
                {
                    continue;
                }
                result.Add(key, m_Dictionary[key]);
            }
            return result;

        }
        #region Enumerators
        public IEnumerable<KeyValuePair<long, TValue>> EnumerateRange(long indexStart, long indexStop)
        {
            return EnumerateRange(indexStart, indexStop, DefaultBehavior);
        }
        /// <summary>
        /// Lazy: nothing is read until the result is enumerated, and each enumeration creates a new
        /// enumerator.
        /// </summary>
        public IEnumerable<KeyValuePair<long, TValue>> EnumerateRange(long indexStart, long indexStop, AbsentValueBehavior behavior)
        {
            return new EnumerableImpl(this, indexStart, indexStop, behavior);
        }

        public ListDictionary<long, TValue> GetRange(long indexStart, long indexStop)
        {
            return GetRange(indexStart, indexStop, DefaultBehavior);
        }
        /// <summary>
        /// Dense result with one key for every index from start to stop, assigned or not;
        /// reference-type gaps under Default each get their own new instance.
        /// </summary>
        public ListDictionary<long, TValue> GetRange(long indexStart, long indexStop, AbsentValueBehavior behavior)
        {
            var result = new ListDictionary<long, TValue>();
            foreach (var kv in EnumerateRange(indexStart, indexStop, behavior))
            {
                result[kv.Key] = kv.Value;
            }
            return result;
        }

        public IEnumerable<TValue> EnumerateValues(long indexStart, long indexStop)
        {
            return EnumerateValues(indexStart, indexStop, DefaultBehavior);
        }

        /// <summary>
        /// The arguments are checked when this is called, while the values are produced lazily
        /// during enumeration.
        /// </summary>
        public IEnumerable<TValue> EnumerateValues(long indexStart, long indexStop, AbsentValueBehavior behavior)
        {
            if (indexStart < 0 || indexStop < 0)
            {
                throw new IndexOutOfRangeException();
            }
            return new ValueEnumerableImpl(this, indexStart, indexStop, behavior);
        }

        public List<TValue> GetValues(long indexStart, long indexStop)
        {
            return new List<TValue>(EnumerateValues(indexStart, indexStop));
        }

        public List<TValue> GetValues(long indexStart, long indexStop, AbsentValueBehavior behavior)
        {
            return new List<TValue>(EnumerateValues(indexStart, indexStop, behavior));
        }

        /// <summary>
        /// Entries always carry prior information whatever DefaultBehavior is set to. Its
        /// enumerator registers no validator, so changes made during enumeration are not detected.
        /// </summary>
        public IEnumerable<Entry> EnumerateEntries(long indexStart, long indexStop)
        {
            if (indexStart < 0 || indexStop < 0)
            {
                throw new IndexOutOfRangeException();
            }
            return new EntryEnumerableImpl(this, indexStart, indexStop);
        }
        public List<Entry> GetEntries(long indexStart, long indexStop)
        {
            return new List<Entry>(EnumerateEntries(indexStart, indexStop));
        }

        /// <summary>
        /// Shared stepping logic for the key/value enumerators. m_indexCurrent of -1 marks the
        /// position before the first index, which cannot clash because indices are non-negative.
        /// The validator is created in the constructor, so only changes made after GetEnumerator
        /// cause a throw. Subclasses plug in through the before/after hooks.
        /// </summary>
        private abstract class BaseEnumerator : IEnumerator<KeyValuePair<long, TValue>>
        {
            protected SparseArray<TValue> m_parent;
            protected long m_indexStart;
            protected long m_indexStop;
            protected long m_indexCurrent;

            EnumeratorValidator m_Validator;
            protected abstract KeyValuePair<long, TValue> _Current { get; }

            protected BaseEnumerator(SparseArray<TValue> parent, long indexStart, long indexStop)
            {
                this.m_parent = parent;
                this.m_indexStart = indexStart;
                this.m_indexStop = indexStop;
                this.m_indexCurrent = -1;
                m_Validator = new EnumeratorValidator(m_parent);
            }

            #region IEnumerator Members
            public KeyValuePair<long, TValue> Current
            {
                get { return _Current; }
            }

            object IEnumerator.Current
            {
                get { return _Current; }
            }

            public void Dispose()
            {
                if (m_Validator != null)
                {
                    m_Validator.Dispose();
                    m_Validator = null;
                }
            }

            public void Reset()
            {
                _BeforeReset();
                m_indexCurrent = -1;
                _AfterReset();
            }

            /// <summary>
            /// Example with start 3 and stop 5: it yields 3, 4 and 5, then the fourth call resets
            /// and returns false, so a further call would start again at 3.
            /// </summary>
            public bool MoveNext()
            {
                //Make sure the container has not been modified since this enumerator was constructed
                m_Validator.Validate();
                _BeforeMoveNext();
                if (m_indexCurrent == -1)
                {
                    m_indexCurrent = m_indexStart;
                }
                else
                {
                    ++m_indexCurrent;
                }
                if (m_indexCurrent <= m_indexStop)
                {
                    _AfterMoveNext();
                    return true;
                }
                Reset();
                return false;
            }
            #endregion

            protected virtual void _BeforeReset() { }
            protected virtual void _AfterReset() { }
            protected virtual void _BeforeMoveNext() { }
            protected virtual void _AfterMoveNext() { }
        }

        private class DefaultEnumerator : BaseEnumerator
        {
            internal DefaultEnumerator(SparseArray<TValue> parent, long indexStart, long indexStop)
                : base(parent, indexStart, indexStop)
            { }

            /// <summary>
            /// Computed on every read of Current, so an unassigned reference-type index returns a
            /// new default instance each time.
            /// </summary>
            protected override KeyValuePair<long, TValue> _Current
            {
                get
                {
                    return new KeyValuePair<long, TValue>(
                        m_indexCurrent,
                        m_parent.Get(m_indexCurrent, AbsentValueBehavior.Default));
                }
            }
        }

        /// <summary>
        /// Carries the last value seen forward across unassigned indices. Example with {2:a,5:b}
        /// over 3..6: 3 and 4 give a, and 5 and 6 give b.
        /// </summary>
        private class KnownPriorEnumerator : BaseEnumerator
        {
            private TValue m_ValueCurrent;
            internal KnownPriorEnumerator(SparseArray<TValue> parent, long indexStart, long indexStop)
                : base(parent, indexStart, indexStop)
            {
            }

            protected override KeyValuePair<long, TValue> _Current
            {
                get { return new KeyValuePair<long, TValue>(m_indexCurrent, m_ValueCurrent); }
            }

            protected override void _BeforeMoveNext()
            {
                base._BeforeMoveNext();
            }

            protected override void _AfterMoveNext()
            {
                base._AfterMoveNext();
                // The indexer is safe here because HasValue has confirmed the index is assigned,
                // so DefaultBehavior is not consulted.
                if (m_parent.HasValue(m_indexCurrent))
                {
                    m_ValueCurrent = m_parent[m_indexCurrent];
                }
                //Offset of no value defined at first index
                else if (m_indexCurrent == m_indexStart)
                {
                    // Only the first index needs a lookup for its prior value; later gaps reuse
                    // the carried m_ValueCurrent.
                    m_ValueCurrent = m_parent.GetKnownPrior(m_indexStart);
                }
            }

            protected override void _BeforeReset()
            {
                base._BeforeReset();
            }

            /// <summary>
            /// Clears the carried value so a restarted pass seeds it again from the start index.
            /// </summary>
            protected override void _AfterReset()
            {
                m_ValueCurrent = default(TValue);
            }
        }

        private class EnumerableImpl : IEnumerable<KeyValuePair<long, TValue>>
        {
            SparseArray<TValue> m_parent;
            long m_indexStart;
            long m_indexStop;
            AbsentValueBehavior m_behavior;

            internal EnumerableImpl(SparseArray<TValue> parent, long indexStart, long indexStop, AbsentValueBehavior behavior)
            {
                this.m_parent = parent;
                this.m_indexStart = indexStart;
                this.m_indexStop = indexStop;
                this.m_behavior = behavior;
            }

            /// <summary>
            /// Any behavior other than Default picks the carry-forward enumerator.
            /// </summary>
            public IEnumerator<KeyValuePair<long, TValue>> GetEnumerator()
            {
                if (m_behavior != AbsentValueBehavior.Default)
                {
                    return new KnownPriorEnumerator(m_parent, m_indexStart, m_indexStop);
                }
                return new DefaultEnumerator(m_parent, m_indexStart, m_indexStop);
            }

            System.Collections.IEnumerator IEnumerable.GetEnumerator()
            {
                if (m_behavior != AbsentValueBehavior.Default)
                {
                    return new KnownPriorEnumerator(m_parent, m_indexStart, m_indexStop);
                }
                return new DefaultEnumerator(m_parent, m_indexStart, m_indexStop);
            }
        }

        /// <summary>
        /// Projects Value out of a key/value enumerator; disposing it forwards to the inner
        /// enumerator so its validator is unregistered.
        /// </summary>
        private class BaseValueEnumerator : IEnumerator<TValue>
        {
            BaseEnumerator m_BaseEnumerator;

            internal BaseValueEnumerator(BaseEnumerator e)
            {
                m_BaseEnumerator = e;
            }

            public TValue Current
            {
                get { return m_BaseEnumerator.Current.Value; }
            }

            object IEnumerator.Current
            {
                get { return m_BaseEnumerator.Current.Value; }
            }

            public void Dispose()
            {
                if (m_BaseEnumerator != null)
                {
                    m_BaseEnumerator.Dispose();
                    m_BaseEnumerator = null;
                }
            }

            public void Reset()
            {
                m_BaseEnumerator.Reset();
            }

            public bool MoveNext()
            {
                return m_BaseEnumerator.MoveNext();
            }
        }

        private class ValueEnumerableImpl : IEnumerable<TValue>
        {
            SparseArray<TValue> m_parent;
            long m_indexStart;
            long m_indexStop;
            AbsentValueBehavior m_behavior;

            internal ValueEnumerableImpl(SparseArray<TValue> parent, long indexStart, long indexStop, AbsentValueBehavior behavior)
            {
                this.m_parent = parent;
                this.m_indexStart = indexStart;
                this.m_indexStop = indexStop;
                this.m_behavior = behavior;
            }

            /// <summary>
            /// Builds a new key/value enumerator for each call, chosen the same way as in
            /// EnumerableImpl, and wraps it for values.
            /// </summary>
            public IEnumerator<TValue> GetEnumerator()
            {
                BaseEnumerator e;
                if (m_behavior != SparseArray<TValue>.AbsentValueBehavior.Default)
                {
                    e = new KnownPriorEnumerator(m_parent, m_indexStart, m_indexStop);
                }
                else
                {
                    e = new DefaultEnumerator(m_parent, m_indexStart, m_indexStop);
                }

                return new BaseValueEnumerator(e);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                BaseEnumerator e;
                if (m_behavior != SparseArray<TValue>.AbsentValueBehavior.Default)
                {
                    e = new KnownPriorEnumerator(m_parent, m_indexStart, m_indexStop);
                }
                else
                {
                    e = new DefaultEnumerator(m_parent, m_indexStart, m_indexStop);
                }

                return new BaseValueEnumerator(e);
            }
        }

        /// <summary>
        /// Walks every index in the range and builds one Entry per step, carrying the latest
        /// assigned index and value forward. Example with {2:a,5:b} over 3..6: 3 and 4 give prior
        /// 2/a, 5 is assigned, and 6 gives prior 5/b.
        /// </summary>
        private class EntryEnumerator : IEnumerator<Entry>
        {
            SparseArray<TValue> m_parent;
            long m_indexStart;
            long m_indexStop;

            Entry m_EntryCurrent;
            long m_indexCurrent;
            TValue m_ValueCurrent;
            long m_IndexOfValueCurrent;

            internal EntryEnumerator(SparseArray<TValue> parent, long indexStart, long indexStop)
            {
                this.m_parent = parent;
                this.m_indexStart = indexStart;
                this.m_indexStop = indexStop;

                // Reset sets up the -1 "before first" marker that MoveNext checks.
                Reset();
            }

            public Entry Current
            {
                get { return m_EntryCurrent; }
            }

            object IEnumerator.Current
            {
                get { return m_EntryCurrent; }
            }

            /// <summary>
            /// Nothing to release, since this enumerator never registered a validator.
            /// </summary>
            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                if (m_indexCurrent == -1)
                {
                    m_indexCurrent = m_indexStart;
                }
                else
                {
                    ++m_indexCurrent;
                }
                if (m_indexCurrent <= m_indexStop)
                {
                    if (m_parent.HasValue(m_indexCurrent))
                    {
                        m_ValueCurrent = m_parent[m_indexCurrent];
                        m_IndexOfValueCurrent = m_indexCurrent;
                        m_EntryCurrent = new Entry()
                        {
                            Index = m_indexCurrent,
                            IsAssigned = true,
                            Value = m_ValueCurrent,
                            KnownPriorValue = m_ValueCurrent,
                            KnownPriorIndex = m_indexCurrent
                        };
                    }
                    //Offset of no value defined at first index
                    else
                    {
                        // Only the first index needs a prior lookup; later unassigned indices
                        // reuse the index and value carried from the last assigned step.
                        if (m_indexCurrent == m_indexStart)
                        {
                            m_IndexOfValueCurrent = m_parent.GetKnownPriorIndex(m_indexStart);
                            // With no prior index (-1), the carried value becomes a default value.
                            m_ValueCurrent = (m_IndexOfValueCurrent >= 0) ? m_parent[m_IndexOfValueCurrent] : m_parent._DefaultValue;
                        }
                        m_EntryCurrent = new Entry()
                        {
                            Index = m_indexCurrent,
                            IsAssigned = false,
                            Value = m_parent._DefaultValue,
                            KnownPriorValue = m_ValueCurrent,
                            KnownPriorIndex = m_IndexOfValueCurrent
                        };
                    }
                    return true;
                }
                Reset();
                return false;
            }

            public void Reset()
            {
                m_ValueCurrent = default(TValue);
                m_EntryCurrent = null;
                m_indexCurrent = -1;
            }
        }

        private class EntryEnumerableImpl : IEnumerable<Entry>
        {
            SparseArray<TValue> m_parent;
            long m_indexStart;
            long m_indexStop;

            internal EntryEnumerableImpl(SparseArray<TValue> parent, long indexStart, long indexStop)
            {
                this.m_parent = parent;
                this.m_indexStart = indexStart;
                this.m_indexStop = indexStop;
            }

            /// <summary>
            /// Each call starts a new, independent enumerator over the same range.
            /// </summary>
            public IEnumerator<Entry> GetEnumerator()
            {
                return new EntryEnumerator(m_parent, m_indexStart, m_indexStop);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new EntryEnumerator(m_parent, m_indexStart, m_indexStop);
            }
        }
        #endregion
    }
}
