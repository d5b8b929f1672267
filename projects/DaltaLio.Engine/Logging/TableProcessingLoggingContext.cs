/*
 * Gathers one table's merge statistics and writes a start entry and an end entry to a logging
 * channel, each carrying an XML payload. BeginTableImport only stores the channel, tables, run
 * type and planned row numbers. InitStats or TableProcessingFailed then triggers Begin, which
 * snapshots row counts and writes the start entry once. During the merge, BeginRowImport hands out
 * row contexts indexed by the processed count, and the internal counters are updated from within
 * the assembly. Dispose then runs Finish, which picks a completion status from those counters and
 * writes the summary.
 */
using System;
using System.Data;
using System.Xml;

using EVRIVIK.Logging;

using DaltaLio.Engine.Merge;

namespace DaltaLio.Engine.Logging
{
	/// <summary>
	/// Logging context for the processing of a single table during a merge.
	/// </summary>
	public
		class TableProcessingLoggingContext : IDisposable
	{
		//////////////////////////////////////////////////////////////////////
		//////////////////////////////////////////////////////////////////////
		// CONVENIENCE METHODS TO BEGIN/FINISH TABLE PROCESSING LOGIN IN PROCESS

		public static TableProcessingLoggingContext BeginTableImport(
			LoggingChannel channel,
			DataTable dtTarget, DataTable dtSource,
			int nSourceRowsPlannedForProcessing,
			int nSourceRowsRequestedToSkip,
			RunType runType)
		{
			// Nothing is written to the channel here; the start entry waits for InitStats or
			// TableProcessingFailed.
			TableProcessingLoggingContext ip = new TableProcessingLoggingContext();
			ip.m_Channel = channel;
			ip.m_TargetTable = dtTarget;
			ip.m_SourceTable = dtSource;
			ip.m_nSourceRowsPlannedToProcess = nSourceRowsPlannedForProcessing;
			ip.m_nSourceRowsRequestedToSkip = nSourceRowsRequestedToSkip;
			ip.m_RunType = runType;
			return ip;
		}


		//////////////////////////////////////////////////////////////////////
		//////////////////////////////////////////////////////////////////////
		// HELPERS

		internal LoggingChannel m_Channel;
		/// <summary>
		/// Stops Begin from writing a second start entry; it is set even when the channel hands out
		/// no buffer.
		/// </summary>
		internal bool m_bBeginHeaderWritten;
		/// <summary>
		/// Starts empty rather than null because Finish and TableProcessingFinishXML read its
		/// Length; any non-empty text marks the table as failed.
		/// </summary>
		internal string       m_Failure     = "";
		internal RowProcessingLoggingContext.Level m_RowLoggingDetails = RowProcessingLoggingContext.Level.ErrorsWarnings;

		// IMPORTANT COUNTERS
		internal DataTable    m_TargetTable;
		internal DataTable    m_SourceTable;
		internal MergeKeyMetaData m_KeyMetaData;
		internal RunType      m_RunType;

		/// <summary>
		/// Snapshot taken in Begin, so Begin must run before rows are merged into the target.
		/// </summary>
		internal int          m_nTargetRowsBeforeMerge; // USED ONLY ONCE
		/// <summary>
		/// Taken in Finish, so it reflects the target table after the merge.
		/// </summary>
		internal int          m_nTargetRowsAfterMerge; // USED AT THE END
		internal int          m_nSourceRows;

		// STATISTICS COUNTERS BEGIN
		internal int          m_nSourceRowsPlannedToProcess;
		internal int          m_nSourceRowsRequestedToSkip;
		/// <summary>
		/// Also the index of the next source row in BeginRowImport, so it has to advance once for
		/// every row handed out, whatever that row's outcome.
		/// </summary>
		internal int          m_nTotalProcessed;
		internal int          m_nProcessedWithNoErrors;
		internal int          m_nProcessedWithWarnings;
		internal int          m_nSkippedDueErrors;
		// SUCCESSFULLY PROCESSED ONLY
		internal int          m_nAdded;
		internal int          m_nUpdated;
		internal int          m_nSkipped;
		internal int          m_nDeduped;
		internal int          m_nDeleted;
		// STATISTICS COUNTERS END

