/*
 * Extends SqlDataAdapter with fill variants that bypass the adapter's own Fill loop, so rows can
 * be altered (for example decrypted) before they enter a DataTable. FillWithPreLoad opens a
 * KeyInfo reader on the select command and passes each result set to _FillDataTable, which maps
 * reader columns onto table columns. _FillDataTable then calls a FillContext at three points:
 * BeginDataTable once per table, Preload once per row, and EndDataTable from a finally block.
 * BaseFillContext rewrites the reader's schema rows from temp table names to real database names
 * and links the table to a database schema loaded in BeginFill. DecryptionEnabledFillProcessor
 * builds an encryption adapter per table name in BeginDataTable, applies it in Preload and drops
 * it at EndDataTable, while FillWithDecryption picks or builds that processor and falls back to a
 * plain Fill when no encryption loads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using EVRIVIK.Security.Crypt;
using EVRIVIK.Security.Crypt.Symmetric;
using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
    public static class DataAdapterExtender
    {
        /// <summary>
        /// Only column names and .NET types are taken from FillSchema, so keys, AllowDBNull,
        /// MaxLength, AutoIncrement and unique settings are not carried into dt before Fill loads
        /// it. A column name already present in dt makes Columns.Add throw, and the return value is
        /// Fill's row count.
        /// </summary>
        public static int FillWithoutConstraints(this SqlDataAdapter da, DataTable dt)
        {
            DataTable dtSchema = new DataTable();
            da.FillSchema(dtSchema, SchemaType.Source);

            //copy just the columns (schema only) to the datatable provided
            foreach (DataColumn col in dtSchema.Columns)
            {
                dt.Columns.Add(col.ColumnName, col.DataType);
            }

            //fill the datatable
            return da.Fill(dt);
        }

        public static DataTable FillWithoutConstraints(this SqlDataAdapter da, string tableName)
        {
            DataTable dt = new DataTable(tableName);
            // The row count from Fill is discarded; callers get only the filled table.
            FillWithoutConstraints(da, dt);
            return dt;
        }

        public static void AttachConnection(this SqlDataAdapter da, SqlConnectionAssistant conn)
        {
            conn.AttachToCommand(da);
        }

        public static void FillSchemaEx(this SqlDataAdapter da, DataTable dt, SchemaType st)
        {
            da.FillSchema(dt, st);

            // Only a Source schema gets the extra adjustments; Mapped just fills the schema and
            // returns.
            if (st == SchemaType.Source)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    // Only the first auto-increment column is changed, because of the break. With
                    // seed and step both -1, rows added locally count down -1, -2, -3 and so on,
                    // instead of continuing from the loaded values.
                    if (dc.AutoIncrement)
                    {
                        dc.AutoIncrementSeed = -1;
                        dc.AutoIncrementStep = -1;

                        break;
                    }
                }

                // Defaults are looked up from the select command only when it is not a stored
                // procedure; a null result leaves the columns untouched.
                if (da.SelectCommand.CommandType != CommandType.StoredProcedure)
                {
                    Dictionary<string, object> htDefaults = SqlDataPersistenceAssistant.TableDefaults(da.SelectCommand);

                    if (htDefaults != null)
                    {
                        SqlDataPersistenceAssistant.ApplyTableDefaults(htDefaults, dt);
                    }
                }
            }
        }

        public static void ApplyDefaults(this DataTable dt, SqlConnectionAssistant ca, string tableExpression)
        {
            SqlDataPersistenceAssistant.ApplyTableDefaults(ca, new SqlDataPersistenceAssistant.TableReference(tableExpression), dt);
        }

        public static void ApplyDefaults(this DataTable dt, Dictionary<string, object> defaultValues)
        {
            SqlDataPersistenceAssistant.ApplyTableDefaults(defaultValues, dt);
        }

        public static void ApplyDefaults(this DataRow dr, Dictionary<string, object> defaultValues)
        {
            SqlDataPersistenceAssistant.ApplyTableDefaults(defaultValues, dr);
        }

        /// <summary>
        /// Passed to the row handler once per row. Values is indexed by table column ordinal, not
        /// reader ordinal, and whatever the handler leaves in it is what LoadDataRow stores.
        /// </summary>
        public class LoadDataRowPreprocessingArgs
        {
            public object Context { get; set; }
            public DataTable Table { get; set; }
            public Object[] Values { get; set; }
        }

        /// <summary>
        /// Hooks are called in this order: BeginFill once per fill, then for each table
        /// BeginDataTable, Preload for every row, and EndDataTable. The internal methods forward to
        /// protected virtual ones, so subclasses override the underscore versions.
        /// </summary>
        public class FillContext
        {
            private object m_CallerContext;
            private PreDataLoadRowHandler m_Handler;

            public FillContext(PreDataLoadRowHandler handler)
                : this(null, handler)
            {
            }

            public FillContext(object callerContext, PreDataLoadRowHandler handler)
            {
                m_CallerContext = callerContext;
                // With no handler, Preload routes to the virtual _HandlerMethod. A context built
                // this way without overriding _HandlerMethod therefore throws
                // NotImplementedException on the first row read.
                m_Handler = handler ?? new PreDataLoadRowHandler(HandlerMethod);
            }

            internal object Context { get { return m_CallerContext; } }

            internal void BeginFill(SqlDataAdapter da)
            {
                _BeginFill( da);
            }

            virtual protected void _BeginFill(SqlDataAdapter da)
            {
            }

            internal void BeginDataTable(DataTable dt, DataTable dtSchemaFromReader)
            {
                _BeginDataTable(dt, dtSchemaFromReader);
            }

            internal void EndDataTable(DataTable dt)
            {
                _EndDataTable(dt);
            }

            virtual protected void _BeginDataTable(DataTable dt, DataTable dtSchemaFromReader)
            {
            }

            virtual protected void _EndDataTable(DataTable dt)
            {
            }

            //this allows havers of a fill context to do any altering of data before it gets to the destination table.  for instance, decryption
            internal void Preload(LoadDataRowPreprocessingArgs e)
            {
                m_Handler(e);
            }

            private void HandlerMethod(LoadDataRowPreprocessingArgs e)
            {
                _HandlerMethod(e);
            }

            virtual protected void _HandlerMethod(LoadDataRowPreprocessingArgs e)
            {
                throw new NotImplementedException("Caller context does nothing on its own");
            }
        }

        //the purpose of the below generic FillContext is to allow the passing of a db schema to the fill method, and for the data adapter to receive tables with basic info from the local db properly, for example, FK constraints
        //use cases
        //  -- fill from an On-Sage file: the results are in a temp table
        public class BaseFillContext : FillContext
        {
            /// <summary>
            /// Null until supplied to the constructor or until _BeginFill loads it from the select
            /// command's connection.
            /// </summary>
            private DSDBSchema m_dbSchema;
            /// <summary>
            /// Keyed by the temp table name exactly as the reader reports it in BaseTableName; the
            /// default string comparer is case-sensitive.
            /// </summary>
            private Dictionary<string, TempTableMapping> m_TempTable2DbMapping = new Dictionary<string, TempTableMapping>();

            public BaseFillContext(PreDataLoadRowHandler handler)
                : base(null, handler)
            {
            }

            public BaseFillContext(DSDBSchema dbSchema, PreDataLoadRowHandler handler)
                : base(null, handler)
            {
                m_dbSchema = dbSchema;
            }

            //these do not need to be in ddl order.
            public void ConfigureTempTable(string tempTable, string dbSchema, string dbTable)
            {
                TempTableMapping ttm = null;
                
                // Reuses an entry created by an earlier ConfigureTempTableColumn call, so column
                // mappings survive and only the table-level target is set or replaced.
                if (!m_TempTable2DbMapping.TryGetValue(tempTable, out ttm))
                {
                    ttm = new TempTableMapping();
                    m_TempTable2DbMapping.Add(tempTable, ttm);

                }

                ttm.DbSchema = dbSchema;
                ttm.DbTable = dbTable;
            }

            public void ConfigureTempTableColumn(string tempTable, string column, string dbSchema, string dbTable, string dbColumn)
            {
                TempTableMapping ttm = null;
                
                if (!m_TempTable2DbMapping.TryGetValue(tempTable, out ttm))
                {
                    ttm = new TempTableMapping();
                    m_TempTable2DbMapping.Add(tempTable, ttm);

                }

                // A column's table and schema are stored only when they differ from the temp
                // table's current target, otherwise as empty strings, which makes _BeginDataTable
                // fall back to the table-level values. Example: after
                // ConfigureTempTable("#t","dbo","Orders"), mapping column cust to
                // ("dbo","Customers","Id") stores DbColumn Id, DbTable Customers, DbSchema "", so
                // the row resolves to dbo.Customers.Id. If this runs before ConfigureTempTable,
                // the target is still null, so any non-null table and schema are stored.
                TempTableMapping.ColumnMapping cm = new TempTableMapping.ColumnMapping() 
                {
                    DbColumn = dbColumn,
                    DbTable = (dbTable != ttm.DbTable) ? dbTable : "", 
                    DbSchema = (dbSchema != ttm.DbSchema) ? dbSchema : "" 
                };

                // A repeated column name replaces its earlier mapping.
                ttm.Table2DbColumn[column] = cm;
            }

            private class TempTableMapping
            {
                public string DbSchema { get; set; }
                public string DbTable { get; set; }
                public Dictionary<string,ColumnMapping> Table2DbColumn = new Dictionary<string,ColumnMapping>();

                public class ColumnMapping
                {
                    public string DbSchema { get; set; }
                    public string DbTable { get; set; }
                    public string DbColumn { get; set; }
                }
            }

            protected override void _BeginFill(SqlDataAdapter da)
            {
                base._BeginFill(da);

                // A schema given to the constructor is kept; otherwise it is loaded on the first
                // fill and reused by later fills with the same context.
                if (m_dbSchema == null)
                {
                    m_dbSchema = SqlDataPersistenceAssistant.LoadDBSchema(da.SelectCommand.Connection);
                }
            }

            protected override void _BeginDataTable(DataTable dt, DataTable dtSchemaFromReader)
            {
                base._BeginDataTable(dt, dtSchemaFromReader);

                // These three columns are opened for writing only for the rewrite and locked again
                // below.
                dtSchemaFromReader.Columns[SchemaTableColumn.BaseSchemaName].ReadOnly = false;
                dtSchemaFromReader.Columns[SchemaTableColumn.BaseTableName].ReadOnly = false;
                dtSchemaFromReader.Columns[SchemaTableColumn.BaseColumnName].ReadOnly = false;

                //now substitute values from temp table names, and temp schema names
                foreach (DataRow dr in dtSchemaFromReader.Rows)
                {
                    string dbSchema = dr[SchemaTableColumn.BaseSchemaName].ToString();
                    string dbTable = dr[SchemaTableColumn.BaseTableName].ToString();
                    string dbColumn = dr[SchemaTableColumn.BaseColumnName].ToString();

                    TempTableMapping ttm = null;

                    // Only rows whose base table is a configured temp table are rewritten; all
                    // others keep the reader's values. Within a mapped table, a column without its
                    // own mapping keeps its name but takes the table-level schema and table.
                    if (m_TempTable2DbMapping.TryGetValue(dbTable, out ttm))
                    {
                        dbSchema = ttm.DbSchema;
                        dbTable = ttm.DbTable;

                        TempTableMapping.ColumnMapping cm = null;

                        ttm.Table2DbColumn.TryGetValue(dbColumn, out cm);

                        if (cm != null)
                        {
                            dbColumn = cm.DbColumn;

                            if (cm.DbTable.IsNotEmpty())
                            {
                                dbTable = cm.DbTable;
                            }
                            if (cm.DbSchema.IsNotEmpty())
                            {
                                dbSchema = cm.DbSchema;
                            }
                        }

                        dr[SchemaTableColumn.BaseSchemaName] = dbSchema;
                        dr[SchemaTableColumn.BaseTableName] = dbTable;
                        dr[SchemaTableColumn.BaseColumnName] = dbColumn;
                    }
                }

                dtSchemaFromReader.Columns[SchemaTableColumn.BaseSchemaName].ReadOnly = true;
                dtSchemaFromReader.Columns[SchemaTableColumn.BaseTableName].ReadOnly = true;
                dtSchemaFromReader.Columns[SchemaTableColumn.BaseColumnName].ReadOnly = true;

                // Runs after the rewrite, so the link uses the real database names rather than the
                // temp table's.
                SqlDataPersistenceAssistant.LinkToDBSchema(m_dbSchema, dtSchemaFromReader, dt);
            }
        }

        // --  Encryption -----------------------------------------------------

        public delegate void ConfigureDecryptionEnabledFillProcessor(DecryptionEnabledFillProcessor processor);

        /// <summary>
        /// Per table, _BeginDataTable adjusts column types and builds an EncryptionAdapter,
        /// _HandlerMethod runs it on each row's values, and _EndDataTable discards it. The
        /// configuration methods must be called before the fill, for example from the
        /// ConfigureDecryptionEnabledFillProcessor callback of FillWithDecryption.
        /// </summary>
        public class DecryptionEnabledFillProcessor : BaseFillContext
        {
            private EncryptionImplementation m_Impl;

            static public DecryptionEnabledFillProcessor Init(SqlCommand cmd)
            {
                return Init(cmd.Connection);
            }

            static public DecryptionEnabledFillProcessor Init(SqlConnectionAssistant conn)
            {
                return Init(conn.Connection);
            }

            static public DecryptionEnabledFillProcessor Init(SqlConnection conn)
            {
                EncryptionImplementation impl = SqlDataPersistenceAssistant.LoadEncryption(conn);

                //no imlp or no encrypted columns in the select command's tables  -- nothing to do!
                if (impl == null)
                {
                    return null;
                }

                //We need the DB Schema to do encryption/decryption configuration/adaptation....
                return new DecryptionEnabledFillProcessor(SqlDataPersistenceAssistant.LoadDBSchema(conn), impl);
            }

            /// <summary>
            /// One entry per table currently being filled; a null value means that table's rows
            /// pass through unchanged.
            /// </summary>
            private Dictionary<string, SqlDataPersistenceAssistant.EncryptionAdapter> m_EAs = new Dictionary<string, SqlDataPersistenceAssistant.EncryptionAdapter>();
            /// <summary>
            /// An explicit list overrides detection for that table; an empty list, as set by
            /// SkipTableFromDecryption, turns decryption off for it.
            /// </summary>
            private Dictionary<string,List<string>> m_EncryptedColumnNames = new Dictionary<string,List<string>>();
            private Dictionary<string,List<string>> m_TextColumnNames = new Dictionary<string,List<string>>();
            /// <summary>
            /// On by default: reader columns typed byte[] whose table column is not byte[] get
            /// marked as encrypted.
            /// </summary>
            private bool m_TreatNonBinaryColumnsPersistedAsVarbinaryAsEncrypted =true;

            /// <summary>
            /// base(null) selects the one-argument base constructor, leaving the database schema to
            /// be loaded in _BeginFill. The null handler routes rows to _HandlerMethod.
            /// </summary>
            public DecryptionEnabledFillProcessor(EncryptionImplementation impl)
                : base(null)
            {
                m_Impl = impl;
            }
            public DecryptionEnabledFillProcessor(DSDBSchema dbSchema, EncryptionImplementation impl)
                : base(dbSchema, null)
            {
                m_Impl = impl;
            }

            public void ConfigureColumnsForEncryption(string tableName, List<string> columns)
            {
                // Replaces any earlier list for the same table rather than merging with it.
                m_EncryptedColumnNames[tableName] = columns;
            }

            public void SkipTableFromDecryption(string tableName)
            {
                m_EncryptedColumnNames[tableName] = new List<string>();
            }

            public void EnsureColumnsAreText(string tableName, List<string> columns)
            {
                m_TextColumnNames[tableName] = columns;
            }

            public void ConfigureNonBinaryColumnsPersistedAsVarbinaryAsEncrypted(bool flag = true)
            {
                m_TreatNonBinaryColumnsPersistedAsVarbinaryAsEncrypted = flag;
            }

            protected override void _BeginDataTable(DataTable dt, DataTable dtSchemaFromReader)
            {
                base._BeginDataTable(dt, dtSchemaFromReader);

                SqlDataPersistenceAssistant.EncryptionAdapter ea = null;

                List<string> lsEncrypted = null;
                List<string> lsText = null;

                bool bCreateEncryptionAdapter;

                // With no implementation no adapter is built, but a null entry is still stored
                // below.
                bCreateEncryptionAdapter = (m_Impl != null); //do not handle null encryptionimpl

                if (bCreateEncryptionAdapter)
                {
                    // A column's DataType cannot be changed once its table holds rows, so type
                    // changes happen only while the table is still empty; a prefilled table keeps
                    // its current types.
                    if (dt.Rows.Count == 0)
                    {
                        //FIRST_TIME MODIFICATIONS  --do this only once!

                        //now convert marked binary columns to their original text type
                        foreach (DataColumn dc in dt.Columns)
                        {
                            if (SqlDataPersistenceAssistant.IsMarkedAsEncrypted(dc))
                            {
                                // A column marked encrypted is retyped to the application type
                                // recorded in the database schema, so decrypted values fit it.
                                dc.DataType = SqlDataPersistenceAssistant.GetDSDBSchemaColumn(dc).ApplicationDataType;
                            }

                        }

                        //let's ensure the designated columns are set to text, even though database intereprets them as encrypted binary
                        if (m_TextColumnNames.TryGetValue(dt.TableName, out lsText) && lsText.IsNotEmpty())
                        {
                            foreach (string sCol in lsText)
                            {
                                if (dt.Columns.Contains(sCol))
                                {
                                    DataColumn dc = dt.Columns[sCol];

                                    if (!dc.DataType.Equals(typeof(string)))
                                    {
                                        dc.DataType = typeof(string);
                                    }
                                }
                            }
                        }

                    }

                    //second-time mods -- sometimes the first loop misses a column when the database contains mapped columns!
                    if (m_TreatNonBinaryColumnsPersistedAsVarbinaryAsEncrypted)
                    {
                        // Runs for every table, empty or not, and only marks columns. A column the
                        // table already declares as byte[] is never marked.
                        foreach (DataRow dr in dtSchemaFromReader.Rows)
                        {
                            string sCol = dr[SchemaTableColumn.ColumnName].ToString();

                            if (dt.Columns.Contains(sCol))
                            {
                                Type colTypeFromReader = (Type)dr[SchemaTableColumn.DataType];

                                DataColumn dc = dt.Columns[sCol];

                                if (!dc.DataType.Equals(typeof(byte[])) && colTypeFromReader.Equals(typeof(byte[])))
                                {
                                    SqlDataPersistenceAssistant.MarkColmnAsEncrypted(dc, colTypeFromReader);
                                }
                            }
                        }

                    }

                    //You know what!?!  Someone could have prepopulated a table, so we need to deal with ALL data encountered...
                    if (dt.Rows.Count == 0 && m_Impl is NullEncryption)
                    {
                        //ok, let "null" encryption work from within the database, and actually set the max column size to -1
                        foreach (DataColumn dc in dt.Columns)
                        {
                            if (SqlDataPersistenceAssistant.IsMarkedAsEncrypted(dc))
                            {
                                // -1 removes the length limit on the column.
                                dc.MaxLength = -1;
                            }

                        }

                    }

                    //figure out if we need to do encryption/decryption
                    m_EncryptedColumnNames.TryGetValue(dt.TableName, out lsEncrypted);

                    // An explicit list decides by its count; without one, the table's own
                    // encryption markings decide.
                    if (lsEncrypted != null)
                    {
                        bCreateEncryptionAdapter = (lsEncrypted.Count > 0);
                    }
                    else
                    {
                        bCreateEncryptionAdapter = SqlDataPersistenceAssistant.HasEncryptedColumns(dt);
                    }

                    //setup encryption?
                    if (bCreateEncryptionAdapter)
                    {
                        ea = new SqlDataPersistenceAssistant.EncryptionAdapter() { Impl = m_Impl };

                        // With a list, the adapter is built from those names plus the reader
                        // schema; otherwise it is built from the table's markings alone.
                        if (lsEncrypted != null)
                        {
                            ea.Build(dt, lsEncrypted, dtSchemaFromReader);
                        }
                        else
                        {
                            ea.Build(dt);
                        }

                    }

                }

                // Stored for every table, null included, because _HandlerMethod reads it through
                // the indexer, which throws on a missing key.
                m_EAs[dt.TableName] = ea;
            }

            protected override void _EndDataTable(DataTable dt)
            {
                // Removal lets a later table with the same name get a freshly built adapter.
                m_EAs.Remove(dt.TableName);

                base._EndDataTable(dt);
            }

            protected override void _HandlerMethod(LoadDataRowPreprocessingArgs e)
            {
                SqlDataPersistenceAssistant.EncryptionAdapter ea = m_EAs[e.Table.TableName];

                if (ea != null)
                {
                    // Values are changed in place before LoadDataRow sees them.
                    ea.HandleDecryptionBeforeLoadRow(e.Values);
                }
            }
        }

        // --  Encryption -----------------------------------------------------

        public delegate void PreDataLoadRowHandler(LoadDataRowPreprocessingArgs e);

        public static void FillWithPreLoad(this SqlDataAdapter da, DataSet ds, PreDataLoadRowHandler handler)
        {
            FillWithPreLoad( da,  ds,  new FillContext(handler));
        }

        public static void FillWithPreLoad(this SqlDataAdapter da, DataTable dt, PreDataLoadRowHandler handler)
        {
            FillWithPreLoad(da, dt, new FillContext(handler));  
        }

        /// <summary>
        /// Reads every result set of one KeyInfo reader into the DataSet, pairing the n-th loaded
        /// result set with the n-th TableMappings entry. With no mappings nothing is loaded, and
        /// result sets beyond the mappings are left unread. ExecuteReader is called directly, so
        /// the select command's connection must already be open.
        /// </summary>
        public static void FillWithPreLoad(this SqlDataAdapter da, DataSet ds, FillContext fillContext)
        {
            fillContext.BeginFill(da);

            bool bEnforceConstraints = false;

            try
            {
                bEnforceConstraints = ds.EnforceConstraints;
                // Constraints are off while rows load, so rows of a related table can arrive
                // before the rows they refer to.
                ds.EnforceConstraints = false;

                using (SqlDataReader rdr = da.SelectCommand.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    int i = 0;
                    DataTableMappingCollection dtmc = da.TableMappings;
                    while (i < dtmc.Count)
                    {
                        DataTable dt = dtmc[i].GetDataTableBySchemaAction(ds, MissingSchemaAction.Add);

                        if (dt != null)
                        {
                            //ensure ds is backreferenced from dt, so adapter properly handles database returned and constrainted tables
                            if (dt.DataSet == null)
                            {
                                ds.Tables.Add(dt);
                            }

                            _FillDataTable(dt, rdr, fillContext);

                            // i advances only when a table was obtained, so after a null table the
                            // next result set is tried against the same mapping.
                            ++i;
                        }

                        if (!rdr.NextResult())
                        {
                            break;
                        }
                    }
                }

            }
            finally
            {
                try
                {
                    // Constraints are switched back on only if they were on before; doing so
                    // checks every loaded row and can throw.
                    if (bEnforceConstraints)
                    {
                        ds.EnforceConstraints = bEnforceConstraints;
                    }

                    // Runs even after a failed read, so rows loaded so far are accepted, and every
                    // row ends up Unchanged rather than Added.
                    ds.AcceptChanges();
                }
                catch
                {
                    // Reached when re-enabling constraints or accepting fails; pending changes are
                    // rolled back and the error is rethrown.
                    ds.RejectChanges();
                    throw;
                }
            }
        }

        /// <summary>
        /// Loads only the reader's first result set into dt. Constraints are suspended here only
        /// when dt belongs to a DataSet; a standalone table relies on BeginLoadData inside
        /// _FillDataTable.
        /// </summary>
        public static void FillWithPreLoad(this SqlDataAdapter da, DataTable dt, FillContext fillContext)
        {
            fillContext.BeginFill(da);

            bool bEnforceConstraints = false;
            DataSet ds = dt.DataSet;

            try
            {
                if (ds != null)
                {
                    bEnforceConstraints = ds.EnforceConstraints;
                    ds.EnforceConstraints = false;
                }

                using (SqlDataReader rdr = da.SelectCommand.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    _FillDataTable(dt, rdr, fillContext);
                }

            }
            finally
            {
                try
                {
                    if (ds != null && bEnforceConstraints)
                    {
                        ds.EnforceConstraints = bEnforceConstraints;
                    }

                    // Accepts only this table's rows, leaving other tables in the set as they
                    // were.
                    dt.AcceptChanges();
                }
                catch
                {
                    dt.RejectChanges();
                    throw;
                }
            }
        }


        private static void _FillDataTable(DataTable dt, SqlDataReader rdr, FillContext fillContext)
        {

            DataTable dtSchemaFromReader = rdr.GetSchemaTable();

            // readerOrdinal2dtOrdinalMap is keyed by table ordinal, holds the reader ordinal as
            // its value, and is the map the row loop uses; the other map holds the reverse pairs.
            Dictionary<int, int> dtOrdinal2ReaderOrdinalMap = new Dictionary<int, int>();
            Dictionary<int, int> readerOrdinal2dtOrdinalMap = new Dictionary<int, int>();

            //build ordinal mapping
            foreach (DataRow dr in dtSchemaFromReader.Rows)
            {
                DataRowAssistant dra = dr.AssistedDataRow();

                bool bHidden = false;

                // Hidden columns, such as key columns that KeyInfo adds without their being
                // selected, are skipped and never reach the table.
                if (dtSchemaFromReader.Columns.Contains("IsHidden"))
                {
                    bHidden = (bool)dra["IsHidden"];
                }

                if (!bHidden)
                {
                    int ordinalReader = (int)dra[SchemaTableColumn.ColumnOrdinal];
                    string sName = (string)dra[SchemaTableColumn.ColumnName];

                    //let's see if dt has it defined as an ordinal
                    DataColumn dc = null;

                    if (dt.Columns.Contains(sName))
                    {
                        dc = dt.Columns[sName];
                    }
                    else
                    {
                        //ouch!  data base defined a column that our table doesn't have!  Build the exact same column
                        dc = new DataColumn();
                        dc.ColumnName = sName;
                        dc.DataType = (Type)dr[SchemaTableColumn.DataType];     //WARNING: THIS LEAVES OUT OTHER CRITICAL PROPERTIES SUCH AS CONSTRAINT VIOLATIONS!!!!

                        dt.Columns.Add(dc);
                    }

                    int ordinalDT = dc.Ordinal;

                    // Example: reader column 0 named Id that matches table column 2 stores 2
                    // mapped to 0, so each row copies rdr[0] into vals[2].
                    readerOrdinal2dtOrdinalMap[ordinalDT] = ordinalReader;
                    dtOrdinal2ReaderOrdinalMap[ordinalReader] = ordinalDT;
                }
            }

            //do some setup
            try
            {
                // Runs before BeginLoadData and before the first Read, so contexts can still
                // retype columns of an empty table and set up per-table state.
                fillContext.BeginDataTable(dt, dtSchemaFromReader);

                // Suspends notifications, index upkeep and constraint checks until EndLoadData,
                // which then checks the table and may throw.
                dt.BeginLoadData();

                //time to go
                while (rdr.Read())
                {
                    // Sized to all table columns, including any added above; columns the reader
                    // does not supply stay null in the array.
                    object[] vals = new object[dt.Columns.Count];

                    foreach (KeyValuePair<int, int> kvp in readerOrdinal2dtOrdinalMap)
                    {
                        vals[kvp.Key] = rdr[kvp.Value];
                    }

                    //device pre processing functinality that can occur before a row is loaded.  Example:  Decryption!
                    fillContext.Preload(new LoadDataRowPreprocessingArgs() { Table = dt, Values = vals, Context = fillContext.Context });
                    // When the table has a primary key, a row with a matching key is updated in
                    // place instead of added; false leaves the changes pending for the caller's
                    // AcceptChanges.
                    dt.LoadDataRow(vals, false);
                }
            }
            finally
            {
                // Runs on both success and failure; if EndLoadData itself throws, EndDataTable is
                // not reached.
                dt.EndLoadData();

                fillContext.EndDataTable(dt);
            }
        }

        /// <summary>
        /// The processor exists before the callback runs, so the callback's configuration is in
        /// place for BeginDataTable. When no encryption loads, the callback is not called and a
        /// plain Fill runs instead.
        /// </summary>
        public static void FillWithDecryption(this SqlDataAdapter da, DataSet ds, ConfigureDecryptionEnabledFillProcessor handler = null)
        {
            DecryptionEnabledFillProcessor processor = DecryptionEnabledFillProcessor.Init(da.SelectCommand);

            //no imlp or no encrypted columns in the select command's tables  -- nothing to do!
            if (processor == null)
            {
                da.Fill(ds);
            }
            else
            {
                if (handler != null)
                {
                    handler(processor);
                }

                FillWithPreLoad(da, ds, processor);
            }

        }

        public static void FillWithDecryption(this SqlDataAdapter da, DataTable dt, ConfigureDecryptionEnabledFillProcessor handler = null)
        {
            DecryptionEnabledFillProcessor processor = DecryptionEnabledFillProcessor.Init(da.SelectCommand);

            //no imlp or no encrypted columns in the select command's tables  -- nothing to do!
            if (processor == null)
            {
                da.Fill(dt);
            }
            else
            {
                if (handler != null)
                {
                    handler(processor);
                }

                FillWithPreLoad(da, dt, processor);
            }
        }

        /// <summary>
        /// Uses the given implementation without loading one from the connection. A null impl still
        /// goes through FillWithPreLoad but builds no adapter.
        /// </summary>
        public static void FillWithDecryption(this SqlDataAdapter da, DataSet ds, EncryptionImplementation impl, ConfigureDecryptionEnabledFillProcessor handler = null)
        {
            DecryptionEnabledFillProcessor processor = new DecryptionEnabledFillProcessor(impl);

            if (handler != null)
            {
                handler(processor);
            }

            FillWithPreLoad(da, ds, processor);
        }

        public static void FillWithDecryption(this SqlDataAdapter da, DataTable dt, EncryptionImplementation impl, ConfigureDecryptionEnabledFillProcessor handler = null)
        {
            DecryptionEnabledFillProcessor processor = new DecryptionEnabledFillProcessor(impl);

            if (handler != null)
            {
                handler(processor);
            }

            FillWithPreLoad(da, dt, processor);
        }

        /// <summary>
        /// The caller owns the processor: its configuration persists across fills, while per-table
        /// adapters are dropped at the end of each table.
        /// </summary>
        public static void FillWithDecryption(this SqlDataAdapter da, DataSet ds, DecryptionEnabledFillProcessor processor)
        {
            FillWithPreLoad(da, ds, processor);
        }

        public static void FillWithDecryption(this SqlDataAdapter da, DataTable dt, DecryptionEnabledFillProcessor processor)
        {
            FillWithPreLoad(da, dt, processor);
        }
    }
}
