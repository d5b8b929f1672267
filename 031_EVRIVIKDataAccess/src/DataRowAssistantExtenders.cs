/*
 * Extension methods that wrap a DataRow or DataRowView in a DataRowAssistant through its implicit
 * conversions.
 */
using System.Data;

namespace EVRIVIK.DataAccess {
	using EVRIVIK.Common;

	public static class DataRowAssistantExtenders {
		public static DataRowAssistant AssistedDataRow(this DataRow dr) { return (DataRowAssistant) dr; }
		public static DataRowAssistant AssistedDataRow(this DataRowView drv) { return (DataRowAssistant) drv; }
	}
}
