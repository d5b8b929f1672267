using System;
using System.Collections.Specialized;
using System.Net.Mail;

namespace EVRIVIK.Logging.Output
{
    /// <summary>
    /// Activation instructions for the LogType names: the Log class each one builds and the
    /// constructor signature to call. What the name itself fixes (text output, file format) is put
    /// into the constructor parameters. Stream and custom logs need an object, not text, and are
    /// made by the caller (LoggingChannel.InitPrimaryType).
    /// </summary>
    public class BuiltInLogs : ILogImplementation
    {
        private static readonly Type[] s_TextOutput = { typeof(LogTextOutputType) };
        private static readonly Type[] s_File = { typeof(string), typeof(bool), typeof(LogFileType) };
        private static readonly Type[] s_Event = { typeof(string), typeof(string), typeof(string) };
        private static readonly Type[] s_DataSet = { typeof(bool) };
        private static readonly Type[] s_Smtp = { typeof(string), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string),
            typeof(string), typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(SmtpDeliveryMethod), typeof(string), typeof(bool), typeof(MailPriority) };

        public void ActivationInstructions(string logReference, NameValueCollection mapConstructorParameters, out Type logClassType, out Type[] constructorParameters)
        {
            LogType type = LogFactory.ResolveType(logReference);
            bool threadSafe = type.ToString().StartsWith("ThreadSafe");
            constructorParameters = Type.EmptyTypes;
            switch (type)
            {
                case LogType.SingleThreadedTraceLog:
                case LogType.ThreadSafeTraceLog:
                case LogType.SingleThreadedConsoleLog:
                case LogType.ThreadSafeConsoleLog:
                case LogType.SingleThreadedDebugLog:
                case LogType.ThreadSafeDebugLog:
                    mapConstructorParameters["TextOutputType"] = type.ToString().Replace("ThreadSafe", "").Replace("SingleThreaded", "").Replace("Log", "");
                    logClassType = threadSafe ? typeof(ThreadSafeLog) : typeof(Log);
                    constructorParameters = s_TextOutput;
                    break;
                case LogType.SingleThreadedTextFileLog:
                case LogType.SingleThreadedHtmlFileLog:
                case LogType.SingleThreadedXmlFileLog:
                case LogType.ThreadSafeTextFileLog:
                case LogType.ThreadSafeHtmlFileLog:
                case LogType.ThreadSafeXmlFileLog:
                case LogType.ThreadSafeMultiTextFileLog:
                case LogType.ThreadSafeMultiHtmlFileLog:
                case LogType.ThreadSafeMultiXmlFileLog:
                    mapConstructorParameters["FileType"] = type.ToString().Replace("ThreadSafe", "").Replace("SingleThreaded", "").Replace("Multi", "").Replace("FileLog", "");
                    logClassType = type.ToString().Contains("Multi") ? typeof(ThreadSafeMultiFileLog) : threadSafe ? typeof(ThreadSafeFileLog) : typeof(SingleThreadedFileLog);
                    constructorParameters = s_File;
                    break;
                case LogType.SingleThreadedEventLog:
                case LogType.ThreadSafeEventLog:
                    logClassType = threadSafe ? typeof(ThreadSafeEventLog) : typeof(SingleThreadedEventLog);
                    constructorParameters = s_Event;
                    break;
                case LogType.SingleThreadedEmailLog:
                case LogType.ThreadSafeEmailLog:
                    logClassType = threadSafe ? typeof(ThreadSafeSmtpLog) : typeof(SingleThreadedSmtpLog);
                    constructorParameters = s_Smtp;
                    break;
                case LogType.SingleThreadedStringLog:
                case LogType.ThreadSafeStringLog:
                    logClassType = threadSafe ? typeof(ThreadSafeStringLog) : typeof(SingleThreadedStringLog);
                    break;
                case LogType.SingleThreadDataSetLog:
                case LogType.ThreadSafeDataSetLog:
                    logClassType = threadSafe ? typeof(ThreadSafeDataSetLog) : typeof(SingleThreadedDataSetLog);
                    constructorParameters = s_DataSet;
                    break;
                default:
                    throw new ArgumentException("The requested log type cannot be built from constructor parameters: " + logReference);
            }
        }
    }

    /// <summary>
    /// Activation instructions for a Log class named by type, with the constructor (or Init)
    /// signature that LogFactory deduced from it.
    /// </summary>
    public class ResolvedLogs : ILogImplementation
    {
        private readonly Type m_LogClassType;
        private readonly Type[] m_ConstructorParameters;

        public ResolvedLogs(Type logClassType, Type[] constructorParameters)
        {
            m_LogClassType = logClassType;
            m_ConstructorParameters = constructorParameters;
        }

        public void ActivationInstructions(string logReference, NameValueCollection mapConstructorParameters, out Type logClassType, out Type[] constructorParameters)
        {
            logClassType = m_LogClassType;
            constructorParameters = m_ConstructorParameters;
        }
    }
}
