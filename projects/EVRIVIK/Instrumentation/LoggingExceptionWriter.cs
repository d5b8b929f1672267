using System;
using EVRIVIK.Logging;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// Default exception writer used by ExceptionInstrumentation: one entry per traced exception,
    /// whose body holds what the scope asks for: the messages of the exception and its inner
    /// exceptions (Messages), the raw text with stack traces (Raw), the vital information of the
    /// process (VitalContext) and the HTTP request (HttpContext).
    /// </summary>
    public class LoggingExceptionWriter : ILoggingExceptionWriter
    {
        public bool WriteException(Exception ex, LoggingChannel channel, LoggingLevel level,
                                   string category, string header, string prefix, string suffix, ExceptionInstrumentation.TraceDetails scope)
        {
            LoggingChannel.Buffer buffer = channel.AllocateBuffer(level, category, header, prefix, suffix);
            // The channel filters this level or category out.
            if (buffer == null) return false;

            if ((scope & ExceptionInstrumentation.TraceDetails.Messages) != 0)
            {
                int nLevel = 0;
                for (Exception tmp = ex; tmp != null; tmp = tmp.InnerException)
                    ExceptionInstrumentation.TraceExceptionAtLevel(buffer, tmp, nLevel++);
            }
            if ((scope & ExceptionInstrumentation.TraceDetails.Raw) != 0)
                buffer.Builder.AppendLine("Raw:").AppendLine(ex.ToString());
            if ((scope & ExceptionInstrumentation.TraceDetails.VitalContext) != 0)
                ContextInstrumentation.DumpVitalInformation(buffer.Builder);
            if ((scope & ExceptionInstrumentation.TraceDetails.HttpContext) != 0)
                buffer.Builder.Append(ContextInstrumentation.DumpHttpContext());

            buffer.Commit();
            return true;
        }
    }
}
