/*
 * Base for condition clauses whose parts are joined by " AND ", or by a given rule padded with
 * spaces.
 */
namespace EVRIVIK.DataAccess
{
    public abstract class QueryConditionBuilder : QueryChainBuilder
    {
        public QueryConditionBuilder(string strPart) : base(strPart, " AND ") { }
        public QueryConditionBuilder(string strPart, string strRule) : base(strPart, " " + strRule + " ") { }
    }
}
