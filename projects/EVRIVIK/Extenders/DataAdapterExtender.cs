/*
 * Fills a DataTable using only column names and types copied from a throwaway schema table, so the
 * keys and constraints that FillSchema reads are left off the result.
 */
#region using ...
using System.Data;
using System.Data.SqlClient;

#endregion

namespace EVRIVIK.Extenders
{
	public static class DataAdapterExtender
	{
		#region Public function/procedures

		public static int FillWithoutConstraints(this SqlDataAdapter da, DataTable dt)
		{
			DataTable schemaTable = new DataTable();
			da.FillSchema(schemaTable, SchemaType.Source);
			foreach (DataColumn col in schemaTable.Columns)
				dt.Columns.Add(col.ColumnName, col.DataType);
			return da.Fill(dt);
		}

		public static DataTable FillWithoutConstraints(this SqlDataAdapter da, string tableName)
		{
			DataTable dt = new DataTable(tableName);
			// Row count is dropped; the table is returned.
			da.FillWithoutConstraints(dt);
			return dt;
		}

		#endregion

	} // EOC
} // EON
