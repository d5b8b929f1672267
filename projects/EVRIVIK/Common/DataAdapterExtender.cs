using System.Data;
using System.Data.SqlClient;

namespace EVRIVIK.Common
{
    public static class DataAdapterExtender
    {
        public static int FillWithoutConstraints(this SqlDataAdapter da, DataTable dt)
        {
            DataTable dtCols = new DataTable();
            // Reads the schema into a throwaway table, so the caller's table never receives the
            // source constraints.
            da.FillSchema(dtCols, SchemaType.Source);
            foreach (DataColumn i in dtCols.Columns)
            {
                // Copies only name and type, so keys, uniqueness and nullability stay off; a
                // column name already in the table makes Add throw.
                dt.Columns.Add(i.ColumnName, i.DataType);
            }
            return da.Fill(dt);
        }

        public static DataTable FillWithoutConstraints(this SqlDataAdapter da, string tableName)
        {
            var rValue = new DataTable(tableName);
            FillWithoutConstraints(da, rValue);
            return rValue;
        }
    }
}
