/*
 * Each member reuses the integer value of a LoggingLevel, so a maximum can be compared numerically
 * with a message's level.
 */
namespace EVRIVIK.Logging {
    using System;
    using System.Diagnostics;
    using static EVRIVIK.Reflection.EnumElement;


    //Controls the maximum logging level.

    [DefaultValue(MaximumLoggingLevel.Undefined)]
    public enum MaximumLoggingLevel {
        Undefined = -1,

        /// <summary>
        /// ErrorsOnly equals Exception (6), so it spans FatalError through Exception.
        /// </summary>
        ErrorsOnly = (int)LoggingLevel.Exception,
        /// <summary>
        /// WarningLevel3 is 10, taking in every error and warning level.
        /// </summary>
        ErrorsAndWarnings = (int)LoggingLevel.WarningLevel3,
        UpToInformation = (int)LoggingLevel.InformationLevel3,
        UpToTrace = (int)LoggingLevel.Trace,
        UpToBasicDebug = (int)LoggingLevel.Debug,
        UpToDebugSQL = (int)LoggingLevel.DebugSQL,
        FullLogging = (int)LoggingLevel.DebugUltraInsecure,
    } //end of MaximumLoggingLevel
}
