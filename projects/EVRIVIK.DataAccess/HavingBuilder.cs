/*
 * Builds a HAVING section; all of its behaviour comes from QueryConditionBuilder.
 */
using static EVRIVIK.Reflection.EnumElement;
using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
    public class HavingBuilder : QueryConditionBuilder
    {
        public HavingBuilder() : base("HAVING")
        { }
    }
}
