/*
 * Extends log4net's ILog so that a level can be given either as the program's LoggingLevel or as a
 * level name, and adds multi-line and exception output. Every write goes through _OutputEx, which
 * calls the logger's method of that name by reflection and turns text with line breaks into one
 * indented entry. The converters map between the two level systems and collapse the program's
 * finer levels into log4net's five. Init configures log4net from a file next to this assembly.
 */
using System;
using log4net;
using log4net.Config;
using System.IO;
using System.Reflection;
using EVRIVIK.Logging;
using EVRIVIK.Common;

namespace EVRIVIK.log4netEx
{
    /// <summary>
    /// provides utility classed for the log4net.
    /// </summary>
    public static class LogUtils
    {
        #region log constants
        /// <summary>
        /// These strings are also the names of log4net's ILog methods (Debug, DebugFormat and so
        /// on), which _OutputEx looks up by reflection, so they must stay spelled as those methods
        /// are.
        /// </summary>
        const string DEBUG = "Debug";
        const string INFO = "Info";
        const string WARN = "Warn";
        const string ERROR = "Error";
        const string FATAL = "Fatal";
        #endregion

        #region converter

        /// <summary>
        /// converts a log4net level name to a EVRIVIK.Logging.LoggingLevel.
        /// </summary>
        /// <param name="level">the log4net level name</param>
        /// <returns>the matching level, or Undefined</returns>
        public static LoggingLevel ToLoggingLevel(string level)
        {
            // Matching is exact and case-sensitive, so "debug" or "WARN" fall through to
            // Undefined.
            switch (level)
            {
                case DEBUG: return LoggingLevel.Debug;
                case INFO: return LoggingLevel.Information;
                case WARN: return LoggingLevel.Warning;
                case ERROR: return LoggingLevel.Error;
                case FATAL: return LoggingLevel.FatalError;
            }
            return LoggingLevel.Undefined;
        }

        /// <summary>
        /// Many levels collapse to one name, so ToLoggingLevel(FromLoggingLevel(x)) gives back x
        /// only for Debug, Information, Warning, Error and FatalError. For example, DebugSQL comes
        /// back as Debug.
        /// </summary>
        public static string FromLoggingLevel(LoggingLevel level)
        {
            switch (level)
            {
                case LoggingLevel.Debug:
                case LoggingLevel.DebugDetailed:
                case LoggingLevel.DebugDetailedLevel1:
                case LoggingLevel.DebugDetailedLevel2:
                case LoggingLevel.DebugDetailedLevel3:
                case LoggingLevel.DebugSQL:
                case LoggingLevel.DebugUltra:
                case LoggingLevel.DebugUltraInsecure: return DEBUG;
                case LoggingLevel.Error:
                case LoggingLevel.ErrorLevel1:
                case LoggingLevel.ErrorLevel2:
                case LoggingLevel.ErrorLevel3:
                case LoggingLevel.Exception: return ERROR;
                case LoggingLevel.FatalError: return FATAL;
                case LoggingLevel.Information:
                case LoggingLevel.InformationLevel1:
                case LoggingLevel.InformationLevel2:
                case LoggingLevel.InformationLevel3: return INFO;
                // Trace has no log4net counterpart here and is written as Info.
                case LoggingLevel.Trace: return INFO;
                case LoggingLevel.Warning:
                case LoggingLevel.WarningLevel1:
                case LoggingLevel.WarningLevel2:
                case LoggingLevel.WarningLevel3: return WARN;
            }
            // Any level not listed, Undefined included, is written as Info.
            return INFO;
        }


        #endregion

        #region check if enabled

        /// <summary>
        /// The level is converted to one of the five names first, so a finer level is checked
        /// against its coarse log4net level; for example, DebugSQL is checked with IsDebugEnabled.
        /// </summary>
        public static bool IsLevelEnabled(this ILog log, LoggingLevel level)
        {
            return IsLevelEnabled(log, FromLoggingLevel(level));
        }

        public static bool IsLevelEnabled(this ILog log, string level)
        {
            switch (level)
            {
                case DEBUG: return log.IsDebugEnabled;
                case ERROR: return log.IsErrorEnabled;
                case FATAL: return log.IsFatalEnabled;
                case INFO: return log.IsInfoEnabled;
                case WARN: return log.IsWarnEnabled;

            }
            // An unknown name reports false rather than throwing.
            return false;
        }
        #endregion

        #region enhancements to ILog

        /// <summary>
        /// The LoggingLevel overloads only convert the level and share everything else with the
        /// string-level overloads.
        /// </summary>
        public static void LogEx(this ILog log, LoggingLevel level, string message)
        {
            LogEx(log, level, message, "");
        }

        public static void LogEx(this ILog log, LoggingLevel level, string message, string data)
        {
            _OutputEx(log, FromLoggingLevel(level), message, data);
        }

        /// <summary>
        /// The text is formatted first and then passed on with no data, so line breaks in the
        /// result are still split into indented lines.
        /// </summary>
        public static void LogFormatEx(this ILog log, LoggingLevel level, string fmt, params object[] data)
        {
            _OutputEx(log, FromLoggingLevel(level), String.Format(fmt, data));
        }

        public static void LogException(this ILog log, LoggingLevel level, string message, System.Exception ex, bool details = false)
        {
            _OutputException(log, FromLoggingLevel(level), message, ex, details);
        }

        /// <summary>
        /// The level name is passed through unchanged, so it must be one of the five constants for
        /// _OutputEx to find a method.
        /// </summary>
        public static void LogEx(this ILog log, string level, string message)
        {
            LogEx(log, level, message, "");
        }

