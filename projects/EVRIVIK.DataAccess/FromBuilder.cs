/*
 * Builds the FROM section of a query by passing table clauses to the inherited AddClause. A table
 * is added either as a bare expression or, when an ON builder is supplied, as "<join keyword>
 * <table expression> <ON section>". The join keyword is the Tag attribute text of the JoinType
 * member. AddJoinTable returns an OnClause meant for a using block: the caller adds field
 * equalities to its Builder, and disposing it adds the join. Joins therefore appear in the order
 * their OnClause objects are disposed, not the order they are created.
 */
using System;

using EVRIVIK.Reflection;
using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
    public class FromBuilder : QueryChainBuilder
    {
        public enum JoinType
        {
            [EnumElement.Tag("INNER JOIN")]
            Inner,
            [EnumElement.Tag("LEFT OUTER JOIN")]
            LeftOuter,
            [EnumElement.Tag("RIGHT OUTER JOIN")]
            RightOuter,
            /// <summary>
            /// Tagged "FULL OUTER JOIN".
            /// </summary>
            [EnumElement.Tag("FULL OUTER JOIN")]
            FullOuter
        }

        public FromBuilder() : base("FROM", "")
        { UseParenthesis = false; }

        /// <summary>
        /// Overloads without a JoinType argument default to an inner join.
        /// </summary>
        public OnClause AddJoinTable(string strTable, string strTableAlias)
        { return AddJoinTable(strTable, strTableAlias, JoinType.Inner); }
        public OnClause AddJoinTable(string strTable, string strTableAlias, JoinType type)
        { return AddJoinTable(TableExpression(strTable, strTableAlias), type); }

        public OnClause AddJoinTable(string strTableExpression)
        { return AddJoinTable(strTableExpression, JoinType.Inner); }
        /// <summary>
        /// Nothing is added to this builder here; an OnClause that is never disposed leaves no
        /// clause behind.
        /// </summary>
        public OnClause AddJoinTable(string strTableExpression, JoinType type)
        { return new OnClause(this, strTableExpression, type); }


        public void AddTable(string strTable, string strTableAlias, OnClauseBuilder fields = null)
        { AddTable(strTable, strTableAlias, JoinType.Inner, fields); }
        public void AddTable(string strTable, string strTableAlias, JoinType type, OnClauseBuilder fields)
        { AddTable(TableExpression(strTable, strTableAlias), type, fields); }

        public void AddTable(string strTableExpression, OnClauseBuilder fields = null)
        { AddTable(strTableExpression, JoinType.Inner, fields); }
        /// <summary>
        /// When fields is null the expression is added bare, so the join type is ignored; e.g.
        /// ("Orders AS o", LeftOuter, b) gives "LEFT OUTER JOIN Orders AS o " followed by
        /// b.QuerySection.
        /// </summary>
        public void AddTable(string strTableExpression, JoinType type, OnClauseBuilder fields)
        {
            string strClause = (fields != null) ? string.Format("{0} {1} {2}", Common.Enumeration.ToEnumElement(type).Tag, strTableExpression, fields.QuerySection) : strTableExpression;
            AddClause(strClause);
        }

        /// <summary>
        /// Appends the alias only when it is non-empty, e.g. ("Orders", "o") gives "Orders AS o"
        /// and ("Orders", "") gives "Orders".
        /// </summary>
        private string TableExpression(string strTableName, string strTableAlias)
        {
            string retVal = strTableName;
            if (!strTableAlias.IsNullOrEmpty())
            {
                retVal += " AS " + strTableAlias;
            }
            return retVal;
        }

        public class OnClauseBuilder : QueryChainBuilder
        {
            public OnClauseBuilder() : base("ON", " AND ")
            { }

            /// <summary>
            /// Each call adds one equality of the left table's field to the right table's field,
            /// with each side's name built by the inherited FullFieldName.
            /// </summary>
            public void AddJoin(string strLT, string strLF, string strRT, string strRF)
            {
                string strClause = string.Format("{0}={1}", FullFieldName(strLT, strLF), FullFieldName(strRT, strRF));
                AddClause(strClause);
            }
        }
        public class OnClause : IDisposable
        {
            private FromBuilder m_parent;
            private OnClauseBuilder m_builder = new OnClauseBuilder();
            private string m_expression;
            private JoinType m_type;

            internal OnClause(FromBuilder fb, string strTableExpression, JoinType type)
            {
                m_parent = fb;
                m_expression = strTableExpression;
                m_type = type;
            }
            public OnClauseBuilder Builder
            {get {return m_builder;}}

            #region IDisposable Members

            /// <summary>
            /// Clearing m_parent makes a second Dispose do nothing, and afterwards Builder returns
            /// null.
            /// </summary>
            public void Dispose()
            {
                if (m_parent != null)
                {
                    m_parent.AddTable(m_expression, m_type, m_builder);
                    m_parent = null;
                    m_builder = null;
                }
            }

            #endregion
        }
    }
}
