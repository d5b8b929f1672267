/*
 * Extension helpers that copy, merge and look up entries across dictionaries. The copy and merge
 * methods write into the target in place and return early on a null source. The multi-key lookups
 * all go through one private loop that tries candidate keys in the collection's order and stops at
 * the first hit, so which key wins depends on that order. A last helper flattens a
 * NameValueCollection into a string dictionary.
 */
using System.Collections.Generic;
using EVRIVIK.Internal;

namespace EVRIVIK.Common
{
    public static class DictionaryExt {
        /// <summary>
        /// Values that IsNullOrEmpty reports are skipped, so such a value never replaces an
        /// existing target entry; other values overwrite or add the key, and keys found only in the
        /// target stay as they were.
        /// </summary>
        public static void CopyNonEmptyElementsFrom<Tk>(this Dictionary<Tk, string> dictTarget,
                                                        Dictionary<Tk, string> dictSource) {
            if (dictSource == null)
                return;

            foreach (Tk key in dictSource.Keys) {
                if (!dictSource[key].IsNullOrEmpty())
                    dictTarget[key] = dictSource[key];
            }
        }
        /// <summary>
        /// Every source entry overwrites or adds its key in the target, so on shared keys the
        /// source wins; the target is not cleared first.
        /// </summary>
        public static void CopyFrom<Tk, Tv>(this Dictionary<Tk, Tv> dictTarget,
                                            Dictionary<Tk, Tv> dictSource) {
            if (dictSource == null)
                return;

            foreach (Tk key in dictSource.Keys) {
                dictTarget[key] = dictSource[key];
            }
        }



        /// <summary>
        /// Returns whether any of the keys is present, with value from the first match or
        /// default(Tv) when none matches; the local key only fills the out parameter.
        /// </summary>
        public static bool TryGetValue<Tk, Tv>(this Dictionary<Tk, Tv> dict,
                                               ICollection<Tk> keys,
                                               out Tv value) {
            Tk key = default(Tk);
            return _ResolveMultipleKeys(dict, keys, out key, out value);
        }
        /// <summary>
        /// Same lookup, but also reports which key matched, or default(Tk) on a miss.
        /// </summary>
        public static bool TryGetValue<Tk, Tv>(this Dictionary<Tk, Tv> dict,
                                               ICollection<Tk> keys,
                                               out Tv value,
                                               out Tk key) {
            return _ResolveMultipleKeys(dict, keys, out key, out value);
        }
        /// <summary>
        /// Convenience function. Returns default(Tk) (essentially "null") if no keys matched.
        /// e.g.
        ///     Untyped someValue = rsrc.mapTypes.ResolveMultipleKeys(packed.mappingTypesRemote, out matchValueTmp);
        /// </summary>
        public static Tk ResolveMultipleKeys<Tk, Tv>(this Dictionary<Tk, Tv> dict,
                                                   ICollection<Tk> keys,
                                                   out Tv value) {
            Tk key = default(Tk);
            // The found flag is dropped here, so callers learn of a miss only through the returned
            // key.
            _ResolveMultipleKeys(dict, keys, out key, out value);
            return key;
        }
        /// <summary>
        /// Keys are tried in enumeration order, and the first one present wins: with keys [x, y]
        /// and a dictionary holding both, this returns x and x's value. An empty keys collection
        /// returns false with both outs left at default.
        /// </summary>
        private static bool _ResolveMultipleKeys<Tk, Tv>(this Dictionary<Tk, Tv> dict,
                                                         ICollection<Tk> keys,
                                                         out Tk keyOut,
                                                         out Tv valueOut) {
            keyOut = default(Tk);
            valueOut = default(Tv);
            foreach (Tk key in keys) {
                // Dictionary.TryGetValue sets valueOut to default on each miss, so after a full
                // miss valueOut is still default(Tv).
                if (dict.TryGetValue(key, out valueOut)) {
                    keyOut = key;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// EXTREMELY BASIC AND UNOPTIMIZED implementation of Dictionary<Tk, Tv> dictionaries= ...
        /// dictionaries.DefaultTryGetValue(...)
        /// </summary>
        public static bool TryGetValue<Tk, Tv>(this ICollection<Dictionary<Tk, Tv>> dictionaries, Tk key, out Tv value) {
            // The first dictionary that holds the key supplies the value, even if later ones hold
            // it too.
            value = default(Tv);
            foreach (Dictionary<Tk, Tv> dict in dictionaries) {
                if (dict.TryGetValue(key, out value))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the source entries into the target. A key the target holds takes the source
        /// value only with bOverwriteExisting, or throws with bThrowOnExisting; a key it lacks is
        /// added only with bAddMissing. Null source values are skipped unless bIncludeNullValues.
        /// </summary>
        public static void Merge<Tk, Tv>(this Dictionary<Tk, Tv> dictTarget,
                                         IEnumerable<KeyValuePair<Tk, Tv>> source,
                                         bool bOverwriteExisting, bool bAddMissing, bool bThrowOnExisting,
                                         bool bIncludeNullValues = true) {
            if (source == null)
                return;
            foreach (var kv in source) {
                // Null values are dropped before the key check, so an excluded null never triggers
                // the existing-key throw.
                if (!bIncludeNullValues && kv.Value == null)
                    continue;
                if (dictTarget.ContainsKey(kv.Key)) {
                    // The throw is checked before the overwrite, so with both flags set an
                    // existing key throws, and entries already merged from earlier in the source
                    // stay in the target.
                    if (bThrowOnExisting)
                        throw new System.ArgumentException("Key already exists: " + kv.Key);
                    if (bOverwriteExisting)
                        dictTarget[kv.Key] = kv.Value;
                }
                else if (bAddMissing)
                    dictTarget.Add(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// A key with several values gets them joined by commas, as the collection's indexer gives
        /// them.
        /// </summary>
        public static Dictionary<string, string> ToDictionary(this System.Collections.Specialized.NameValueCollection collection) {
            var ret = new Dictionary<string, string>();
            foreach (string key in collection.AllKeys)
                ret[key] = collection[key];
            return ret;
        }
    }
}
