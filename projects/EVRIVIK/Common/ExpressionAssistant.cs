using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace EVRIVIK.Common
{
    /// <summary>
    /// Reads member names (and values) out of lambda expressions such as () =&gt; orderId or
    /// o =&gt; o.Name.
    /// </summary>
    public static class ExpressionAssistant
    {
        private static MemberExpression Member(LambdaExpression expression)
        {
            Expression body = expression.Body;
            // Value-type members arrive wrapped in a conversion to object.
            if (body is UnaryExpression unary && body.NodeType == ExpressionType.Convert)
                body = unary.Operand;
            return body as MemberExpression ?? throw new ArgumentException("The expression must name a member: " + expression);
        }

        public static string GetPropertyName<T>(Expression<Func<T, object>> property)
        {
            return Member(property).Member.Name;
        }

        public static KeyValuePair<string, TParam> GetNameAndValue<TParam>(Expression<Func<TParam>> paramExpression)
        {
            return new KeyValuePair<string, TParam>(Member(paramExpression).Member.Name, paramExpression.Compile()());
        }
    }
}
