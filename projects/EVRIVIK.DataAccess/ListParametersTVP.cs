/*
 * Turns integer and string lists, DataTables, DataViews and typed object collections into lists of
 * SqlDataRecord rows carrying SQL Server column metadata, for use as table-valued parameters or
 * for streaming results from SQL CLR code. SqlMetadataAssistant does the conversion, deriving one
 * metadata column per list, table column or public member and copying values in that same column
 * order. SQLCLRAssistant sends such record lists through a SqlPipe as a single result set.
 * ListParametersTVP deduplicates and sorts plain lists before converting them, and wraps any
 * result in a Structured SqlParameter named after a server table type, leaving the value null when
 * there are no records.
 */
namespace EVRIVIK.DataAccess {
    using System.Collections.Generic;
    using System.Reflection;
        
    using Microsoft.SqlServer.Server;

    using EVRIVIK.Common;
    using EVRIVIK.Reflection;

    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    //TVP: Table Variable Parameter

    public static class SqlMetadataAssistant {
        /// <summary>
        /// Declared maximum length of each string column built from a string list; the metadata
        /// cannot hold a value longer than this.
        /// </summary>
        public static int MaxCodeLength = 2000;

        /// <summary>
        /// A null list gives null, not an empty record list, which the CreateWith methods below
        /// turn into a null parameter value.
        /// </summary>
        public static List<SqlDataRecord> ToSqlMetadata(this List<int> list, string fieldName) {
            if (list == null) return null;

            // The single int column is declared as a unique key sorted ascending at ordinal 0, so
            // the values are expected to be distinct and in ascending order, as FromList provides.
            SqlMetaData metaData = new SqlMetaData(fieldName, SqlDbType.Int, false, true, SortOrder.Ascending, 0);
            List<SqlDataRecord> result = new List<SqlDataRecord>();

            foreach (int i in list) {
                SqlDataRecord rec = new SqlDataRecord(metaData);
                rec.SetInt32(0, i);
                result.Add(rec);
            }

            return result;
        }

        public static List<SqlDataRecord> ToSqlMetadata(this List<string> list, string fieldName, bool isVarChar = true) {
            if (list == null) return null;

            // The string column is VarChar or fixed Char by isVarChar, with MaxCodeLength as its
            // length, and is declared unique and ascending like the int version.
            SqlMetaData metaData = new SqlMetaData(fieldName, isVarChar ? SqlDbType.VarChar : SqlDbType.Char, (long)MaxCodeLength, false, true, SortOrder.Ascending, 0);
            List<SqlDataRecord> result = new List<SqlDataRecord>();

            foreach (string i in list) {
                SqlDataRecord rec = new SqlDataRecord(metaData);
                rec.SetString(0, i);
                result.Add(rec);
            }

            return result;
        }

        /// <summary>
        /// Builds one metadata column per table column, then one record per row visible in the
        /// view, in the view's order.
        /// </summary>
        public static List<SqlDataRecord> ToSqlMetadata(this DataView dv, List<string> sortColumns = null) {
            if (dv == null) return null;

            List<SqlMetaData> metadataList = new List<SqlMetaData>();
            foreach (DataColumn dc in dv.Table.Columns) {
                int ind = -1;
                // A column's sort ordinal is its position in sortColumns; e.g. sortColumns
                // ["B","A"] gives B ordinal 0 and A ordinal 1, and columns not listed get
                // Unspecified with ordinal -1.
                if (sortColumns.IsNotEmpty()) {
                    ind = sortColumns.IndexOf(dc.ColumnName);
                }
                // Each column is passed true for the unique-key flag, and its SQL type is mapped
                // from the DataColumn.
                SqlMetaData metaData = new SqlMetaData(dc.ColumnName, SqlDataPersistenceAssistant.SystemType2DbType(dc), false, true,
                                                       ind == -1 ? SortOrder.Unspecified : SortOrder.Ascending,
                                                       ind);
                metadataList.Add(metaData);

            }

            List<SqlDataRecord> result = new List<SqlDataRecord>();
            foreach (DataRowView drv in dv) {
                SqlDataRecord rec = new SqlDataRecord(metadataList.ToArray());
                // ItemArray follows the table's column order, the same order the metadata list was
                // built in, so each value lands in its own column.
                rec.SetValues(drv.Row.ItemArray);
                result.Add(rec);
            }

            return result;
        }

        public static List<SqlDataRecord> ToSqlMetadata(this DataTable dt, List<string> sortColumns = null) {
            if (dt == null) return null;
            // Goes through DefaultView, so any filter or sort set on that view decides which rows
            // are sent and in what order.
            return dt.DefaultView.ToSqlMetadata(sortColumns);
        }

