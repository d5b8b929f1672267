/*
 * Defines the abstract base for a data source connection: the base class checks preconditions,
 * traces, and keeps state, while derived providers do the actual open, close, schema read and
 * table read or write through the protected underscore-prefixed hooks. Open succeeds only when the
 * connection's Provider matches the provider named in ConnectionInfo and ConnectionInfo validates.
 * Until then, the schema and data methods return null or do nothing. The schema is read once and
 * cached in m_Schema; callers get fresh clones of it through PrepareDataOperations or
 * GetTableForData, fill or change those tables, and hand them to ReadTable or WriteTable. Writing
 * progress is tracked only between BeginWrite and FinishWrite, which set and clear the step and
 * owner engine used by UpdateWritingProgress.
 */
using System;
using System.Collections.Generic;
using System.Data;

using static DaltaLio.Support.Instrumentation;

using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using EVRIVIK.Logging;
using EVRIVIK.Progress;
using System.Reflection;

namespace DaltaLio.DL.DataAccess
{
    public abstract class DAConnection : IDisposable
    {
        #region Public Members

        /// <summary>
        /// Must be assigned before Open, and its UniqueName must equal
        /// ConnectionInfo.Provider.UniqueName or Open returns false; its capability flags decide
        /// the schema path and the reader and writer checks below.
        /// </summary>
        public DataAccessProvider Provider;
        public DAConnectionInfo ConnectionInfo;

        #endregion

        #region Private Members

        /// <summary>
        /// Set only from the result of _Open and cleared by Close, so it is true only after a
        /// successful _Open that has not yet been closed.
        /// </summary>
        private bool m_Open;
        /// <summary>
        /// Filled on the first ReadSchema while open and never reset afterwards, not even by Close,
        /// so a reopened connection keeps returning the schema read the first time.
        /// </summary>
        private DataSet m_Schema;
        /// <summary>
        /// Both of these are set by BeginWrite and cleared by FinishWrite; UpdateWritingProgress
        /// does nothing while the step is null.
        /// </summary>
        private ExecutionStep m_WriteStep;
        private Controllable m_OwnerEngine;

        #endregion

        #region Internal Helper Classes

        /// <summary>
        /// Both values default to -1; the base class only stores them in m_ReadingOptions for
        /// derived readers and never interprets them itself.
        /// </summary>
        public class ReadingOptions
        {
            public ReadingOptions()
            {
                PreviewCount = -1;
                RowsToSkip = -1;
            }

            public int PreviewCount { get; set; }
            public int RowsToSkip { get; set; }
        }

        #endregion

        #region Constructor

