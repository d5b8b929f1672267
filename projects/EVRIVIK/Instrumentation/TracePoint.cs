using System;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

using EVRIVIK.Common;
using EVRIVIK.Logging;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// Class used to trace a particular point in code.
    /// </summary>
    public class TracePoint : IDisposable
    {
        /// <summary>
        /// This defaults to the global trace channel when the constructor does not pass one.
        /// </summary>
        private LoggingChannel m_TraceChannel = LoggingChannel.Globals.Trace;

        /// <summary>
        /// Whether to trace the amount of time that has elapsed between
        /// CTORs and Dispose().
        /// </summary>
        public static bool TraceDuration = true;

        /// <summary>
        /// Whether to include the name of the method that that the
        /// trace point is located within.
        /// </summary>
        public static bool TraceMethodName = true;

        /// <summary>
        /// Whether to include the source file of the method and the
        /// line number within that file.
        /// </summary>
        public static bool TraceFileInfo = true;

        /// <summary>
        /// Which trace category to use
        /// </summary>
        public static string TraceCategory = typeof(TracePoint).Name;

        /// <summary>
        /// Which default logging message to apply
        /// </summary>
        public static LoggingLevel TraceLoggingLevel = LoggingLevel.Undefined;

        /// <summary>
        /// The local level for local channel usage
        /// </summary>
        private LoggingLevel m_TraceLevel = TraceLoggingLevel;

        /// <summary>
        /// Create the TraceMarker.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TracePoint(LoggingChannel channel, string point)
        {
            // The channel must be set before _Init, which reads it for the level test.
            m_TraceChannel = channel;
            _Init(point);
        }

        /// <summary>
        /// Create the TraceMarker.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TracePoint(LoggingChannel channel, LoggingLevel level, string point)
        {
            // The channel and level are both assigned before _Init runs its PassLogging check.
            m_TraceChannel = channel;
            m_TraceLevel = level;
            _Init(point);
        }

        /// <summary>
        /// Create the TraceMarker.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TracePoint(string point)
        {
            // This uses the global trace channel and the static default level captured at
            // construction.
            _Init(point);
        }

        /// <summary>
        /// Initialization code.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void _Init(string point)
        {
            // Initialize the Singleton<Globals>.
            // This ensures the logging channel is available.
            Singleton<LoggingChannel.Globals>.Instance.AddUsage();

            // Record what we're logging.
            this._point = point;

            // Record when we started.
            this._begin = DateTime.Now;

            // If we don't owe a log, short circuit out.
            if (!m_TraceChannel.PassLogging(m_TraceLevel)) return;

            // Get the current stack trace to get
            StackTrace st = new StackTrace(true);

            // Duplucate code in another method causes links to break.
            StackFrame sf = st.GetFrame(2);

            // Get the current fileinfo.
            this._fileName = sf.GetFileName();
            // The file name and line number come from the StackTrace(true) above. They are null
            // and 0 when no symbol information is present.
            this._fileNumber = sf.GetFileLineNumber();

            // Get the MethodBase so we can identify what class and method its in.
            MethodBase mb = sf.GetMethod();

            // Get the signature of the method.
            this._signature = mb.Signature();

            // Trace our start marker.
            TraceBegin();
        }

        /// <summary>
        /// Close out the trace marker by recording the completion time
        /// and tracing it out.
        /// </summary>
        public void Dispose()
        {
            // Record when we finished.
            this._end = DateTime.Now;

            // End this marker.
            TraceEnd();

            // Decrement the Singleton usage level from this Channel.
            Singleton<LoggingChannel.Globals>.Instance.RemoveUsage();
        }

        /// <summary>
        /// The point we're sticking our flag into.
        /// </summary>
        private string _point;

        /// <summary>
        /// The method signature,
        /// </summary>
        private string _signature;

        /// <summary>
        /// The filename of the trace point.
        /// </summary>
        private string _fileName;

        /// <summary>
        /// The filenumber of the trace point.
        /// </summary>
        private int _fileNumber;

        /// <summary>
        /// The time the marker was created.
        /// </summary>
        private DateTime _begin;

        /// <summary>
        /// The time that the marker was closed out.
        /// </summary>
        private DateTime _end;

        /// <summary>
        /// Show the beginning boundary.
        /// </summary>
        private void TraceBegin()
        {
            // This runs only from _Init after the level test passed, so it does not check the
            // level itself.
            StringBuilder sb = new StringBuilder();
            sb.Append("BEGIN ==> ");

            // The static flags are read when each line is written, not when the marker was
            // created.
            if (TraceMethodName)
            {
                sb.Append(this._signature).Append(" ");
            }

            // The point name is always included.
            sb.Append(this._point);

            if (TraceFileInfo)
            {
                // Example output: " Worker.cs(42)".
                sb.Append(" ").Append(this._fileName).Append("(").Append(this._fileNumber).Append(")");
            }

            // The trailing newline ends the entry.
            sb.Append(Environment.NewLine);

            // The object cast chooses which Write overload receives the text and the category.
            this.m_TraceChannel.Write(this.m_TraceLevel, (object)sb.ToString(), TraceCategory);
        }

        /// <summary>
        /// Show the ending boundary.
        /// </summary>
        private void TraceEnd()
        {
            // The level is tested again because Dispose runs regardless of whether the BEGIN line
            // was written.
            if (m_TraceChannel.PassLogging(m_TraceLevel))
            {
                // The END line mirrors BEGIN but never includes file information.
                StringBuilder sb = new StringBuilder();
                sb.Append("END ==> ");

                // _signature is null when _Init returned before the stack walk, and then nothing
                // visible is appended.
                if (TraceMethodName)
                {
                    sb.Append(this._signature).Append(" ");
                }

                sb.Append(this._point);

                if (TraceDuration)
                {
                    // _begin is always set in _Init, even when logging was skipped there. For
                    // example, 2,500,000 ticks gives " - 250 msec".
                    TimeSpan diff = new TimeSpan(_end.Ticks - _begin.Ticks);
                    sb.Append(" - ").Append(diff.TotalMilliseconds).Append(" msec");
                }

                // The trailing newline ends the entry, as it does for BEGIN.
                sb.Append(Environment.NewLine);

                // This uses the same overload and category as the BEGIN line.
                this.m_TraceChannel.Write(this.m_TraceLevel, (object)sb.ToString(), TraceCategory);
            }
        }
    }
}
