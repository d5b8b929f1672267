using System.Linq;
using System.Text;

using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// helps build query expression: select, order by, group by and where clauses
    /// </summary>
    public abstract class QueryChainBuilder
    {
        #region fields and constructors
        protected string m_Section = string.Empty;
        protected string m_ConcatRule = string.Empty;

        protected StringBuilder m_QueryClauseChain = new StringBuilder();

        /// <summary>
        /// Each builder takes the static default in force when it is created; later changes to
        /// DefaultUseParenthesis do not affect it.
        /// </summary>
        private bool m_bUseParenthesis = s_DefaultUseParenthesis;

        public QueryChainBuilder(string strQuerySection, string strConcatRule)
        {
            m_Section = strQuerySection;
            m_ConcatRule = strConcatRule;
        }
        #endregion

        #region properties
        private static bool s_DefaultUseParenthesis = true;
        public static bool DefaultUseParenthesis
        {
            get { return s_DefaultUseParenthesis; }
            set { s_DefaultUseParenthesis = value; }
        }

        /// <summary>
        /// should the query chain clause be inside parenthesis (default is true)
        /// </summary>
        public bool UseParenthesis
        {
            get { return m_bUseParenthesis; }
            set { m_bUseParenthesis = value; }
        }

        /// <summary>
        /// get the entire query section, e.g. SELECT a, b, c --- or --- ORDER BY a ASC, b DESC --- or --- GROUP BY a, b
        /// </summary>
        public string QuerySection
        {
            get
            {
                // An empty chain gives an empty string, so an unused section can be appended
                // without a check; otherwise the result starts with a space, e.g. " ORDER BY a
                // ASC".
                if (m_QueryClauseChain.IsNullOrEmpty())
                    return string.Empty;
                else
                    return " " + m_Section + " " + m_QueryClauseChain.ToString();
            }
        }

        /// <summary>
        /// clause part only, no section name
        /// </summary>
        public string QueryClause
        {
            get { return m_QueryClauseChain.ToString(); }
            // Setting this replaces the whole chain, and the value is used as given.
            set { m_QueryClauseChain = new StringBuilder(value); }
        }

        public bool IsEmpty
        {
            get { return m_QueryClauseChain.IsNullOrEmpty(); }
        }
        #endregion

        #region methods
        public void AddClause(string strClause)
        {
            m_QueryClauseChain.AppendDelimited(strClause, m_ConcatRule, m_bUseParenthesis);
        }

        /// <summary>
        /// same as appending a string clause, but this is given a version 
        /// targeted to be conveyed from another CRUD object or instance
        /// </summary>
        /// <param name="qb"></param>
        public void AddClause(QueryChainBuilder qb)
        {
            // A clause taken from another builder is always wrapped in parentheses, whatever
            // UseParenthesis says, so a chain joined with OR stays grouped inside AND.
            m_QueryClauseChain.AppendDelimited(qb.QueryClause, m_ConcatRule, true);
        }
        #endregion

        #region subroutines
        public static string FullFieldName(string strTableAlias, string strField)
        {
            // ("t", "a") gives "t.a"; with no alias the field is returned unchanged.
            string sFullField = strField;

            if (!strTableAlias.IsNullOrEmpty())
                sFullField = strTableAlias + "." + strField;

            return sFullField;
        }
        #endregion
    }

    public abstract class FieldChainBuilder : QueryChainBuilder
    {
        /// <summary>
        /// Field lists are joined with commas and never wrapped in parentheses.
        /// </summary>
        protected FieldChainBuilder(string section) : base(section, ",") { UseParenthesis = false; }

        public virtual void AddField(string strTable, string strField)
        {
            AddField(FullFieldName(strTable, strField));
        }

        public void AddField(string strFieldExpression)
        {
            AddClause(strFieldExpression);
        }
    }
}
