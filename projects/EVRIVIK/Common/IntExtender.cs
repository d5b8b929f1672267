/*
 * An int range test that is exclusive by default and inclusive on request.
 */
namespace EVRIVIK.Common
{
    public static class IntExtender
    {
        /// <summary>
        /// Thank you http://stackoverflow.com/questions/3913731/most-elegant-way-to-test-if-a-variable-is-between-two-others
        /// </summary>
        public static bool Between(this int num, int lower, int upper, bool inclusive = false)
        {
            // E.g. 5 with bounds 1 and 5 is false exclusive, true inclusive.
            return inclusive
                ? lower <= num && num <= upper
                : lower < num && num < upper;
        }
    }
}