        public DAConnection(DAConnectionInfo daConnectionInfo)
        {
            ConnectionInfo = daConnectionInfo;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Calling Open on an already open connection closes it first, so a call that then fails a
        /// check leaves the connection closed, with IsOpen false, rather than still open.
        /// </summary>
        public bool Open()
        {
            if (m_Open)
                Close();

            Trace.Write("Connection", "Opening connection ...", GetType().FullName);

            if (Provider == null)
                return false;

            if (ConnectionInfo == null)
                return false;

            if (ConnectionInfo.Provider == null)
                return false;

            // The provider names are compared by exact string equality, so connection info built
            // for another provider is rejected before _Open is ever called.
            if (Provider.UniqueName != ConnectionInfo.Provider.UniqueName)
                return false;

            string strErrorInfo = "";
            // Validate may fill strErrorInfo, which is written only to the trace; the caller sees
            // just the false result.
            if (!ConnectionInfo.Validate(ref strErrorInfo))
            {
                Trace.Write("Connection", "Connection validation failed", strErrorInfo);
                return false;
            }

            m_Open = _Open();

            Trace.Write("Connection", "Opening connection complete", GetType().FullName);

            return m_Open;
        }

        /// <summary>
        /// Returns at once when not open, so _Close runs at most once for each successful open,
        /// however often Close or Dispose is called.
        /// </summary>
        public void Close()
        {
            if (!m_Open)
                return;

            Trace.Write("Connection", "Closing connection", GetType().FullName);

            _Close();

            m_Open = false;
        }

        /// <summary>
        /// Provider is cleared after closing, so any later Open on this instance fails its first
        /// null check and returns false.
        /// </summary>
        public void Dispose()
        {
            Close();

            Provider = null;
        }

        #endregion

        #region Abstract Methods

        /// <summary>
        /// These four hooks are what every concrete provider must supply; the public methods call
        /// them only after their own checks have passed.
        /// </summary>
        protected abstract bool _Open();
        protected abstract void _Close();
        protected abstract void _ReadTable(DataTable dt, List<string> columns);
        protected abstract void _WriteTable(DataTable dt, List<string> columns);

        #endregion

        #region Protected Members

        protected ReadingOptions m_ReadingOptions = new ReadingOptions();

        #endregion

        #region Properties

        public bool IsOpen
        {
            get
            {
                return m_Open;
            }
        }

        public DataAccessInfo DataAccessInfo
        {
            get
            {
                // There is no null check here, so ConnectionInfo and Provider must both be set
                // before this property is read.
                return new DataAccessInfo(ConnectionInfo.ConnectionString, Provider.UniqueName);
            }
        }

        protected bool IsWriter
        {
            get
            {
                if (Provider == null)
                    return false;

                return Provider.ProviderCapabilities.IsWriter;
            }
        }

        protected bool IsReader
        {
            get
            {
                if (Provider == null)
                    return false;

                return Provider.ProviderCapabilities.IsReader;
            }
        }

        // Only support Get
        public DataSet Schema
        {
            get
            {
                // Returns the cached schema itself rather than a copy, and null while the
                // connection is closed; it passes no source connection.
                return ReadSchema(null);
            }
        }

        #endregion

        #region Public/Protected Methods related to Schema

        /// <summary>
        /// Only the first call while open builds the schema, so srcConnection matters only on that
        /// first call; later calls return the cache whatever they pass. Schema-less writers derive
        /// their schema from the source connection, and every other provider reads its own.
        /// </summary>
        public DataSet ReadSchema(DAConnection srcConnection = null)
        {
            if (!m_Open)
                return null;

            if (m_Schema == null)
            {
                if (Provider.ProviderCapabilities.IsWriter && Provider.ProviderCapabilities.IsSchemaLess)
                    m_Schema = _ReadSchema(srcConnection);
                else
                    m_Schema = _ReadSchema();

                // Setting the name here matters because ValidateTableForData later rejects tables
                // whose DataSetName differs from Provider.DatasetName.
                m_Schema.DataSetName = Provider.DatasetName;
                m_Schema.AcceptChanges();

                Trace.Write("Connection", "Reading schema", GetType().FullName);
            }

            return m_Schema;
        }

        /// <summary>
        /// The base version always throws, so any provider that is not a schema-less writer must
        /// override this overload.
        /// </summary>
        protected virtual DataSet _ReadSchema()
        {
            throw new NotSupportedException("This method MUST be overriden by the derived provider's connection.");
        }

        /// <summary>
        /// Builds a writable target schema by copying the source tables in the source's table
        /// order, then loosening them. It marks each table add-only, drops the constraint named
        /// TableName plus "Key", turns object columns into strings, blanks captions, removes
        /// non-exportable columns, and clears possible values and required status.
        /// </summary>
        protected virtual DataSet _ReadSchema(DAConnection srcConnection)
        {
            DataSet dsSchema = new DataSet();
            // OrderOfTables returns null when the source is not open, and the foreach would then
            // fail, so the source must already be open.
            foreach(DataTable dt in srcConnection.OrderOfTables())
            {
                dsSchema.Tables.Add(dt.Clone());
            }

            // Runs with bClone true, so each table and column gets its own property objects
            // pointing at the new owner before the loops below edit them.
            RelinkExtendedProperties(dsSchema, true);

            foreach(DataTable dt in dsSchema.Tables)
            {
                // For a provider that is not a reader, ReadTable returns without reading a table
                // marked AddOnlyMode.
                dt.AccessTableProperties().AddOnlyMode = true;

                Constraint primaryKey = null;
                foreach(Constraint constraint in dt.Constraints)
                {
                    // Matches by name only: for a table "Orders" the constraint "OrdersKey" is
                    // removed, and any other constraints are kept.
                    if (constraint.ConstraintName == dt.TableName + "Key")
                    {
                        primaryKey = constraint;
                        break;
                    }
                }

                if (primaryKey !=  null)
                    dt.Constraints.Remove(primaryKey);
            }

            foreach (DataTable dt in dsSchema.Tables)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    if (dc.DataType.Equals(typeof(object)))
                    {
                        // Columns typed as object become string columns in the target schema.
                        dc.DataType = typeof(string);
                    }
                }
            }

