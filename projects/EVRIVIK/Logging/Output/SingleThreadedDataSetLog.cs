/*
 * Writes entries into a DataSetWriter, exposes its buffer table as Data, and relays the writer's
 * flush callback to subscribers as a typed table.
 */
using System;
using System.Data;

namespace EVRIVIK.Logging.Output
{
    public class SingleThreadedDataSetLog : Log
    {
        private readonly DataSetWriter m_wr;
        private readonly LogData.LogEntryDataTable m_dtLog;

        public SingleThreadedDataSetLog(bool autoFlush)
            : base(new DataSetWriter(autoFlush), true)
        {
            m_wr = (DataSetWriter)m_OutputWriter;
            // The as cast yields null if the writer's buffer is not a log-entry table, and Data
            // then returns null.
            m_dtLog = m_wr.Buffer as LogData.LogEntryDataTable;
            m_Type = LogType.SingleThreadDataSetLog;
        }

        public delegate void FlushHandler(LogData.LogEntryDataTable dt, ref bool bCanClean);
        public event FlushHandler OnFlush;

        /// <summary>
        /// The inner handler is attached to the writer only once, however many handlers subscribe.
        /// </summary>
        public void Subscribe(FlushHandler handler)
        {
            OnFlush += handler;
            m_wr.OnFlush -= new DataSetWriter.FlushHandler(_FlushHandler);
            m_wr.OnFlush += new DataSetWriter.FlushHandler(_FlushHandler);
        }

        public LogData.LogEntryDataTable Data
        {
            get { return m_dtLog; }
        }

        /// <summary>
        /// bCanClean is passed by reference, so a change made by a subscriber reaches the writer.
        /// </summary>
        private void _FlushHandler(DataTable dt, ref bool bCanClean)
        {
            if (OnFlush != null)
                OnFlush((LogData.LogEntryDataTable)dt, ref bCanClean);
        }
    }
}
