/*
 * Collects the outcome of merging one row: issues against target columns, diagnostic lines, an
 * optional failure text and a final decision. SetDecision reads three flags from the decision's
 * Tag to prune the issues and set the row's logging level. Dispose then calls Finish once, which
 * bumps the counters on the owning TableProcessingLoggingContext and, when the configured Level
 * allows, writes a message with an XML row report to its channel. m_ImportProcess must be assigned
 * before CollectDiagnostics is called, and Dispose does nothing without it. Issues should be
 * collected before SetDecision, since only that call prunes them.
 */
using System;
using System.Collections.Generic;
using EVRIVIK.Logging;
using EVRIVIK.Common;
using EVRIVIK.Reflection;
using System.Data;
using System.Xml;
using DaltaLio.DL.DataAccess;
using DaltaLio.Engine.Merge;

namespace DaltaLio.Engine.Logging
{
    public class RowProcessingLoggingContext : IDisposable
    {
        #region Private members

        /// <summary>
        /// Starts at Information and is changed only by SetDecision; Finish uses it for both
        /// counting and log filtering.
        /// </summary>
        private EVRIVIK.Logging.LoggingLevel m_ImportStatus = EVRIVIK.Logging.LoggingLevel.Information;
        private FinalImportDecision m_Decision = FinalImportDecision.Undefined;

        /// <summary>
        /// Issues collected for the row; SetDecision removes those that do not apply to the chosen
        /// outcome.
        /// </summary>
        private List<ErrorItem> m_Items = new List<ErrorItem>();
        private List<DiagnosticsLine> m_Diagnostics = new List<DiagnosticsLine>();
        /// <summary>
        /// Empty means no failure; RowProcessingXML writes a Failure element only when this has
        /// text.
        /// </summary>
        private string m_Failure = "";


        #endregion

        #region Constructor, Destructor

        public RowProcessingLoggingContext()
        {}

        public void Dispose()
        {
            // Clearing m_ImportProcess after Finish makes a second Dispose a no-op, so counters
            // are bumped once per row.
            if(m_ImportProcess != null)
            {
                Finish();
                m_ImportProcess = null;
            }
        }

        #endregion
        
        #region Collecting data

        /// <summary>
        /// One issue against a target column; UseWithAdd and UseWithUpdate decide whether it
        /// survives an add-type or update-type decision, and Severity takes the ISSUE_ constants.
        /// </summary>
        internal class ErrorItem
        {
            public DataColumn   TargetColumn;
            public string       Reason;
            public string       AdditionalDetails;
            public bool         UseWithAdd = true;
            public bool         UseWithUpdate = true;
            public Int32        Severity = ISSUE_WARNING;
        };

        internal class DiagnosticsLine
        {
            public LoggingLevel LoggingLevel;
            public string Line;
        }

        /// <summary>
        /// Severity values 1 to 3; when row logging is set to Errors, items with ISSUE_WARNING are
        /// left out of the XML report.
        /// </summary>
        public const Int32 ISSUE_WARNING = 1;
        public const Int32 ISSUE_ERROR = 2;
        public const Int32 ISSUE_CRITICAL_ERROR = 3;


        #endregion
 
