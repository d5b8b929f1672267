/*
 * Writes entries to a caller's stream through the thread-safe base. By default the caller keeps
 * ownership, and the flag also chooses the reported log type.
 */
using System.IO;

namespace EVRIVIK.Logging.Output
{
    public class ThreadSafeStreamLog : ThreadSafeLog
    {
        public ThreadSafeStreamLog(Stream stream)
            : this(stream, false)
        {
        }

        public ThreadSafeStreamLog(Stream stream, bool bTakeOwnership)
            : base(new StreamWriter(stream), bTakeOwnership)
        {
            m_Type = bTakeOwnership ? LogType.ThreadSafeStreamLogWithOwnership : LogType.ThreadSafeStreamLog;
        }
    }
}
