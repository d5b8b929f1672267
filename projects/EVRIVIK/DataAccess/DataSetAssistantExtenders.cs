/*
 * Extension methods that let DataTable, DataSet, DataRow arrays, DataView and collections call the
 * DataSetAssistant helpers fluently. Most of them forward their arguments unchanged. The rest are
 * a few accessors that return null for null or empty input.
 */
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using System.Collections;

namespace EVRIVIK.DataAccess
{
    public static class DataSetAssistantExtenders
    {
        /// <summary>
        /// The "as" cast gives null when the table belongs to no DataSet or to a DataSet of another
        /// type.
        /// </summary>
        public static T GetDataSet<T>(this DataTable dt) where T : DataSet
        {
            if (dt == null) return null;
            return dt.DataSet as T;
        }

        public static T GetDataSet<T>(this DataRow dr) where T : DataSet
        {
            if (dr == null) return null;
            return GetDataSet<T>(dr.Table);
        }

        /// <summary>
        /// Returns null for a null or empty table, so callers can test the result instead of
        /// catching an exception.
        /// </summary>
        public static DataRow FirstRow(this DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return null;
            return dt.Rows[0];
        }

        public static DataRow FirstRow(this DataRow[] drs)
        {
            if (drs == null || drs.Length == 0) return null;
            return drs[0];
        }

        public static bool IsEmpty(this DataTable dt)
        {
            return DataSetAssistant.IsEmpty(dt);
        }

        public static bool IsEmpty(this DataSet ds)
        {
            return DataSetAssistant.IsEmpty(ds);
        }

        public static bool IsEmpty(this DataSet ds, string strTableName)
        {
            return DataSetAssistant.IsEmpty(ds, strTableName);
        }

        public static bool IsEmpty(this DataSet ds, int nTable)
        {
            return DataSetAssistant.IsEmpty(ds, nTable);
        }

        public static DataTable FullClone(this DataTable dt)
        {
            return DataSetAssistant.CloneTable(dt);
        }

        /// <summary>
        /// The generic form keeps the caller's static type, so a typed table clones to the same
        /// type without a cast.
        /// </summary>
        public static T FullDataTableClone<T>(this T dt) where T : DataTable
        {
            return DataSetAssistant.CloneTable<T>(dt);
        }

        public static DataSet FullClone(this DataSet ds)
        {
            return DataSetAssistant.CloneDataSet(ds);
        }

        public static T FullDataSetClone<T>(this T ds) where T : DataSet
        {
            return DataSetAssistant.CloneDataSet<T>(ds);
        }

        public static DataSet ToDataSet(this DataRow[] drs)
        {
            return DataSetAssistant.TransferRows(drs, null);
        }

        /// <summary>
        /// Only the first table of the transferred set is returned. The result is null if the
        /// transfer produced no table.
        /// </summary>
        public static DataTable ToDataTable(this DataRow[] drs)
        {
            DataSet ds = DataSetAssistant.TransferRows(drs, null);
            if (ds.Tables.Count > 0) return ds.Tables[0];
            return null;
        }

        public static DataRow LookupByColumn(this DataTable dt, string strColumn, string strLookupValue)
        {
            return DataSetAssistant.LookupByColumn(dt, strColumn, strLookupValue);
        }

        /// <summary>
        /// Rows in the new table receive newRowState, which is Unchanged unless the caller passes
        /// another state.
        /// </summary>
        public static DataTable ToDataTable(this DataView vw, DataRowState newRowState = DataRowState.Unchanged)
        {
            return DataSetAssistant.TransferRows(vw, null, newRowState);
        }

        /// <summary>
        /// lstColumns and bUseToString are passed straight to ConvertCollectionToDataSet. The
        /// ICollection overload below does the same.
        /// </summary>
        public static DataSet ToDataSet(this object[] data, List<string> lstColumns = null, bool bUseToString = true)
        {
            return DataSetAssistant.ConvertCollectionToDataSet(data, lstColumns, bUseToString);
        }

        public static DataSet ToDataSet(this ICollection col, List<string> lstColumns = null, bool bUseToString = true)
        {
            return DataSetAssistant.ConvertCollectionToDataSet(col, lstColumns, bUseToString);
        }
    }
}
