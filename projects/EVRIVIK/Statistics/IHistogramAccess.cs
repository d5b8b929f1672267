namespace EVRIVIK.Statistics {
    using System.Collections.Generic;

    /*
     * Contains basic histogram operations:
     *  - getting the given element
     *  - getting the elements that are maximal (several of those IN CASE they coincide).
     *  - getting the probability of a slot, relative to the maximum or to the total.
     *  - getting the histogram as a dictionary.
    */
    public interface IHistogramAccess<TKey, TValue> {
        /// <summary>
        /// Probability is the slot's value divided by the total, whereas RelativeToMax divides by
        /// the largest value. For example, with counts 2, 3 and 5, the slot with 5 gives 0.5 and
        /// 1.0.
        /// </summary>
        double Probability(TKey slot);
        double RelativeToMax(TKey slot);
        TValue this[TKey slot] { get; }
        int Count { get; }
        List<TKey> Keys { get; }
        /// <summary>
        /// More than one key is returned when several slots share the maximum value.
        /// </summary>
        List<TKey> KeysWithMaxValues();
        Dictionary<TKey, TValue> AsDictionary { get; }
    }
}
