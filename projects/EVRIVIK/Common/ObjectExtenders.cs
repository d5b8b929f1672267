using System.Collections.Generic;
using System.Linq;

namespace EVRIVIK.Common
{
    /// <summary>
    /// Extensions for any value or sequence.
    /// </summary>
    public static partial class ObjectExtenders
    {
        public static bool In<T>(this T value, params T[] set) { return value.In((IEnumerable<T>)set); }
        public static bool In<T>(this T value, IEnumerable<T> set) { return set.Contains(value); }
        public static bool NotIn<T>(this T value, params T[] set) { return !value.In((IEnumerable<T>)set); }
        public static bool NotIn<T>(this T value, IEnumerable<T> set) { return !value.In(set); }

        /// <summary>
        /// The rules of ValueAssistant.IsNullValue: null, DBNull, Guid.Empty, '\0', the "no date"
        /// DateTimes and blank wrappers are null values.
        /// </summary>
        public static bool IsNullValue<T>(this T value) { return ValueAssistant.IsNullValue(value); }
        public static bool IsNotNullValue<T>(this T value) { return !ValueAssistant.IsNullValue(value); }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) { return items == null || !items.Any(); }
        public static bool IsNotEmpty<T>(this IEnumerable<T> items) { return !items.IsNullOrEmpty(); }

        /// <summary>
        /// With bAllNullIsEmpty, a sequence that holds only nulls counts as empty too.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items, bool bAllNullIsEmpty) { return items.IsNullOrEmpty() || (bAllNullIsEmpty && items.All(i => i == null)); }
        public static bool IsNotEmpty<T>(this IEnumerable<T> items, bool bAllNullIsEmpty) { return !items.IsNullOrEmpty(bAllNullIsEmpty); }
    }
}

namespace EVRIVIK.Internal
{
}
