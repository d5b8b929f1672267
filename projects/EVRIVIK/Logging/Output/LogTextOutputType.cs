namespace EVRIVIK.Logging.Output {

    //Denotes the output destination for console, file and other kinds of logs.
    public enum LogTextOutputType {
        /// <summary>
        /// Console log - choose this if you know your target is a console window
        /// </summary>
        Console,

        /// <summary>
        /// Trace output
        /// </summary>
        Trace,

        /// <summary>
        /// Debug output
        /// </summary>
        Debug,

    }
}
