using System;
using System.Linq;
using System.Collections.Generic;

namespace EVRIVIK.Common {
    using EVRIVIK.Instrumentation;
    public static class ListExt {
        public static void Combine<T>(this List<T> target, IEnumerable<IEnumerable<T>> sources) {
            if (sources == null)
                return;
            // Each source is appended whole, duplicates included; a null source inside the
            // sequence is skipped by CopyFrom.
            foreach (IEnumerable<T> source in sources) target.CopyElementsFrom<T>(source);
        }
        public static void Combine<T>(this List<T> target, params IEnumerable<T>[] sources) {
            if (sources.IsNullOrEmpty())
                return;
            foreach (IEnumerable<T> source in sources) target.CopyElementsFrom<T>(source);
        }

        /// <summary>
        /// Since the equals test is called dynamically from the framework, 
        /// the semantics of the = sign (new) dont apply.    This code is NOT
        /// so clever as it uses the target's test. But for most clients that is 
        /// undoubtedly what they'd expect.
        /// "CopyElementsFrom" adds a list's worth of a lists existing elements to the end of another.
        /// </summary>
        public static void CopyElementsFrom<T>(this List<T> target, IEnumerable<T> source) {
            target.CopyFrom(source, false);
        }
        public static void CopyNewElementsFrom<T>(this List<T> target, IEnumerable<T> source) {
            target.CopyFrom(source, true);
        }
        /// <summary>
        /// With copyOnlyNew, each Contains check sees elements already added from this same source,
        /// so duplicates inside the source are added only once. Each check is a linear scan, making
        /// the copy quadratic.
        /// </summary>
        public static void CopyFrom<T>(this List<T> target, IEnumerable<T> source, bool copyOnlyNew) {
            if (source == null)
                return;
            foreach (T element in source)
                if (!copyOnlyNew || !target.Contains(element))
                    target.Add(element);
        }

        public static void CopyNewNonEmptyElementsFrom(this List<string> target,
                                                               IEnumerable<string> source) {
            target.CopyNonEmptyElementsFrom(source, true);
        }
        public static void CopyNonEmptyElementsFrom(this List<string> target,
                                                            IEnumerable<string> source,
                                                            bool copyOnlyNew) {
            if (source == null)
                return;
            // The newness check runs before the emptiness check; an empty element is never added
            // either way.
            foreach (string element in source)
                if (!copyOnlyNew || !target.Contains(element))
                    if (!element.IsNullOrEmpty())
                        target.Add(element);
        }

        public static void AddIfNotEmpty(this List<string> list,
                                                 string element) {
            if (!list.Contains(element))
                list.Add(element);
        }
        public static void AddIfNewAndNotEmpty(this List<string> list,
                                                string element) {
            if (element.IsNullOrEmpty())
                return;
            if (!list.Contains(element))
                list.Add(element);
        }

        public static bool IsNullOrEmpty<T>(this List<T> list) {
            return list == null || list.Count == 0;
        }

        public static bool IsNotEmpty<T>(this List<T> list) {
            return !list.IsNullOrEmpty();
        }

        /// <summary>
        /// Lets callers choose case or culture rules, e.g. OrdinalIgnoreCase makes "ABC" match
        /// "abc".
        /// </summary>
        public static bool Contains(this List<string> list, string value, StringComparison comparison) {
            foreach (var s in list) {
                if (string.Compare(s, value, comparison) == 0)
                    return true;
            }
            return false;
        }




        public static bool Contains<T>(this List<T> listContainer, List<T> listSource) {
            return -1 != listContainer.IndexOf(listSource);
        }
        /// <summary>
        /// Contains is not enough
        /// </summary>
        public static int IndexOf<T>(this List<T> listContainer,
                                     List<T> listSource) {
            if (listContainer.IsNullOrEmpty() ||
                listSource.IsNullOrEmpty())
                return -1;

            // The last start position that can still fit the whole sequence is Count -
            // source.Count; a longer source gives no iterations.
            for (int i = 0; i < listContainer.Count - listSource.Count + 1; i++) {
                // first member in a match sequence
                T containerElt = listContainer[i];
                T nextSourceElt = listSource[0];
                // Two nulls count as equal; object.Equals compares everything else, including
                // boxed value types.
                if ((containerElt != null || nextSourceElt != null)  // implicit exists criterion
                     && !object.Equals(containerElt, nextSourceElt))
                    continue;
                // Unsatisified, iterate until match *complete* fail
                bool succeeded = true;
                int j = 1;
                for (; j < listSource.Count && i + j < listContainer.Count; j++) {
                    containerElt = listContainer[i + j];
                    nextSourceElt = listSource[j];
                    if ((containerElt != null || nextSourceElt != null)  // implicit exists criterion
                         && !object.Equals(containerElt, nextSourceElt)) {
                        succeeded = false;
                        break; // sequence failed at >=1 iteration, fail.
                    }
                }
                //!fail test
                if (succeeded && j < listSource.Count)
                    succeeded = false;  // false only in the edge case when they're exactly proportioned.
                if (succeeded) // indexes are "0 based" so are indexecs. Not a scalar index, we have a sequence index.
                    return i;
            }
            //no (entire) sequential match found.
            return -1;
        }

        /// <summary>
        /// Order follows the dictionary's key enumeration, not necessarily first appearance. A null
        /// item throws from the dictionary indexer.
        /// </summary>
        public static List<T> Unique<T>(this List<T> list) where T : IComparable {
            Dictionary<T, bool> d = new Dictionary<T, bool>();
            foreach (T item in list) d[item] = true;
            return new List<T>(d.Keys);
        }

        /// <summary>
        /// Basically a deepener for collections.
        /// </summary>
        public static void ClearDeep<T>(this List<T> container,
                                                        string cleanUpMethod = "") {
            // Each element is wrapped in an ObjectScope and disposed at once, with cleanUpMethod
            // passed along, before the list is emptied.
            foreach (T thing in container) {
                using (new ObjectScope<T>(thing, cleanUpMethod));
            }
            container.Clear();
        }
    }
}
