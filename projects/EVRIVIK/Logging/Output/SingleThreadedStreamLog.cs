/*
 * Writes entries to a caller's stream. Without the ownership flag the caller keeps the stream, and
 * the flag also chooses the reported log type.
 */
using System.IO;

namespace EVRIVIK.Logging.Output
{
    public class SingleThreadedStreamLog : Log
    {
        public SingleThreadedStreamLog(Stream stream)
            : this(stream, false)
        {
        }

        public SingleThreadedStreamLog(Stream stream, bool bTakeOwnership)
            : base(new StreamWriter(stream), bTakeOwnership)
        {
            m_Type = bTakeOwnership ? LogType.SingleThreadedStreamLogWithOwnership : LogType.SingleThreadedStreamLog;
        }
    }
}
