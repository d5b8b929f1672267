namespace EVRIVIK.Logging.Output {

    //Defines log classes to be constructed, each of those refers to an actual log implementation class.
    //A no-op log type turns off logging when you need to.
    public enum LogType {
        Undefined = -1,
        /// <summary>
        /// Negative values are special-purpose types, not normal file or stream logs.
        /// </summary>
        NoLogging = -2,       //no-op logger
        SingleThreadedDebugLog = -3,
        ThreadSafeDebugLog = -4,     //multithreaded-supporting version of LogType.SingleThreadedDebugLog.

        //Do not change this.
        SingleThreadedTraceLog = 1,
        SingleThreadedConsoleLog = 2,
        SingleThreadedTextFileLog = 3,
        SingleThreadedHtmlFileLog = 4,
        SingleThreadedXmlFileLog = 5,
        /// <summary>
        /// With the plain stream types the caller keeps and closes the stream; the WithOwnership
        /// types dispose of it themselves.
        /// </summary>
        SingleThreadedStreamLog = 6,  // the stream is NOT owned by the log
        SingleThreadedStreamLogWithOwnership = 7, // the stream is owned by the log
        SingleThreadedEventLog = 8,
        SingleThreadedEmailLog = 9,
        SingleThreadedStringLog = 10,
        SingleThreadedCustomLog = 11,
        SingleThreadedCustomLogWithOwnership = 12,
        ThreadSafeTraceLog = 13,
        ThreadSafeConsoleLog = 14,
        ThreadSafeTextFileLog = 15,
        ThreadSafeHtmlFileLog = 16,
        ThreadSafeXmlFileLog = 17,
        ThreadSafeStreamLog = 18,  // the stream is NOT owned by the log
        ThreadSafeStreamLogWithOwnership = 19, // the stream is owned by the log
        ThreadSafeEventLog = 20,
        ThreadSafeEmailLog = 21,
        ThreadSafeStringLog = 22,
        ThreadSafeCustomLog = 23,
        ThreadSafeCustomLogWithOwnership = 24,

        // A "thread-safe-per-thread" logger
        // that enables us to create a file per a calling thread.

        ThreadSafeMultiTextFileLog = 25,
        ThreadSafeMultiHtmlFileLog = 26,
        ThreadSafeMultiXmlFileLog = 27,

        // LogFile that writes to a DataSet
        SingleThreadDataSetLog = 28,

        // LogFile that writes to a DataSet - thread-safe version
        ThreadSafeDataSetLog = 29
        
    }
}
