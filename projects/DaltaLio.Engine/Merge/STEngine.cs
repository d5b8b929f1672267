/*
 * Merges the rows of one source table into one target table by following a table mapping.
 * FillExecutionPlanImpl resolves the tables and mapped fields and registers the progress steps.
 * RunImpl relies on those fields and runs the steps in order: it builds key metadata and indexes
 * target rows by normalized key, loads the source, then processes each source row and, for full
 * and preview runs, writes the target. Each source row is converted and checked field by field,
 * gets a merge key, and is validated by the target connection through a RowValidationHelper. The
 * mapping's found or not-found action is then applied to the in-memory target table. The row
 * logging context, the target index and the set of processed keys are shared through fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DaltaLio.DL.DataAccess;
using DaltaLio.Engine.Logging;
using DaltaLio.Engine.Rules;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using EVRIVIK.Progress;

namespace DaltaLio.Engine.Merge
{
    #region SS Engine

    /// <summary>
    /// Merge/Append Engine
    /// </summary>
    public class STEngine : Engine
    {
        /// <summary>
        /// Step for building key metadata and indexing target rows by key. FillExecutionPlanImpl
        /// creates it with weight 1, and RunImpl makes it m_CurrentStep before PrepareTarget runs.
        /// </summary>
        private ExecutionStep m_TargetPrepareStep;

        /// <summary>
        /// Step for reading source rows into m_SourceTable. Its weight of 4 sets its share of
        /// overall progress relative to the other steps.
        /// </summary>
        private ExecutionStep m_SourceLoadingStep;

        /// <summary>
        /// Step for the per-row merge loop. ExecuteImport sizes it with the number of rows in range
        /// and advances it once per processed row.
        /// </summary>
        private ExecutionStep m_ImportStep;

        /// <summary>
        /// Created only for full and preview runs, and RunImpl uses it only for the same run types,
        /// so for any other run type it stays null.
        /// </summary>
        private ExecutionStep m_SaveStep;

        /// <summary>
        /// target table name
        /// </summary>
        private string m_TargetTableName;
        /// <summary>
        /// source table name
        /// </summary>
        private string m_SourceTableName;
        /// <summary>
        /// target provider name
        /// </summary>
        private string m_TargetProviderName;
        /// <summary>
        /// source provider name
        /// </summary>
        private string m_SourceProviderName;
        /// <summary>
        /// engine table rule for import
        /// </summary>
        private TableMapping m_TableMapping;
        /// <summary>
        /// key field list
        /// </summary>
        private MergeKeyMetaData m_KeyMetaData;
        /// <summary>
        /// mapped target data cache
        /// </summary>
        private Dictionary<MergeKey, List<DataRow>> m_MappedTarget;
        /// <summary>
        /// already handled keys
        /// </summary>
        private Dictionary<MergeKey, int> m_ProcessedKeys;
        /// <summary>
        /// target table
        /// </summary>
        private DataTable m_TargetTable;
        /// <summary>
        /// source table
        /// </summary>
        private DataTable m_SourceTable;
        /// <summary>
        /// mapped target field names
        /// </summary>
        private List<string> m_MappedTargetFieldNames;
        /// <summary>
        /// mapped source field names
        /// </summary>
        private List<string> m_MappedSourceFieldNames;
        /// <summary>
        /// source data set
        ///</summary>
        private DataSet m_SourceData;
        /// <summary>
        /// target data set
        /// </summary>
        private DataSet m_TargetData;
        /// <summary>
        /// reading preview row number
        /// </summary>
        private int m_PreviewCount;
        /// <summary>
        /// source rows to skip
        /// </summary>
        private int m_RowsToSkip;
        /// <summary>
        /// add mode only
        /// </summary>
        private bool m_AddOnlyMode;

        /// <summary>
        /// Logging context of the row being imported. ImportRow sets it and PrepareTargetValues and
        /// RowValidationHelper write errors to it. It is cleared after each row, so it is only
        /// meaningful during ImportRow.
        /// </summary>
        private RowProcessingLoggingContext m_RowLogging;
        /// <summary>
        /// value pair used to hold state information about target prpared values
        /// </summary>
        private class PrepareTargetResult
        {
            /// <summary>
            /// match key
            /// </summary>
            public MergeKey Key;
            /// <summary>
            /// can add
            /// </summary>
            public bool CanAdd = true;
            /// <summary>
            /// can update
            /// </summary>
            public bool CanUpdate = true;
        }
        /// <summary>
        /// Per-row picture of every target column that is handed to the target connection's
        /// ValidateTableRow. Each entry records where its value came from: source, existing target
        /// row, provider or unknown. SetTargetValues later writes only the Source and Provider
        /// entries.
        /// </summary>
        private class RowValidationHelper : DAValidation.IRow
        {
            /// <summary>
            /// One entry per target column, indexed by column ordinal because the constructor fills
            /// it by walking Columns in order.
            /// </summary>
            private DAValidation.ColumnValue[] m_ColumnValues;

            private RowProcessingLoggingContext m_RowLogging;

            private TableMapping m_TableMapping;

            /// <summary>
            /// Picks a value per target column. A mapped value is used if it is not blank, the
            /// column is not DataColumn.ReadOnly, and the column is either not read-only by schema
            /// or there is no target row (an add). Otherwise an add gets an unknown null, and an
            /// update keeps the existing target value. For example, a blank source value on update
            /// keeps the target's value, so it is not overwritten.
            /// </summary>
            public RowValidationHelper(ValueAssistant[] preparedValues, RowProcessingLoggingContext rowLogging, TableMapping tableMapping, DataRow targetRow)
            {
                m_RowLogging = rowLogging;
                m_TableMapping = tableMapping;

                m_ColumnValues = new DAValidation.ColumnValue[m_TableMapping.TargetTable.Columns.Count];

                DataRowAssistant targetAssistant = null;
                if (targetRow != null)
                {
                    targetAssistant = (DataRowAssistant)targetRow;
                }

                for (int nIndex = 0; nIndex < m_ColumnValues.Length; nIndex++)
                {
                    DAValidation.ColumnValue colValue = new DAValidation.ColumnValue();

                    string columnName = m_TableMapping.TargetTable.Columns[nIndex].ColumnName;
                    colValue.Mapped = m_TableMapping.IsFieldMappingRuleDefined(columnName);

                    bool bInSourceReadOnly = DASchema.AccessColumnProperties(m_TableMapping.TargetTable.Columns[columnName]).IsReadOnly;

                    // preparedValues is ordered like FieldRulesCollection.Values, not by target
                    // ordinal, so GetMappedIndex translates the column name into that position.
                    if (colValue.Mapped && !m_TableMapping.TargetTable.Columns[columnName].ReadOnly && !(preparedValues[GetMappedIndex(columnName)]).IsBlank && (!bInSourceReadOnly || (bInSourceReadOnly && targetAssistant == null)))
                    {
                        colValue.Source = DAValidation.ColumnValue.ColumnSource.Source;

                        colValue.Value = preparedValues[GetMappedIndex(columnName)].Clone();
                        // "$BLANK$" is the explicit marker produced by PrepareTargetValues to
                        // request an empty field. It becomes a NullValue, so SetTargetValues
                        // writes DBNull for it.
                        if (colValue.Value.TextValue == "$BLANK$")
                        {
                            colValue.Value = new NullValue();
                        }
                    }
                    else if (targetAssistant == null)
                    {
                        colValue.Source = DAValidation.ColumnValue.ColumnSource.NotKnown;
                        colValue.Value = new NullValue();
                    }
                    else
                    {
                        colValue.Source = DAValidation.ColumnValue.ColumnSource.Target;
                        // Tagged Target, so SetTargetValues leaves this column untouched unless
                        // validation reassigns it.
                        colValue.Value = ((ValueCollectionAssistant)targetAssistant)[(object)columnName];
                    }

                    m_ColumnValues[nIndex] = colValue;
                }
            }

            public bool HasColumn(string tgtColumnName)
            {
                return m_TableMapping.TargetTable.Columns.Contains(tgtColumnName);
            }

            /// <summary>
            /// Returns null for a name that is not a target column instead of throwing.
            /// </summary>
            public DAValidation.ColumnValue this[string tgtColumnName]
            {
                get
                {
                    if (!HasColumn(tgtColumnName))
                    {
                        return null;
                    }
                    return m_ColumnValues[m_TableMapping.TargetTable.Columns[tgtColumnName].Ordinal];
                }
            }

            /// <summary>
            /// Lets the validation side supply a value for a column, tagged Provider.
            /// SetTargetValues writes Provider values just like source values, even for unmapped
            /// columns. Unknown column names are ignored.
            /// </summary>
            public void AssignValue(string tgtColumnName, ValueAssistant value)
            {
                if (!HasColumn(tgtColumnName))
                {
                    return;
                }

                DAValidation.ColumnValue colValue = new DAValidation.ColumnValue();

                colValue.Source = DAValidation.ColumnValue.ColumnSource.Provider;
                colValue.Value = value.Clone();

                m_ColumnValues[m_TableMapping.TargetTable.Columns[tgtColumnName].Ordinal] = colValue;
            }

            /// <summary>
            /// Forwards a validation issue to the current row's log against the named target
            /// column. Unknown columns are silently dropped.
            /// </summary>
            public void ReportIssue(string tgtColumnName, int nSeverity, string strIssue, string strAdditionalDetails)
            {
                if (!HasColumn(tgtColumnName))
                {
                    return;
                }

                m_RowLogging.CollectError(m_TableMapping.TargetTable.Columns[tgtColumnName], nSeverity, strIssue, strAdditionalDetails);
            }

            /// <summary>
            /// Linear scan that returns the position of the column's rule in
            /// FieldRulesCollection.Values, the same order PrepareTargetValues uses to fill
            /// preparedValues. For example, rules for A, B, C give 2 for "C". It returns -1 when no
            /// rule targets the column.
            /// </summary>
            private int GetMappedIndex(string columnName)
            {
                // Starts at -1 and is incremented before the comparison, so the first rule is
                // position 0.
                int nIndex = -1;
                foreach (FieldMappingRule fieldRule in m_TableMapping.FieldRulesCollection.Values)
                {
                    nIndex++;

                    if (fieldRule.TargetFieldName == columnName)
                    {
                        return nIndex;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// Standard class constructor.
        /// </summary>
        public STEngine() { }

        /// <summary>
        ///  Execution plan evaluation
        /// </summary>
        protected override void FillExecutionPlanImpl()
        {
            // Must run first, because the step descriptions below use the provider names it sets.
            PrepareInternalData();

            m_TargetPrepareStep = new ExecutionStep("PrepareTarget");
            m_TargetPrepareStep.Cancellable = true;
            m_TargetPrepareStep.Description = "Step 1: Indexing target '" + m_TargetProviderName + "' data";
            m_TargetPrepareStep.Weight = 1;
            m_TargetPrepareStep.StatusDisplay = StatusDisplayOption.Percentage;
            // Weights 1, 4, 3 and 10 give each step's relative share of the overall progress.
            m_UnitRoot.AddSubtask(m_TargetPrepareStep);

            m_SourceLoadingStep = new ExecutionStep("LoadSource");
            m_SourceLoadingStep.Cancellable = true;
            m_SourceLoadingStep.Description = "Step 2: Loading source '" + m_SourceProviderName + "' data for processing";
            m_SourceLoadingStep.Weight = 4;
            m_SourceLoadingStep.StatusDisplay = StatusDisplayOption.Percentage;
            m_UnitRoot.AddSubtask(m_SourceLoadingStep);

            m_ImportStep = new ExecutionStep("PerformImport");
            m_ImportStep.Cancellable = true;
            m_ImportStep.Description = "Step 3: Processing required updates";
            m_ImportStep.Weight = 3;
            m_ImportStep.StatusDisplay = StatusDisplayOption.Percentage;
            m_ImportStep.SetTrackingPrecisionPercentage(0.75);
            m_UnitRoot.AddSubtask(m_ImportStep);

            // Only full and preview runs get a write step; other run types, such as
            // PreviewTrialRun, process rows without writing to the target.
            if (m_Context.RunType == RunType.FullRun || m_Context.RunType == RunType.PreviewRun)
            {
                m_SaveStep = new ExecutionStep("SaveResult");
                m_SaveStep.Cancellable = true;
                m_SaveStep.Description = "Step 4: Write data to '" + m_TargetProviderName + "'";
                m_SaveStep.Weight = 10;
                m_SaveStep.StatusDisplay = StatusDisplayOption.Percentage;
                m_UnitRoot.AddSubtask(m_SaveStep);
            }
        }

        /// <summary>
        /// Prepare work data core 
        /// </summary>
        private void PrepareInternalData()
        {
            // Both sides hand back the DataSets whose tables are read into, merged and written.
            m_TargetData = m_Context.Definition.Target.PrepareDataOperations();
            m_SourceData = m_Context.Definition.Source.PrepareDataOperations();
            // Only the first table mapping is used; the loop breaks after one entry.
            foreach (KeyValuePair<string, TableMapping> table in m_Context.Definition.TableMappingCollection)
            {
                m_TargetTableName = table.Key;
                m_SourceTableName = table.Value.SourceTableName;
                break;
            }

            m_TargetProviderName = m_Context.Definition.Target.Provider.DisplayName;
            m_SourceProviderName = m_Context.Definition.Source.Provider.DisplayName;

            m_TargetTable = m_TargetData.Tables[m_TargetTableName];
            m_SourceTable = m_SourceData.Tables[m_SourceTableName];
            m_TableMapping = m_Context.Definition[m_TargetTableName];

            m_MappedTargetFieldNames = new List<string>();
            m_MappedSourceFieldNames = new List<string>();

            // Target names cover every rule, but source names only cover rules fed by a source
            // column, since constants have no column. These lists limit the fields that ReadTable
            // and WriteTable handle.
            foreach (KeyValuePair<string, FieldMappingRule> fieldMapping in m_TableMapping.FieldRulesCollection)
            {
                m_MappedTargetFieldNames.Add(fieldMapping.Key);
                if (fieldMapping.Value.MergeSource == MergeSource.SourceColumn)
                {
                    m_MappedSourceFieldNames.Add(fieldMapping.Value.SourceFieldName);
                }
            }

            // -1 means no preview limit; a real limit is set only for the two preview run types.
            m_PreviewCount = -1;
            if (m_Context.RunType == RunType.PreviewRun || m_Context.RunType == RunType.PreviewTrialRun)
            {
                m_PreviewCount = m_Context.PreviewRowsNumber;
            }
            m_RowsToSkip = m_Context.RowsToSkip;

            m_AddOnlyMode = false;
            // Without key fields no source row can match a target row, so every row is treated as
            // an add and PrepareTarget skips loading the target.
            if (m_TableMapping.KeyFields.Count == 0)
            {
                m_AddOnlyMode = true;
            }
            // Fresh per run; it holds the keys whose rows were already applied, for deduplication
            // in ImportRow.
            m_ProcessedKeys = new Dictionary<MergeKey, int>();
        }

        /// <summary>
        /// Removing work data core
        /// </summary>
        private void CleanUpInternalData()
        {
            // Releases the data sets and tables so the forced collection below can reclaim their
            // memory.
            m_TargetData = null;
            m_TargetTable = null;
            m_SourceData = null;
            m_SourceTable = null;

            System.GC.Collect();
        }

        protected override void RunImpl()
        {
            // The table logging context is disposed when the block ends, whether the run succeeds
            // or throws.
            using (TableProcessingLoggingContext tableLogging = TableProcessingLoggingContext.BeginTableImport(m_LogChannel, m_TargetTable, m_SourceTable, m_PreviewCount, m_RowsToSkip, m_Context.RunType))
            {
                try
                {
                    m_RunResult.Type = RunResultType.Success;

                    m_CurrentStep = m_TargetPrepareStep;
                    PrepareTarget();
                    // Cancellation is checked after each phase; the catch below uses
                    // OperationHasBeenCanceled to log a cancel rather than a failure.
                    CheckCancelStatus(m_TargetPrepareStep);

                    m_CurrentStep = m_SourceLoadingStep;
                    LoadSource();
                    CheckCancelStatus(m_SourceLoadingStep);

                    m_CurrentStep = m_ImportStep;
                    ExecuteImport(tableLogging);
                    CheckCancelStatus(m_CurrentStep);

                    if (m_Context.RunType == RunType.FullRun || m_Context.RunType == RunType.PreviewRun)
                    {
                        m_CurrentStep = m_SaveStep;
                        SaveTarget();
                    }

                    // Reached only when every step succeeds; a failed run keeps its data until the
                    // engine is released.
                    CleanUpInternalData();
                }
                catch (Exception ex)
                {
                    if (OperationHasBeenCanceled)
                    {
                        tableLogging.TableProcessingCancelled();
                    }
                    else
                    {
                        tableLogging.TableProcessingFailed(ex.ToString());
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Target table preparation
        /// </summary>
        private void PrepareTarget()
        {
            m_CurrentStep.Status = ProgressStatus.Executing;
            try
            {
                // Key metadata must exist before LoadTarget, which builds each target row's key
                // from m_KeyMetaData.
                m_KeyMetaData = CreateMergeKeys();

                CheckCancelStatus(m_CurrentStep);

                if (!m_AddOnlyMode)
                {
                    LoadTarget();
                }
            }
            catch (Exception ex)
            {
                // A cancellation passes through unchanged, while any other error is wrapped with
                // the target provider's name.
                if (OperationHasBeenCanceled)
                {
                    throw ex;
                }
                throw new EngineException("Cannot Prepare Target '" + m_TargetProviderName + "' data.", ex);
            }
            m_CurrentStep.Status = ProgressStatus.Complete;
        }

        /// <summary>
        /// Source table loading
        /// </summary>
        private void LoadSource()
        {
            m_CurrentStep.Status = ProgressStatus.Executing;
            try
            {
                // The connection gets the preview and skip counts here. ExecuteImport applies them
                // again only when the provider reports it cannot handle row counts itself.
                m_Context.Definition.Source.SetReadingOptions(new DL.DataAccess.DAConnection.ReadingOptions { PreviewCount = m_PreviewCount, RowsToSkip = m_RowsToSkip });
                m_Context.Definition.Source.ReadTable(m_SourceTable, m_MappedSourceFieldNames);
            }
            catch (Exception ex)
            {
                throw new EngineException("Cannot load Source '" + m_SourceProviderName + "' data.", ex);
            }
            m_CurrentStep.Status = ProgressStatus.Complete;
        }

        /// <summary>
        /// Target table saving
        /// </summary>
        private void SaveTarget()
        {
            try
            {
                // BeginWrite receives the current step and this engine for progress. FinishWrite
                // in the finally block runs whether or not the write succeeded.
                m_Context.Definition.Target.BeginWrite(m_TargetTable, m_CurrentStep, this);
                m_Context.Definition.Target.WriteTable(m_TargetTable, m_MappedTargetFieldNames);
            }
            catch (Exception ex)
            {
                throw new EngineException("Cannot save Target '" + m_TargetProviderName + "' data.", ex);
            }
            finally
            {
                m_Context.Definition.Target.FinishWrite();
            }
        }

        /// <summary>
        /// Import execution core
        /// </summary>
        private void ExecuteImport(TableProcessingLoggingContext tableLogging)
        {
            // Counts every enumerated source row, including skipped ones, so it can be compared
            // with the range bounds.
            int rowIndex = 0;

            tableLogging.InitStats();
            tableLogging.SetKeyMetadata(m_KeyMetaData);
            tableLogging.SetDetails(m_Context.RowLoggingLevel);

            try
            {
                int nRowCount = m_SourceTable.Rows.Count;
                int nLowRangeBound = 0;
                int nHighRangeBound = nRowCount - 1;

                // When the provider cannot apply skip and preview itself, the table holds all rows
                // and the range is cut here. For example, 100 rows, skip 10 and preview 20 give
                // low 10, count 20 and high 29. Otherwise the range is the whole table, 0 to
                // Count-1.
                if (!m_Context.Definition.Source.Provider.ProviderCapabilities.CanHandleRowCounts)
                {
                    if (m_RowsToSkip > 0)
                    {
                        nLowRangeBound += m_RowsToSkip;
                        nRowCount -= m_RowsToSkip;
                    }
                    if (m_PreviewCount > 0 && nRowCount > m_PreviewCount)
                    {
                        nRowCount = m_PreviewCount;
                    }
                }
                nHighRangeBound = nLowRangeBound + nRowCount - 1;

                // An empty or out-of-range window processes nothing. For example, 5 rows with skip
                // 10 give a count of -5, and the step is still marked complete.
                if (nRowCount > 0 && (nLowRangeBound >= 0 && nLowRangeBound < m_SourceTable.Rows.Count) && (nHighRangeBound >= 0 && nHighRangeBound < m_SourceTable.Rows.Count) && nLowRangeBound <= nHighRangeBound)
                {
                    m_CurrentStep.SetExecution(nRowCount);
                    m_CurrentStep.Status = ProgressStatus.Executing;

                    foreach (DataRow drSource in m_SourceTable.Rows)
                    {
                        // Rows before the low bound are only counted; progress and import apply
                        // just to rows in range.
                        if (rowIndex >= nLowRangeBound)
                        {
                            m_CurrentStep.IncrementCurrentProgress();

                            ImportRow(drSource, tableLogging);
                        }
                        rowIndex++;
                        // Stops right after the high bound, so cancellation is checked once per
                        // enumerated row before the next one.
                        if (rowIndex > nHighRangeBound)
                        {
                            break;
                        }

                        CheckCancelStatus(m_CurrentStep);
                    }
                }
            }
            catch (Exception ex)
            {
                if (OperationHasBeenCanceled)
                {
                    throw ex;
                }

                throw new EngineException("Cannot perform Import of '" + m_TargetTableName + "' table.", ex);
            }

            m_CurrentStep.Status = ProgressStatus.Complete;
        }

        /// <summary>
        /// Service functions
        /// </summary>
        private MergeKeyMetaData CreateMergeKeys()
        {
            // For each key field it records the source column index (only for source-column rules,
            // otherwise -1), the target column index, and a normalizer chosen from the target
            // column's usage property.
            MergeKeyMetaData oResult = new MergeKeyMetaData();
            foreach (DataColumn dtcTargetColumn in m_TableMapping.KeyFields.Values)
            {
                int nTargetIndex = -1;
                int nSourceIndex = -1;

                INormalizeKey oNormalizer = NormalizeKeyFactory.GetNormalizator(NormalizationType.NoNormalization);

                if (m_TableMapping[dtcTargetColumn.ColumnName].MergeSource == MergeSource.SourceColumn)
                {
                    nSourceIndex = m_SourceTable.Columns.IndexOf(m_TableMapping[dtcTargetColumn.ColumnName].SourceColumn.ColumnName);
                }

                nTargetIndex = m_TargetTable.Columns.IndexOf(dtcTargetColumn.ColumnName);

                oNormalizer = NormalizeKeyFactory.GetNormalizator(NormalizeKeyFactory.GetNormalizationType(DASchema.AccessColumnProperties(dtcTargetColumn).Usage));

                // Keyed by target column name. LoadTarget fills key parts in m_FieldList's
                // enumeration order, while PrepareTargetValues places them at
                // m_KeyMetaData.IndexOf, and the two must agree for source keys to find target
                // rows.
                oResult.m_FieldList[dtcTargetColumn.ColumnName] = new KeyInfo(nSourceIndex, nTargetIndex, oNormalizer);
            }

            return oResult;
        }

        private void LoadTarget()
        {
            // Reads the mapped target fields and indexes every target row by its normalized key.
            // The index is rebuilt from scratch on each call.
            m_MappedTarget = new Dictionary<MergeKey, List<DataRow>>();

            m_Context.Definition.Target.ReadTable(m_TargetTable, m_MappedTargetFieldNames);

            int nFieldCount = m_KeyMetaData.m_FieldList.Count;

            foreach (DataRow drTarget in m_TargetTable.Rows)
            {
                DataRowAssistant draTarget = (DataRowAssistant)drTarget;

                MergeKey key = new MergeKey(nFieldCount);

                int nFieldIndex = 0;
                foreach (KeyInfo keyInfo in m_KeyMetaData.m_FieldList.Values)
                {
                    // Each key part is the target value at the key's target index, passed through
                    // that key field's normalizer.
                    key.Key[nFieldIndex] = keyInfo.m_Normalizator.Normalize(((ValueCollectionAssistant)draTarget)[(object)keyInfo.m_TargetIndex].TreatedValue);
                    nFieldIndex++;
                }

                // When a key is already present, Add throws ArgumentException and the row is
                // appended to the existing list instead. Several target rows can therefore share
                // one key, and Delete and Update act on all of them.
                try
                {
                    List<DataRow> dataList = new List<DataRow>();
                    dataList.Add(drTarget);

                    m_MappedTarget.Add(key, dataList);
                }
                catch (ArgumentException)
                {
                    m_MappedTarget[key].Add(drTarget);
                }
            }
        }

        private void ImportRow(DataRow sourceRow, TableProcessingLoggingContext tableLogging)
        {
            // The local copy lets the finally block dispose this row's context. The field shares
            // it with PrepareTargetValues and RowValidationHelper for the duration of the row.
            RowProcessingLoggingContext rowLogging = m_RowLogging = tableLogging.BeginRowImport();

            try
            {
                // The logging key is built from raw source values before conversion, so even rows
                // that fail conversion are logged with their key.
                m_RowLogging.SetRowKey(PrepareLoggingKey(sourceRow));

                DataRowAssistant sourceDRA = (DataRowAssistant)sourceRow;

                PrepareTargetResult prepareResult = PrepareTargetValues(sourceDRA, out ValueAssistant[] preparedValues);

                // A null key means a key field failed conversion or the possible-values check. The
                // exception is caught below and recorded as a row failure. In add-only mode the
                // key has no parts and is never null.
                if (prepareResult.Key == null)
                {
                    throw new ApplicationException("Fatal error occured while analysing source columns.");
                }

                if (m_AddOnlyMode)
                {
                    if (!prepareResult.CanAdd)
                    {
                        m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasNotAdded);
                        return;
                    }

                    RowValidationHelper validationHelper = new RowValidationHelper(preparedValues, m_RowLogging, m_TableMapping, null);
                    if (m_Context.Definition.Target.ValidateTableRow(m_TargetTable, validationHelper, DL.DataAccess.DAValidation.Action.Add))
                    {
                        SetTargetValues(null, validationHelper, true);
                        m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasAdded);
                    }
                    else
                    {
                        m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasNotAdded);
                    }
                }
                else
                {
                    // Only the first applied source row per key takes effect. Rows that leave
                    // early (not added, not updated, failed validation) or that throw do not
                    // record their key, so a later row with the same key gets another try.
                    if (m_ProcessedKeys.ContainsKey(prepareResult.Key))
                    {
                        m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasDeduped);
                        return;
                    }

                    if (m_MappedTarget.TryGetValue(prepareResult.Key, out List<DataRow> matchedRows))
                    {
                        if (m_TableMapping.MatchFoundAction == FoundMergeAction.Skip)
                        {
                            m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasSkipped);
                        }
                        else if (m_TableMapping.MatchFoundAction == FoundMergeAction.Delete)
                        {
                            // Delete only marks the rows as deleted in the DataTable; they are
                            // removed from the target when the table is written.
                            foreach (DataRow drTarget in matchedRows)
                            {
                                drTarget.Delete();
                            }
                            m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.TargetRecordWasDeleted);
                        }
                        else if (m_TableMapping.MatchFoundAction == FoundMergeAction.Add)
                        {
                            RowValidationHelper validationHelper = new RowValidationHelper(preparedValues, m_RowLogging, m_TableMapping, null);
                            if (prepareResult.CanAdd && m_Context.Definition.Target.ValidateTableRow(m_TargetTable, validationHelper, DL.DataAccess.DAValidation.Action.Add))
                            {
                                DataRow rowAdded = SetTargetValues(null, validationHelper, true);
                                m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasAdded);
                                // The new row joins the key's list, so the index stays in step
                                // with the in-memory table.
                                matchedRows.Add(rowAdded);
                            }
                            else
                            {
                                m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasNotAdded);
                            }
                        }
                        else if (m_TableMapping.MatchFoundAction == FoundMergeAction.Update)
                        {
                            if (!prepareResult.CanUpdate)
                            {
                                m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.TargetRecordWasNotUpdated);
                                return;
                            }

                            // Every matched row is validated before any of them is changed. Either
                            // all rows sharing the key are updated or none are.
                            List<RowValidationHelper> targetUpdateList = new List<RowValidationHelper>();
                            foreach (DataRow matchedRow in matchedRows)
                            {
                                RowValidationHelper validationHelper = new RowValidationHelper(preparedValues, m_RowLogging, m_TableMapping, matchedRow);
                                if (!m_Context.Definition.Target.ValidateTableRow(m_TargetTable, validationHelper, DL.DataAccess.DAValidation.Action.Update))
                                {
                                    m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.TargetRecordWasNotUpdated);
                                    return;
                                }
                                targetUpdateList.Add(validationHelper);
                            }

                            // Ignoring validation result, since previous validation cycle passed successfully.
                            int lLoopIndex = 0;
                            foreach (DataRow matchedRow in matchedRows)
                            {
                                // targetUpdateList was built in the same order over matchedRows,
                                // so each row is paired with its own helper.
                                SetTargetValues(matchedRow, targetUpdateList[lLoopIndex++], false);
                            }
                            m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.TargetRecordWasUpdated);
                        }
                    }
                    else
                    {
                        if (m_TableMapping.MatchNotFoundAction == NotFoundMergeAction.Skip)
                        {
                            m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasSkipped);
                        }
                        else if (m_TableMapping.MatchNotFoundAction == NotFoundMergeAction.Add)
                        {
                            if (!prepareResult.CanAdd)
                            {
                                m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasNotAdded);
                                return;
                            }

                            RowValidationHelper validationHelper = new RowValidationHelper(preparedValues, m_RowLogging, m_TableMapping, null);
                            if (m_Context.Definition.Target.ValidateTableRow(m_TargetTable, validationHelper, DL.DataAccess.DAValidation.Action.Add))
                            {
                                DataRow rowAdded = SetTargetValues(null, validationHelper, true);
                                m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasAdded);
                                List<DataRow> dataList = new List<DataRow>();
                                dataList.Add(rowAdded);
                                // The added row is indexed under its key, so the index reflects
                                // rows created during this run.
                                m_MappedTarget.Add(prepareResult.Key, dataList);
                            }
                            else
                            {
                                m_RowLogging.SetDecision(RowProcessingLoggingContext.FinalImportDecision.RecordWasNotAdded);
                            }
                        }
                    }

                    // Cannot collide, because a key already in the set returned earlier as
                    // deduped.
                    m_ProcessedKeys.Add(prepareResult.Key, 1);
                }
            }
            catch (Exception ex)
            {
                // Any exception only fails this row; it is logged with full details and the loop
                // goes on with the next source row.
                DaltaLio.Support.Instrumentation.Exception(ex, "");
                m_RowLogging.SetFailure(ex.Message);
                m_RowLogging.CollectDiagnostics(EVRIVIK.Logging.LoggingLevel.Debug, ex.ToString());
            }
            finally
            {
                if (rowLogging != null)
                    ((IDisposable)rowLogging).Dispose();
            }

            // Cleared so that no stale row context is used outside ImportRow.
            m_RowLogging = null;
        }

        /// <summary>
        /// On add, builds a new row and appends it only after its values are set; on update, it
        /// changes targetRow in place. UpdateIfBlank skips target fields that already hold a value,
        /// and UpdateIfNotBlank skips fields that are blank. Only Source or Provider values are
        /// written, and a failed per-column conversion is reported while that column stays
        /// unchanged.
        /// </summary>
        private DataRow SetTargetValues(DataRow targetRow, RowValidationHelper validationHelper, bool bAdd)
        {
            DataRow drOaTarget = targetRow;

            DataRowAssistant dtraOaTarget = (DataRowAssistant)drOaTarget;

            if (bAdd)
            {
                drOaTarget = m_TargetTable.NewRow();
            }

            foreach (DataColumn column in m_TargetTable.Columns)
            {
                string columnName = column.ColumnName;

                if (!bAdd)
                {
                    ValueAssistant originalValue = ((ValueCollectionAssistant)dtraOaTarget)[(object)columnName];

                    if ((m_TableMapping.UpdateFieldRule == UpdateFieldRule.UpdateIfBlank) && originalValue.IsNotBlank)
                        continue;

                    if ((m_TableMapping.UpdateFieldRule == UpdateFieldRule.UpdateIfNotBlank) && originalValue.IsBlank)
                        continue;
                }

                if (validationHelper[columnName].Source == DAValidation.ColumnValue.ColumnSource.Provider || validationHelper[columnName].Source == DAValidation.ColumnValue.ColumnSource.Source)
                {
                    try
                    {
                        ValueAssistant currentValue = validationHelper[columnName].Value;
                        if (currentValue.IsNull)
                        {
                            drOaTarget[columnName] = System.DBNull.Value;
                        }
                        else
                        {
                            // Converted to the column's own DataType; a null value was already
                            // turned into DBNull above.
                            drOaTarget[columnName] = currentValue.ToType(column.DataType);
                        }
                    }
                    catch (Exception ex)
                    {
                        DaltaLio.Support.Instrumentation.Exception(ex, "");
                    }
                }
            }

            if (bAdd)
            {
                m_TargetTable.Rows.Add(drOaTarget);
            }

            return drOaTarget;
        }

        /// <summary>
        /// Key used only for logging. Constants come from the rule and source columns are read by
        /// the indexes from CreateMergeKeys, without conversion or normalization.
        /// </summary>
        private MergeKey PrepareLoggingKey(DataRow drSource)
        {
            MergeKey key = new MergeKey(m_TableMapping.KeyFields.Count);

            int nFieldIndex = 0;
            foreach (string targetColumnKey in m_KeyMetaData.m_FieldList.Keys)
            {
                KeyInfo keyInfo = m_KeyMetaData.m_FieldList[targetColumnKey];

                FieldMappingRule fieldRule = m_TableMapping.FieldRulesCollection[targetColumnKey];

                if (fieldRule.MergeSource == MergeSource.Constant)
                {
                    key.Key[nFieldIndex] = fieldRule.SourceConstant;
                }
                else
                {
                    key.Key[nFieldIndex] = ((ValueCollectionAssistant)DataRowAssistant.Get(drSource))[(object)keyInfo.m_SourceIndex].Value;
                }

                nFieldIndex++;
            }

            return key;
        }

        /// <summary>
        /// Returns the merge key and add/update permissions, and fills preparedValues in
        /// FieldRulesCollection.Values order, each entry starting as NullValue. Each rule's value
        /// is resolved, converted to the target type, optionally transformed, checked against the
        /// allowed values, used for the key, truncated to the field size and checked if required.
        /// Any problem is logged to m_RowLogging.
        /// </summary>
        private PrepareTargetResult PrepareTargetValues(DataRowAssistant sourceDRA, out ValueAssistant[] preparedValues)
        {
            PrepareTargetResult oResult = new PrepareTargetResult();

            int nMappedIndex = -1;

            preparedValues = new ValueAssistant[m_TableMapping.FieldRulesCollection.Count];
            for (int nIndex = 0; nIndex < preparedValues.Length; nIndex++)
            {
                preparedValues[nIndex] = new NullValue();
            }

            foreach (DataColumn column in m_TargetTable.Columns)
            {
                // A required target column with no rule blocks adds only; updates keep the
                // target's existing value for it.
                if (DASchema.AccessColumnProperties(column).RequiredStatus == DASchema.ColumnRequiredStatus.Required && !m_TableMapping.IsFieldMappingRuleDefined(column.ColumnName))
                {
                    m_RowLogging.CollectError(column, 3, "Required field is not mapped", "", true, false);
                    oResult.CanAdd = false;
                }
            }

            MergeKey key = new MergeKey(m_TableMapping.KeyFields.Count);
            bool bKeyComplete = true;

            int nLoopIndex = 0;
            foreach (FieldMappingRule fieldRule in m_TableMapping.FieldRulesCollection.Values)
            {
                bool bOperationSuccess = true;
                bool bValidation = false;
                nMappedIndex = -1;

                // nMappedIndex stays -1 for non-key fields; otherwise it is the slot this value
                // fills in the key.
                if (m_TableMapping.KeyFields.ContainsKey(fieldRule.TargetFieldName))
                {
                    nMappedIndex = m_KeyMetaData.IndexOf(fieldRule.TargetFieldName);
                }

                Type typTargetType = m_TargetTable.Columns[fieldRule.TargetFieldName].DataType;
                ValueAssistant sourceValue;

                if (fieldRule.MergeSource == MergeSource.SourceColumn)
                {
                    sourceValue = ((ValueCollectionAssistant)sourceDRA)[(object)fieldRule.SourceFieldName];
                }
                else
                {
                    sourceValue = new ObjectValue((ObjectValue)fieldRule.SourceConstant);
                }

                // Keyword resolution sees the source row and target type and runs before every
                // check below, so all checks apply to the resolved value.
                sourceValue = KeywordsFactory.Resolve(sourceDRA.Row, typTargetType, sourceValue);

                if (sourceValue.IsBlank)
                {
                    preparedValues[nLoopIndex] = sourceValue;
                }
                else if (sourceValue.TextValue.ToUpper().Trim() == "$BLANK$")
                {
                    preparedValues[nLoopIndex] = AssistedValueExtenders.AssistedStringValue("$BLANK$");
                }
                else if (sourceValue.CanConvertToType(typTargetType))
                {
                    // Parsing uses the Windows Forms current culture, so number and date text is
                    // read with that culture's formats.
                    preparedValues[nLoopIndex] = new ObjectValue(sourceValue.ToType(typTargetType, Application.CurrentCulture));
                }
                else
                {
                    string strAppNote1 = "";
                    if (fieldRule.MergeSource == MergeSource.SourceColumn)
                    {
                        strAppNote1 = " from column [" + fieldRule.SourceFieldName + "]";
                    }

                    string strAdditionalDetails = string.Format("Source value is [{0}]{2}. Target field type is [{1}].", sourceValue.DisplayedAsString, typTargetType.FullName.Replace("System.", ""), strAppNote1);
                    m_RowLogging.CollectError(fieldRule.TargetColumn, 2, "Cannot convert source value to target field type.", strAdditionalDetails);

                    bOperationSuccess = false;
                }

                if (!bOperationSuccess)
                {
                    if (nMappedIndex != -1)
                    {
                        bKeyComplete = false;
                    }
                }

                else
                {
                    DASchema.ColumnProperties columnProperties = DASchema.AccessColumnProperties(m_TargetTable.Columns[fieldRule.TargetFieldName]);

                    // Transformation 0 means none; transformations are applied only to string
                    // target columns.
                    if (fieldRule.MergeTransformation != 0 && typTargetType.Equals(typeof(string)))
                    {
                        ITransformation transform = m_Context.Definition.Target.Provider.GetTransformations().GetTransformation(fieldRule.MergeTransformation);
                        if (transform != null)
                        {
                            preparedValues[nLoopIndex] = new ObjectValue(transform.Transform(preparedValues[nLoopIndex].ToString()));
                        }
                    }

                    // Runs after the transformation, so the transformed text is what must match an
                    // allowed value. A match is replaced by the list's own form of the value.
                    if (columnProperties.HasRestrictions && columnProperties.TypeOfRestrictions == DASchema.ColumnRestrictionType.PossibleValues)
                    {
                        string matchingValue = columnProperties.GetMatchingValue((string)preparedValues[nLoopIndex]);

                        if (matchingValue == null)
                        {
                            string strOriginValueLocation = "";
                            if (fieldRule.MergeSource == MergeSource.SourceColumn)
                            {
                                strOriginValueLocation = "coming from column [" + fieldRule.SourceFieldName + "]";
                            }
                            else
                            {
                                strOriginValueLocation = "constant";
                            }

                            string strAdditionalDetails = string.Format("The source value '{0}'.", strOriginValueLocation);
                            m_RowLogging.CollectError(fieldRule.TargetColumn, 2, "The source value does not belong to the list of possible values.", strAdditionalDetails);
                            bValidation = true;

                            // A disallowed value is cleared, and bValidation makes the key
                            // incomplete if this is a key field.
                            preparedValues[nLoopIndex] = new NullValue();
                        }
                        else
                        {
                            preparedValues[nLoopIndex] = new ObjectValue(matchingValue);
                        }
                    }

                    if (nMappedIndex != -1)
                    {
                        if (bValidation)
                        {
                            bKeyComplete = false;
                        }
                        else
                        {
                            KeyInfo keyInfo = m_KeyMetaData.m_FieldList[fieldRule.TargetFieldName];

                            object valueToNormalize = preparedValues[nLoopIndex].TreatedValue;
                            // The explicit-blank marker takes part in the key as an empty string
                            // rather than as the marker text.
                            if (AssistedValueExtenders.AssistedObjectValue(valueToNormalize).TextValue == "$BLANK$")
                            {
                                valueToNormalize = "";
                            }
                            key.Key[nMappedIndex] = keyInfo.m_Normalizator.Normalize(valueToNormalize);
                        }
                    }

                    // Truncation happens after the key part was taken, so the key uses the
                    // untruncated value.
                    if (typTargetType.Equals(typeof(string)))
                    {
                        int nTargetColumnSize = DASchema.AccessColumnProperties(m_TargetTable.Columns[fieldRule.TargetFieldName]).FieldSize;
                        string sourceAsString = preparedValues[nLoopIndex].TextValue;
                        // A size of 0 or less means no limit. For example, size 5 and "Hello
                        // World" store "Hello" and log a severity 1 warning mentioning length 11.
                        if (nTargetColumnSize > 0 && sourceAsString.Length > nTargetColumnSize)
                        {
                            preparedValues[nLoopIndex] = new ObjectValue(sourceAsString.Substring(0, nTargetColumnSize));
                            string strAppNote1 = "";
                            if (fieldRule.MergeSource == MergeSource.SourceColumn)
                            {
                                strAppNote1 = " from column [" + fieldRule.SourceFieldName + "]";
                            }

                            string strAdditionalDetails = string.Format("The original value is '{0}'{3} (length - {1}).  The target field size is {2}", new object[]
                            {
                                sourceAsString, sourceAsString.Length, nTargetColumnSize, strAppNote1
                            });

                            m_RowLogging.CollectError(fieldRule.TargetColumn, 1, "Source value has been truncated.", strAdditionalDetails);
                        }
                    }
                }

                // Runs even after a failed conversion; since the value is then NullValue, a
                // required field that fails conversion blocks both add and update.
                if (DASchema.AccessColumnProperties(m_TargetTable.Columns[fieldRule.TargetFieldName]).RequiredStatus == DASchema.ColumnRequiredStatus.Required)
                {
                    if (preparedValues[nLoopIndex].IsBlank || preparedValues[nLoopIndex].IsNull || preparedValues[nLoopIndex].TextValue == "$BLANK$")
                    {
                        string strOriginValueLocation = "";
                        if (fieldRule.MergeSource == MergeSource.SourceColumn)
                        {
                            strOriginValueLocation = "coming from column [" + fieldRule.SourceFieldName + "]";
                        }
                        else
                        {
                            strOriginValueLocation = "constant";
                        }

                        string strAdditionalDetails = string.Format("The source value is {0}.", strOriginValueLocation);
                        m_RowLogging.CollectError(fieldRule.TargetColumn, 2, "Source value for required target field is empty (blank).", strAdditionalDetails);
                        oResult.CanAdd = false;
                        oResult.CanUpdate = false;
                    }
                }

                nLoopIndex++;
            }

            // Key stays null if any key part failed, which ImportRow treats as a fatal row error.
            if (bKeyComplete)
            {
                oResult.Key = key;
            }

            return oResult;
        }
    }
    #endregion
}