		internal bool         m_bCancelled;

		//////////////////////////////////////////////////////////////////////
		//////////////////////////////////////////////////////////////////////
		// TABLE IMPORT OPERATIONS

		public RowProcessingLoggingContext BeginRowImport()
		{
			RowProcessingLoggingContext rip = new RowProcessingLoggingContext();
			rip.m_ImportProcess = this;
			rip.m_RowIndex = m_nTotalProcessed; // Starts with 0
			// DataRowCollection's indexer throws once the counter reaches the source row count, so
			// row contexts can only be requested while unprocessed rows remain.
			rip.m_SourceRow = m_SourceTable.Rows[rip.m_RowIndex];
			return rip;
		}

		public void SetDetails(RowProcessingLoggingContext.Level level)
		{
			// Defaults to ErrorsWarnings until changed here.
			m_RowLoggingDetails = level;
		}

		public void Dispose()
		{
			// Finish runs only on the first Dispose, because later calls see a null channel; the
			// channel is only released, not stopped or disposed, so its owner still controls it.
			if (m_Channel != null)
			{
				Finish();
				m_Channel = null;
			}
		}

        public void InitStats()
        {
            Begin();            
        }

        public void TableProcessingCancelled()
		{
			m_bCancelled = true;
		}
		
		public void TableProcessingFailed(string strReason)
		{
			m_Failure = strReason;
			// A table that fails before InitStats still gets its start entry this way; the reason
			// must not be null, since Finish reads its Length.
			Begin();
		}
		
		private void Begin()
		{
			// Only the first call captures the before-merge counts and writes the start entry.
			if (m_bBeginHeaderWritten) return;
			
			m_nTargetRowsBeforeMerge = m_TargetTable.Rows.Count;
			m_nSourceRows = m_SourceTable.Rows.Count;
			
			string strInfoMessage =
				String.Format("Importing table {0} from {1}.", 
				this.m_TargetTable.TableName,
				this.m_SourceTable.TableName);
			
			// Start operation log buffer
			LoggingChannel.Buffer bufferOperationStart =
				m_Channel.AllocateBuffer(LoggingLevel.Information,
				"Merge Execution",
				strInfoMessage, "", "");
			// Check if did start and if so then add entry
			if (bufferOperationStart != null)
			{
				// Reached only when AllocateBuffer handed out a buffer; when it returns null, no
				// start entry is written.
				bufferOperationStart.AppendXML(TableProcessingBeginXML());
				bufferOperationStart.Commit();
			}
			m_bBeginHeaderWritten = true;
		}
		private void Finish()
		{
			m_nTargetRowsAfterMerge = m_TargetTable.Rows.Count;
			
			LoggingLevel logLevel = LoggingLevel.Information;
			string       strCompletionStatus = String.Format("Import for table {0} has", this.m_TargetTable.TableName);
			// Status is picked in priority order: cancelled, then errors (rows skipped due to
			// errors or any failure text), then warnings, else success. A cancelled table with 3
			// error rows still reads "Import for table Orders has been cancelled." at Warning
			// level.
			if (m_bCancelled)
			{
				strCompletionStatus += " been cancelled";
				logLevel = LoggingLevel.Warning;
			}
			else if(m_nSkippedDueErrors > 0 || m_Failure.Length > 0)
			{
				strCompletionStatus += " completed with errors";
				logLevel = LoggingLevel.Error;
			}
			else if (m_nProcessedWithWarnings > 0)
			{
				strCompletionStatus += " completed with warnings";
				logLevel = LoggingLevel.Warning;
			}
			else
			{
				strCompletionStatus += " completed succesfully";
			}
			strCompletionStatus += ".";
			// Start operation log buffer
			LoggingChannel.Buffer bufferOperationFinish =
				m_Channel.AllocateBuffer(logLevel,
				"Merge Execution",
				strCompletionStatus, "", "");
			// Check if did start and if so then add entry
			if (bufferOperationFinish != null)
			{
				bufferOperationFinish.AppendXML(TableProcessingFinishXML());
				bufferOperationFinish.Commit();
			}
		}
		public void SetKeyMetadata(MergeKeyMetaData md)
		{
			this.m_KeyMetaData = md;
		}
		private XmlDocument TableProcessingBeginXML()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<BeginTableProcessing />");
			doc.DocumentElement.SetAttribute("runType", m_RunType.ToString());

