/*
 * Sends output to an event log through the thread-safe base. An empty SourceName throws, after the
 * base constructor has built the writer.
 */
using System;

namespace EVRIVIK.Logging.Output
{
    public class ThreadSafeEventLog : ThreadSafeLog
    {
        public ThreadSafeEventLog(String LogName, String SourceName, String MachineName)
            : base(new EventLogWriter(LogName, SourceName, MachineName), true)
        {
            if (String.IsNullOrEmpty(SourceName))
                throw new ArgumentNullException("SourceName", "Missing");

            m_Type = LogType.ThreadSafeEventLog;
        }
    }
}