        public static List<SqlDataRecord> ToSqlMetadata<T>(this IEnumerable<T> col, List<string> sortColumns = null) {
            if (col == null) return null;

            List<SqlMetaData> metadataList = new List<SqlMetaData>();

            Type objType = typeof (T);

            // Columns are the type's public properties followed by its public fields; the server
            // table type is matched by position, so its columns must follow this order.
            List<MemberInfo> objInfos = new List<MemberInfo>();
            objInfos.AddRange(objType.GetProperties());
            objInfos.AddRange(objType.GetFields());

            foreach (MemberInfo mi in objInfos) {
                int ind = -1;
                if (sortColumns.IsNotEmpty()) {
                    ind = sortColumns.IndexOf(mi.Name);
                }
                // A member is either a property or a field here, so its declared type is read from
                // whichever kind it is.
                Type memberType = mi is PropertyInfo ? ((PropertyInfo)mi).PropertyType : ((FieldInfo)mi).FieldType;
                SqlMetaData metaData = new SqlMetaData(mi.Name, SqlDataPersistenceAssistant.SystemType2DbType(memberType), false, true,
                                                       ind == -1 ? SortOrder.Unspecified : SortOrder.Ascending,
                                                       ind);
                metadataList.Add(metaData);

            }

            List<SqlDataRecord> result = new List<SqlDataRecord>();
            foreach (T o in col) {
                SqlDataRecord rec = new SqlDataRecord(metadataList.ToArray());
                // Values are read in the same member order as the metadata, one array slot per
                // member.
                object[] values = new object[objInfos.Count];
                int i = 0;
                foreach (MemberInfo mi in objInfos) {
                    values[i++] = Serialize.GetObjectValue(o, mi);
                }
                rec.SetValues(values);
                result.Add(rec);

            }

            return result;
        }
    }

    public static class SQLCLRAssistant {
        public static void Send(this SqlPipe pipe, DataTable dt, List<string> sortColumns = null) {
            Send(pipe, dt.ToSqlMetadata(sortColumns));
        }

        public static void Send(this SqlPipe pipe, DataView dv, List<string> sortColumns = null) {
            Send(pipe, dv.ToSqlMetadata(sortColumns));
        }

        public static void Send<T>(this SqlPipe pipe, IEnumerable<T> records, List<string> sortColumns = null) {
            Send(pipe, records.ToSqlMetadata(sortColumns));
        }

        /// <summary>
        /// The first record's metadata opens the result set and that record is then also sent as a
        /// row; an empty list sends no result set at all.
        /// </summary>
        public static void Send(this SqlPipe pipe, List<SqlDataRecord> records) {
            if (records.Count > 0) {
                bool bStart = false;
                foreach (SqlDataRecord rec in records) {
                    if (!bStart) {
                        pipe.SendResultsStart(rec);
                        bStart = true;
                    }
                    pipe.SendResultsRow(rec);
                }
                pipe.SendResultsEnd();
            }
        }
    }

    public static class ListParametersTVP {
        #region FromList
        /// <summary>
        /// Null stays null; otherwise duplicates are dropped and the values sorted ascending to
        /// meet the unique, ascending key declared by the int metadata.
        /// </summary>
        public static List<SqlDataRecord> FromList(List<int> list, string fieldName) {
            if (list == null) {
                return null;
            }

            List<int> uniqueList = list.Unique();
            uniqueList.Sort();

            return uniqueList.ToSqlMetadata(fieldName);
        }

        public static List<SqlDataRecord> FromList(List<string> list, string fieldName, bool isVarChar = true) {
            if (list == null) {
                return null;
            }

            // As in ListParameters.FromList, case and the local culture are ignored, as the
            // server's default case-insensitive collation compares the values.
            List<string> uniqueList = list.Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
            // Sorting with the same case-insensitive comparer as the distinct step keeps the list
            // ordered the way duplicates were judged.
            uniqueList.Sort(StringComparer.InvariantCultureIgnoreCase);

            return uniqueList.ToSqlMetadata(fieldName, isVarChar);
        }

        /// <summary>
        /// Pass-through to the DataTable conversion, so the rows come from the table's DefaultView.
        /// </summary>
        public static List<SqlDataRecord> FromDataTable(DataTable dt, List<string> sortColumns = null) {
            return dt.ToSqlMetadata(sortColumns);
        }

        public static List<SqlDataRecord> FromDataView(DataView dv, List<string> sortColumns = null) {
            return dv.ToSqlMetadata(sortColumns);
        }

        public static List<SqlDataRecord> FromCollection<T>(IEnumerable<T> col, List<string> sortColumns = null) {
            return col.ToSqlMetadata(sortColumns);
        }
        #endregion

