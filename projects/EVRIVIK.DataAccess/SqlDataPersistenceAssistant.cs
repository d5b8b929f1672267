/*
 * Maps .NET types to SQL Server types, stores schema links, text-type markers, encryption marks
 * and soft-delete expressions on DataTables and DataColumns through ExtendedProperties, and turns
 * that information into PersistenceAdapter objects with generated INSERT, UPDATE and DELETE
 * commands. BuildAdapter drives the flow: it resolves a TableReference, reads column metadata,
 * loads the cached DSDBSchema and the encryption registered for the connection, links the table,
 * builds an EncryptionAdapter and only then generates commands. Column defaults come from the
 * schema row or from sp_helpconstraint and may be cached on the schema row. During Update a
 * RowUpdating handler rewrites DateTime and encrypted parameter values before each statement runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using SqlDb = System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Diagnostics;

using EVRIVIK.Reflection;
using EVRIVIK.Common;
using EVRIVIK.Logging;
using EVRIVIK.Instrumentation;
using EVRIVIK.Configuration;
using EVRIVIK.Security.Crypt;

using LogDev = EVRIVIK.Logging.LoggingChannel.Globals;
using EnumExceptionDetails = EVRIVIK.Instrumentation.ExceptionInstrumentation.TraceDetails;
using SQLClient = System.Data.SqlClient;

namespace EVRIVIK.DataAccess
{
    public static class SqlDataPersistenceAssistant
    {
        /// <summary>
        /// Forward map used by SystemType2DbType. String maps to VarChar, so Unicode and text
        /// columns depend on the column markers instead. Types not listed, including nullable forms
        /// such as Guid?, fall through to Variant.
        /// </summary>
        private static Dictionary<Type, SqlDbType> s_mapSystem2Sql = new Dictionary<Type, SqlDbType>();
        /// <summary>
        /// Reverse map is many-to-one: every character and text kind yields string, and Date,
        /// DateTime, SmallDateTime and Time all yield DateTime. A round trip such as NText to
        /// string to VarChar therefore does not return the original kind.
        /// </summary>
        private static Dictionary<SqlDbType, Type> s_mapSql2System = new Dictionary<SqlDbType, Type>();

        /// <summary>
        /// Fills both maps once, before first use of the class; Dictionary.Add throws on a repeated
        /// key, so each type may appear only once per map.
        /// </summary>
        static SqlDataPersistenceAssistant()
        {
            s_mapSystem2Sql.Add(typeof(bool), SqlDbType.Bit);
            s_mapSystem2Sql.Add(typeof(byte), SqlDbType.TinyInt);
            s_mapSystem2Sql.Add(typeof(Int16), SqlDbType.SmallInt);
            s_mapSystem2Sql.Add(typeof(Int32), SqlDbType.Int);
            s_mapSystem2Sql.Add(typeof(Int64), SqlDbType.BigInt);
            s_mapSystem2Sql.Add(typeof(float), SqlDbType.Real);
            s_mapSystem2Sql.Add(typeof(double), SqlDbType.Float);
            s_mapSystem2Sql.Add(typeof(decimal), SqlDbType.Decimal);
            s_mapSystem2Sql.Add(typeof(String), SqlDbType.VarChar);
            s_mapSystem2Sql.Add(typeof(char), SqlDbType.Char);
            s_mapSystem2Sql.Add(typeof(DateTime), SqlDbType.DateTime);
            s_mapSystem2Sql.Add(typeof(Byte[]), SqlDbType.VarBinary);
            s_mapSystem2Sql.Add(typeof(Guid), SqlDbType.UniqueIdentifier);

            s_mapSql2System.Add(SqlDbType.Bit, typeof(bool));
            s_mapSql2System.Add(SqlDbType.TinyInt, typeof(byte));
            s_mapSql2System.Add(SqlDbType.SmallInt, typeof(Int16));
            s_mapSql2System.Add(SqlDbType.Int, typeof(Int32));
            s_mapSql2System.Add(SqlDbType.BigInt, typeof(Int64));
            s_mapSql2System.Add(SqlDbType.Real, typeof(float));
            s_mapSql2System.Add(SqlDbType.Float, typeof(double));
            s_mapSql2System.Add(SqlDbType.Decimal, typeof(decimal));
            s_mapSql2System.Add(SqlDbType.Char, typeof(string));
            s_mapSql2System.Add(SqlDbType.NChar, typeof(string));
            s_mapSql2System.Add(SqlDbType.VarChar, typeof(string));
            s_mapSql2System.Add(SqlDbType.NVarChar, typeof(string));
            s_mapSql2System.Add(SqlDbType.Text, typeof(string));
            s_mapSql2System.Add(SqlDbType.NText, typeof(string));
            s_mapSql2System.Add(SqlDbType.Date, typeof(DateTime));
            s_mapSql2System.Add(SqlDbType.DateTime, typeof(DateTime));
            s_mapSql2System.Add(SqlDbType.SmallDateTime, typeof(DateTime));
            s_mapSql2System.Add(SqlDbType.Time, typeof(DateTime));
            s_mapSql2System.Add(SqlDbType.VarBinary, typeof(Byte[]));
            s_mapSql2System.Add(SqlDbType.UniqueIdentifier, typeof(Guid));
        }

        #region "Type Resolving"
        /// <summary>
        /// A missing key makes the indexer throw KeyNotFoundException, which the catch turns into
        /// Variant; for example typeof(TimeSpan) is not mapped and returns SqlDbType.Variant.
        /// </summary>
        public static SqlDbType SystemType2DbType(this Type type) { try { return s_mapSystem2Sql[type]; } catch { return SqlDbType.Variant; } }
        public static SqlDbType DbTypeText2DbType(string sqlTypeName) { return EnumElement.ToEnum<SqlDbType>(sqlTypeName, true); }
        /// <summary>
        /// SQL types absent from the reverse map, for example SqlDbType.Xml or SqlDbType.Money,
        /// return typeof(object) instead of throwing.
        /// </summary>
        public static Type DbType2SystemType(SqlDbType sqlType) { try { return s_mapSql2System[sqlType]; } catch { return typeof(object); } }
        public static Type DbType2SystemType(string sqlTypeName)
        {
            // The name is parsed twice: once here with its result discarded, then again through
            // DbTypeText2DbType before the map lookup. A name that parses but is not in the
            // reverse map still ends as typeof(object).
            bool throwOnError = true;
            EnumElement.ToEnum<SqlDbType>(sqlTypeName, throwOnError);
            return DbType2SystemType(DbTypeText2DbType(sqlTypeName));
        }

        /// <summary>
        /// Markers set by MarkColumnAsNVarChar, MarkColumnAsText or MarkColumnAsNText, or by
        /// linking to the DB schema, win over the data-type map and are checked in the order
        /// NVarChar, Text, NText; an unmarked string column maps to VarChar.
        /// </summary>
        public static SqlDbType SystemType2DbType(DataColumn col)
        {
            if (col.IsColumnMarkedAsNVarChar()) return SqlDbType.NVarChar;
            if (col.IsColumnMarkedAsText()) return SqlDbType.Text;
            if (col.IsColumnMarkedAsNText()) return SqlDbType.NText;
            return SystemType2DbType(col.DataType);
        }
        #endregion
        #region "DBSchema"
        /// <summary>
        /// Cache of DSDBSchema instances consulted with a connection; _LoadDBSchema asks it for the
        /// "Schema" entry and hands it the loader that queries the database.
        /// </summary>
        private static ConnectionAssistant<SqlConnectionProvider, SqlConnectionAssistant, SQLClient.SqlConnection, SQLClient.SqlTransaction, SQLClient.SqlCommand>.DbConnecionBaseCache<DSDBSchema> s_cacheDBSchema = new ConnectionAssistant<SqlConnectionProvider, SqlConnectionAssistant, SQLClient.SqlConnection, SQLClient.SqlTransaction, SQLClient.SqlCommand>.DbConnecionBaseCache<DSDBSchema>();

        /// <summary>
        /// Uses the command's own connection; every LoadDBSchema overload ends in _LoadDBSchema.
        /// </summary>
        public static DSDBSchema LoadDBSchema(SQLClient.SqlCommand cmd)
        {
            return _LoadDBSchema(cmd.Connection);
        }
        public static DSDBSchema LoadDBSchema(SQLClient.SqlConnection conn)
        {
            return _LoadDBSchema(conn);
        }
        /// <summary>
        /// The provider exists only for this call and is disposed once the schema has been
        /// returned.
        /// </summary>
        public static DSDBSchema LoadDBSchema(String connectionString)
        {
            using (SqlConnectionProvider prov = new SqlConnectionProvider(connectionString))
            { return LoadDBSchema(prov); }
        }
        /// <summary>
        /// Creates a connection from the provider just for this load and gives it back with
        /// ReleaseConnection in finally, even when the load throws; the using block then disposes
        /// it.
        /// </summary>
        public static DSDBSchema LoadDBSchema(SqlConnectionProvider prov)
        {
            using (SQLClient.SqlConnection con = prov.CreateConnection(false))
            { try { return _LoadDBSchema(con); } finally { prov.ReleaseConnection(); } }
        }
        public static DSDBSchema LoadDBSchema(SqlConnectionAssistant conn)
        {
            return _LoadDBSchema(conn.Connection);
        }
        private static DSDBSchema _LoadDBSchema(SQLClient.SqlConnection conn)
        {
            return s_cacheDBSchema.Get(conn, "Schema",
                ((DbConnection c) =>
                {
                    SQLClient.SqlConnection schemaConnection = conn;
                    bool weOwnConnection = false;
                    try
                    {
                        // An already-open caller connection is cloned so the schema query runs on
                        // a separate connection and does not disturb it; a closed connection is
                        // opened here and closed again in finally, so the caller's connection ends
                        // in the state it had.
                        if (conn.State == ConnectionState.Open)
                        {
                            schemaConnection = (SQLClient.SqlConnection)((ICloneable)conn).Clone();
                            weOwnConnection = true;
                        }
                        schemaConnection.Open();
                        // Reads the embedded script Scripts.LoadDBSchema.sql from this assembly.
                        // It must return six result sets in the order mapped below, because the
                        // adapter names result sets Table, Table1 through Table5 purely by
                        // position.
                        string strQSchema = ResourceStream.ReadResource(typeof(SqlDataPersistenceAssistant), "Scripts.LoadDBSchema.sql");
                        using (SQLClient.SqlCommand cmd = new SQLClient.SqlCommand(strQSchema, schemaConnection))
                        {
                            using (SQLClient.SqlDataAdapter da = new SQLClient.SqlDataAdapter(cmd))
                            {
                                var dbSchema = new DSDBSchema();
                                da.TableMappings.Add("Table", dbSchema.SysSchema.TableName);
                                da.TableMappings.Add("Table1", dbSchema.SchemaProp.TableName);
                                da.TableMappings.Add("Table2", dbSchema.SysTable.TableName);
                                da.TableMappings.Add("Table3", dbSchema.TableProp.TableName);
                                da.TableMappings.Add("Table4", dbSchema.SysColumn.TableName);
                                da.TableMappings.Add("Table5", dbSchema.ColumnProp.TableName);
                                // Fill routes each result set into its typed table through the
                                // TableMappings; CompleteLoad then runs on the filled set before
                                // it is returned to the cache.
                                da.Fill(dbSchema);
                                dbSchema.CompleteLoad();
                                return dbSchema;
                            }
                        }
                    }
                    finally
                    {
                        schemaConnection.Close();
                        // The clone is disposed only when this method created it; the caller's own
                        // connection is only closed here.
                        if (weOwnConnection && schemaConnection != null) { schemaConnection.Dispose(); }
                        schemaConnection = null;
                    }
                }), null);
        }
        #endregion
        #region Marked Columns Helpers
        /// <summary>
        /// Text-kind markers apply only to string columns; for any other DataType the call returns
        /// without storing anything. Passing false stores an explicit false, which
        /// IsColumnMarkedAsNVarChar reads as unmarked.
        /// </summary>
        public static void MarkColumnAsNVarChar(this System.Data.DataColumn col, bool bNVarChar = true)
        {
            if (!col.DataType.Equals(typeof(string))) return;
            col.ExtendedProperties[constNVARCHAR_MARKER] = bNVarChar;
        }
        public static void MarkColumnAsText(this System.Data.DataColumn col, bool bText = true)
        {
            if (!col.DataType.Equals(typeof(string))) return;
            col.ExtendedProperties[constTEXT_MARKER] = bText;
        }
        public static void MarkColumnAsNText(this System.Data.DataColumn col, bool bNText = true)
        {
            if (!col.DataType.Equals(typeof(string))) return;
            col.ExtendedProperties[constNTEXT_MARKER] = bNText;
        }

        /// <summary>
        /// True only when the marker key exists and its stored value converts to true; a column
        /// never marked, or marked with false, returns false.
        /// </summary>
        public static bool IsColumnMarkedAsNVarChar(this System.Data.DataColumn col)
        {
            var prop = col.ExtendedProperties;
            return ((prop.ContainsKey(constNVARCHAR_MARKER)) && ((bool)(prop[constNVARCHAR_MARKER]).AssistedObjectValue()));
        }
        public static bool IsColumnMarkedAsNText(this System.Data.DataColumn col)
        {
            var prop = col.ExtendedProperties;
            return ((prop.ContainsKey(constNTEXT_MARKER)) && ((bool)(prop[constNTEXT_MARKER]).AssistedObjectValue()));
        }
        public static bool IsColumnMarkedAsText(this System.Data.DataColumn col)
        {
            var prop = col.ExtendedProperties;
            return ((prop.ContainsKey(constTEXT_MARKER)) && ((bool)(prop[constTEXT_MARKER]).AssistedObjectValue()));
        }

        /// <summary>
        /// The one-argument form marks the column as stored in encrypted form with byte[] as the
        /// target type.
        /// </summary>
        public static void MarkColmnAsEncrypted(this DataColumn col)
        {
            col.MarkColmnAsEncrypted(typeof(Byte[]));
        }

        /// <summary>
        /// Stores null as the target type, which MarkedAsEncryptedType reads back as null, so
        /// IsMarkedAsEncrypted becomes false; the key itself stays in ExtendedProperties.
        /// </summary>
        public static void UnmarkColmnAsEncrypted(this DataColumn col)
        {
            col.MarkColmnAsEncrypted(null);
        }

        /// <summary>
        /// Writes the target type and then recomputes the table-wide flag so HasEncryptedColumns
        /// stays in step. The column must belong to a table, since col.Table is scanned.
        /// </summary>
        public static void MarkColmnAsEncrypted(this DataColumn col, Type tpEncryptedAs)
        {
            col.ExtendedProperties[constENCRYPTED_MARKER] = tpEncryptedAs;
            HandleTableEncryptionStatus(col.Table);
        }

        /// <summary>
        /// Returns null when the key is absent or holds null; any stored value that is not a Type
        /// also reads as null because of the as cast.
        /// </summary>
        public static Type MarkedAsEncryptedType(this DataColumn col)
        {
            var prop = col.ExtendedProperties;
            if (prop.ContainsKey(constENCRYPTED_MARKER))
                return (prop[constENCRYPTED_MARKER]) as Type;
            return null;
        }

        public static bool IsMarkedAsEncrypted(this DataColumn col)
        {
            return (col.MarkedAsEncryptedType() != null);
        }

        /// <summary>
        /// Rescans the columns and stores whether at least one is marked; the scan stops at the
        /// first marked column.
        /// </summary>
        private static void HandleTableEncryptionStatus(DataTable dt)
        {
            bool bHasEncryption = false;
            foreach (DataColumn col in dt.Columns)
            {
                if (col.IsMarkedAsEncrypted())
                {
                    bHasEncryption = true;
                    break;
                }
            }
            dt.ExtendedProperties[constTABLE_HASENCRYPTEDCOLUMNS] = bHasEncryption;
        }

        /// <summary>
        /// Reads the stored flag rather than scanning, so it only sees marks made through
        /// MarkColmnAsEncrypted, which refreshes the flag; a table never marked returns false.
        /// </summary>
        public static bool HasEncryptedColumns(this DataTable dt)
        {
            var prop = dt.ExtendedProperties;
            return ((prop.ContainsKey(constTABLE_HASENCRYPTEDCOLUMNS)) && ((bool)(prop[constTABLE_HASENCRYPTEDCOLUMNS]).AssistedObjectValue()));
        }
        /// <summary>
        /// True when any table in the set reports encrypted columns; a set with no tables returns
        /// false.
        /// </summary>
        public static bool HasEncryptedColumns(this DataSet ds)
        {
            foreach (DataTable dtmp in ds.Tables)
            {
                if (dtmp.HasEncryptedColumns()) return true;
            }
            return false;
        }
        #endregion
        #region "Link DataSet/DataTable/Column to Physical Schema"
        /// <summary>
        /// Links every table of the set by its TableName within the given schema name; each table
        /// is linked through the TableReference overload.
        /// </summary>
        public static void LinkToDBSchema(this DataSet ds, DSDBSchema dbSchema, string schema = "")
        { LinkToDBSchema(dbSchema, ds, schema); }
        public static void LinkToDBSchema(DSDBSchema dbSchema, DataSet ds, string schema = "")
        {
            foreach (DataTable dtmp in ds.Tables)
            {
                LinkToDBSchema(dbSchema, dtmp, new TableReference() { Schema = schema, Table = dtmp.TableName });
            }
        }

        public static void LinkToDBSchema(this DataTable dt, DSDBSchema dbSchema, string schema = "")
        { LinkToDBSchema(dbSchema, dt, schema); }
        public static void LinkToDBSchema(DSDBSchema dbSchema, DataTable dt, string schema = "")
        { LinkToDBSchema(dbSchema, dt, new TableReference() { Schema = schema, Table = dt.TableName }); }

        public static void LinkToDBSchema(this DataTable dt, DSDBSchema dbSchema, TableReference tableRef = null)
        { LinkToDBSchema(dbSchema, dt, tableRef); }
        /// <summary>
        /// Returns quietly, leaving the table unlinked, when it is already linked, when the schema
        /// has no lookup for the reference, or when the lookup has no table row. A null reference
        /// falls back to one parsed from the table's own name.
        /// </summary>
        public static void LinkToDBSchema(DSDBSchema dbSchema, DataTable dt, TableReference tableRef = null)
        {
            if (IsTableLinkedWithDBSchema(dt)) return;
            tableRef = tableRef ?? new TableReference(dt.TableName);
            var lookup = dbSchema.LookupInTableReference(tableRef);
            if (lookup == null) return;
            if (lookup.GetTable() == null) return;
            dt.LinkToDBSchema(lookup);
        }


        public static void LinkToDBSchema(this DataTable dt, DSDBSchema.LookupHandler tlookup)
        { LinkToDBSchema(tlookup, dt); }
        /// <summary>
        /// Same early exits as the reference overload, plus a null or invalid lookup handler; the
        /// real work happens in the SysTableRow overload.
        /// </summary>
        public static void LinkToDBSchema(DSDBSchema.LookupHandler tlookup, DataTable dt)
        {
            if (IsTableLinkedWithDBSchema(dt)) return;
            if (tlookup == null) return;
            if (!tlookup.IsValid) return;
            var tr = tlookup.GetTable();
            if (tr == null) return;
            dt.LinkToDBSchema(tr);
        }

        public static void LinkToDBSchema(this DataTable dt, DSDBSchema.SysTableRow tr)
        { LinkToDBSchema(tr, dt); }
        /// <summary>
        /// Links each DataColumn whose name the table row can resolve; unmatched columns stay
        /// unlinked. Afterwards the table stores the owning DSDBSchema, the row's lookup handler
        /// and its full database name, and the presence of the lookup key is what counts as linked.
        /// </summary>
        public static void LinkToDBSchema(DSDBSchema.SysTableRow tr, DataTable dt)
        {
            if (IsTableLinkedWithDBSchema(dt)) return;
            foreach (DataColumn col in dt.Columns)
            {
                var cr = tr.GetColumn(col.ColumnName);
                if (cr != null)
                {
                    col.LinkToDBSchema(cr);
                }
            }
            dt.ExtendedProperties[constDB_SCHEMA] = tr.Table.DataSet as DSDBSchema;
            dt.ExtendedProperties[constDB_SCHEMA_TBL_LOOKUP] = tr.Lookup;
            dt.ExtendedProperties[constTABLE_DBNAME] = tr.FullName;
        }

        public static void LinkToDBSchema(this DataColumn dc, DSDBSchema.SysColumnRow col)
        { LinkToDBSchema(col, dc); }
        /// <summary>
        /// Copies the database column's text kind onto the DataColumn as a marker, then sets or
        /// clears encryption. A VarBinary database column behind a non-byte[] DataColumn counts as
        /// encrypted, so a string column stored in VARBINARY is marked with the row's
        /// SystemDataType. A DataColumn marked earlier whose database column no longer qualifies is
        /// unmarked. Storing the column row last makes IsColumnLinkedWithDBSchema true.
        /// </summary>
        public static void LinkToDBSchema(DSDBSchema.SysColumnRow col, DataColumn dc)
        {
            if (col == null) return;
            if (IsColumnLinkedWithDBSchema(dc)) return;
            if (col.SqlDbType == SqlDbType.NVarChar)
                dc.MarkColumnAsNVarChar();
            else if (col.SqlDbType == SqlDbType.Text)
                dc.MarkColumnAsText();
            else if (col.SqlDbType == SqlDbType.NText)
                dc.MarkColumnAsNText();
            bool bByteArray = false;
            if ((col.SqlDbType == SqlDbType.VarBinary) && (!dc.DataType.Equals(typeof(Byte[]))))
                bByteArray = true;
            if ((col.IsEncrypted) || bByteArray)
                dc.MarkColmnAsEncrypted(col.SystemDataType);
            else if (dc.IsMarkedAsEncrypted())
                dc.MarkColmnAsEncrypted(null);
            dc.ExtendedProperties[constDB_SCHEMA_COL_LOOKUP] = col;
        }

        public static void LinkToDBSchema(this DataColumn dc, DSDBSchema dbSchema, string table, string column, string schema = "")
        { LinkToDBSchema(dbSchema, schema, table, column, dc); }
        /// <summary>
        /// Resolves one column by schema, table and column name through the schema's Lookup
        /// indexer; whatever it returns is passed on, and the column overload ignores null.
        /// </summary>
        public static void LinkToDBSchema(DSDBSchema dbSchema, string schema, string table, string column, DataColumn dc)
        {
            if (IsColumnLinkedWithDBSchema(dc)) return;
            if (dbSchema == null) return;
            dc.LinkToDBSchema(dbSchema.Lookup[schema, table, column]);
        }

        public static void LinkToDBSchema(this DataTable dt, DSDBSchema dbSchema, DataTable dtMDFromRdr)
        { LinkToDBSchema(dbSchema, dtMDFromRdr, dt); }
        /// <summary>
        /// Links columns by the base names a data reader reports in its schema table, so columns of
        /// joined or aliased queries reach the table they come from. Rows are matched to
        /// DataColumns by ColumnName; columns already linked, or with an empty base table or base
        /// column, are skipped.
        /// </summary>
        public static void LinkToDBSchema(DSDBSchema dbSchema, DataTable dtMDFromRdr, DataTable dt)
        {
            if (dbSchema == null) return;
            var lookup = dbSchema.Lookup;
            foreach (DataRow r in dtMDFromRdr.Rows)
            {
                string col = r[SchemaTableColumn.ColumnName].ToString();
                if (dt.Columns.Contains(col))
                {
                    DataColumn dc = dt.Columns[col];
                    if (!IsColumnLinkedWithDBSchema(dc))
                    {
                        string baseSchema = r[SchemaTableColumn.BaseSchemaName].ToString();
                        string baseTable = r[SchemaTableColumn.BaseTableName].ToString();
                        string baseColumn = r[SchemaTableColumn.BaseColumnName].ToString();
                        if ((baseTable.IsNotEmpty()) && (baseColumn.IsNotEmpty())) dc.LinkToDBSchema(lookup[baseSchema, baseTable, baseColumn]);
                    }
                }
            }
        }


        public static void AssignSoftDeleteExpression(this DataTable dt, string expression)
        { AssignTableSoftDeleteExpression(dt, expression); }

        /// <summary>
        /// Stores the raw SQL fragment that BuildAdapterCommands uses as the SET clause of a soft
        /// delete. Its key is not among those UnlinkFromDBSchema removes, so it survives unlinking.
        /// </summary>
        public static void AssignTableSoftDeleteExpression(DataTable dt, string expression)
        {
            dt.ExtendedProperties[constTABLE_SDEXPRESSION] = expression;
        }

        public static string GetSoftDeleteExpression(this DataTable dt)
        { return GetTableSoftDeleteExpression(dt); }

        /// <summary>
        /// Returns null when nothing was assigned; BuildAdapter copies this value into its options
        /// only when the options carry no expression.
        /// </summary>
        public static string GetTableSoftDeleteExpression(DataTable dt)
        {
            return dt.ExtendedProperties[constTABLE_SDEXPRESSION] as string;
        }

        public static bool IsLinkedWithDBSchema(this DataTable dt)
        { return IsTableLinkedWithDBSchema(dt); }

        /// <summary>
        /// A table counts as linked once the table-lookup key exists, whatever value it holds.
        /// </summary>
        public static bool IsTableLinkedWithDBSchema(DataTable dt)
        {
            return dt.ExtendedProperties.ContainsKey(constDB_SCHEMA_TBL_LOOKUP);
        }

        public static bool IsLinkedWithDBSchema(this DataColumn dc)
        { return IsColumnLinkedWithDBSchema(dc); }
        public static bool IsColumnLinkedWithDBSchema(DataColumn dc)
        {
            return dc.ExtendedProperties.ContainsKey(constDB_SCHEMA_COL_LOOKUP);
        }

        public static DSDBSchema.SysColumnRow GetDSDBSchemaColumn(this DataColumn dc)
        {
            if (dc.ExtendedProperties.ContainsKey(constDB_SCHEMA_COL_LOOKUP))
                return dc.ExtendedProperties[constDB_SCHEMA_COL_LOOKUP] as DSDBSchema.SysColumnRow;
            return null;
        }

        /// <summary>
        /// Returns the full database name stored at link time, or an empty string for an unlinked
        /// table; TableReference(DataTable) parses this name when no schema is given.
        /// </summary>
        public static string GetDataTableDBName(this DataTable dt)
        {
            if (IsTableLinkedWithDBSchema(dt))
                return dt.ExtendedProperties[constTABLE_DBNAME].ToSafeString();
            return "";
        }
        public static DSDBSchema.LookupHandler GetDSDBSchemaTableLookupHandler(this DataTable dt)
        {
            if (dt.ExtendedProperties.ContainsKey(constDB_SCHEMA_TBL_LOOKUP))
                return dt.ExtendedProperties[constDB_SCHEMA_TBL_LOOKUP] as DSDBSchema.LookupHandler;
            return null;
        }

        /// <summary>
        /// Removes every key this class writes for linking, encryption and text markers, from the
        /// table and from each column. Afterwards HasEncryptedColumns is false and the table can be
        /// linked again; the soft-delete expression key is not in the list and stays.
        /// </summary>
        public static void UnlinkFromDBSchema(this DataTable dt)
        {
            object[] reservedWords = {
                SqlDataPersistenceAssistant.constTABLE_DBNAME,
                SqlDataPersistenceAssistant.constDB_SCHEMA,
                SqlDataPersistenceAssistant.constDB_SCHEMA_TBL_LOOKUP,
                SqlDataPersistenceAssistant.constDB_SCHEMA_COL_LOOKUP,
                SqlDataPersistenceAssistant.constTABLE_HASENCRYPTEDCOLUMNS,
                SqlDataPersistenceAssistant.constENCRYPTED_MARKER,
                SqlDataPersistenceAssistant.constNVARCHAR_MARKER,
                SqlDataPersistenceAssistant.constTEXT_MARKER,
                SqlDataPersistenceAssistant.constNTEXT_MARKER };
            foreach (string key in reservedWords)
            {
                dt.ExtendedProperties.Remove(key);
            }
            foreach (DataColumn col in dt.Columns)
            {
                foreach (string key in reservedWords)
                {
                    col.ExtendedProperties.Remove(key);
                }
            }
        }
        #endregion
        #region "Encryption"
        public static void RegisterEncryption(SQLClient.SqlCommand cmd, String profileCode)
        {
            _RegisterEncryption(cmd.Connection, profileCode);
        }
        public static void RegisterEncryption(SQLClient.SqlConnection conn, String profileCode)
        {
            _RegisterEncryption(conn, profileCode);
        }
        public static void RegisterEncryption(string connectionString, String profileCode)
        {
            using (SqlConnectionProvider prov = new SqlConnectionProvider(connectionString))
            { RegisterEncryption(prov, profileCode); }
        }
        /// <summary>
        /// The provider-created connection lives only for the registration; ReleaseConnection runs
        /// in finally before using disposes it.
        /// </summary>
        public static void RegisterEncryption(SqlConnectionProvider prov, String profileCode)
        {
            using (SQLClient.SqlConnection con = prov.CreateConnection(true))
            { try { _RegisterEncryption(con, profileCode); } finally { prov.ReleaseConnection(); } }
        }
        public static void RegisterEncryption(SqlConnectionAssistant conn, String profileCode)
        {
            _RegisterEncryption(conn.Connection, profileCode);
        }
        /// <summary>
        /// Takes the symmetric implementation for the profile code from the process-wide provider
        /// singleton and registers it under "Implementation" in the encryption cache for this
        /// connection, where _LoadEncryption and BuildAdapter later look for it.
        /// </summary>
        private static void _RegisterEncryption(SQLClient.SqlConnection conn, String profileCode)
        {
            EncryptionImplementation impl = Singleton<SymmetricImplementationProvider>.Instance[profileCode];
            s_CachedEncryption.Register(conn, "Implementation", impl);
        }

        public static EncryptionImplementation LoadEncryption(SQLClient.SqlCommand cmd)
        {
            return _LoadEncryption(cmd.Connection);
        }
        public static EncryptionImplementation LoadEncryption(SQLClient.SqlConnection conn)
        {
            return _LoadEncryption(conn);
        }
        public static EncryptionImplementation LoadEncryption(String connectionString)
        {
            using (SqlConnectionProvider prov = new SqlConnectionProvider(connectionString))
            { return LoadEncryption(prov); }
        }
        public static EncryptionImplementation LoadEncryption(SqlConnectionProvider prov)
        {
            using (SQLClient.SqlConnection con = prov.CreateConnection(true))
            { try { return _LoadEncryption(con); } finally { prov.ReleaseConnection(); } }
        }
        public static EncryptionImplementation LoadEncryption(SqlConnectionAssistant conn)
        {
            return _LoadEncryption(conn.Connection);
        }
        /// <summary>
        /// Passes null for the loader and the last argument of Get; BuildAdapter skips all
        /// encryption setup when this returns null.
        /// </summary>
        private static EncryptionImplementation _LoadEncryption(SQLClient.SqlConnection conn)
        {
            return s_CachedEncryption.Get(conn, "Implementation", null, null);
        }


        /// <summary>
        /// Decrypts a raw row array in place before it is loaded. Each definition's ColumnOrdinal
        /// indexes the array, so the array must follow the DataTable's column order, and each value
        /// is decrypted back to the column's DataType.
        /// </summary>
        internal static void HandleDecryptionBeforeLoadRow(object[] values, EncryptionAdapter ea)
        {
            foreach (var kv in ea.DefinitionsByColumn)
            {
                var def = kv.Value;
                object val = values[def.ColumnOrdinal];
                val = ea.Impl.Decrypt(val, def.DataType);
                values[def.ColumnOrdinal] = val;
            }
        }
        /// <summary>
        /// Acts for inserts and updates only; deletes carry no encrypted parameters. For each
        /// encrypted parameter it reads the row's current value, encrypts it to the EncryptedAs
        /// type and writes it into the parameter, sending DBNull when encryption yields null.
        /// </summary>
        internal static void HandleEncryptionOnRowUpdating(SQLClient.SqlRowUpdatingEventArgs e, EncryptionAdapter ea)
        {
            if ((e.StatementType == StatementType.Insert) || (e.StatementType == StatementType.Update))
            {
                var dt = e.Row.Table;
                foreach (var kv in ea.DefinitionsByParameter)
                {
                    var def = kv.Value;
                    var dc = dt.Columns[def.ColumnName];
                    var parameter = e.Command.Parameters[kv.Key];
                    object dbDataOrg = e.Row[dc];
                    object dbData = ea.Impl.Encrypt(dbDataOrg, def.EncryptedAs);
                    if (dbData == null) parameter.Value = System.DBNull.Value;
                    else parameter.Value = dbData;
                }
            }
        }



        /// <summary>
        /// Holds the encryption implementation and two views of the encrypted columns:
        /// DefinitionsByColumn, filled by Build from column markers, and DefinitionsByParameter,
        /// filled by BuildAdapterCommands with the generated parameter names. Both are filled with
        /// Add, so registering the same column or parameter twice throws.
        /// </summary>
        public class EncryptionAdapter
        {
            public EncryptionImplementation Impl;
            public Dictionary<string, Column> DefinitionsByParameter = new Dictionary<string, Column>();
            public Dictionary<string, Column> DefinitionsByColumn = new Dictionary<string, Column>();

            /// <summary>
            /// Creates a definition for each column carrying an encryption marker, recording its
            /// ordinal and DataType for decryption and the marked type for encryption.
            /// </summary>
            public void Build(DataTable dt)
            {
                foreach (DataColumn col in dt.Columns)
                {
                    var tp = col.MarkedAsEncryptedType();
                    if (tp != null)
                    {
                        DefinitionsByColumn.Add(col.ColumnName, new Column()
                        {
                            ColumnName = col.ColumnName,
                            ColumnOrdinal = col.Ordinal,
                            DataType = col.DataType,
                            EncryptedAs = tp
                        });
                    }
                }
            }
            /// <summary>
            /// Marks the named columns as encrypted, then builds definitions. Each target type
            /// defaults to byte[] unless the schema table has a row for the column, whose DataType
            /// is used instead; a column absent from the schema table stays byte[].
            /// </summary>
            public void Build(DataTable dt, List<string> columns, DataTable dtSchema = null)
            {
                var addColumns = new List<Column>();
                foreach (string colName in columns)
                {
                    Type tpEncryptedAs = typeof(Byte[]);
                    if (dtSchema != null)
                    {
                        DataRow schemaRow = dtSchema.LookupByColumn(SchemaTableColumn.ColumnName, colName);
                        if (schemaRow != null)
                            tpEncryptedAs = (Type)schemaRow[SchemaTableColumn.DataType];
                    }
                    addColumns.Add(new Column()
                    {
                        ColumnName = colName,
                        EncryptedAs = tpEncryptedAs
                    });
                }
                Build(dt, addColumns);
            }
            /// <summary>
            /// Names missing from the table are skipped silently; Build(dt) then collects every
            /// marked column, including ones marked earlier by other means.
            /// </summary>
            public void Build(DataTable dt, List<Column> columns)
            {
                foreach (Column def in columns)
                {
                    if (dt.Columns.Contains(def.ColumnName))
                    {
                        dt.Columns[def.ColumnName].MarkColmnAsEncrypted(def.EncryptedAs);
                    }
                }
                Build(dt);
            }
            /// <summary>
            /// Copies the given definitions without touching any DataTable, so no markers are set
            /// and the caller must supply correct ordinals and data types.
            /// </summary>
            public void Build(List<Column> columns)
            {
                foreach (Column def in columns)
                {
                    DefinitionsByColumn.Add(def.ColumnName, new Column()
                    {
                        ColumnName = def.ColumnName,
                        ColumnOrdinal = def.ColumnOrdinal,
                        DataType = def.DataType,
                        EncryptedAs = def.EncryptedAs
                    });
                }
            }

            public void HandleEncryptionOnRowUpdating(SQLClient.SqlRowUpdatingEventArgs e)
            {
                SqlDataPersistenceAssistant.HandleEncryptionOnRowUpdating(e, this);
            }

            public void HandleDecryptionBeforeLoadRow(object[] values)
            {
                SqlDataPersistenceAssistant.HandleDecryptionBeforeLoadRow(values, this);
            }

            public class Column
            {
                public String ColumnName;
                public int ColumnOrdinal;
                public Type EncryptedAs;
                public Type DataType;
                /// <summary>
                /// True only for a byte[] target; a null target counts as non-binary.
                /// </summary>
                public bool EncryptedAsBinary
                {
                    get
                    {
                        if (EncryptedAs == null) return false;
                        if (EncryptedAs.Equals(typeof(Byte[]))) return true;
                        return false;
                    }
                }
                /// <summary>
                /// Prepares a generated parameter for an encrypted column. Clearing SourceColumn
                /// stops the adapter from copying the plain row value in, leaving the value to the
                /// RowUpdating handler, and Size -1 lifts the length limit. A byte[] target turns
                /// any non-VarBinary parameter into VarBinary, a non-binary target turns a
                /// VarBinary parameter into VarChar, and matching types are left alone.
                /// </summary>
                public void AdjustSqlParameter(SQLClient.SqlParameter parm)
                {
                    parm.SourceColumn = "";
                    parm.Size = -1;
                    bool slqIsBinary = (parm.SqlDbType == SqlDbType.VarBinary);
                    bool encIsBinary = this.EncryptedAsBinary;
                    if (slqIsBinary != encIsBinary)
                    {
                        if (encIsBinary) parm.SqlDbType = SqlDbType.VarBinary;
                        else
                        {
                            if (slqIsBinary) parm.SqlDbType = SqlDbType.VarChar;
                        }
                    }
                }
            }
        }
        #endregion
        #region "Persistence (PersistenceAdapter)"

        /// <summary>
        /// Settings read by BuildAdapter(SqlCommand, AssistantOptions), which also writes back into
        /// them: it fills DBSchema and Encryption when missing, sets EncryptionSetup and copies the
        /// table's soft-delete expression. Reusing one options object for another table therefore
        /// carries those values over.
        /// </summary>
        public class AssistantOptions
        {
            /// <summary>
            /// When true, BuildAdapter fills the table right after creating the adapter.
            /// </summary>
            public bool FillTable = false;
            /// <summary>
            /// When false no defaults are read, and because SetDefaultValues then receives null,
            /// the adapter's lazy default loading is switched off as well.
            /// </summary>
            public bool ReadDefaultValues = true;
            /// <summary>
            /// When true the select's column metadata is read even for a supplied table, and
            /// command generation uses it to drop columns the database lacks and to take read-only
            /// and identity status from the database.
            /// </summary>
            public bool ValidatePersistentColumns = true;
            public Type DataTableType;
            public TableReference Ref;
            public DataTable Table;
            public DSDBSchema DBSchema;
            public DSDBSchema.LookupHandler DBSchemaTableLookup;
            public EncryptionImplementation Encryption;
            internal EncryptionAdapter EncryptionSetup;
            public string SoftDeleteExpression { get; set; }

            /// <summary>
            /// Picks the name in priority order: the reference's bracketed full name, then the
            /// supplied table's name, then the TableName of a fresh DataTableType instance; empty
            /// when nothing is set.
            /// </summary>
            internal String FullTableName()
            {
                if (Ref != null)
                    return Ref.FullTableName;
                if (Table != null)
                    return Table.TableName;
                if (DataTableType != null)
                {
                    // A table instance is created only to read its name; Activator needs a public
                    // parameterless constructor here.
                    DataTable datT = Activator.CreateInstance(DataTableType) as DataTable;
                    if (datT != null) return datT.TableName;
                }
                return "";
            }

            /// <summary>
            /// Rejects setting both a table type and a table instance, and a table type that does
            /// not derive from DataTable; every other combination, including nothing set, passes.
            /// </summary>
            internal Boolean Validate()
            {
                if ((DataTableType != null) && (Table != null)) return false;
                if ((DataTableType != null) && (!DataTableType.IsSubclassOf(typeof(DataTable)))) return false;
                return true;
            }


        }

        /// <summary>
        /// Parsed database, schema and table parts of a table name, built from a select command, a
        /// raw expression or a DataTable; parts not given stay empty strings.
        /// </summary>
        public class TableReference
        {
            public bool JoinDetected = false;
            public String DB = "";
            public String Schema = "";
            public String Table = "";
            public String RawExpression = "";

            public TableReference()
            { }
            public TableReference(SQLClient.SqlCommand cmd)
            {
                InitUsingCommandText(cmd);
            }
            public TableReference(String strTableExpression)
            {
                InitUsingExpression(strTableExpression);
            }
            /// <summary>
            /// With no schema given, a linked table's stored database name is parsed, otherwise the
            /// plain TableName is used; with a schema, that schema and database are combined with
            /// the TableName directly.
            /// </summary>
            public TableReference(DataTable dt, String schema = "", String database = "")
            {
                if (schema.IsNullOrEmpty())
                {
                    String expr = dt.GetDataTableDBName();
                    if (expr.IsNotEmpty())
                    {
                        InitUsingExpression(expr);
                    }
                    else
                    {
                        Table = dt.TableName;
                    }
                }
                else
                {
                    Schema = schema;
                    DB = database;
                    Table = dt.TableName;
                }
            }

            /// <summary>
            /// Table-direct commands use the command text as the table expression, text commands
            /// are scanned for the token after the first FROM, and stored procedures are rejected
            /// with NotSupportedException.
            /// </summary>
            private void InitUsingCommandText(SQLClient.SqlCommand cmdSelect)
            {
                String tableExpression = "";
                if (cmdSelect.CommandType == CommandType.TableDirect)
                {
                    tableExpression = cmdSelect.CommandText;
                }
                else if (cmdSelect.CommandType == CommandType.Text)
                {
                    // Lazily skips to the first "from" plus whitespace and captures the next run
                    // of non-space characters, stopping before a following where, with or
                    // (nolock). For "select * from dbo.Orders where Id=1" the capture is
                    // dbo.Orders; Singleline lets the skip cross line breaks.
                    Regex reg = new Regex(@"^.+?from\s+((?<table_expression>\S+?)(?=\s+(where|with|\(nolock\)))|(?<table_expression>\S+)(?!(where|with|\(nolock\))))", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
                    Match match = reg.Match(cmdSelect.CommandText);
                    if ((match != null) && (match.Success))
                    {
                        tableExpression = match.Groups["table_expression"].Value;
                        // JoinDetected is a plain substring test for "join" on the lowercased
                        // command text.
                        JoinDetected = cmdSelect.CommandText.ToLower().Contains("join");
                    }
                    else throw new InvalidOperationException("Invalid SQL statement.");
                }
                else
                {
                    throw new NotSupportedException("Stored procedures are not allowed for this assistant");
                }
                InitUsingExpression(tableExpression);
            }

            private void InitUsingExpression(String strTableExpression)
            {
                // Drops a trailing alias first: text after the last space is cut off unless that
                // space sits inside brackets. For "[dbo].[Orders] o" the last space follows the
                // last ']' and the result is "[dbo].[Orders]"; for "[Order Details]" the space
                // comes before the last ']' and the name is kept.
                int p1 = strTableExpression.LastIndexOf(' ');
                int p2 = strTableExpression.LastIndexOf(']');
                if (p1 != -1)
                {
                    if ((p2 == -1) || (p1 > p2))
                    {
                        strTableExpression = strTableExpression.SafeSubstring(0, p1);
                    }
                }
                RawExpression = strTableExpression;
                // Accepts one to three dot-separated parts, each optionally bracketed; the
                // rightmost is the table, then schema, then database, so "dbo.Orders" gives Schema
                // dbo and Table Orders. Names may hold word characters, whitespace and '|';
                // anything else, such as a hyphen or a fourth part, ends in ArgumentException.
                Regex reg =
                    new Regex(@"^
((\[?(?<dbname>[\w|\s]*)\]?\.)?
\[?(?<dbschema>[\w|\s]*)\]?\.)?
\[?(?<table>[\w|\s]+)\]?
$",
                    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
                Match match = reg.Match(strTableExpression);
                if (match.Success)
                {
                    DB = match.Groups["dbname"].Value;
                    Schema = match.Groups["dbschema"].Value;
                    Table = match.Groups["table"].Value;
                }
                else throw new System.ArgumentException("Cannot recognize table expression");
            }

            /// <summary>
            /// A reference counts as valid once a table name is present; DB and Schema may be
            /// empty.
            /// </summary>
            public bool IsValid { get { return Table.IsNotEmpty(); } }
            public String FullTableName { get { return _FullTableNameImpl(true); } }
            public String FullTableNameNoBrackets { get { return _FullTableNameImpl(false); } }
            /// <summary>
            /// Joins the non-empty parts with dots, bracketed when asked. A database with no schema
            /// keeps an empty middle part: DB "Sales" with Table "Orders" gives
            /// "[Sales]..[Orders]", while all three set give "[Sales].[dbo].[Orders]".
            /// </summary>
            public String _FullTableNameImpl(bool withBrackets)
            {
                string lbracket = withBrackets ? "[" : "";
                string rbracket = withBrackets ? "]" : "";
                return (DB.Length > 0 ? lbracket + DB + rbracket + "." : "") + (Schema.Length > 0 ? lbracket + Schema + rbracket + "." : (DB.Length > 0) ? "." : "") + lbracket + Table + rbracket;
            }

            public TableReference Clone()
            {
                return new TableReference()
                {
                    DB = DB,
                    Schema = Schema,
                    Table = Table,
                    RawExpression = RawExpression,
                    JoinDetected = JoinDetected
                };
            }
        }

        /// <summary>
        /// Wraps a SqlDataAdapter whose insert, update and delete commands are generated at
        /// construction, together with the DataTable it loads and saves. Default column values are
        /// applied to new rows, and Update routes every statement through OnRowUpdating.
        /// </summary>
        public class PersistenceAdapter : IDisposable
        {
            /// <summary>
            /// Read once per instance when AllowEmptyUpdate is initialised; changing it later
            /// affects only adapters created afterwards.
            /// </summary>
            public static Boolean DefaultAllowEmptyUpdate = false;
            private SQLClient.SqlDataAdapter m_DA;
            private DataTable m_DT;
            private TableReference m_TableRef;
            /// <summary>
            /// When true, a DBConcurrencyException from Update, raised when a statement affects no
            /// rows, is traced instead of rethrown.
            /// </summary>
            public bool AllowEmptyUpdate = DefaultAllowEmptyUpdate;
            private bool m_bUseDefaultValues = true;
            /// <summary>
            /// Defaults keyed by column name plus the three function marker keys;
            /// ApplyDefaultValues loads them lazily while this is still null.
            /// </summary>
            private Dictionary<String, Object> m_DefaultValues;

            private EncryptionAdapter m_Encryption;

            /// <summary>
            /// Commands are generated immediately, so options.EncryptionSetup must already be
            /// built; it is captured here for the RowUpdating handler.
            /// </summary>
            internal PersistenceAdapter(SQLClient.SqlDataAdapter da, DataTable dt, TableReference tbref, AssistantOptions options, DataTable dtDBSchema = null)
            {
                m_DA = da;
                m_DT = dt;
                m_TableRef = tbref;
                m_Encryption = options.EncryptionSetup;

                BuildAdapterCommands(m_DA, m_DT, m_TableRef, options, dtDBSchema);
            }
            /// <summary>
            /// For inserts and updates, a DateTime parameter bound to a column is replaced by
            /// DBNull when IsNullValue reports the value as null, except
            /// DateTimeValue.InfinitePast, which is still written. Parameters with an empty
            /// SourceColumn, such as encrypted ones, are skipped. Encryption runs last and
            /// overwrites encrypted parameter values.
            /// </summary>
            private void OnRowUpdating(object sender, SQLClient.SqlRowUpdatingEventArgs e)
            {
                if ((e.StatementType == StatementType.Insert) || (e.StatementType == StatementType.Update))
                {
                    DataTable srcDT = e.Row.Table;
                    foreach (SqlDb.SqlParameter parm in e.Command.Parameters)
                    {
                        if (parm.SourceColumn.IsNotEmpty())
                        {
                            DataColumn col = srcDT.Columns[parm.SourceColumn];
                            if ((col.DataType.Equals(typeof(DateTime))) && (!e.Row.IsNull(col)))
                            {
                                DateTime dtValue = (DateTime)e.Row[col];
                                bool shouldBeNull = dtValue.IsNullValue();
                                if ((shouldBeNull) && (dtValue == DateTimeValue.InfinitePast)) shouldBeNull = false;
                                if (shouldBeNull)
                                    parm.Value = System.DBNull.Value;
                            }
                        }
                    }
                }
                if (m_Encryption != null)
                    m_Encryption.HandleEncryptionOnRowUpdating(e);
            }

            public bool UseDefaultValues
            {
                get { return m_bUseDefaultValues; }
                set { m_bUseDefaultValues = value; }
            }
            /// <summary>
            /// A null dictionary also switches UseDefaultValues off, so ApplyDefaultValues will not
            /// try to load defaults later.
            /// </summary>
            internal void SetDefaultValues(Dictionary<string, object> defaultValues)
            {
                m_DefaultValues = defaultValues;
                UseDefaultValues = (defaultValues != null);
            }

            public SQLClient.SqlDataAdapter Adapter
            { get { return m_DA; } }
            public SQLClient.SqlCommand SelectCommand
            { get { return m_DA == null ? null : m_DA.SelectCommand; } }
            public void AttachConnection(SqlConnectionAssistant conn)
            { m_DA.AttachConnection(conn); }

            public DataTable Table
            {
                get { return m_DT; }
                set
                {
                    m_DT = value;
                }
            }

            public TableReference Reference
            {
                get { return m_TableRef; }
            }

            /// <summary>
            /// Does nothing without an adapter or a table; Fill adds to existing rows, which is why
            /// Reload clears first.
            /// </summary>
            public void Fill()
            {
                if ((m_DA == null) || (m_DT == null)) return;
                m_DA.Fill(m_DT);
            }

            public void Reload()
            {
                Clear();
                Fill();
            }

            /// <summary>
            /// Replaces the adapter's SelectCommand for good; later Fill and Reload calls reuse it.
            /// </summary>
            public void Fill(SQLClient.SqlCommand cmdSelect)
            {
                if (m_DA == null) return;
                m_DA.SelectCommand = cmdSelect;
                Fill();
            }

            public void Reload(SQLClient.SqlCommand cmdSelect)
            {
                Clear();
                Fill(cmdSelect);
            }

            /// <summary>
            /// The new row is detached, which ApplyDefaultValues accepts, so defaults are in place
            /// before the caller sets values; returns null when there is no table.
            /// </summary>
            public DataRow NewRow()
            {
                if (m_DT == null) return null;
                var dr = m_DT.NewRow();
                ApplyDefaultValues(dr);
                return dr;
            }

            public TRow NewRow<TRow>() where TRow : DataRow
            { return (TRow)NewRow(); }

            /// <summary>
            /// Skips deleted and unchanged rows, and modified rows unless addToNewOnly is false, so
            /// by default only added or detached rows receive defaults. Defaults are fetched once
            /// through the insert command's connection and transaction, and only when a reference
            /// exists and UseDefaultValues is on; only null columns are filled.
            /// </summary>
            public void ApplyDefaultValues(DataRow dr, bool addToNewOnly = true)
            {
                if (dr.RowState == DataRowState.Deleted) return;
                if (dr.RowState == DataRowState.Unchanged) return;
                if ((dr.RowState == DataRowState.Modified) && (addToNewOnly)) return;

                if ((m_DefaultValues == null) && (m_TableRef != null) && (m_bUseDefaultValues))
                {
                    m_DefaultValues = SqlDataPersistenceAssistant.TableDefaults(m_DA.InsertCommand, m_TableRef);
                }

                if (m_DefaultValues != null)
                {
                    SqlDataPersistenceAssistant.ApplyTableDefaults(m_DefaultValues, dr);
                }
            }

            public void AddRow(DataRow dr)
            {
                if (m_DT == null) return;
                m_DT.Rows.Add(dr);
            }

            public int RowCount
            {
                get
                {
                    if (m_DT != null) return m_DT.Rows.Count;
                    return 0;
                }
            }

            public DataRow GetRow() { return GetRow(0); }
            public TRow GetRow<TRow>() where TRow : DataRow
            { return (TRow)GetRow(); }
            /// <summary>
            /// Returns null when there is no table or the index is at or past the row count; a
            /// negative index reaches the Rows indexer, which throws.
            /// </summary>
            public DataRow GetRow(int iRow)
            {
                if (m_DT == null) return null;
                if (m_DT.Rows.Count <= iRow) return null;
                return m_DT.Rows[iRow];
            }
            public TRow GetRow<TRow>(int iRow) where TRow : DataRow
            { return (TRow)GetRow(iRow); }

            public void DeleteRow() { DeleteRow(0); }
            /// <summary>
            /// Delete on an added row removes it from the table at once, while other rows become
            /// Deleted and are sent by Update; an out-of-range index does nothing.
            /// </summary>
            public void DeleteRow(int iRow)
            {
                var dr = GetRow(iRow);
                if (dr != null) dr.Delete();
            }

            /// <summary>
            /// Adopts the source table when none is held, without copying; merging the held table
            /// into itself is skipped.
            /// </summary>
            public void Merge(DataTable dtSrc)
            {
                if (m_DT == null)
                {
                    m_DT = dtSrc;
                    return;
                }
                if (!m_DT.Equals(dtSrc))
                    m_DT.Merge(dtSrc);
            }

            /// <summary>
            /// A row attached to a table merges its whole table. A detached row is copied by column
            /// name into a new row when the table is empty, or over the single existing row; with
            /// more rows it throws. The source row must contain every column of the held table,
            /// since the name indexer throws otherwise.
            /// </summary>
            public void Merge(DataRow dr)
            {
                if (dr.RowState != DataRowState.Detached)
                {
                    Merge(dr.Table);
                    return;
                }
                if (m_DT == null) return;
                if (m_DT.Rows.Count == 0)
                {
                    DataRow drAdd = m_DT.NewRow();
                    foreach (DataColumn col in m_DT.Columns)
                    {
                        drAdd[col] = dr[col.ColumnName];
                    }
                    m_DT.Rows.Add(drAdd);
                }
                else if (m_DT.Rows.Count == 1)
                {
                    DataRow drEdit = m_DT.Rows[0];
                    foreach (DataColumn col in m_DT.Columns)
                    {
                        drEdit[col] = dr[col.ColumnName];
                    }
                }
                else
                {
                    throw new NotSupportedException("Manual find is not implemented");
                }
            }

            /// <summary>
            /// Snapshots row states first: deleted rows are sent as one batch before added and
            /// modified rows, and added rows get defaults just before sending. AcceptChanges runs
            /// only after both batches succeed. With AllowEmptyUpdate, a DBConcurrencyException in
            /// the delete batch is traced and the second batch still runs, while one from the
            /// second batch is traced and AcceptChanges is skipped.
            /// </summary>
            public void Update()
            {
                try
                {
                    List<DataRow> toDelete = new List<DataRow>();
                    List<DataRow> toModify = new List<DataRow>();
                    foreach (DataRow dr in m_DT.Rows)
                    {
                        if (dr.RowState != DataRowState.Detached)
                        {
                            if (dr.RowState == DataRowState.Deleted)
                            {
                                toDelete.Add(dr);
                            }
                            else if (dr.RowState != DataRowState.Unchanged)
                            {
                                toModify.Add(dr);
                                if (dr.RowState == DataRowState.Added)
                                    ApplyDefaultValues(dr);
                            }
                        }
                    }

                    // The handler is attached before both batches so every generated insert,
                    // update and delete passes through it.
                    m_DA.RowUpdating += OnRowUpdating;
                    if (toDelete.Count > 0)
                    {
                        try { m_DA.Update(toDelete.ToArray()); }
                        catch (DBConcurrencyException dbcexDelete) when (AllowEmptyUpdate)
                        {
                            ExceptionInstrumentation.Trace(LogDev.Trace, dbcexDelete, "No rows updated", EnumExceptionDetails.Shallow);
                        }
                    }
                    if (toModify.Count > 0) m_DA.Update(toModify.ToArray());
                    m_DA.RowUpdating -= OnRowUpdating;
                    m_DT.AcceptChanges();
                }
                catch (DBConcurrencyException dbcex)
                {
                    if (AllowEmptyUpdate)
                    {
                        ExceptionInstrumentation.Trace(LogDev.Trace, dbcex, "No rows updated", EnumExceptionDetails.Shallow);
                    }
                    else
                    { throw; }
                }
                catch
                { throw; }
            }

            /// <summary>
            /// Removes all rows locally without sending anything; rows cleared this way are not
            /// deleted in the database.
            /// </summary>
            public void Clear()
            {
                if (m_DT == null)
                    return;
                m_DT.Clear();
            }

            /// <summary>
            /// Disposes and drops only the data adapter; the DataTable stays usable.
            /// </summary>
            public void Dispose()
            {
                if (m_DA != null)
                {
                    m_DA.Dispose();
                    m_DA = null;
                }
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Scoped helper for inserting one row of table type T: the constructor builds an adapter
        /// and a fresh row with defaults, Commit adds and saves it and commits the connection when
        /// this instance owns it, and Dispose releases the adapter and the owned connection. T must
        /// be a DataTable whose rows are TRow, or the casts in BuildAdapter&lt;T&gt; and
        /// NewRow&lt;TRow&gt; throw.
        /// </summary>
        public class NewRow<T, TRow> : IDisposable where T : new() where TRow : DataRow
        {
            private SqlConnectionAssistant m_Conn;
            private PersistenceAdapter m_Adapter;
            private TRow m_Row;

            public NewRow(SqlConnectionAssistant conn)
                : this(conn, true)
            { }
            /// <summary>
            /// With bTakeConnectionOwnership false the connection is used but never committed or
            /// disposed here.
            /// </summary>
            public NewRow(SqlConnectionAssistant conn, bool bTakeConnectionOwnership)
            {
                if (bTakeConnectionOwnership) m_Conn = conn;
                m_Adapter = SqlDataPersistenceAssistant.BuildAdapter<T>(conn);
                m_Row = m_Adapter.NewRow<TRow>();
            }

            public TRow Row
            { get { return m_Row; } }

            /// <summary>
            /// Acts once: the row is cleared after saving, so a second Commit does nothing. An
            /// exception from Update leaves the row set and the connection uncommitted.
            /// </summary>
            public void Commit()
            {
                if (m_Row != null)
                {
                    m_Adapter.AddRow(m_Row);
                    m_Adapter.Update();
                    m_Row = null;
                    if (m_Conn != null) m_Conn.Commit();
                }
            }

            public void Dispose()
            {
                if (m_Adapter != null)
                {
                    m_Adapter.Dispose();
                    m_Adapter = null;
                }
                if (m_Conn != null)
                {
                    m_Conn.Dispose();
                    m_Conn = null;
                }
                GC.SuppressFinalize(this);
            }
        }

        #endregion
        #region "Persistence (static)"
        private delegate object FuncImplementation();
        /// <summary>
        /// Marker keys under which _TableDefaults stores the column lists for GETDATE(),
        /// GETUTCDATE() and NEWID() defaults; the index order 0, 1, 2 is relied on by both
        /// _TableDefaults and ApplyTableDefaults.
        /// </summary>
        private static readonly string[] s_columnsDefaultIsFunction = { constColumnsWithGetDate, constColumnsWithGetUtcDate, constColumnsWithNewId };

        /// <summary>
        /// Cache of encryption implementations consulted with a connection; RegisterEncryption
        /// writes it and LoadEncryption reads it.
        /// </summary>
        private static ConnectionAssistant<SqlConnectionProvider, SqlConnectionAssistant, SQLClient.SqlConnection, SQLClient.SqlTransaction, SQLClient.SqlCommand>.DbConnecionBaseCache<EncryptionImplementation> s_CachedEncryption = new ConnectionAssistant<SqlConnectionProvider, SqlConnectionAssistant, SQLClient.SqlConnection, SQLClient.SqlTransaction, SQLClient.SqlCommand>.DbConnecionBaseCache<EncryptionImplementation>();

        /// <summary>
        /// Keys under which this class keeps its state in the ExtendedProperties of tables and
        /// columns; UnlinkFromDBSchema removes all of them except the soft-delete key.
        /// </summary>
        private const String constDB_SCHEMA = "__EVRIVIK$$DB_SCHEMA$$__";
        private const String constDB_SCHEMA_TBL_LOOKUP = "__EVRIVIK$$DB_SCHEMA$$TBL_LOOKUP$$__";
        private const String constDB_SCHEMA_COL_LOOKUP = "__EVRIVIK$$DB_SCHEMA$$COL_LOOKUP$$__";

        private const String constNVARCHAR_MARKER = "__EVRIVIK$$NVARCHAR$$__";
        private const String constTEXT_MARKER = "__EVRIVIK$$TEXT$$__";
        private const String constNTEXT_MARKER = "__EVRIVIK$$NTEXT$$__";
        private const String constTABLE_DBNAME = "__EVRIVIK$$DBNAME$$__";
        private const String constTABLE_SDEXPRESSION = "__EVRIVIK$$SOFT_DELETE_EXPRESSION$$__";

        private const String constTABLE_HASENCRYPTEDCOLUMNS = "__EVRIVIK$$HAS_ENCRYPTED$$__";
        private const String constENCRYPTED_MARKER = "__EVRIVIK$$ENCRYPTED$$__";

        private const String constColumnsWithGetDate = "__$$EVRIVIK_GETDATE_COLUMNS_EVRIVIK$$__";
        private const String constColumnsWithGetUtcDate = "__$$EVRIVIK_GETUTCDATE_COLUMNS_EVRIVIK$$__";
        private const String constColumnsWithNewId = "__$$EVRIVIK_NEWID_COLUMNS_EVRIVIK$$__";

        private static String ParameterName(DataColumn col, String prefix = "", String suffix = "", String name = "", String fullName = "", Dictionary<string, string> dictNameResolver = null)
        { return col.ParameterName(prefix, suffix, name, fullName, dictNameResolver); }

        private static String ParameterName(String columnName, String prefix = "", String suffix = "", String name = "", String fullName = "", Dictionary<string, string> dictNameResolver = null)
        { return columnName.ParameterName(prefix, suffix, name, fullName, dictNameResolver); }

        /// <summary>
        /// Generates insert, update and delete commands from the table's columns and primary key
        /// and assigns them to the adapter. A missing reference is derived from the table and
        /// missing options get defaults. dtDBSchema, when given, is the column metadata of the real
        /// table and decides which columns are written.
        /// </summary>
        public static void BuildAdapterCommands(SQLClient.SqlDataAdapter da, DataTable dt, TableReference tbref, AssistantOptions options = null, DataTable dtDBSchema = null)
        {
            if (tbref == null) tbref = new TableReference(dt);
            if (options == null) options = new AssistantOptions();
            List<String> colSkip = new List<String>();
            List<String> colReadOnly = new List<String>();
            foreach (DataColumn col in dt.Columns)
            {
                // Columns start read-only when the DataTable says ReadOnly or AutoIncrement. With
                // metadata, a column the database lacks becomes read-only and is skipped entirely,
                // while one it has takes the database's status; for example a locally ReadOnly
                // column the database can write is removed from the list and gets written.
                if ((col.ReadOnly) || (col.AutoIncrement))
                    colReadOnly.Add(col.ColumnName);
                if (dtDBSchema != null)
                {
                    if (!dtDBSchema.Columns.Contains(col.ColumnName))
                    {
                        if (!colReadOnly.Contains(col.ColumnName))
                            colReadOnly.Add(col.ColumnName);
                        colSkip.Add(col.ColumnName);
                    }
                    else
                    {
                        DataColumn dcmd = dtDBSchema.Columns[col.ColumnName];
                        if ((dcmd.ReadOnly) || (dcmd.AutoIncrement))
                        {
                            if (!colReadOnly.Contains(col.ColumnName))
                                colReadOnly.Add(col.ColumnName);
                        }
                        else
                        {
                            colReadOnly.Remove(col.ColumnName);
                        }
                    }
                }
            }

            // Each column gets a positional alias in dictNameResolver, Column1 for the first,
            // Column2 for the second and so on, which is handed to every ParameterName and
            // AddDataColumn call below. Writable columns with an encryption definition are
            // registered under their parameter name so the parameter adjustments can find them.
            int nColumnName = 1;
            Dictionary<string, string> dictNameResolver = new Dictionary<string, string>();
            foreach (DataColumn col in dt.Columns)
            {
                String colName = String.Format("Column{0}", nColumnName);
                dictNameResolver.Add(col.ColumnName, colName);
                if ((options.EncryptionSetup != null) && (!colReadOnly.Contains(col.ColumnName)))
                {
                    EncryptionAdapter.Column def = null;
                    options.EncryptionSetup.DefinitionsByColumn.TryGetValue(col.ColumnName, out def);
                    if (def != null)
                        options.EncryptionSetup.DefinitionsByParameter.Add(col.ParameterName("", "", "", "", dictNameResolver), def);
                }
                ++nColumnName;
            }

            SQLClient.SqlCommand cmdSrc = da.SelectCommand;
            // The update and delete key comes from the DataTable's own PrimaryKey, not from the
            // metadata.
            DataColumn[] dcPrimaryKey = dt.PrimaryKey;

            //Build insert command
            SQLClient.SqlCommand cmdInsert = new SQLClient.SqlCommand();

            {
                String sSQL = "INSERT INTO " + tbref.FullTableName + " ";
                String sColList = "";
                String sParmList = "";
                DataColumn dcOutParam = null;
                foreach (DataColumn col in dt.Columns)
                {
                    // Read-only columns are left out of the column and value lists; an
                    // auto-increment column may instead become dcOutParam, the column that
                    // receives SCOPE_IDENTITY() after the insert.
                    if (col.AutoIncrement)
                    {
                        // Candidates are tested in turn: identity in the metadata, a single-column
                        // key in the metadata, then a single-column key of the DataTable. Each
                        // match makes this column dcOutParam, replacing an earlier choice; a
                        // column matching none becomes it only when nothing was chosen yet.
                        bool autoIncrFound = false;
                        if (dtDBSchema != null)
                        {
                            if (dtDBSchema.Columns.Contains(col.ColumnName))
                            {
                                if (dtDBSchema.Columns[col.ColumnName].AutoIncrement)
                                {
                                    dcOutParam = col;
                                    autoIncrFound = false; // Let secondary check decide if increment is found
                                }
                            }
                            if (!autoIncrFound)
                            {
                                DataColumn[] dcPkMD = dtDBSchema.PrimaryKey;
                                if ((dcPkMD.Length == 1) && (dcPkMD[0].ColumnName == col.ColumnName))
                                {
                                    dcOutParam = col;
                                    autoIncrFound = true;
                                }
                            }
                        }
                        if ((!autoIncrFound) && (dcPrimaryKey.Length == 1) && (dcPrimaryKey[0].ColumnName == col.ColumnName))
                        {
                            dcOutParam = col;
                            autoIncrFound = true;
                        }
                        if ((!autoIncrFound) && (dcOutParam == null)) dcOutParam = col;
                    }
                    // A single-column auto-increment key that is read-only is skipped, staying the
                    // identity output; if it is writable, which only happens when the metadata
                    // says it is not an identity, the output is dropped and its value is inserted
                    // like any other column.
                    if ((dcPrimaryKey.Length == 1) && (dcPrimaryKey[0].ColumnName == col.ColumnName) &&
                        (col.AutoIncrement))
                    {
                        if (colReadOnly.Contains(col.ColumnName)) continue;
                        dcOutParam = null;
                    }

                    if (!colReadOnly.Contains(col.ColumnName))
                    {
                        if (sColList.Length > 0) sColList += ",";
                        sColList += "[" + col.ColumnName + "]";
                        if (sParmList.Length > 0) sParmList += ",";
                        sParmList += col.ParameterName("", "", "", "", dictNameResolver);

                        var parm = cmdInsert.Parameters.AddDataColumn(col, dictNameResolver: dictNameResolver);
                        // The freshly created parameter of an encrypted column is found by its
                        // name and adjusted to carry the encrypted value.
                        if ((options.EncryptionSetup != null) && (options.EncryptionSetup.DefinitionsByParameter.ContainsKey(parm.ParameterName)))
                        {
                            options.EncryptionSetup.DefinitionsByParameter[parm.ParameterName].AdjustSqlParameter(parm);
                        }
                    }
                }
                sSQL += " (" + sColList + ") values (" + sParmList + ")";
                if (dcOutParam != null)
                {
                    // The output parameter is typed Int, and the adapter copies output parameters
                    // back into the row through SourceColumn, so the new identity lands in
                    // dcOutParam's column, e.g. "INSERT INTO [dbo].[Orders]  ([Name]) values
                    // (...);" followed by the set line.
                    sSQL += ";\nset @outID=SCOPE_IDENTITY();";
                    SQLClient.SqlParameter parm = cmdInsert.Parameters.Add("@outID", SqlDbType.Int);
                    parm.Direction = ParameterDirection.Output;
                    parm.SourceColumn = dcOutParam.ColumnName;
                }
                // Without a select command the generated commands get no connection or
                // transaction, so one must be supplied before Update.
                if (cmdSrc != null)
                {
                    cmdInsert.Connection = cmdSrc.Connection;
                    cmdInsert.Transaction = cmdSrc.Transaction;
                }
                cmdInsert.CommandText = sSQL;
                da.InsertCommand = cmdInsert;
            }

            // Without a key the adapter holds only an insert command, so Update throws for
            // modified or deleted rows.
            if (dcPrimaryKey.Length > 0)
            {
                // If there is no declared primary key we cannot create Update and Delete command.
                SQLClient.SqlCommand cmdUpdate = new SQLClient.SqlCommand();
                SQLClient.SqlCommand cmdDelete = new SQLClient.SqlCommand();

                //Build Update Command
                {
                    String sSQL = "UPDATE " + tbref.FullTableName + " ";
                    // With a soft-delete expression, deleting becomes an UPDATE with the same key
                    // filter: "IsDeleted=1" gives "UPDATE [dbo].[Orders] SET IsDeleted=1  WHERE
                    // ..."; otherwise a plain DELETE is issued.
                    String sDeleteSQL = options.SoftDeleteExpression.IsNotEmpty() ?
                        String.Format("UPDATE {0} SET {1} ", tbref.FullTableName, options.SoftDeleteExpression) :
                        String.Format("DELETE {0} ", tbref.FullTableName);
                    String sSetList = "";
                    String sWhereList = "";

                    foreach (DataColumn col in dt.Columns)
                    {
                        // Columns skipped because the database lacks them appear in neither
                        // command, not even as keys.
                        if (!colSkip.Contains(col.ColumnName))
                        {
                            bool bColReadOnly = (colReadOnly.Contains(col.ColumnName));

                            // Non-key columns appear only in the SET list, and only when writable.
                            if (Array.IndexOf(dcPrimaryKey, col) == -1)
                            {
                                // Not a primary key columns
                                if (!bColReadOnly)
                                {
                                    if (sSetList.Length > 0) sSetList += ",";
                                    sSetList += "[" + col.ColumnName + "]=" + col.ParameterName("", "", "", "", dictNameResolver);

                                    var parm = cmdUpdate.Parameters.AddDataColumn(col, dictNameResolver: dictNameResolver);
                                    if ((options.EncryptionSetup != null) && (options.EncryptionSetup.DefinitionsByParameter.ContainsKey(parm.ParameterName)))
                                    {
                                        options.EncryptionSetup.DefinitionsByParameter[parm.ParameterName].AdjustSqlParameter(parm);
                                    }
                                }
                            }
                            else
                            {
                                // Column includes primary key
                                if (sWhereList.Length > 0) sWhereList += " AND ";
                                // Key columns filter on their original values through "O"-prefixed
                                // parameters bound to DataRowVersion.Original, so a changed key
                                // still finds the stored row; a writable key also gets a SET entry
                                // with its current value.
                                sWhereList += "[" + col.ColumnName + "]=" + col.ParameterName("O", "", "", "", dictNameResolver);
                                cmdUpdate.Parameters.AddDataColumn(col, "O", "", "", "", dictNameResolver).SourceVersion = DataRowVersion.Original;
                                cmdDelete.Parameters.AddDataColumn(col, "O", "", "", "", dictNameResolver).SourceVersion = DataRowVersion.Original;

                                if (!bColReadOnly)
                                {
                                    if (sSetList.Length > 0) sSetList += ",";
                                    sSetList += "[" + col.ColumnName + "]=" + col.ParameterName("", "", "", "", dictNameResolver);
                                    cmdUpdate.Parameters.AddDataColumn(col, dictNameResolver: dictNameResolver);
                                }
                            }
                        }
                    }
                    sSQL += " SET " + sSetList + " WHERE " + sWhereList;
                    // The delete command reuses the same WHERE text with its own copies of the
                    // original-key parameters.
                    sDeleteSQL += " WHERE " + sWhereList;
                    if (cmdSrc != null)
                    {
                        cmdUpdate.Connection = cmdSrc.Connection;
                        cmdUpdate.Transaction = cmdSrc.Transaction;
                    }
                    cmdUpdate.CommandText = sSQL;
                    da.UpdateCommand = cmdUpdate;
                    if (cmdSrc != null)
                    {
                        cmdDelete.Connection = cmdSrc.Connection;
                        cmdDelete.Transaction = cmdSrc.Transaction;
                    }
                    cmdDelete.CommandText = sDeleteSQL;
                    da.DeleteCommand = cmdDelete;
                }
            }
        }


        #region "GetDBTableDefaults"
        /// <summary>
        /// Opens a connection assistant from the provider only for this read and disposes it
        /// afterwards.
        /// </summary>
        public static Dictionary<String, Object> TableDefaults(SqlConnectionProvider connProvider, TableReference tbref)
        { using (var conn = connProvider.Connect()) { return TableDefaults(conn, tbref); } }

        public static Dictionary<String, Object> TableDefaults(SqlConnectionAssistant conn, TableReference tbref)
        { return TableDefaults(conn.Connection, conn.Transaction, tbref); }

        /// <summary>
        /// The table comes from the command's own text, so the command must be table-direct or a
        /// simple text select that TableReference can parse.
        /// </summary>
        public static Dictionary<String, Object> TableDefaults(SQLClient.SqlCommand cmdConnectionHolder)
        { return TableDefaults(cmdConnectionHolder.Connection, cmdConnectionHolder.Transaction, new TableReference(cmdConnectionHolder)); }

        public static Dictionary<String, Object> TableDefaults(SQLClient.SqlCommand cmdConnectionHolder, TableReference tbref)
        { return TableDefaults(cmdConnectionHolder.Connection, cmdConnectionHolder.Transaction, tbref); }

        public static Dictionary<String, Object> TableDefaults(SQLClient.SqlConnection conn, SQLClient.SqlTransaction tran, TableReference tbref)
        { return _TableDefaults(conn, tran, tbref); }

        public static void ApplyTableDefaults(SqlConnectionAssistant ca, TableReference tbref, DataTable dt)
        { ApplyTableDefaults(ca.Connection, ca.Transaction, tbref, dt); }

        /// <summary>
        /// Loads the defaults and applies them to the table's added rows.
        /// </summary>
        public static void ApplyTableDefaults(SQLClient.SqlConnection conn, SQLClient.SqlTransaction tran, TableReference tbref, DataTable dt)
        {
            var values = _TableDefaults(conn, tran, tbref);
            if (values != null) ApplyTableDefaults(values, dt, true);
        }

        /// <summary>
        /// Does nothing unless bApplyToData is true; then added rows, or every row when
        /// bApplyToNewOnly is false, get the defaults. An empty table returns at once.
        /// </summary>
        public static void ApplyTableDefaults(Dictionary<String, Object> defaultValues, DataTable dt, Boolean bApplyToData = false, Boolean bApplyToNewOnly = true)
        {
            if (dt.Rows.Count == 0) return;
            if (bApplyToData)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    if ((!bApplyToNewOnly) || (dr.RowState == DataRowState.Added))
                        ApplyTableDefaults(defaultValues, dr);
                }
            }
        }

        public static void ApplyTableDefaults(Dictionary<String, Object> defaultValues, DataRow dr)
        {
            // Fills null, writable columns of one row: the plain values first, then the function
            // lists taken from the three marker keys; a missing marker key leaves its list null
            // and that function unused.
            List<String>[] defFunctions = new List<String>[s_columnsDefaultIsFunction.Length];
            for (int x = 0; x < defFunctions.Length; x++)
            {
                object defObj;
                if (defaultValues.TryGetValue(s_columnsDefaultIsFunction[x], out defObj))
                {
                    defFunctions[x] = defObj as List<String>;
                }
                else
                {
                    defFunctions[x] = null;
                }
            }

            DataTable dt = dr.Table;

            // Calls the generator for each listed column that exists, is null, is writable and has
            // the required type; a GETDATE() default on a string column, for example, is left
            // alone.
            void ApplyBuiltInFunction(List<String> listColumns, Type requiredDataType, FuncImplementation callBack)
            {
                if (listColumns == null) return;
                foreach (String colName in listColumns)
                {
                    if (dt.Columns.Contains(colName) && (dr.IsNull(colName)))
                    {
                        DataColumn col = dt.Columns[colName];
                        if ((col.DataType.Equals(requiredDataType)) && (!col.ReadOnly))
                        {
                            dr[col] = callBack();
                        }
                    }
                }
            }

            foreach (KeyValuePair<String, Object> kv in defaultValues)
            {
                String colName = kv.Key;
                // Marker keys and null values are skipped; other values, including DBNull from the
                // evaluated SELECT, are assigned only to null, writable columns.
                if (!colName.In(s_columnsDefaultIsFunction))
                {
                    if (kv.Value == null) continue;

                    colName = kv.Key;
                    if (dt.Columns.Contains(colName))
                    {
                        DataColumn col = dt.Columns[colName];
                        if (dr.IsNull(colName))
                        {
                            if (!col.ReadOnly)
                            {
                                dr[col] = kv.Value;
                            }
                        }
                    }
                }
            }

            // Index 0 gives local time for GETDATE(), 1 gives UTC for GETUTCDATE(), 2 a new Guid
            // for NEWID(); each value is computed on the client, one call per column, when the
            // defaults are applied.
            ApplyBuiltInFunction(defFunctions[0], typeof(DateTime), () => { return DateTime.Now; });
            ApplyBuiltInFunction(defFunctions[1], typeof(DateTime), () => { return DateTime.UtcNow; });
            ApplyBuiltInFunction(defFunctions[2], typeof(Guid), () => { return Guid.NewGuid(); });
        }

        /// <summary>
        /// Fallback when the schema has no entry for the table: runs sp_helpconstraint on the
        /// object, in the named database when one is given, and reads its second result set. Rows
        /// whose constraint_type reads "DEFAULT on column X" map X to the constraint_keys text,
        /// e.g. Status to "('N')".
        /// </summary>
        private static Dictionary<String, String> _TableDefaultsConstraints(SQLClient.SqlConnection conn, SQLClient.SqlTransaction tran, TableReference tbref)
        {
            Dictionary<String, String> constraints = new Dictionary<String, String>();
            // The database name has ']' doubled before bracketing; objName becomes
            // "[dbo].[Orders]", or just "[Orders]" when no schema is set.
            String sQ = String.Format("exec {0}dbo.sp_helpconstraint @objname", ((String.IsNullOrEmpty(tbref.DB)) ? "" : "[" + tbref.DB.Replace("]", "]]") + "]."));
            String objName = String.Format("{0}[{1}]", ((String.IsNullOrEmpty(tbref.Schema)) ? "" : "[" + tbref.Schema + "]."), tbref.Table);
            DataSet ds = new DataSet();
            using (SQLClient.SqlCommand cmd = new SQLClient.SqlCommand(sQ, conn, tran))
            {
                cmd.Parameters.AddWithValue("@objname", objName);
                using (SQLClient.SqlDataAdapter da = new SQLClient.SqlDataAdapter(cmd))
                {
                    da.Fill(ds);
                }
            }
            if (ds.Tables.Contains("Table1"))
            {
                foreach (DataRow dr in ds.Tables["Table1"].Rows)
                {
                    Regex regDef = new Regex(@"DEFAULT\son\scolumn\s(?<Column>\w+)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
                    Match mDef = regDef.Match(dr["constraint_type"].ToString());
                    if ((mDef != null) && (mDef.Success))
                    {
                        String col = mDef.Groups["Column"].Value;
                        constraints[col] = dr["constraint_keys"].ToString();
                    }
                }
            }
            return constraints;
        }

        /// <summary>
        /// Returns defaults keyed by column name plus the three function marker keys. Constraint
        /// texts come from the cached schema's table row when the table is found, otherwise from
        /// sp_helpconstraint; a table row that already holds cached defaults returns them at once,
        /// and no constraints yield an empty dictionary.
        /// </summary>
        private static Dictionary<String, Object> _TableDefaults(SQLClient.SqlConnection conn, SQLClient.SqlTransaction tran, TableReference tbref)
        {
            Dictionary<String, String> constraints = null;
            Dictionary<String, Object> defaultValues = new Dictionary<String, Object>();

            DSDBSchema dbSchema = LoadDBSchema(conn);
            DSDBSchema.LookupHandler lkupTable = null;
            DSDBSchema.SysTableRow tbRow = null;
            if (dbSchema != null)
            {
                lkupTable = dbSchema.LookupInTableReference(tbref);
            }
            if ((lkupTable == null) || (!lkupTable.IsValid))
            {
                constraints = _TableDefaultsConstraints(conn, tran, tbref);
            }
            else
            {
                tbRow = lkupTable.GetTable();
                var cached = tbRow.CachedTableDefaults;
                if (cached != null) return cached;
                constraints = tbRow.DefaultConstraints;
            }

            if ((constraints == null) || (constraints.Count == 0)) return defaultValues;

            // Cacheable table rows are handled under the row's own lock, so concurrent callers for
            // the same table take turns; for any other table the lock is a fresh object and
            // callers proceed independently.
            object lockObj = new object();
            bool bCacheable = (tbRow != null && tbRow.IsSafeToCache);
            if (bCacheable) lockObj = tbRow._DCLockObject;
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                // Rechecked under the lock because another caller may have stored the defaults, or
                // the row may have become uncacheable, while this one waited.
                if ((bCacheable) && (tbRow != null)) { bCacheable = tbRow.IsSafeToCache; if (bCacheable) { var cache = tbRow.CachedTableDefaults; if (cache != null) return cache; } }
                List<String>[] defFunctions = new List<String>[s_columnsDefaultIsFunction.Length];
                for (int x = 0; x < defFunctions.Length; x++)
                {
                    defFunctions[x] = new List<string>();
                }

                List<String> caseDefGLOBAL_ACTV_FUTURE = new List<string>();
                List<String> caseDefGLOBAL_ACTV_PAST = new List<string>();

                String sColSQL = "";
                foreach (KeyValuePair<String, String> kv in constraints)
                {
                    // Constraint text is compared with spaces removed and lowercased, bare or
                    // inside one pair of parentheses: getdate(), getutcdate() and newid() go to
                    // the function lists, glbl.actv() and glbl.future() become InfiniteFuture,
                    // glbl.past() becomes InfinitePast, and anything else is evaluated by one
                    // SELECT.
                    string val = kv.Value.Replace(" ", "").ToLower();
                    if (val.In("getdate()", "(getdate())"))
                    {
                        defFunctions[0].Add(kv.Key);
                    }
                    else if (val.In("getutcdate()", "(getutcdate())"))
                    {
                        defFunctions[1].Add(kv.Key);
                    }
                    else if (val.In("newid()", "(newid())"))
                    {
                        defFunctions[2].Add(kv.Key);
                    }
                    else if (val.In("glbl.actv()", "(glbl.actv())", "glbl.future()", "(glbl.future())"))
                    {
                        caseDefGLOBAL_ACTV_FUTURE.Add(kv.Key);
                    }
                    else if (val.In("glbl.past()", "(glbl.past())"))
                    {
                        caseDefGLOBAL_ACTV_PAST.Add(kv.Key);
                    }
                    else
                    {
                        if (sColSQL.Length > 0) sColSQL += ",";
                        // Each remaining expression becomes a select item aliased by the column
                        // name with ']' doubled, e.g. "('N') as [Status],((0)) as [Qty]".
                        sColSQL += kv.Value + " as [" + kv.Key.Replace("]", "]]") + "]";

                        // An expression in outer parentheses whose inner text contains "@@" or
                        // another '(' makes the whole result uncacheable, so it is evaluated again
                        // on later calls. For "(getdate()+1)" the inner text contains '(' and
                        // caching is off; for "('N')" it stays on.
                        string processSql = kv.Value;
                        if (processSql.StartsWith("("))
                        {
                            processSql = processSql.Substring(1, processSql.Length - 2);
                            if (processSql.Contains("@@")) bCacheable = false;
                            else if (processSql.Contains(@"(")) bCacheable = false;
                        }
                    }
                }

                if (sColSQL.Length > 0)
                {
                    // The SELECT has no FROM and returns one row; each result column, named by its
                    // alias, becomes a default value.
                    using (SQLClient.SqlCommand cmd = new SQLClient.SqlCommand("SELECT " + sColSQL, conn, tran))
                    {
                        using (SQLClient.SqlDataAdapter da = new SQLClient.SqlDataAdapter(cmd))
                        {
                            DataTable dt = new DataTable();
                            da.Fill(dt);
                            DataRow dr = dt.Rows[0];
                            foreach (DataColumn col in dt.Columns)
                            {
                                defaultValues.Add(col.ColumnName, dr[col]);
                            }
                        }
                    }
                }

                // Function lists are stored even when empty, so ApplyTableDefaults always finds
                // all three keys in dictionaries built here.
                for (int x = 0; x < defFunctions.Length; x++)
                {
                    defaultValues[s_columnsDefaultIsFunction[x]] = defFunctions[x];
                }

                // Columns with the glbl defaults get the DateTimeValue infinite dates set on the
                // client instead of being queried.
                foreach (String col in caseDefGLOBAL_ACTV_FUTURE)
                {
                    defaultValues[col] = DateTimeValue.InfiniteFuture;
                }

                foreach (String col in caseDefGLOBAL_ACTV_PAST)
                {
                    defaultValues[col] = DateTimeValue.InfinitePast;
                }

                // Cacheable results are stored on the table row and served from there on later
                // calls; otherwise only SafeToCacheKnown is set on the row.
                if (bCacheable)
                {
                    tbRow.CachedTableDefaults = defaultValues;
                }
                else
                {
                    if (tbRow != null) tbRow.SafeToCacheKnown = true;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }

            return defaultValues;
        }
        #endregion
        #region "LoadTable"
        /// <summary>
        /// Uses default options: no fill, defaults read, columns validated and the table shaped
        /// from the select's metadata.
        /// </summary>
        public static PersistenceAdapter BuildAdapter(SQLClient.SqlCommand cmdSelect)
        {
            AssistantOptions options = new AssistantOptions();

            return BuildAdapter(cmdSelect, options);
        }
        /// <summary>
        /// Same as BuildAdapter but fills the table immediately so existing rows can be edited and
        /// saved.
        /// </summary>
        public static PersistenceAdapter BuildAdapterForUpdate(SQLClient.SqlCommand cmdSelect)
        {
            AssistantOptions options = new AssistantOptions();
            options.FillTable = true;

            return BuildAdapter(cmdSelect, options);
        }
        /// <summary>
        /// T is the DataTable type to instantiate; the instance keeps its own TableName.
        /// </summary>
        public static PersistenceAdapter BuildAdapter<T>(SQLClient.SqlCommand cmdSelect) where T : DataTable
        {
            AssistantOptions options = new AssistantOptions();
            options.DataTableType = typeof(T);

            return BuildAdapter(cmdSelect, options);
        }

        public static PersistenceAdapter BuildAdapterForUpdate<T>(SQLClient.SqlCommand cmdSelect) where T : DataTable
        {
            AssistantOptions options = new AssistantOptions();
            options.FillTable = true;
            options.DataTableType = typeof(T);

            return BuildAdapter(cmdSelect, options);
        }

        /// <summary>
        /// Builds "select * from &lt;name&gt;" from the options' table name and creates the command
        /// on the assistant's connection; options that resolve to no name throw.
        /// </summary>
        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, AssistantOptions options)
        {
            if (options == null) options = new AssistantOptions();
            if (!options.Validate()) throw new ArgumentException("Invalid options");
            var tbName = options.FullTableName();
            if (tbName.IsNullOrEmpty()) throw new System.ArgumentException("Options must resolve into a table");
            string strSelect = string.Format("select * from {0}", tbName);

            return BuildAdapter(conn.CreateCommand(strSelect), options);
        }
        /// <summary>
        /// Assembles an adapter in a fixed order: resolve the table reference, read column
        /// metadata, choose or create the DataTable, read and apply defaults, link to the DB
        /// schema, set up encryption, take the soft-delete expression, and only then generate
        /// commands in the PersistenceAdapter constructor, which needs both the encryption setup
        /// and the metadata. The options object is updated along the way.
        /// </summary>
        public static PersistenceAdapter BuildAdapter(SQLClient.SqlCommand cmdSelect, AssistantOptions options)
        {
            DataTable dt = null;
            SQLClient.SqlDataAdapter da = new SQLClient.SqlDataAdapter(cmdSelect);
            if (cmdSelect == null)
            {
                throw new System.ArgumentNullException("Select command is missing");
            }
            if (!options.Validate()) throw new ArgumentException("Use of ambiguous or incompatible options");

            TableReference tbref = options.Ref;
            if (tbref == null)
            {
                tbref = new TableReference(cmdSelect);
            }
            DataTable dtSchema = null;

            // Metadata is read when validating columns or when no table was supplied, because in
            // the latter case the metadata table itself becomes the data table.
            if ((options.ValidatePersistentColumns) || ((options.DataTableType == null) && (options.Table == null)))
            {
                dtSchema = da.GetSchemaEx();
            }

            if ((options.DataTableType == null) && (options.Table == null))
            {
                // Without a table or a type, the table from GetSchemaEx is used directly and
                // renamed to the parsed table name.
                dt = dtSchema;
                dt.TableName = tbref.Table;
            }
            else if ((options.Table == null) && (options.DataTableType != null))
            {
                // GetConstructor yields null for a type without a public parameterless
                // constructor, and the Invoke call then fails.
                dt = (DataTable)options.DataTableType.GetConstructor(Type.EmptyTypes).Invoke(null);
                if (options.DataTableType.Equals(typeof(DataTable)))
                {
                    dt.TableName = tbref.Table;
                }
            }
            else if (options.Table != null) dt = options.Table;

            Dictionary<String, Object> defaultValues = null;

            // Defaults are applied at once to added rows already in a supplied table, and the same
            // dictionary goes to the adapter; when ReadDefaultValues is false it stays null, which
            // turns the adapter's lazy default loading off.
            if (options.ReadDefaultValues)
            {
                defaultValues = TableDefaults(da.SelectCommand, tbref);
                if (defaultValues != null)
                {
                    ApplyTableDefaults(defaultValues, dt, true);
                }
            }

            // Tables already linked are left alone; otherwise the lookup comes from the options,
            // or from a schema loaded for the select's connection and stored back into the
            // options.
            if (!IsTableLinkedWithDBSchema(dt))
            {
                DSDBSchema.LookupHandler lookup = options.DBSchemaTableLookup;
                if (lookup == null)
                {
                    if (options.DBSchema == null)
                    {
                        options.DBSchema = SqlDataPersistenceAssistant.LoadDBSchema(cmdSelect);
                    }
                    if (options.DBSchema != null)
                    {
                        lookup = options.DBSchema.LookupInTableReference(tbref);
                    }
                }

                if (lookup != null)
                {
                    dt.LinkToDBSchema(lookup);
                }
            }

            // The encryption registered for the connection is used when the options carry none.
            // For an unlinked table with metadata, a string column backed by a byte[] database
            // column is taken as encrypted; linked tables received their markers from the schema.
            options.Encryption = options.Encryption ?? LoadEncryption(cmdSelect);
            if (options.Encryption != null)
            {
                if ((dtSchema != null) && (!dt.IsLinkedWithDBSchema()))
                {
                    foreach (DataColumn dc in dt.Columns)
                    {
                        if (dtSchema.Columns.Contains(dc.ColumnName))
                        {
                            DataColumn dc2 = dtSchema.Columns[dc.ColumnName];
                            if ((dc.DataType.Equals(typeof(string))) && (dc2.DataType.Equals(typeof(byte[]))))
                            { dc.MarkColmnAsEncrypted(dc2.DataType); }
                        }
                    }
                }

                // The encryption adapter is created only when at least one column is marked, and
                // it must exist before the PersistenceAdapter is built so command generation can
                // register its parameters.
                if (dt.HasEncryptedColumns())
                {
                    options.EncryptionSetup = new EncryptionAdapter()
                    {
                        Impl = options.Encryption
                    };
                    options.EncryptionSetup.Build(dt);
                }
            }

            // An explicit soft-delete expression in the options wins over the one stored on the
            // table.
            if ((dt != null) && (options.SoftDeleteExpression.IsNullOrEmpty()))
                options.SoftDeleteExpression = GetTableSoftDeleteExpression(dt);

            PersistenceAdapter da2 = new PersistenceAdapter(da, dt, tbref, options, dtSchema);
            da2.SetDefaultValues(defaultValues);

            // Filling comes after the commands are built and after defaults were applied to rows
            // already present, so rows loaded here arrive unchanged and receive no defaults.
            if (options.FillTable)
            {
                da.Fill(dt);
            }
            return da2;
        }
        #endregion
        #region "Advanced Rapid Persistence"

        public static PersistenceAdapter BuildAdapter<T>(SqlConnectionAssistant conn, Boolean bValidateSchema = true) where T : new()
        { return BuildAdapter<T>(conn, null, bValidateSchema); }
        /// <summary>
        /// T is created with its parameterless constructor and cast to DataTable, which throws
        /// InvalidCastException when T is not a DataTable; the table reference is then derived from
        /// the table.
        /// </summary>
        public static PersistenceAdapter BuildAdapter<T>(SqlConnectionAssistant conn, EncryptionImplementation secImpl, Boolean bValidateSchema = true) where T : new()
        {
            var dt = new T();
            return BuildAdapter(conn, (DataTable)(object)dt, (TableReference)null, secImpl, bValidateSchema);
        }

        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, DataTable dt, TableReference tbref, Boolean bValidateSchema = true)
        { return BuildAdapter(conn, dt, tbref, (EncryptionImplementation)null, bValidateSchema); }
        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, DataTable dt, TableReference tbref, EncryptionImplementation secImpl, Boolean bValidateSchema = true)
        { return BuildAdapter(conn, dt, tbref, null, secImpl, bValidateSchema); }
        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, DataTable dt, TableReference tbref, String strSoftDeleteExpression, Boolean bValidateSchema = true)
        { return BuildAdapter(conn, dt, tbref, strSoftDeleteExpression, null, bValidateSchema); }
        /// <summary>
        /// Selects all columns of the referenced table; bValidateSchema becomes
        /// ValidatePersistentColumns, and a null reference is built from the DataTable's linked
        /// database name or its TableName.
        /// </summary>
        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, DataTable dt, TableReference tbref, String strSoftDeleteExpression, EncryptionImplementation secImpl, Boolean bValidateSchema = true)
        {
            if (tbref == null) tbref = new TableReference(dt);
            var strSelect = String.Format("select * from {0}", tbref.FullTableName);
            var cmdSelect = conn.CreateCommand(strSelect);
            var options = new AssistantOptions();
            options.Table = dt;
            options.Ref = tbref;
            options.ValidatePersistentColumns = bValidateSchema;
            options.SoftDeleteExpression = strSoftDeleteExpression;
            options.Encryption = secImpl;

            return BuildAdapter(cmdSelect, options);
        }

        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, DataTable dt, Boolean bValidateSchema = true)
        { return BuildAdapter(conn, dt, (EncryptionImplementation)null, bValidateSchema); }
        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, DataTable dt, EncryptionImplementation secImpl, Boolean bValidateSchema = true)
        { return BuildAdapter(conn, dt, (TableReference)null, secImpl, bValidateSchema); }
        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, DataTable dt, String strTableExpression, Boolean bValidateSchema = true)
        { return BuildAdapter(conn, dt, new TableReference(strTableExpression), (EncryptionImplementation)null, bValidateSchema); }
        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, DataTable dt, String strTableExpression, EncryptionImplementation secImpl, Boolean bValidateSchema = true)
        { return BuildAdapter(conn, dt, new TableReference(strTableExpression), secImpl, bValidateSchema); }
        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, DataTable dt, String strTableExpression, String strSoftDeleteExpression, Boolean bValidateSchema = true)
        { return BuildAdapter(conn, dt, strTableExpression, strSoftDeleteExpression, null, bValidateSchema); }
        /// <summary>
        /// An empty table expression leaves the reference to be derived from the DataTable.
        /// </summary>
        public static PersistenceAdapter BuildAdapter(SqlConnectionAssistant conn, DataTable dt, String strTableExpression, String strSoftDeleteExpression, EncryptionImplementation secImpl, Boolean bValidateSchema = true)
        { return BuildAdapter(conn, dt, strTableExpression.IsNullOrEmpty() ? null : new TableReference(strTableExpression), strSoftDeleteExpression, secImpl, bValidateSchema); }

        public static void Save(SqlConnectionAssistant conn, DataTable dt, Boolean bValidateSchema = true)
        { Save(conn, dt, (EncryptionImplementation)null, bValidateSchema); }
        public static void Save(SqlConnectionAssistant conn, DataTable dt, EncryptionImplementation secImpl, Boolean bValidateSchema = true)
        { Save(conn, dt, (TableReference)null, secImpl, bValidateSchema); }
        public static void Save(SqlConnectionAssistant conn, DataTable dt, String strTableExpression, Boolean bValidateSchema = true)
        { Save(conn, dt, strTableExpression, null, bValidateSchema); }
        public static void Save(SqlConnectionAssistant conn, DataTable dt, String strTableExpression, EncryptionImplementation secImpl, Boolean bValidateSchema = true)
        { Save(conn, dt, new TableReference(strTableExpression), secImpl, bValidateSchema); }
        public static void Save(SqlConnectionAssistant conn, DataTable dt, TableReference tbref, Boolean bValidateSchema = true)
        { Save(conn, dt, tbref, null, bValidateSchema); }
        /// <summary>
        /// Builds a short-lived adapter over the given table and sends its pending changes; nothing
        /// is filled or committed here, the table's changes are accepted only when Update succeeds,
        /// and the adapter is disposed afterwards.
        /// </summary>
        public static void Save(SqlConnectionAssistant conn, DataTable dt, TableReference tbref, EncryptionImplementation secImpl, Boolean bValidateSchema = true)
        {
            using (var pa = BuildAdapter(conn, dt, tbref, secImpl, bValidateSchema))
            {
                pa.Update();
            }
        }

        #endregion
        #endregion
    }
}
