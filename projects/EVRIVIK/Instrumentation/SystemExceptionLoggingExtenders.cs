/*
 * Converts framework exceptions into extra trace lines. The class and its methods carry the
 * ExceptionOwner and AdditionalDetailsHandler attributes that ExceptionInstrumentation's static
 * constructor searches for. Each handler is checked to be static, return a string and take one
 * Exception, then registered for its attribute's type.
 */
using EVRIVIK.Logging;
using EVRIVIK.Logging.Output;

using System.Text;
using EVRIVIK.Common;

namespace EVRIVIK.Instrumentation
{
	[ExceptionInstrumentation.ExceptionOwner]
	public static class SystemExceptionLoggingExtenders
	{
		/// <summary>
		/// Traces the exception to the channel registered for its type.
		/// </summary>
		public static void Trace(this System.Exception ex, ExceptionInstrumentation.TraceDetails scope = ExceptionInstrumentation.TraceDetails.Full)
		{
			ExceptionInstrumentation.Trace(ex, scope);
		}

		#region .NET Base Exceptions
		/// <summary>
		/// Types are listed first, then LoaderExceptions messages. Null types print as empty quotes, and
		/// null loader entries are skipped.
		/// </summary>
		[ExceptionInstrumentation.AdditionalDetailsHandler(typeof(System.Reflection.ReflectionTypeLoadException))]
		internal static string ReflectionTypeLoadExceptionAdditionalDetails(System.Exception ex)
		{
			System.Reflection.ReflectionTypeLoadException rt = (System.Reflection.ReflectionTypeLoadException)ex;
			// An empty result makes TraceExceptionAtLevel add no detail lines, because it only
			// writes details when their length is above zero.
			if(rt.Types.IsNullOrEmpty(false)) return "";

			StringBuilder sb = new StringBuilder();
			for(int i = 0; i<rt.Types.Length; i++)
			{
				sb.Append("Type:'").Append(rt.Types[i] != null ? rt.Types[i].FullName : "").Append("'");
				sb.AppendLine();
			}
			if(rt.LoaderExceptions != null)
			{
				for(int i = 0; i<rt.LoaderExceptions.Length; i++)
				{
					if(rt.LoaderExceptions[i] != null)
					{
						sb.Append("\tMessage:'").Append(rt.LoaderExceptions[i].Message).Append("'").AppendLine();
					}
				}
			}
			// The leading newline puts each entry on its own line after the label.
			// TraceExceptionAtLevel splits on "\n" and indents every line with its level prefix.
			return "Additional Details: \n" + sb.ToString();
		}
		[ExceptionInstrumentation.AdditionalDetailsHandler(typeof(System.TypeLoadException))]
		internal static string TypeLoadExceptionAdditionalDetails(System.Exception ex)
		{
			System.TypeLoadException tl = (System.TypeLoadException)ex;
			return "Additional Details: Type '" + tl.TypeName + "'";
		}
		#endregion .NET Base Exceptions
	}
}