        /// <summary>
        /// Decision flags determine how messages and ultimate decisions will be treated when there are errors
        /// </summary>
        public enum FinalImportDecision
        {
            /// <summary>
            /// Tag holds positive|add|update flags read by DecisionFlags; {0} gets the one-based
            /// row number, and {1} gets " with warnings" or an empty string, filled in by Finish
            /// only for added, deduped and updated rows.
            /// </summary>
            [EnumElement.DisplayName("Record {0} was added{1}.")][EnumElement.Tag("true|true|false")]   RecordWasAdded, 
            [EnumElement.DisplayName("Record {0} could not be merged due to errors.")][EnumElement.Tag("false|true|false")]   RecordWasNotAdded, 
            [EnumElement.DisplayName("Record {0} was merged{1}.")][EnumElement.Tag("true|false|true")] TargetRecordWasUpdated, 
            [EnumElement.DisplayName("Record {0} could not be merged due to errors.")][EnumElement.Tag("false|false|true")]  TargetRecordWasNotUpdated, 
            [EnumElement.DisplayName("Record {0} was deleted.")][EnumElement.Tag("true|false|false")]  TargetRecordWasDeleted, 
            [EnumElement.DisplayName("Record {0} was skipped.")][EnumElement.Tag("true|false|false")] RecordWasSkipped, 
            [EnumElement.DisplayName("Record {0} was deduped from source table{1}. All data was merged into previously inserted row.")][EnumElement.Tag("true|true|true")] RecordWasDeduped, 
            [EnumElement.DisplayName("Record {0} could not be processed due to errors.")][EnumElement.Tag("false|true|true")]  RecordWasNotProcessed, 
            /// <summary>
            /// Undefined carries no DisplayName or Tag attributes, unlike the eight named outcomes.
            /// </summary>
            Undefined = -1
        };

        /// <summary>
        /// RecordWasNotProcessed has Tag false|true|true, so the row is marked Error and issues
        /// flagged for either adds or updates are kept.
        /// </summary>
        public void SetFailure(string strFailure)
        {
            SetDecision(FinalImportDecision.RecordWasNotProcessed);
            m_Failure = strFailure;
        }

        public void CollectError(DataColumn colTgt, Int32 nSeverity, string strReason, string strAdditionalDetails)
        {
            // Defaults the issue to apply to both add and update outcomes.
            CollectError(colTgt, nSeverity, strReason, strAdditionalDetails, true, true);
        }

        public void CollectError(DataColumn colTgt, Int32 nSeverity, string strReason, string strAdditionalDetails, bool bUseWithAdd, bool bUseWithUpdate)
        {
            ErrorItem item = new ErrorItem();
            item.TargetColumn = colTgt;
            item.Reason = strReason;
            item.AdditionalDetails = strAdditionalDetails;
            item.UseWithAdd = bUseWithAdd;
            item.UseWithUpdate = bUseWithUpdate;
            item.Severity = nSeverity;

            m_Items.Add(item);
        }

        public void CollectDiagnostics(string strLine)
        {
            // Debug level by default, so the line is kept only when the channel passes Debug
            // logging.
            CollectDiagnostics(LoggingLevel.Debug, strLine);
        }

        public void CollectDiagnostics(LoggingLevel level, string strLine)
        {
            // Lines the channel would not pass are dropped at collection time rather than filtered
            // when the report is built.
            if (m_ImportProcess.m_Channel.PassLogging(level))
            {
                DiagnosticsLine diagnostics = new DiagnosticsLine();
                diagnostics.LoggingLevel = level;
                diagnostics.Line = strLine;
                m_Diagnostics.Add(diagnostics);
            }
        }

        private void LeaveRelevantItems(bool bAddRelated, bool bUpdateRelated)
        {
            // Removals go through a separate list because removing from m_Items inside its own
            // foreach would throw InvalidOperationException.
            List<ErrorItem> itemsToRemove = new List<ErrorItem>();
            foreach (ErrorItem item in m_Items)
            {
                // An item stays if its flag matches either requested side; with both false, as for
                // skipped and deleted, every item is removed. Example: RecordWasAdded (add true,
                // update false) keeps only items with UseWithAdd true.
                if (!(
                    bAddRelated && item.UseWithAdd ||
                    bUpdateRelated && item.UseWithUpdate
                )) itemsToRemove.Add(item);
            }
            foreach (ErrorItem item in itemsToRemove) m_Items.Remove(item);
        }

        public void DecisionFlags(FinalImportDecision decision, out bool bPositive, out bool bAdd, out bool bUpdate)
        {
            // Splits the Tag on '|' and converts each token with StringValue.Get; the first three
            // values become positive, add and update, so every Tag needs at least three tokens.
            // Example: "true|false|true" gives positive true, add false, update true.
            string[] tokens = EnumElement.ToEnumElement(decision).Tag.ToString().Split("|".ToCharArray());
            bool[] values = new bool[tokens.Length];
            for (Int32 index = 0; index < tokens.Length; index ++)
            {
                values[index] = (bool) StringValue.Get(tokens[index]);
            }
            bPositive = values[0];
            bAdd = values[1];
            bUpdate = values[2];
        }

