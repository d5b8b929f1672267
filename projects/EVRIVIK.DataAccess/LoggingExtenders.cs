/*
 * Adds a SqlCommand's Dump text as one line to a logging buffer.
 */
using System;

namespace EVRIVIK.DataAccess {
	using System.Data.SqlClient;
	using static EVRIVIK.Logging.LoggingChannel;

	public static class LoggingExtenders {
		public static void AppendSqlCommand(this Buffer buf, SqlCommand cm) { buf.Builder.AppendLine(cm.Dump()); }
	}
}
