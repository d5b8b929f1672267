/*
 * Adds a DataRow extension method that casts the row to DataRowAssistant.
 */
using System.Data;

namespace EVRIVIK.DataAccess
{
	public static class DataAssistantExtenders
	{
        public static DataRowAssistant AssistedDataRow(this DataRow dr)
		{
            return (DataRowAssistant)dr;
		}
	}
}