            foreach(DataTable dt in dsSchema.Tables)
            {
                foreach(DataColumn dc in dt.Columns)
                {
                    dc.Caption = "";
                }
            }

            // Filter out columns that are not exportable
            foreach(DataTable dt in dsSchema.Tables)
            {
                // Columns are collected first and removed afterwards, because removing from
                // dt.Columns while enumerating it would invalidate the foreach enumerator.
                List<DataColumn> notExportable = new List<DataColumn>();
                foreach (DataColumn dc in dt.Columns)
                {
                    DASchema.ColumnProperties cp = dc.AccessColumnProperties();
                    if (!cp.IsExportable)
                    {
                        notExportable.Add(dc);
                    }
                    else
                    {
                        // Every column that survives is made mappable and writable, whatever flags
                        // it carried in the source.
                        cp.ExcludeFromMapping = false;
                        cp.IsReadOnly = false;
                    }
                }

                foreach(DataColumn dc in notExportable)
                {
                    dt.Columns.Remove(dc);
                }
            }

            foreach (DataTable dt in dsSchema.Tables)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    DASchema.ColumnProperties cp = dc.AccessColumnProperties();
                    cp.PossibleValues = null;
                    cp.RequiredStatus = DASchema.ColumnRequiredStatus.NotRequired;
                }
            }

            return dsSchema;
        }

        /// <summary>
        /// Returns a new copy on every call, so callers can add rows or change it without touching
        /// the cached m_Schema.
        /// </summary>
        public DataSet CloneSchema()
        {
            if (!m_Open)
                return null;

            DataSet dsSchema = ReadSchema();
            if (dsSchema == null)
                return null;

            // DataSet.Clone copies extended properties by reference, so the relink below copies
            // each property object and points it at its cloned owner.
            DataSet dsSchemaClone = dsSchema.Clone();

            // Relink all cloned schema related extended properties to their parents
            RelinkExtendedProperties(dsSchemaClone, true);

            return dsSchemaClone;
        }

        /// <summary>
        /// Sets the Parent back-reference on the dataset, table and column property objects. When
        /// bClone is true, each level's properties are first replaced by copies, so the copies do
        /// not share objects with the schema the clone came from.
        /// </summary>
        private void RelinkExtendedProperties(DataSet schema, bool bClone = false)
        {
            if (bClone)
                schema.CloneSchemaProperties();

            // Set DataSet level DASchema.SchemaProperties parent
            schema.AccessSchemaProperties().Parent = schema;

            // Relink DataTables level
            foreach (DataTable dt in schema.Tables)
            {
                if (bClone)
                    dt.CloneTableProperties();

                // Set DataTable level DASchema.TableProperties parent
                dt.AccessTableProperties().Parent = dt;

                // Relink DataColumns level
                foreach (DataColumn dc in dt.Columns)
                {
                    if (bClone)
                        dc.CloneColumnProperties();

                    // Set DataColumn level DASchema.ColumnProperties parent
                    dc.AccessColumnProperties().Parent = dc;
                }
            }
        }

        /// <summary>
        /// Reading the order forces the schema read if it has not happened yet; it returns null
        /// while the connection is closed.
        /// </summary>
        public List<DataTable> OrderOfTables()
        {
            if (!m_Open)
                return null;

            DataSet dsSchema = ReadSchema();
            if (dsSchema == null)
                return null;

            return _OrderOfTables(dsSchema);
        }

        /// <summary>
        /// The default keeps the DataSet's own table order; derived connections can override this
        /// to return a different sequence, which _ReadSchema(srcConnection) then follows.
        /// </summary>
        protected virtual List<DataTable> _OrderOfTables(DataSet dsSchema)
        {
            List<DataTable> lsDataTables = new List<DataTable>();
            foreach (DataTable dt in dsSchema.Tables)
            {
                lsDataTables.Add(dt);
            }

            return lsDataTables;
        }

        #endregion

        #region Public/PRotected Methods related to Data

        public DataSet PrepareDataOperations()
        {
            return CloneSchema();
        }

        /// <summary>
        /// Each call clones the whole schema, so two calls for the same name return tables in
        /// different DataSets. The result is null when the connection is closed or the name is not
        /// present.
        /// </summary>
        public DataTable GetTableForData(string strTableName)
        {
            DataSet ds = PrepareDataOperations();
            if (ds == null)
                return null;

            if (!ds.Tables.Contains(strTableName))
                return null;

            return ds.Tables[strTableName];
        }

        /// <summary>
        /// Accepts a table only if it belongs to a dataset other than m_Schema, with the same
        /// dataset name, whose table of that name matches the cached table's structure according to
        /// DataSetAssistant.SchemaIsSame. Identity is judged by GetHashCode.
        /// </summary>
        private bool ValidateTableForData(DataTable dt)
        {
            if (dt == null)
                return false;

            if (m_Schema == null)
                return false;

            if (dt.DataSet == null)
                return false;

            if (dt.DataSet.GetHashCode() == m_Schema.GetHashCode())
                return false;

            if (dt.DataSet.DataSetName != Provider.DatasetName)
                return false;

            if (!m_Schema.Tables.Contains(dt.TableName))
                return false;

            if (!DataSetAssistant.SchemaIsSame(m_Schema.Tables[dt.TableName], dt))
                return false;

            return true;
        }

        /// <summary>
        /// A null list becomes every column of dt. Otherwise the names returned by _ValidateColumns
        /// are appended when missing: with columns [A] and _ValidateColumns giving [A, C], the
        /// result is [A, C]. A non-null list is the caller's own list, so the caller sees the
        /// additions.
        /// </summary>
        private void _AdjustRequestedColumns(DataTable dt, ref List<string> columns)
        {
            if (columns == null)
            {
                columns = new List<string>();

                foreach(DataColumn dc in dt.Columns)
                {
                    columns.Add(dc.ColumnName);
                }
            }
            else
            {
                foreach(string columnName in _ValidateColumns(dt))
                {
                    if (!columns.Contains(columnName))
                        columns.Add(columnName);
                }
            }
        }

        /// <summary>
        /// Ignored for writer-capable providers; passing null resets both options to their -1
        /// defaults.
        /// </summary>
        public void SetReadingOptions(ReadingOptions options)
        {
            if (IsWriter)
                return;

            m_ReadingOptions = options == null ? new ReadingOptions() : options;
        }

        public void ReadTable(DataTable dt)
        {
            ReadTable(dt, null);
        }

        /// <summary>
        /// Returns silently when closed, and also when the provider is not a reader and the table
        /// is add-only, as the schema-less writer schema marks all its tables.
        /// </summary>
        public void ReadTable(DataTable dt, List<string> columns)
        {
            if (!m_Open)
                return;

            Trace.Write("Connection", "Reading table",
                        buffer =>
                        {
                            buffer.WriteLine("Provider", this.GetType().FullName);
                            buffer.WriteLine("Table", dt.TableName);
                        }
                );

            if (!Provider.ProviderCapabilities.IsReader)
            {
                if (dt.AccessTableProperties().AddOnlyMode)
                {
                    return;
                }
            }

            Trace.Write(LoggingLevel.Debug, "Reading", "List of columns requested",
                        buffer =>
                        {
                            if (columns.IsNotEmpty(false))
                            {
                                foreach(string columnName in columns)
                                    buffer.WriteLine("  " + columnName);
                            }
                            else
                            {
                                buffer.WriteLine(" No columns specified");
                            }
                        }
                );

            // include all mandatory columns in reading
            _AdjustRequestedColumns(dt, ref columns);

            Trace.Write(LoggingLevel.Debug, "Reading", "List of columns passed for reading",
                        buffer =>
                        {
                            if (columns.IsNotEmpty(false))
                            {
                                foreach (string columnName in columns)
                                    buffer.WriteLine("  " + columnName);
                            }
                            else
                            {
                                buffer.WriteLine(" No columns specified");
                            }
                        }
                );

            _ReadTable(dt, columns);

            // Accepting the changes marks the rows just loaded as unchanged, so WriteScope does
            // not later count them as rows to write.
            dt.AcceptChanges();
        }

        public bool ValidateTableRow(DataTable dt, DAValidation.IRow rowValidation, DAValidation.Action action)
        {
            return _ValidateTableRow(dt, rowValidation, action);
        }

        /// <summary>
        /// The default accepts every row for every action.
        /// </summary>
        protected virtual bool _ValidateTableRow(DataTable dt, DAValidation.IRow rowValidation, DAValidation.Action action)
        {
            return true;
        }

        /// <summary>
        /// The default adds no mandatory columns, so for a non-null list _AdjustRequestedColumns
        /// leaves it as given.
        /// </summary>
        protected virtual List<string> _ValidateColumns(DataTable dt)
        {
            return new List<string>();
        }

        // Progress Management
        public void BeginWrite(DataTable dt, ExecutionStep stepWrite, Controllable engine)
        {
            m_OwnerEngine = engine;
            m_WriteStep = stepWrite;
            m_WriteStep.SetExecution(WriteScope(dt));

            int trackingPrecision = WriteScopePrecision();
            if (trackingPrecision > 1)
                m_WriteStep.SetTrackingPrecisionUnits(trackingPrecision);

            m_WriteStep.Status = ProgressStatus.Executing;
        }

        /// <summary>
        /// Safe to call without a prior BeginWrite; it marks the step complete only if one is set,
        /// then drops both references.
        /// </summary>
        public void FinishWrite()
        {
            if (m_WriteStep != null)
            {
                m_WriteStep.Status = ProgressStatus.Complete;
                m_WriteStep = null;
            }

            m_OwnerEngine = null;
        }

        /// <summary>
        /// A count of 1 increments by one; any other count is added as units. After each update,
        /// the owner engine's runtime type is searched for a public method named CheckCancelStatus,
        /// which is invoked with the step. Anything it throws reaches the caller wrapped in a
        /// TargetInvocationException.
        /// </summary>
        protected void UpdateWritingProgress(int noOfUnits = 1)
        {
            if (m_WriteStep != null)
            {
                if (noOfUnits == 1)
                    m_WriteStep.IncrementCurrentProgress();
                else
                    m_WriteStep.AddProgressUnits(noOfUnits);

                if (m_OwnerEngine != null)
                {
                    var methodCheckCancelStatus = m_OwnerEngine.GetType().GetMethod("CheckCancelStatus");
                    if (methodCheckCancelStatus != null)
                        methodCheckCancelStatus.Invoke(m_OwnerEngine, new object[]{m_WriteStep});
                }
            }
        }

        // Write Entire Table
        public void WriteTable(DataTable dt)
        {
            WriteTable(dt, null);
        }

        /// <summary>
        /// Counts only pending rows: after AcceptChanges on 10 rows, adding 2, editing 1 and
        /// deleting 1 gives 4, and unchanged rows are not counted.
        /// </summary>
        protected virtual int WriteScope(DataTable dt)
        {
            DataView dvChangesToWrite = new DataView(dt, "", "", DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted);
            return dvChangesToWrite.Count;
        }

        protected virtual int WriteScopePrecision()
        {
            return 1;
        }

        // Write List of Columns only
        public void WriteTable(DataTable dt, List<string> columns)
        {
            if (!m_Open)
                return;

            Trace.Write("Connection", "Writing table",
                        buffer =>
                        {
                            buffer.WriteLine("Provider", this.GetType().FullName);
                            buffer.WriteLine("Table", dt.TableName);
                        }
                );

            // include all mandatory columns in writing
            _AdjustRequestedColumns(dt, ref columns);

            _WriteTable(dt, columns);
        }
        #endregion

        #region Validation

        /// <summary>
        /// The default reports a valid connection with a null error list, not an empty one.
        /// </summary>
        public virtual bool IsValid(out List<string> errorReport)
        {
            errorReport = null;

            return true;
        }

        #endregion
    }
}
