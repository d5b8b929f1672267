/*
 * Registers the global logging channel and exception instrumentation as used, then traces an
 * application start record, with Finish undoing this. Finish writes its end record before removing
 * the two usages, in the reverse order of Begin, so the channel is still registered while it logs.
 */
using EVRIVIK.Common;
using EVRIVIK.Instrumentation;
using EVRIVIK.Logging;
using System;

namespace DaltaLio.Support
{
    public class Instrumentation
    {
        public static void Begin()
        {
            Singleton<LoggingChannel.Globals>.AddSubsystemUsage();
            Singleton<ExceptionInstrumentation>.AddSubsystemUsage();
            // The start record carries the vital information the buffer appends, while the end
            // record has empty details.
            LoggingChannel.Globals.Trace.Write("Lifetime", "Application started", (LoggingChannel.Buffer buffer) => { buffer.AppendVitalInformation(); });
        }
        public static void Finish()
        {
            LoggingChannel.Globals.Trace.Write("Lifetime", "Application ended", "");
            Singleton<ExceptionInstrumentation>.RemoveSubsystemUsage();
            Singleton<LoggingChannel.Globals>.RemoveSubsystemUsage();
        }

        public static void Exception(Exception ex, string header = "")
        {
            // Exceptions are traced with both their messages and the raw detail, under an optional
            // header.
            ExceptionInstrumentation.Trace(ex, header, ExceptionInstrumentation.TraceDetails.Messages |
                ExceptionInstrumentation.TraceDetails.Raw);
        }

        public static LoggingChannel Trace { get { return LoggingChannel.Globals.Trace; } }
    }

}