        public void SetDecision(FinalImportDecision decision)
        {
            m_Decision = decision;
            bool bPositive, bAdd, bUpdate;
            DecisionFlags(decision, out bPositive, out bAdd, out bUpdate);

            // Pruning happens before the status is chosen so that only issues relevant to this
            // outcome can turn the row into a warning.
            LeaveRelevantItems(bAdd, bUpdate);
          
            if (!bPositive)
            {
                // At least this is not success
                m_ImportStatus = LoggingLevel.Error;
                // And we can not leave the message for now...
                return;
            }

            // Skipped and deleted rows keep whatever status was already set, Information unless an
            // earlier call set Error; other positive outcomes become Warning if any issue survived
            // pruning, else Information.
            if (
                m_Decision != FinalImportDecision.RecordWasSkipped &&
                m_Decision != FinalImportDecision.TargetRecordWasDeleted
            )
            {
                m_ImportStatus = (m_Items.Count > 0)?(LoggingLevel.Warning):(LoggingLevel.Information);
            }
        }

        public void SetRowKey(MergeKey key)
        {
            m_RowKey = key;
        }

        /// <summary>
        /// Row logging detail read from the table context in Finish; Full is 999 and the default,
        /// the others count up from zero.
        /// </summary>
        [EnumElement.UseDisplayName]
        [EnumElement.DefaultValue(Level.Full)]
        public enum Level
        {
            [EnumElement.DisplayName("No Logging")] 
            None,
            [EnumElement.DisplayName("Errors Only")] 
            Errors,
            [EnumElement.DisplayName("Errors and Warnings")] 
            ErrorsWarnings,
            [EnumElement.DisplayName("Errors, Warnings and Skipped Records")] 
            ErrorsWarningsAndSkipped,
            [EnumElement.DisplayName("Records skipped due to merge rules")] 
            SkippedOnly,
            [EnumElement.DisplayName("Records deleted due to merge rules")] 
            DeletedOnly,
            [EnumElement.DisplayName("Only appended records")] 
            AppendedOnly,
            [EnumElement.DisplayName("Only updated records")] 
            UpdatedOnly,
            [EnumElement.DisplayName("Records processed successfully (appended, updated or deleted)")] 
            SuccessOnly,
            [EnumElement.DisplayName("Full Logging")] 
            Full=999
        }
        
        /// <summary>
        /// Owning table context whose counters, channel, tables and key metadata Finish and
        /// RowProcessingXML use; must be set before those run.
        /// </summary>
        internal TableProcessingLoggingContext m_ImportProcess;
        internal DataRow      m_SourceRow;
        internal MergeKey     m_RowKey;
        /// <summary>
        /// Zero-based source row index; messages and the report show it plus one.
        /// </summary>
        internal Int32        m_RowIndex;

