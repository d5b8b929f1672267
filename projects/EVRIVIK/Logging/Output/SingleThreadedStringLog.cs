/*
 * Collects entries in memory. Reading Buffer first flushes with blocking set, then returns the
 * writer's text.
 */
using System;

namespace EVRIVIK.Logging.Output
{
    public class SingleThreadedStringLog : Log
    {
        private readonly StringBufferWriter m_sw;

        public SingleThreadedStringLog()
            : base(new StringBufferWriter(), true)
        {
            m_sw = (StringBufferWriter)m_OutputWriter;
            m_Type = LogType.SingleThreadedStringLog;
        }

        public String Buffer
        {
            get { Flush(true); return m_sw.Buffer; }
        }
    }
}