			XmlElement root = doc.CreateElement("Table");
			root.SetAttribute("table", m_TargetTable.TableName);
			root.SetAttribute("sourceTable", m_SourceTable.TableName);
			doc.DocumentElement.AppendChild(root);

			// NUMBERS
			XmlElement Numbers = doc.CreateElement("Numbers");
			Numbers.SetAttribute("srcRows", m_nSourceRows.ToString());
			Numbers.SetAttribute("tgtRows", m_nTargetRowsBeforeMerge.ToString());
			// Planned and skip counts are written only when positive, so zero or negative values
			// leave the attributes out.
			if (m_nSourceRowsPlannedToProcess>0)
			{
				Numbers.SetAttribute("rowsToProcess", m_nSourceRowsPlannedToProcess.ToString());
			}
			if (m_nSourceRowsRequestedToSkip>0)
			{
				// Turns the skip count into a 1-based start row: skipping 10 rows gives
				// rowToStart="11".
				Numbers.SetAttribute("rowToStart", (m_nSourceRowsRequestedToSkip+1).ToString());
			}
			doc.DocumentElement.AppendChild(Numbers);

			return doc;
		}
		private XmlDocument TableProcessingFinishXML()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<EndTableProcessing />");

			XmlElement root = doc.CreateElement("Table");
			root.SetAttribute("table", m_TargetTable.TableName);
			root.SetAttribute("sourceTable", m_SourceTable.TableName);
			doc.DocumentElement.AppendChild(root);

			// NUMBERS
			XmlElement Numbers = doc.CreateElement("Numbers");
			Numbers.SetAttribute("rowsProcessed", m_nTotalProcessed.ToString());
			Numbers.SetAttribute("tgtRows", m_nTargetRowsAfterMerge.ToString());
			doc.DocumentElement.AppendChild(Numbers);

            // ByStatus and ByAction are nested inside Numbers rather than placed beside it.
            XmlElement ByStatus = doc.CreateElement("ByStatus");
            ByStatus.SetAttribute("noErrors", this.m_nProcessedWithNoErrors.ToString());
            ByStatus.SetAttribute("withWarnings", this.m_nProcessedWithWarnings.ToString());
            ByStatus.SetAttribute("withErrors", this.m_nSkippedDueErrors.ToString());
            Numbers.AppendChild(ByStatus);

            XmlElement ByAction = doc.CreateElement("ByAction");
            ByAction.SetAttribute("added", this.m_nAdded.ToString());
            ByAction.SetAttribute("updated", this.m_nUpdated.ToString());
            ByAction.SetAttribute("deleted", this.m_nDeleted.ToString());
            ByAction.SetAttribute("skipped", this.m_nSkipped.ToString());
            ByAction.SetAttribute("dedupedFromSource", this.m_nDeduped.ToString());            
            Numbers.AppendChild(ByAction);

			if (m_Failure.Length > 0)
			{
				XmlElement Failure = doc.CreateElement("Failure");
				// The reason text may contain characters XML cannot carry, so it is filtered
				// first.
				Failure.InnerText = Utils.FilterInvalidXMLChars(m_Failure);
				doc.DocumentElement.AppendChild(Failure);
			}

			return doc;
		}
    }
}
