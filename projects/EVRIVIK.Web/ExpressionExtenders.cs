using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace EVRIVIK.Web
{
	public static class ExpressionExtenders
	{
		/// <summary>
		/// The name of the method that the lambda calls, as in x => x.GetItems(id); the call's
		/// argument expressions are added to arguments.
		/// </summary>
		public static string GetMethodDetails(this LambdaExpression expression, IList<Expression> arguments)
		{
			MethodCallExpression call = expression.Body as MethodCallExpression;
			if (call == null) throw new ArgumentException("The expression must call a method: " + expression);
			foreach (Expression arg in call.Arguments) arguments.Add(arg);
			return call.Method.Name;
		}
	}
}
