/*
 * Builds WHERE condition sections, joining conditions with a rule taken from a ConditionOperator
 * name or a raw string. Grouped conditions go through InnerExpression, which creates a child
 * WhereBuilder wrapped in an Inner. The caller fills Inner.Builder, and disposing the Inner adds
 * the whole child builder as a single clause of the parent.
 */
using System;

using static EVRIVIK.Reflection.EnumElement;
using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
    public class WhereBuilder : QueryConditionBuilder
    {
        public enum ConditionOperator
        {
            AND = 0,
            OR = 1
        }

        public WhereBuilder() : base("WHERE")
        { }
        /// <summary>
        /// ToString gives the member name, so OR passes the rule "OR".
        /// </summary>
        public WhereBuilder(ConditionOperator op) : base("WHERE", op.ToString())
        { }
        public WhereBuilder(string strConcatRule) : base("WHERE", strConcatRule)
        { }

        /// <summary>
        /// The child gets the default rule from the keyword-only constructor.
        /// </summary>
        public Inner InnerExpression()
        {
            Inner retVal = new Inner(this, new WhereBuilder());
            return retVal;
        }
        public Inner InnerExpression(string strRule)
        {
            Inner retVal = new Inner(this, new WhereBuilder(strRule));
            return retVal;
        }
        public Inner InnerExpression(ConditionOperator op)
        {
            Inner retVal = new Inner(this, new WhereBuilder(op));
            return retVal;
        }


        public class Inner : IDisposable
        {
            private WhereBuilder m_Parent;
            private WhereBuilder m_Inner;

            internal Inner(WhereBuilder parent, WhereBuilder inner)
            {
                m_Inner = inner;
                m_Parent = parent;
            }
            public WhereBuilder Builder
            {
                get { return m_Inner; }
            }

            #region IDisposable Members

            /// <summary>
            /// The child builder object itself is added, not its text; a second Dispose does
            /// nothing, and Builder then returns null.
            /// </summary>
            public void Dispose()
            {
                if (m_Parent != null)
                {
                    m_Parent.AddClause(m_Inner);
                    m_Inner = null;
                    m_Parent = null;
                }
            }

            #endregion
        }
    }
}
