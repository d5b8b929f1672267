/*
 * Appends timestamped lines, each tagged with a one-letter type, to a UTF-8 text log file, and
 * writes a fixed five-line header whenever the file is empty. The constructor stores the path
 * parts and creates the file with its header if it does not exist yet. LogMsg then flattens line
 * breaks, stamps the message and passes it to LogDirect, which reopens the file in append mode for
 * every line. Trace output is filtered by two flags. I/O failures are caught, reported to the
 * Windows event log only while tracing is on, and returned as false instead of thrown.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Evrivik.IO
{
    public class LogFile
    {
        private bool _enable = true;
        private string _logFilePath = "";
        private string _logFileName = "";
        /// <summary>
        /// Every write goes to this value only; setting LogFilePath or LogFileName later does not
        /// rebuild it.
        /// </summary>
        private string _logFullName = "";
        private string _productName = "";
        private string _logHeader01 = "";

        private bool _traceEnabled;
        private bool _traceMaxEnabled;

        private const string LogHeader02 = "YYYY.MM.DD HH:MM:SS.HS M Message Description";
        private const string LogHeader03 = "(Where I=Information, E=Error, W=Warning)";

        public LogFile(string logPath, string logFileName, string productName, string logHeader)
        {
            try
            {
                _logFilePath = logPath;
                _logFileName = logFileName;
                // The parts are joined with a backslash, so "C:\logs" and "app.log" give
                // "C:\logs\app.log".
                _logFullName = $"{logPath}\\{logFileName}";
                _logHeader01 = logHeader;
                _productName = productName;
                _traceEnabled = false;
                _traceMaxEnabled = false;
                _enable = true;

                // An existing file is left untouched here; LogDirect still writes the header later
                // if that file turns out to be empty.
                if (File.Exists(_logFullName))
                    return;
                CreateCurrentDirectLog();
            }
            catch
            {
                // Once false, every LogMsg call returns false without touching the file.
                _enable = false;
            }
        }

        ~LogFile()
        {
        }

        public bool Enable => _enable;

        public enum LogType { Info, Error, Warning, Trace, Tracemax }

        public bool TraceEnabled { get { return _traceEnabled; } set { _traceEnabled = value; } }
        /// <summary>
        /// Turning the max level on also turns the normal trace level on. Turning it off leaves the
        /// normal trace level as it is.
        /// </summary>
        public bool TraceMaxEnabled { get { return _traceMaxEnabled; } set { _traceMaxEnabled = value; if (value) _traceEnabled = true; } }

        public string LogFilePath
        {
            get { return _logFilePath; }
            set { _logFilePath = value; }
        }
        public string LogFileName
        {
            get { return _logFileName; }
            set { _logFileName = value; }
        }
        public string LogFullName
        {
            get { return _logFullName; }
            set { _logFullName = value; }
        }

        public string ProductName {
            get { return _productName; }
            set { _productName = value; }
        }

        public string LogHeader01
        {
            get { return _logHeader01; }
            set { _logHeader01 = value; }
        }


        /// <summary>
        /// Returns local time as "yyyy.MM.dd HH:mm:ss.hh", which matches the LogHeader02 column
        /// layout, or an empty string if formatting throws.
        /// </summary>
        public static string BuildD16DateTimeStamp()
        {
            try
            {
                var now = DateTime.Now;
                int hvar = now.Millisecond;
                // Milliseconds are cut down to two digits by integer division, so 457 ms is
                // printed as "45". Values below 100 are printed as they are.
                if (hvar > 99 && hvar < 1000)
                    hvar /= 10;
                else if (hvar > 999)
                    hvar = 0;
                return $"{now.Year:0000}.{now.Month:00}.{now.Day:00} {now.Hour:00}:{now.Minute:00}:{now.Second:00}.{hvar:00}";
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns false when logging is disabled or an exception occurs, including a null
        /// messageText. Otherwise it returns true, even when a trace message is filtered out or
        /// LogDirect fails, because LogDirect's result is ignored.
        /// </summary>
        public bool LogMsg(LogType messageType, string messageText)
        {
            if (!_enable)
                return false;

            try
            {
                var messageText2 = String.Empty;
                int maxLoop = messageText.Length;
                // Each CR LF pair becomes "<CRLF>", a lone CR is dropped and a lone LF is kept.
                // For example, "a\r\nb\rc" becomes "a<CRLF>bc", which keeps each entry on one
                // physical line.
                for (int i = 0; i < maxLoop; i++)
                {
                    if (messageText[i] == '\r')
                    {
                        if ((i + 1 < maxLoop) && (messageText[(i + 1)] == '\n'))
                        {
                            messageText2 += "<CRLF>";
                            i++;
                        }
                    }
                    else
                        messageText2 += messageText[i].ToString();
                }

                messageText = messageText2;
                string d16Date = BuildD16DateTimeStamp();

                switch (messageType)
                {
                    case LogType.Info:
                        LogDirect($"{d16Date} I {messageText}");
                        break;
                    case LogType.Error:
                        LogDirect($"{d16Date} E {messageText}");
                        break;
                    case LogType.Warning:
                        LogDirect($"{d16Date} W {messageText}");
                        break;
                    case LogType.Trace:
                        if (this._traceEnabled)
                        {
                            LogDirect($"{d16Date} T {messageText}");
                        }
                        break;

                    // Tracemax entries use the same "T" letter as Trace but are written only while
                    // the max level is on.
                    case LogType.Tracemax:
                        if (this._traceMaxEnabled)
                        {
                            LogDirect($"{d16Date} T {messageText}");
                        }
                        break;
                }
                return true;
            }
            catch (Exception e)
            {
                if (this._traceEnabled || this._traceMaxEnabled)
                    Log2EventLog("CLog exception detected in function LogMsgEx(). Msg:" + e.Message);
                return false;
            }
        }
        private void Log2EventLog(string messageText)
        {
            try
            {
                // ProductName is used as the event source, and any failure here is swallowed so
                // error reporting cannot throw.
                EventLog.WriteEntry(ProductName, messageText, EventLogEntryType.Warning);
            }
            catch
            {
            }
        }

        private void CreateCurrentDirectLog()
        {
            try
            {
                // Opening in append mode creates the file if it is missing. The length is then
                // read from disk before anything is written, so zero means the file was empty.
                using (StreamWriter streamWriter = new StreamWriter(_logFullName, true, System.Text.Encoding.UTF8))
                {
                    if (new FileInfo(_logFullName).Length == 0L)
                    {
                        streamWriter.WriteLine(this.LogHeader01);
                        streamWriter.WriteLine("");
                        streamWriter.WriteLine(LogHeader02);
                        streamWriter.WriteLine(LogHeader03);
                        streamWriter.WriteLine("");
                    }
                    streamWriter.Close();
                }
            }
            catch (Exception ex)
            {
                if (!this._traceEnabled && !this._traceMaxEnabled)
                    return;
                Log2EventLog("CLog exception detected in function CreateCurrentDirectLog(). Msg:" + ex.Message);
            }
        }


        private bool LogDirect(string messageText)
        {
            try
            {
                using (StreamWriter streamWriter = new StreamWriter(_logFullName, true, System.Text.Encoding.UTF8))
                {
                    // An empty file gets the header first, for example after it was truncated or
                    // deleted since construction, so every non-empty log starts with the header.
                    if (new FileInfo(_logFullName).Length > 0L)
                    {
                        streamWriter.WriteLine(messageText);
                    }
                    else
                    {
                        streamWriter.WriteLine(this.LogHeader01);
                        streamWriter.WriteLine("");
                        streamWriter.WriteLine(LogHeader02);
                        streamWriter.WriteLine(LogHeader03);
                        streamWriter.WriteLine("");
                        streamWriter.WriteLine(messageText);
                    }
                    streamWriter.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures are reported to the event log only while either trace level is on;
                // otherwise they only show up as a false return value.
                if (!this._traceEnabled && !this._traceMaxEnabled)
                    return false;
                Log2EventLog("CLog exception detected in function LogDirect(). Msg:" + ex.Message);
                return false;
            }
        }


    }
}
