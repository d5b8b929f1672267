/*
 * Renders an ODBC command as readable text. ConstructEquivalentStatement inlines each parameter's
 * literal into the command text, and Dump lists the text, parameters, connection state and
 * timeouts. Both get their literals from ParamValue, which quotes by DbType through
 * GenericDataPersistenceAssistant.QuoteCharacter. OdbcDataPersistenceAssistant has no members.
 */
using System;
using System.Data;
using System.Data.Odbc;

using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
	/// <summary>
	/// Suitable for MS SQL Server, may not be suitable for other databases.
	/// </summary>
	public class OdbcDataPersistenceAssistant
	{

	}

	/// <summary>
	/// Some operation can be applicable for ODBC DataProvider.
	/// </summary>
	public class OdbcCommandAssistant
	{
		#region public static string ConstructEquivalentStatement(OdbcCommand cmd)
		public static string ConstructEquivalentStatement(OdbcCommand cmd)
		{
			string query = cmd.CommandText;
			// Names are swapped by plain text replacement, in collection order, every occurrence
			// at once; the command itself is not changed.
			foreach (OdbcParameter parm in cmd.Parameters)
			{
				string expr = ParamValue(parm);
				query = query.Replace(parm.ParameterName, expr);
			}
			return query;
		}
		#endregion

		#region public static string ParamValue(OdbcParameter parm)
		public static string ParamValue(OdbcParameter parm)
		{
			// String-like, date, time and Guid types get single quotes and numeric types get none,
			// so an Int32 parameter prints bare while a String parameter prints quoted.
			string qch = GenericDataPersistenceAssistant.QuoteCharacter(parm.DbType);
			ObjectValue ov = new ObjectValue(parm.Value);
			string part = ov.DisplayedAsString;
			// Boolean parameters show the DisplayedAsBoolean10 form in place of DisplayedAsString.
			if (parm.DbType == DbType.Boolean)
				part = ov.DisplayedAsBoolean10;
			return qch + part + qch;
		}
		#endregion

		#region public static string Dump(OdbcCommand cmd)
		public static string Dump(OdbcCommand cmd)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.AppendLine(cmd.CommandText);
			sb.AppendLine();
			sb.AppendLine("Parameters:");
			if (cmd.Parameters.Count == 0)
				sb.Append("\t").AppendLine("none");
			else
			{
				foreach (OdbcParameter parm in cmd.Parameters)
				{
					sb.Append("\t").Append(parm.ParameterName).Append("=").AppendLine(ParamValue(parm));
				}
			}
			sb.AppendLine();
			// The connection section, the "in transaction" line and the connection timeout are all
			// written only when a connection is attached.
			OdbcConnection conn = cmd.Connection;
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
	} //public class OdbcCommandAssistant
}
