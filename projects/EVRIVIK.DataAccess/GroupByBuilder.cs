/*
 * Builds a comma-separated GROUP BY clause through the inherited field-chain methods.
 */
namespace EVRIVIK.DataAccess
{
    public class GroupByBuilder : FieldChainBuilder
    {
        public GroupByBuilder() : base("GROUP BY") { }
    }
}