        private void Finish()
        {
            // Every finished row counts as processed; rows at Information or Warning are then
            // counted by decision, and any other status counts as skipped due to errors.
            m_ImportProcess.m_nTotalProcessed ++;
            if (m_ImportStatus == LoggingLevel.Information || m_ImportStatus == LoggingLevel.Warning)
            {
                // Decisions not listed, such as Undefined, add to no decision counter but still
                // count as processed with or without warnings.
                switch (m_Decision)
                {
                    case FinalImportDecision.RecordWasSkipped:
                        m_ImportProcess.m_nSkipped ++;
                        break;
                    case FinalImportDecision.RecordWasAdded:
                        m_ImportProcess.m_nAdded ++;
                        break;
                    case FinalImportDecision.RecordWasDeduped:
                        m_ImportProcess.m_nDeduped ++;
                        break;
                    case FinalImportDecision.TargetRecordWasUpdated:
                        m_ImportProcess.m_nUpdated ++;
                        break;
                    case FinalImportDecision.TargetRecordWasDeleted:
                        m_ImportProcess.m_nDeleted ++;
                        break;
                }
                if (m_ImportStatus == LoggingLevel.Warning)
                {
                    m_ImportProcess.m_nProcessedWithWarnings ++;
                }
                else
                {
                    m_ImportProcess.m_nProcessedWithNoErrors ++;
                }
            }
            else
            {
                m_ImportProcess.m_nSkippedDueErrors ++;
            }

            #region Logging via member logger

            bool bShouldLog = true;
            // Filters on status and decision; for example ErrorsWarningsAndSkipped also logs a
            // skipped row at Information status, and SuccessOnly leaves out deduped and skipped
            // rows.
            switch (m_ImportProcess.m_RowLoggingDetails)
            {
                case Level.None:
                    bShouldLog = false;
                    break;
                case Level.Errors:
                    bShouldLog = (m_ImportStatus == LoggingLevel.Error);
                    break;
                case Level.ErrorsWarnings:
                    bShouldLog = (m_ImportStatus != LoggingLevel.Information);
                    break;
                case Level.ErrorsWarningsAndSkipped:
                    bShouldLog = (m_ImportStatus != LoggingLevel.Information || m_Decision == FinalImportDecision.RecordWasSkipped);
                    break;
                case Level.SkippedOnly:
                    bShouldLog = (m_Decision == FinalImportDecision.RecordWasSkipped);
                    break;
                case Level.SuccessOnly:
                    bShouldLog = m_Decision.In(FinalImportDecision.RecordWasAdded, FinalImportDecision.TargetRecordWasUpdated, FinalImportDecision.TargetRecordWasDeleted);
                    break;
                case Level.UpdatedOnly:
                    bShouldLog = (m_Decision == FinalImportDecision.TargetRecordWasUpdated);
                    break;
                case Level.AppendedOnly:
                    bShouldLog = (m_Decision == FinalImportDecision.RecordWasAdded);
                    break;
                case Level.DeletedOnly:
                    bShouldLog = (m_Decision == FinalImportDecision.TargetRecordWasDeleted);
                    break;
                case Level.Full:
                    bShouldLog = true;
                    break;
            }

            if (bShouldLog)
            {
                string strMessage = EnumElement.ToEnumElement(m_Decision).DisplayName;

                string strObjects = "";

                LoggingChannel.Buffer buffer;

                // Only these three display names have a {1} slot; the others are formatted with
                // the row number alone. Example: m_RowIndex 4 added with warnings gives "Record 5
                // was added with warnings."
                if (
                    m_Decision == FinalImportDecision.RecordWasAdded || 
                    m_Decision == FinalImportDecision.RecordWasDeduped || 
                    m_Decision == FinalImportDecision.TargetRecordWasUpdated
                )
                {
                    string strSource = (m_ImportStatus == LoggingLevel.Warning) ? " with warnings" : "";
                    strObjects = string.Format(strMessage, m_RowIndex + 1, strSource);
                }
                else
                {
                    strObjects = string.Format(strMessage, m_RowIndex + 1);
                }

                buffer = m_ImportProcess.m_Channel.AllocateBuffer(
                    m_ImportStatus, 
                    "Merge Execution",
                    strObjects,
                    "", 
                    ""
                    );
                // When AllocateBuffer returns null nothing is written; otherwise the XML report is
                // appended before Commit.
                if (buffer != null)
                {
                    buffer.AppendXML(RowProcessingXML());
                    buffer.Commit();
                }
            }

            #endregion
        }

        /// <summary>
        /// Builds a RowProcessing root with a Row element holding table names, the one-based source
        /// index and one Key child per key field, then sibling Issues, Diagnostics and Failure
        /// elements when each has content; user text passes through FilterInvalidXMLChars.
        /// </summary>
        private XmlDocument RowProcessingXML()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<RowProcessing/>");
            XmlElement rowXML = doc.CreateElement("Row");
            rowXML.SetAttribute("table", m_ImportProcess.m_TargetTable.TableName); 
            rowXML.SetAttribute("sourceIndex", (m_RowIndex + 1).ToString());
            // m_SourceRow must be set, since its table name is read unconditionally.
            rowXML.SetAttribute("sourceTable", m_SourceRow.Table.TableName);
            doc.DocumentElement.AppendChild(rowXML);    

