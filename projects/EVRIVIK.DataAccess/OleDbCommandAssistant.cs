/*
 * Renders an OleDb command as readable text, mirroring the ODBC helper:
 * ConstructEquivalentStatement puts each parameter's quoted literal into the command text, and
 * Dump writes the text, parameters, connection state and timeouts. ParamValue supplies the literal
 * for both, choosing the quote from GenericDataPersistenceAssistant.QuoteCharacter.
 */
using System;
using System.Data;
using System.Data.OleDb;

using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
	/// <summary>
	/// Some operation can be applicable for OleDb DataProvider.
	/// </summary>
	public class OleDbCommandAssistant
	{
		#region public static string ConstructEquivalentStatement(OleDbCommand cmd)
		public static string ConstructEquivalentStatement(OleDbCommand cmd)
		{
			string query = cmd.CommandText;
			// Replacement is textual and in collection order, and it hits every occurrence of a
			// name; cmd is left unmodified.
			foreach (OleDbParameter parm in cmd.Parameters)
			{
				string expr = ParamValue(parm);
				query = query.Replace(parm.ParameterName, expr);
			}
			return query;
		}
		#endregion

		#region public static string ParamValue(OleDbParameter parm)
		public static string ParamValue(OleDbParameter parm)
		{
			// Quote depends on DbType alone: a DateTime parameter is wrapped in single quotes, a
			// Decimal is not.
			string qch = GenericDataPersistenceAssistant.QuoteCharacter(parm.DbType);
			ObjectValue ov = new ObjectValue(parm.Value);
			string part = ov.DisplayedAsString;
			// For Boolean the DisplayedAsBoolean10 text replaces DisplayedAsString.
			if (parm.DbType == DbType.Boolean)
				part = ov.DisplayedAsBoolean10;
			return qch + part + qch;
		}
		#endregion

		#region public static string Dump(OleDbCommand cmd)
		public static string Dump(OleDbCommand cmd)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.AppendLine(cmd.CommandText);
			sb.AppendLine();
			sb.AppendLine("Parameters:");
			// An empty parameter collection still yields a "none" line, so the section is never
			// blank.
			if (cmd.Parameters.Count == 0)
				sb.Append("\t").AppendLine("none");
			else
			{
				foreach (OleDbParameter parm in cmd.Parameters)
				{
					sb.Append("\t").Append(parm.ParameterName).Append("=").AppendLine(ParamValue(parm));
				}
			}
			sb.AppendLine();
			OleDbConnection conn = cmd.Connection;
			if (conn != null)
			{
				sb.AppendLine("Connection:").Append("\t").AppendLine(conn.ConnectionString).Append("\t").Append("State:").AppendLine(conn.State.ToString());
				if (cmd.Transaction != null)
				{
					sb.Append("\t").AppendLine("in transaction");
				}
			}
			sb.AppendLine();
			sb.AppendLine("Miscellaneous:");
			sb.Append("\t").Append("CommandType:").AppendLine(cmd.CommandType.ToString());
			sb.Append("\t").Append("CommandTimeout:").AppendLine(cmd.CommandTimeout.ToString());
			if (conn != null)
			{
				sb.Append("\t").Append("ConnectionTimeout:").AppendLine(conn.ConnectionTimeout.ToString());
			}
			return sb.ToString();
		}
		#endregion
	} //public class OleDbCommandAssistant
}
