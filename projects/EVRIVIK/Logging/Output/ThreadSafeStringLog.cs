/*
 * Collects entries in memory through the thread-safe base. Reading Buffer first flushes with
 * blocking set, then returns the writer's text.
 */
using System;

namespace EVRIVIK.Logging.Output
{
    public class ThreadSafeStringLog : ThreadSafeLog
    {
        private readonly StringBufferWriter m_sw;

        public ThreadSafeStringLog()
            : base(new StringBufferWriter(), true)
        {
            m_sw = (StringBufferWriter)m_UnderlyingWriter;
            m_Type = LogType.ThreadSafeStringLog;
        }

        public String Buffer
        {
            get { Flush(true); return m_sw.Buffer; }
        }
    }
}