            if (m_RowKey != null)
            {
                Int32 index = 0;
                // Values in m_RowKey.Key are matched by position to the order in which m_FieldList
                // enumerates its keys, so both must follow the same order.
                foreach (string strKeyField in m_ImportProcess.m_KeyMetaData.m_FieldList.Keys)
                {
                    XmlElement keyXML = doc.CreateElement("Key");
                    KeyInfo info = m_ImportProcess.m_KeyMetaData.m_FieldList[strKeyField];
                    // A source index of -1 means the key value has no source column, and the
                    // report writes "constant" for its source names.
                    DataColumn colSrc = (info.m_SourceIndex == -1) ? (null) : (m_ImportProcess.m_SourceTable.Columns[info.m_SourceIndex]);
                    DataColumn colTgt = m_ImportProcess.m_TargetTable.Columns[info.m_TargetIndex];
                    keyXML.SetAttribute("column", colTgt.ColumnName);
                    keyXML.SetAttribute("displayName", DASchema.AccessColumnProperties(colTgt).DisplayName);
                    keyXML.SetAttribute("sourceColumn", (colSrc == null)?("constant"):(colSrc.ColumnName));
                    keyXML.SetAttribute("sourceDisplayName", (colSrc == null)?("constant"):(DASchema.AccessColumnProperties(colSrc).DisplayName));
                    keyXML.SetAttribute("value", Utils.FilterInvalidXMLChars(((ValueAssistant)ObjectValue.Get(m_RowKey.Key[index])).DisplayedAsString));
                    rowXML.AppendChild(keyXML);    
                    index++;
                }
            }

            if (m_Items.Count > 0)
            {
                XmlElement issuesXML = doc.CreateElement("Issues");
                foreach (ErrorItem item in m_Items)
                {
                    // When row logging is Errors, warning-severity items are omitted; other
                    // severities, and all items at other levels, are written.
                    if (item.Severity != RowProcessingLoggingContext.ISSUE_WARNING || m_ImportProcess.m_RowLoggingDetails != Level.Errors)
                    {

                        XmlElement entryXML = doc.CreateElement("Issue");
                        entryXML.SetAttribute("table", item.TargetColumn.Table.TableName);
                        entryXML.SetAttribute("column", item.TargetColumn.ColumnName);
                        entryXML.SetAttribute("displayName", DASchema.AccessColumnProperties(item.TargetColumn).DisplayName);
                        entryXML.SetAttribute("reason", Utils.FilterInvalidXMLChars(item.Reason));
                        entryXML.SetAttribute("severity", item.Severity.ToString());
                        entryXML.InnerText = Utils.FilterInvalidXMLChars(item.AdditionalDetails);
                        issuesXML.AppendChild(entryXML);    
                    }
                }
                doc.DocumentElement.AppendChild(issuesXML);
            }
            if (m_Diagnostics.Count > 0)
            {
                XmlElement diagnosticsXML = doc.CreateElement("Diagnostics");
                foreach (DiagnosticsLine item in m_Diagnostics)
                {
                    XmlElement lineXML = doc.CreateElement("Line");
                    lineXML.SetAttribute("level", item.LoggingLevel.ToString());
                    lineXML.InnerText = Utils.FilterInvalidXMLChars(item.Line);
                    diagnosticsXML.AppendChild(lineXML);    
                }
                doc.DocumentElement.AppendChild(diagnosticsXML);
            }
            if (m_Failure.Length > 0)
            {
                XmlElement failureXML = doc.CreateElement("Failure");
                failureXML.InnerText = Utils.FilterInvalidXMLChars(m_Failure);
                doc.DocumentElement.AppendChild(failureXML);
            }

            return doc;
        }
    }
}
