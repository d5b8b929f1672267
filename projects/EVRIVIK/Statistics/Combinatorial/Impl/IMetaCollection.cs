namespace EVRIVIK.Statistics.Combinatorial.Impl {

    //A meta collection. We do not hold the elements of the set,
    //but we know the generation process and provide Count and IEnumerator<IList<T>>
    //interfaces.

    using System.Collections.Generic;

    internal enum GenerateOption {
        /// <summary>
        /// WithRepetition allows the same element to appear more than once within one generated
        /// list.
        /// </summary>
        WithoutRepetition,
        WithRepetition
    }

    //A generator of sequences
    //  - IEnumerable<IList<T>> provides the sequence of generated IList blocks
    //  - Count provides the number of generated blocks.
    //  - Type tells whether elements may repeat within a generated IList object.
    internal interface IMetaCollection<T> : IEnumerable<IList<T>>, System.Collections.IEnumerable {
        /// <summary>
        /// Count is the number of generated lists; it is a long because combinatorial counts grow
        /// quickly. The lists themselves are not stored but produced by the enumerator.
        /// </summary>
        long Count { get; }
        GenerateOption Type { get; } //WithRepetition or WithoutRepetition
        /// <summary>
        /// UpperIndex and LowerIndex are the bounds used by the generation process.
        /// </summary>
        int UpperIndex { get; }
        int LowerIndex { get; }
    }
}