        #region AddWithListTVP
        /// <summary>
        /// Each Add method creates the structured parameter with the matching CreateWith method,
        /// adds it and returns it so the caller can adjust it further.
        /// </summary>
        public static SqlParameter AddWithListTVP(this SqlParameterCollection parameters, string paramName, List<int> list, string typeName, string fieldName) {
            return parameters.Add(CreateWithListTVP(paramName, list, typeName, fieldName));
        }

        public static SqlParameter AddWithListTVP(this SqlParameterCollection parameters, string paramName, List<string> list, string typeName, string fieldName, bool isVarChar = true) {
            return parameters.Add(CreateWithListTVP(paramName, list, typeName, fieldName, isVarChar));
        }

        public static SqlParameter AddWithDataTableTVP(this SqlParameterCollection parameters, string paramName, DataTable dt, string typeName, List<string> sortColumns = null) {
            return parameters.Add(CreateWithDataTableTVP(paramName, dt, typeName, sortColumns));
        }

        public static SqlParameter AddWithDataViewTVP(this SqlParameterCollection parameters, string paramName, DataView dv, string typeName, List<string> sortColumns = null) {
            return parameters.Add(CreateWithDataViewTVP(paramName, dv, typeName, sortColumns));
        }

        public static SqlParameter AddWithCollectionTVP<T>(this SqlParameterCollection parameters, string paramName, IEnumerable<T> col, string typeName, List<string> sortColumns = null) {
            return parameters.Add(CreateWithCollectionTVP(paramName, col, typeName, sortColumns));
        }
        #endregion

        #region CreateWithListTVP
        /// <summary>
        /// The parameter is Structured and typeName must name the table type defined on the server
        /// that the records match.
        /// </summary>
        public static SqlParameter CreateWithListTVP(string paramName, List<int> list, string typeName, string fieldName) {
            SqlParameter param = new SqlParameter();

            param.ParameterName = paramName;
            param.SqlDbType = SqlDbType.Structured;
            param.TypeName = typeName;

            List<SqlDataRecord> records = FromList(list, fieldName);
            // A null or empty list both end as a null value rather than an empty record list.
            if (records == null || records.Count == 0) {
                param.Value = null;
            }
            else {
                param.Value = records;
            }

            return param;
        }

        /// <summary>
        /// Same as the int version, with string values deduplicated and sorted case-insensitively
        /// before conversion.
        /// </summary>
        public static SqlParameter CreateWithListTVP(string paramName, List<string> list, string typeName, string fieldName, bool isVarChar = true) {
            SqlParameter param = new SqlParameter();

            param.ParameterName = paramName;
            param.SqlDbType = SqlDbType.Structured;
            param.TypeName = typeName;

            List<SqlDataRecord> records = FromList(list, fieldName, isVarChar);
            if (records == null || records.Count == 0) {
                param.Value = null;
            }
            else {
                param.Value = records;
            }

            return param;
        }

        /// <summary>
        /// Rows come from the table's DefaultView; sortColumns sets each column's sort ordinal as
        /// described in ToSqlMetadata.
        /// </summary>
        public static SqlParameter CreateWithDataTableTVP(string paramName, DataTable dt, string typeName, List<string> sortColumns = null) {
            SqlParameter param = new SqlParameter();

            param.ParameterName = paramName;
            param.SqlDbType = SqlDbType.Structured;
            param.TypeName = typeName;

            List<SqlDataRecord> records = FromDataTable(dt, sortColumns);
            if (records == null || records.Count == 0) {
                param.Value = null;
            }
            else {
                param.Value = records;
            }

            return param;
        }

        /// <summary>
        /// Uses the given view directly, so its own filter and sort decide the rows and their
        /// order.
        /// </summary>
        public static SqlParameter CreateWithDataViewTVP(string paramName, DataView dv, string typeName, List<string> sortColumns = null) {
            SqlParameter param = new SqlParameter();

            param.ParameterName = paramName;
            param.SqlDbType = SqlDbType.Structured;
            param.TypeName = typeName;

            List<SqlDataRecord> records = FromDataView(dv, sortColumns);
            if (records == null || records.Count == 0) {
                param.Value = null;
            }
            else {
                param.Value = records;
            }

            return param;
        }

        /// <summary>
        /// Columns come from T's public properties then public fields, so typeName's table type
        /// must list columns in that order.
        /// </summary>
        public static SqlParameter CreateWithCollectionTVP<T>(string paramName, IEnumerable<T> col, string typeName, List<string> sortColumns = null) {
            SqlParameter param = new SqlParameter();

            param.ParameterName = paramName;
            param.SqlDbType = SqlDbType.Structured;
            param.TypeName = typeName;

            List<SqlDataRecord> records = FromCollection(col, sortColumns);
            if (records == null || records.Count == 0) {
                param.Value = null;
            }
            else {
                param.Value = records;
            }

            return param;
        }

        #endregion
    }

}