        public static void LogEx(this ILog log, string level, string message, string data)
        {
            _OutputEx(log, level, message, data);
        }

        public static void LogFormatEx(this ILog log, string level, string fmt, params object[] data)
        {
            _OutputEx(log, level, String.Format(fmt, data));
        }

        public static void LogException(this ILog log, string level, string message, System.Exception ex, bool details = false)
        {
            _OutputException(log, level, message, ex, details);
        }

        /// <summary>
        /// The per-level helpers below fix the level name and otherwise behave like LogFormatEx,
        /// LogEx and LogException.
        /// </summary>
        public static void DebugFormatEx(this ILog log, string fmt, params object[] data)
        {
            _OutputEx(log, DEBUG, String.Format(fmt, data));
        }

        public static void DebugEx(this ILog log, string message, string data)
        {
            _OutputEx(log, DEBUG, message, data);
        }

        public static void DebugException(this ILog log, string message, System.Exception ex, bool details = false)
        {
            _OutputException(log, DEBUG, message, ex, details);
        }

        public static void InfoFormatEx(this ILog log, string fmt, params object[] data)
        {
            _OutputEx(log, INFO, String.Format(fmt, data));
        }

        public static void InfoEx(this ILog log, string message, string data)
        {
            _OutputEx(log, INFO, message, data);
        }

        public static void InfoException(this ILog log, string message, System.Exception ex, bool details = false)
        {
            _OutputException(log, INFO, message, ex, details);
        }

        public static void WarnFormatEx(this ILog log, string fmt, params object[] data)
        {
            _OutputEx(log, WARN, String.Format(fmt, data));
        }

        public static void WarnEx(this ILog log, string message, string data)
        {
            _OutputEx(log, WARN, message, data);
        }

        public static void WarnException(this ILog log, string message, System.Exception ex, bool details = false)
        {
            _OutputException(log, WARN, message, ex, details);
        }

        public static void ErrorFormatEx(this ILog log, string fmt, params object[] data)
        {
            _OutputEx(log, ERROR, String.Format(fmt, data));
        }

        public static void ErrorEx(this ILog log, string message, string data)
        {
            _OutputEx(log, ERROR, message, data);
        }

        public static void ErrorException(this ILog log, string message, System.Exception ex, bool details = false)
        {
            _OutputException(log, ERROR, message, ex, details);
        }

        public static void FatalFormatEx(this ILog log, string fmt, params object[] data)
        {
            _OutputEx(log, FATAL, String.Format(fmt, data));
        }

        public static void FatalEx(this ILog log, string message, string data)
        {
            _OutputEx(log, FATAL, message, data);
        }

        public static void FatalException(this ILog log, string message, System.Exception ex, bool details = false)
        {
            _OutputException(log, FATAL, message, ex, details);
        }


        /// <summary>
        /// Reflection lets one routine serve all five levels, and the methods are looked up on the
        /// logger's runtime type.
        /// </summary>
        static void _OutputEx(this ILog log, string level, string message, string data = null)
        {
            Type t = log.GetType();
            // levelMethod takes a single object, as Debug(object) does, and levelFormatMethod
            // takes a format string and an argument array, as DebugFormat(string, object[]) does.
            var levelMethod = t.GetMethod(level, new Type[] { typeof(object) });
            var levelFormatMethod = t.GetMethod(level + "Format", new Type[] { typeof(string), typeof(object[]) });

            string fullMessage = message;
            // data goes on its own line after the message, and only when it has text.
            if (data.IsNotEmpty())
                fullMessage += Environment.NewLine + data;

            // Both Windows and Unix line endings split the text, and empty lines are kept, so a
            // trailing newline yields an empty last line.
            string[] lines = fullMessage.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length == 1)
            {
                levelMethod.Invoke(log, new object[] { lines[0] });
            }
            else
            {
                // Example: "a\nb\nc" gives lines a, b and c and the format "{0}" + NewLine +
                // "\t{1}" + NewLine + "\t{2}". The entry reads a, then b and c each on a
                // tab-indented line.
                object[] dumpData = new object[lines.Length];
                string fmt = "{0}";
                dumpData[0] = lines[0];
                for (int i = 1; i < lines.Length; i++)
                {
                    dumpData[i] = lines[i];
                    // The doubled braces emit literal braces, so line i gets the placeholder {i}.
                    fmt += string.Format("{0}\t{{{1}}}", Environment.NewLine, i);
                }

                // The lines travel only as arguments and never become part of the format string,
                // so braces in the logged text are not read as placeholders.
                levelFormatMethod.Invoke(log, new object[] { fmt, dumpData });
            }
        }

        static void _OutputException(this ILog log, string level, string message, System.Exception ex, bool details = false)
        {
            // With details, ex.ToString() is logged, including the stack trace and inner
            // exceptions; otherwise only the type and message are logged, e.g.
            // "System.InvalidOperationException: bad".
            string data = details ? ex.ToString() : string.Format("{0}: {1}", ex.GetType().FullName, ex.Message);
            _OutputEx(log, level, message, data);
        }

        #endregion

        #region small utilities

        /// <summary>
        /// Reads the XML configuration from cfgFileName in the directory of the assembly containing
        /// this class. A rooted cfgFileName replaces that directory, because Path.Combine returns a
        /// rooted second path as it is.
        /// </summary>
        public static void Init(string cfgFileName = "log4net.config")
        {
            XmlConfigurator.Configure(new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), cfgFileName)));
        }

        #endregion
    }
}
