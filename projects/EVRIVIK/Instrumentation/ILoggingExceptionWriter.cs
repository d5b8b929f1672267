namespace EVRIVIK.Instrumentation {
    using EVRIVIK.Logging;

    using System;

    //This interface allows better external control over exception writing.
    public interface ILoggingExceptionWriter {
        // We return true if we have handled the logging.
        bool WriteException(Exception ex, LoggingChannel channel, LoggingLevel level,
                            string category, string header, string prefix, string suffix, ExceptionInstrumentation.TraceDetails scope);
    }
}
