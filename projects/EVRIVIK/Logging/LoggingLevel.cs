namespace EVRIVIK.Logging {
    using System;
    using System.Diagnostics;
    using static EVRIVIK.Reflection.EnumElement;


    //Denotes the verbosity of the logs.
    //We use this to filter out what messages are important enough to log the output.
    //
    //NOTE: do not make this an Enum with flag. Even though the positioning of its element
    //indicates "levels" the first LoggingOff is the SMALLEST element numerically while the largest
    //(DebugUltraInsecure) is the last which is the highest at the same time.
    //
    //Also, do not make the element a power of 2, it must be numerically sequential and smaller
    //numbers denote a lower level of logging. So, filtering only allows messages from some element to all others BELOW it,
    //which means a smaller or equal value.

    [DefaultValue(LoggingLevel.Undefined)]
    public enum LoggingLevel {
        //Special values
        [System.ComponentModel.Description("special case: deactivates the channel")]
        LoggingOff = -2, /* Logging is explicitly turned off for this message */
        /// <summary>
        /// Negative values are special cases and are never real message levels; real levels start
        /// at 1.
        /// </summary>
        Undefined = -1, /* nothing is set */

        /// <summary>
        /// The ConsoleColor property gives the console colour for each level; LoggingOff and
        /// Undefined carry none.
        /// </summary>
        [Property("ConsoleColor", ConsoleColor.Red)]
        FatalError = 1, /* no point to continue, the application cannot recover */
        [Property("ConsoleColor", ConsoleColor.Red)]
        Error = 2, /* an operation failed, but the application might recover */
        [Property("ConsoleColor", ConsoleColor.DarkRed)]
        ErrorLevel1 = 3,
        [Property("ConsoleColor", ConsoleColor.DarkRed)]
        ErrorLevel2 = 4,
        [Property("ConsoleColor", ConsoleColor.DarkRed)]
        ErrorLevel3 = 5,
        [Property("ConsoleColor", ConsoleColor.Red)]
        Exception = 6, //we are only logging exceptions with no regard to where the we got them
        [Property("ConsoleColor", ConsoleColor.Yellow)]
        Warning = 7, /* - unexpected circumstances, processing can continue */
        [Property("ConsoleColor", ConsoleColor.DarkYellow)]
        WarningLevel1 = 8,
        [Property("ConsoleColor", ConsoleColor.DarkYellow)]
        WarningLevel2 = 9,
        [Property("ConsoleColor", ConsoleColor.DarkYellow)]
        WarningLevel3 = 10,
        [Property("ConsoleColor", ConsoleColor.Green)]
        Information = 11,/*  - the process has completed some notable stage */
        [Property("ConsoleColor", ConsoleColor.DarkGreen)]
        InformationLevel1 = 12,
        [Property("ConsoleColor", ConsoleColor.DarkGreen)]
        InformationLevel2 = 13,
        [Property("ConsoleColor", ConsoleColor.DarkGreen)]
        InformationLevel3 = 14,
        [Property("ConsoleColor", ConsoleColor.Blue)]
        Trace = 15,/* - the method was entered or exited with some results */
        [Property("ConsoleColor", ConsoleColor.Cyan)]
        Debug = 16,/* - typical "for debugging only" info, values of variables */
        [Property("ConsoleColor", ConsoleColor.DarkCyan)]
        DebugDetailed = 17,
        [Property("ConsoleColor", ConsoleColor.DarkCyan)]
        DebugDetailedLevel1 = 18,
        [Property("ConsoleColor", ConsoleColor.DarkCyan)]
        DebugDetailedLevel2 = 19,
        [Property("ConsoleColor", ConsoleColor.DarkCyan)]
        DebugDetailedLevel3 = 20,
        [Property("ConsoleColor", ConsoleColor.DarkCyan)]
        DebugSQL = 21,     /* * - prints out the SQL statement before it is executed */
        [Property("ConsoleColor", ConsoleColor.DarkCyan)]
        DebugUltra = 22,   /* - a very large amount of info like internal component state */
        [Property("ConsoleColor", ConsoleColor.Magenta)]
        DebugUltraInsecure = 23,    /* - everything, including data that may be sensitive */
    }
}
