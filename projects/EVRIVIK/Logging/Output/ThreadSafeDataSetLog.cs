/*
 * Thread-safe version of the data-set log. It exposes the writer's buffer table as Data and
 * returns the writer's buffer-usage object from UseData. Flushes reach outside subscribers through
 * Subscribe, and reach a derived class through AttachFlushHandler and _HandleFlush.
 */
using System;
using System.Data;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.Logging.Output
{
    public class ThreadSafeDataSetLog : ThreadSafeLog
    {
        protected readonly DataSetWriter m_wr;
        protected readonly LogData.LogEntryDataTable m_dtLog;

        public ThreadSafeDataSetLog(bool autoFlush)
            : base(new DataSetWriter(autoFlush), true)
        {
            // The writer comes from m_UnderlyingWriter, the field where this base class keeps it.
            m_wr = (DataSetWriter)m_UnderlyingWriter;
            m_dtLog = m_wr.Buffer as LogData.LogEntryDataTable;
            m_Type = LogType.ThreadSafeDataSetLog;
        }

        public delegate void FlushHandler(LogData.LogEntryDataTable dt, ref bool bCanClean);
        public event FlushHandler OnFlush;

        /// <summary>
        /// Each call adds the handler; only one inner handler is kept on the writer, so each
        /// flush invokes every handler once.
        /// </summary>
        public void Subscribe(FlushHandler handler)
        {
            OnFlush += handler;
            m_wr.OnFlush -= new DataSetWriter.FlushHandler(_FlushHandler);
            m_wr.OnFlush += new DataSetWriter.FlushHandler(_FlushHandler);
        }

        /// <summary>
        /// Nothing is removed before the add, so each call attaches one more handler, and
        /// _HandleFlush then runs once per call on every flush.
        /// </summary>
        protected void AttachFlushHandler()
        {
            m_wr.OnFlush += new DataSetWriter.FlushHandler(_FlushHandlerForDerivedClass);
        }

        /// <summary>
        /// Returns whatever the writer's UseBuffer gives; Data, by contrast, returns the table
        /// without this call.
        /// </summary>
        public ReaderLockUsage UseData()
        {
            return m_wr.UseBuffer();
        }

        public LogData.LogEntryDataTable Data
        {
            get { return m_dtLog; }
        }

        private void _FlushHandler(DataTable dt, ref bool bCanClean)
        {
            if (OnFlush != null)
                OnFlush((LogData.LogEntryDataTable)dt, ref bCanClean);
        }

        /// <summary>
        /// Casts to the typed table and keeps bCanClean by reference, so the override's choice
        /// reaches the writer.
        /// </summary>
        private void _FlushHandlerForDerivedClass(DataTable dt, ref bool bCanClean)
        {
            _HandleFlush((LogData.LogEntryDataTable)dt, ref bCanClean);
        }

        protected virtual void _HandleFlush(LogData.LogEntryDataTable dt, ref bool bCanClean)
        {
        }
    }
}
