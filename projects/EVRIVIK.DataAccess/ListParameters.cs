using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Microsoft.SqlServer.Server;

using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
    public static class ListParameters
    {
        /// <summary>
        ///     Create SqlDataRecord collection from list of integer values
        /// </summary>
        public static List<SqlDataRecord> FromList(List<int> list, string fieldName)
        {
            // The column is declared unique and ascending, so the values must be de-duplicated and
            // sorted before they are sent. Duplicate or out-of-order rows would not match that
            // declaration.
            var parameters = new SqlMetaData(fieldName, SqlDbType.Int, false, true, SortOrder.Ascending, 0);
            var records = new List<SqlDataRecord>();
            List<int> uniques = list.Unique();
            uniques.Sort();
            foreach (int int32 in uniques)
            {
                //DEVNOTE: Create a new instance each time to prevent "Invalid operation" exception
                var record = new SqlDataRecord(new []{ parameters });
                record.SetInt32(0, int32);
                records.Add(record);
            }

            return records;
        }

        /// <summary>
        ///     Create SqlDataRecord collection from list of string values
        /// </summary>
        public static List<SqlDataRecord> FromList(List<string> list, string fieldName)
        {
            // The same unique, ascending declaration applies here, with each value typed as
            // VarChar of length 100.
            var parameters = new SqlMetaData(fieldName, SqlDbType.VarChar, 100, false, true, SortOrder.Ascending, 0);
            var records = new List<SqlDataRecord>();
            // Values are de-duplicated and sorted ignoring case and the local culture, as the
            // server's default case-insensitive collation compares them for that declaration.
            List<string> uniques = list.Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
            uniques.Sort(StringComparer.InvariantCultureIgnoreCase);
            foreach (string str in uniques) 
            {
                //DEVNOTE: Create a new instance each time to prevent "Invalid operation" exception
                var record = new SqlDataRecord(new []{ parameters });
                record.SetString(0, str);
                records.Add(record);
            }

            return records;
        }

        /// <summary>
        ///     Create SqlDataRecord collection from DataView values
        /// </summary>
        public static List<SqlDataRecord> FromDataView(DataView dv, List<string> sortColumns = null)
        {
            var parameters = new List<SqlMetaData>();
            foreach (DataColumn dc in dv.Table.Columns)
            {
                int sortOrder = -1;
                if (sortColumns.IsNotEmpty())
                {
                    sortOrder = sortColumns.IndexOf(dc.ColumnName);
                }
                // The sort ordinal is the column's position in sortColumns. For example, with
                // sortColumns ["B","A"], B gets ordinal 0 and A gets ordinal 1, and columns not in
                // the list get Unspecified. Every column is also flagged as a unique key.
                var parameter = new SqlMetaData(dc.ColumnName, dc.DataType.SystemType2DbType(), false, true, sortOrder != -1 ? SortOrder.Ascending : SortOrder.Unspecified, sortOrder);
                parameters.Add(parameter);
            }

            {
                var records = new List<SqlDataRecord>();
                //DEVNOTE: Create a new instance each time to prevent "Invalid operation" exception
                {
                    // Rows are emitted in the view's own order, so the view's sort must agree with
                    // any sortColumns given.
                    foreach (DataRowView drv in dv)
                    {
                        // The record is built with the full column metadata, so SetValues below
                        // relies on ItemArray following the same column order as dv.Table.Columns.
                        var record = new SqlDataRecord(parameters.ToArray());
                        foreach (DataColumn dc in dv.Table.Columns)
                        {
                            //DEVNOTE: Not very efficient, but OrdinalAt won't work due to SortOrder
                            record.SetValues(drv.Row.ItemArray);
                        }
                        records.Add(record);
                    }
                    return records;
                }
            }
        }

        /// <summary>
        ///     Adding binary serialisable list variable as a single SQL parameter using SqlMetadata DataRecords
        /// </summary>
        public static SqlParameter AddWithList(this SqlParameterCollection parameters, string paramName, List<int> list, string typeName, string fieldName)
        {
            // The parameter is added as Structured, and TypeName must name the table type that
            // FromList's single column is built for.
            SqlParameter parameter = parameters.Add(paramName, SqlDbType.Structured);
            parameter.TypeName = typeName;
            // A null list leaves the structured parameter's value null, and so does an empty
            // list, since an empty record list is not accepted as a value.
            if (list == null)
            {
                parameter.Value = null;
            }
            else
            {
                List<SqlDataRecord> records = FromList(list, fieldName);
                parameter.Value = records.Count > 0 ? records : null;
            }

            return parameter;
        }

        /// <summary>
        ///     Adding binary serialisable list variable as a single SQL parameter using SqlMetadata DataRecords
        /// </summary>
        public static SqlParameter AddWithList(this SqlParameterCollection parameters, string paramName, List<string> list, string typeName, string fieldName)
        {
            SqlParameter parameter = parameters.Add(paramName, SqlDbType.Structured);
            parameter.TypeName = typeName;
            if (list == null)
            {
                parameter.Value = null;
            }
            else
            {
                List<SqlDataRecord> records = FromList(list, fieldName);
                parameter.Value = records.Count > 0 ? records : null;
            }

            return parameter;
        }

        /// <summary>
        ///     Adding binary serialisable DataView variable as a single SQL parameter using SqlMetadata DataRecords
        /// </summary>
        public static SqlParameter AddWithDataView(this SqlParameterCollection parameters, string paramName, DataView dv, string typeName, List<string> sortColumns = null)
        {
            SqlParameter parameter = parameters.Add(paramName, SqlDbType.Structured);
            parameter.TypeName = typeName;
            // There is no null branch here, unlike the list overloads, so dv is passed straight to
            // FromDataView.
            List<SqlDataRecord> records = FromDataView(dv, sortColumns);
            parameter.Value = records.Count > 0 ? records : null;

            return parameter;
        }
    }
}
