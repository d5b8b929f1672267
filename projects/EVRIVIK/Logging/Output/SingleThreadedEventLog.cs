/*
 * Sends output to an event log through a single-threaded base. An empty SourceName throws, and
 * that check runs after the base constructor has built the writer.
 */
using System;

namespace EVRIVIK.Logging.Output
{
    public class SingleThreadedEventLog : Log
    {
        public SingleThreadedEventLog(String LogName, String SourceName, String MachineName)
            : base(new EventLogWriter(LogName, SourceName, MachineName), true)
        {
            if (String.IsNullOrEmpty(SourceName))
                throw new ArgumentNullException("SourceName", "Missing");

            m_Type = LogType.SingleThreadedEventLog;
        }
    }
}
