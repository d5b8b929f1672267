/*
 * Provides the logging outputs: a file log that rolls over to a new file at time boundaries or at
 * a size limit, plus writers for trace output, the console, the Windows event log, arbitrary
 * streams and files. ThreadSafeMultiFileLog builds each file name by formatting a seed name with a
 * time-stamp suffix, opens a FileWriter, HtmlFileWriter or XmlWriter for it and hands it to the
 * base log's output thread. It then arms a timer for the next period boundary and a
 * FileSystemWatcher for the size limit; both callbacks lead to SwitchWriter, guarded by flags
 * under lock(this). The rule-setting methods call Stop first, so Start must be called again
 * afterwards. StreamWriter serializes stream access with a private lock and counts writes through
 * AutoFlush, and FileWriter resolves relative paths against a shared root folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EVRIVIK.Common;
using EVRIVIK.Configuration;
using EVRIVIK.Logging;

namespace EVRIVIK.Logging.Output
{
    #region ThreadSafeMultiFileLog (file logging, output switching based on rules or on log-file size)

    /// <summary>
    /// Running state is held in m_tm and m_watcher; Start treats either being non-null as already
    /// started, and Stop clears both.
    /// </summary>
    public sealed class ThreadSafeMultiFileLog:ThreadSafeLog, ILifeTimeSupport
    /// <summary>
    /// Logging class that is capable of switching the output target based on rules that control:
    /// (1): reaching of a specified time period (e.g., change file at the beginning of every week, day, etc.),
    /// (2): reaching of a specified size limit (e.g., every new output file will start when the output file size reaches 10 MB).
    /// </summary>
    {
        /// <summary>
        /// Watchers obtained from the shared LogFileLifetimeController by AddLifeTimeWatchers; null
        /// until then, and set back to null once _Dispose has returned each one to the controller.
        /// </summary>
        private List<LogFileLifetimeWatcher> m_lstLifetimeWatchers = null;

        /// <summary>
        /// The numeric values index m_defSwitchByTimeMasks, so a new or reordered member needs a
        /// matching array entry; for example Hour = 2 selects "yyyyMMdd-HHmm".
        /// </summary>
        public enum Period
        {
            Day = 0,
            Minute = 1,
            Hour = 2,
            Week = 3,
            Month = 4,
        };

        /// <summary>
        /// Only consulted for Period.Week, where it picks whether the new file starts at midnight
        /// going into Monday or into Sunday.
        /// </summary>
        public enum StartOfWeek
        {
            Monday = 0,
            Sunday = 1,
        };
        
        private Period m_Period = Period.Day;
        private StartOfWeek m_StartOfWeek = StartOfWeek.Monday;
        private bool m_bSwitchByTime = true;
        private bool m_bUseUTCTime = false;
        /// <summary>
        /// Size limit in bytes; zero or less means no FileSystemWatcher. A positive value also
        /// makes the seconds-resolution mask the default suffix, even when time switching is on
        /// too.
        /// </summary>
        private int m_nMaxSize = 0;

        /// <summary>
        /// Set while a switch is running; each trigger checks both flags, so a trigger that arrives
        /// during any switch is dropped rather than queued.
        /// </summary>
        private bool m_bWithinSwitchingBySize = false;
        private bool m_bWithinSwitchingByTime = false;

        private System.Threading.Timer m_tm = null;
        private FileSystemWatcher m_watcher = null;

        private readonly string m_defSwitchBySizeMask = "yyyyMMdd-HHmmss";
        /// <summary>
        /// Indexed by the Period value: Day and Week give a day-resolution suffix, Minute and Hour
        /// a minute-resolution one, Month a month-resolution one.
        /// </summary>
        private readonly string[] m_defSwitchByTimeMasks = new string[] 
            { "yyyyMMdd", "yyyyMMdd-HHmm", "yyyyMMdd-HHmm", "yyyyMMdd", "yyyyMM" };

        /// <summary>
        /// When non-empty, overrides both default masks for every switch.
        /// </summary>
        private string m_strCustomMask = "";

        private readonly bool m_bOverwrite;
        /// <summary>
        /// Composite format string: {0} receives the suffix and {1} the base log's m_StartTS, so
        /// "app_{0}.log" with suffix S becomes "app_S.log".
        /// </summary>
        private readonly string m_strSeedFileName = "";
        private string m_strFileName = "";

        /// <summary>
        /// Every suffix this instance has issued; it is never cleared, so a suffix repeating later
        /// still gets a counter, and it grows by one entry per switch.
        /// </summary>
        private readonly System.Collections.Hashtable m_mapFileNamesUsed = new System.Collections.Hashtable();

        /// <summary>
        /// Integer overload that casts to LogFileType and delegates.
        /// </summary>
        public ThreadSafeMultiFileLog(string SeedFileName, bool Overwrite, int FileType)
            : this(SeedFileName, Overwrite, (LogFileType)FileType)
        {
        }

        public ThreadSafeMultiFileLog(string SeedFileName, bool Overwrite, LogFileType FileType)
        {
            // Empty strings are rejected the same way as null, both with ArgumentNullException.
            if (SeedFileName == null || SeedFileName.Length == 0)
                throw new ArgumentNullException("SeedFileName", "Missing");

            m_strSeedFileName = SeedFileName;
            m_bOverwrite = Overwrite;
            m_EntryType = FileType;

            // m_Type decides which writer ObtainWriter creates; a FileType outside these three
            // cases leaves m_Type at whatever the base class set.
            switch (FileType)
            {
                case LogFileType.Html:
                    m_Type = LogType.ThreadSafeMultiHtmlFileLog;
                    break;
                case LogFileType.Text:
                    m_Type = LogType.ThreadSafeMultiTextFileLog;
                    break;
                case LogFileType.Xml:
                    m_Type = LogType.ThreadSafeMultiXmlFileLog;
                    break;
            }
        }

        /// <summary>
        /// Integer variant that casts each number to its enum; values outside the enums are not
        /// checked here.
        /// </summary>
        public void _ConfigureRules(int Period, int StartOfWeek, bool SwitchByTime, int MaxSize, string FileMask, bool UseUTCTime)
        {
            ConfigureRules((Period)Period, (StartOfWeek)StartOfWeek, SwitchByTime, MaxSize, FileMask, UseUTCTime);
        }

        public void ConfigureRules(Period Period, StartOfWeek StartOfWeek, bool SwitchByTime, int MaxSize, string FileMask, bool UseUTCTime)
        {
            // Disposes the timer and watcher and stops the base log, so the new rules only take
            // effect on the next Start.
            Stop();

            m_Period = Period;
            m_StartOfWeek = StartOfWeek;
            m_bSwitchByTime = SwitchByTime;
            m_bUseUTCTime = UseUTCTime;
            m_nMaxSize = MaxSize;

            // Null keeps the previous mask, while an empty string clears it so the default masks
            // apply again.
            if (FileMask != null)
                m_strCustomMask = FileMask;
        }

        /// <summary>
        /// Each preset passes MaxSize 0, an empty mask and local time, so it also turns off size
        /// switching and any custom mask set earlier.
        /// </summary>
        public void SetMonthlyLog()
        {
            ConfigureRules(Period.Month, StartOfWeek.Sunday, true, 0, "", false);
        }

        public void SetWeeklyLogs(StartOfWeek sow)
        {
            ConfigureRules(Period.Week, sow, true, 0, "", false);
        }

        public void SetDailyLogs()
        {
            ConfigureRules(Period.Day, StartOfWeek.Sunday, true, 0, "", false);
        }

        public void SetHourlyLogs()
        {
            ConfigureRules(Period.Hour, StartOfWeek.Sunday, true, 0, "", false);
        }

        public void SetMinuteLogs()
        {
            ConfigureRules(Period.Minute, StartOfWeek.Sunday, true, 0, "", false);
        }

        /// <summary>
        /// Leaves the time rules as they are, so time and size switching can both be active.
        /// </summary>
        public void MonitorForSize(int nMaxSize)
        {
            Stop();

            m_nMaxSize = nMaxSize;
        }

        public void SetCustomMask(string strMask)
        {
            Stop();
            m_strCustomMask = strMask;
        }

        /// <summary>
        /// The usage count is raised before the watchers are fetched; _Dispose lowers it again only
        /// when this list is non-null.
        /// </summary>
        public void AddLifeTimeWatchers(ConfigurationNode cfgLifeTime)
        {
            Singleton<LogFileLifetimeController>.AddSubsystemUsage();
            m_lstLifetimeWatchers = Singleton<LogFileLifetimeController>.Instance.AddLifetimeWatchers(cfgLifeTime);
        }

        protected override void _Dispose()
        {
            // Base disposal runs first, then every lifetime watcher is handed back to the
            // controller.
            base._Dispose();

            if (m_lstLifetimeWatchers != null)
            {
                foreach (LogFileLifetimeWatcher l in m_lstLifetimeWatchers)
                {
                    Singleton<LogFileLifetimeController>.Instance.FinishWatching(l);
                }

                Singleton<LogFileLifetimeController>.RemoveSubsystemUsage();
                m_lstLifetimeWatchers = null;
            }
        }

        /// <summary>
        /// Order matters: the name is created first because ObtainWriter and InitWatcher both use
        /// m_strFileName, and the timer and watcher are rebuilt last so they refer to the new file.
        /// </summary>
        private void SwitchWriter()
        {
            m_strFileName = CreateFileName();
            IWriter writer = ObtainWriter(m_strFileName);
            m_UnderlyingWriter = writer;
            // The output thread is given the new writer before the previous one is disposed below.
            m_OutputThread.ReplaceWriter(writer, true);

            // Dispose of the previous writer:
            IWriter preDisp = m_DisposableWriter;
            if (preDisp != null)
            {
                Log.DisposeWriter(preDisp);
            }
            m_DisposableWriter = writer;

            // Re-created on every switch: the timer counts down to the boundary after now, and the
            // watcher is placed on the folder of the new file, which can differ if the seed
            // contains a formatted folder.
            InitTimer();
            InitWatcher();
        }

        /// <summary>
        /// Returns null for any m_Type other than the three multi-file types.
        /// </summary>
        private IWriter ObtainWriter(string strFileName)
        {
            switch (m_Type)
            {
                case LogType.ThreadSafeMultiTextFileLog:
                    return new FileWriter(strFileName, m_bOverwrite);
                case LogType.ThreadSafeMultiHtmlFileLog:
                    return new HtmlFileWriter(strFileName, m_bOverwrite);
                case LogType.ThreadSafeMultiXmlFileLog:
                    return new XmlWriter(strFileName, m_bOverwrite);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Claims the switch under the lock, runs SwitchWriter outside it, then releases the claim;
        /// returns at once if a time or size switch is already running.
        /// </summary>
        private void SwitchByTime()
        {
            lock (this)
            {
                if (m_bWithinSwitchingByTime) return;
                if (m_bWithinSwitchingBySize) return;
                m_bWithinSwitchingByTime = true;
            }

            SwitchWriter();

            lock (this)
            {
                m_bWithinSwitchingByTime = false;
            }
        }

        /// <summary>
        /// Same claim-and-release pattern as SwitchByTime, with the size flag, so the two triggers
        /// never switch at the same time.
        /// </summary>
        private void SwitchBySize()
        {
            lock (this)
            {
                if (m_bWithinSwitchingByTime) return;
                if (m_bWithinSwitchingBySize) return;
                m_bWithinSwitchingBySize = true;
            }

            SwitchWriter();

            lock (this)
            {
                m_bWithinSwitchingBySize = false;
            }
        }

        private System.TimeSpan GetElapsedTimeToNextEvent()
        {
            return GetElapsedTimeToNextEvent(DateTime.Now);
        }

        /// <summary>
        /// Returns the span from dtFrom to the start of the next period, found by adding one period
        /// and truncating to its start. dtTarget keeps its initial value of now only if m_Period
        /// matches no case.
        /// </summary>
        private System.TimeSpan GetElapsedTimeToNextEvent(DateTime dtFrom)
        {
            DateTime dtTarget = System.DateTime.Now;

            switch (m_Period)
            {
                case Period.Month:
                    // Adding one month and resetting to day 1 midnight gives the first of the next
                    // month whatever day dtFrom was.
                    dtTarget = dtFrom.AddMonths(1);
                    dtTarget = new DateTime(dtTarget.Year, dtTarget.Month, 1, 0, 0, 0, 0);
                    break;

                case Period.Week:
                    {
                        System.DayOfWeek dayOfWeek = dtFrom.DayOfWeek;
                        int nDayOfWeek = Convert.ToInt32(dayOfWeek);
                        int nCountdownInDays;

                        // DayOfWeek counts Sunday as 0; from a Wednesday (3), Sunday start gives 7
                        // - 3 = 4 days, and Monday start gives 7 - (3 + 6) % 7 = 5 days, both
                        // landing on that weekday. On the start day itself both give 7, so a whole
                        // week.
                        if (m_StartOfWeek == StartOfWeek.Sunday)
                            nCountdownInDays = 7 - nDayOfWeek;
                        else if (m_StartOfWeek == StartOfWeek.Monday)
                            nCountdownInDays = 7 - (nDayOfWeek + 6) % 7;
                        else
                            nCountdownInDays = 7;

                        // Truncating to midnight makes the switch happen at the start of that day,
                        // not at the current time of day.
                        dtTarget = dtFrom.AddDays(nCountdownInDays);
                        dtTarget = new DateTime(dtTarget.Year, dtTarget.Month, dtTarget.Day, 0, 0, 0, 0);
                    }
                    break;

                case Period.Day:
                    dtTarget = dtFrom.AddDays(1);
                    dtTarget = new DateTime(dtTarget.Year, dtTarget.Month, dtTarget.Day, 0, 0, 0, 0);
                    break;

                case Period.Hour:
                    // From 14:37 this gives 15:00, a span of 23 minutes; AddHours before
                    // truncation handles crossing midnight.
                    dtTarget = dtFrom.AddHours(1);
                    dtTarget = new DateTime(dtTarget.Year, dtTarget.Month, dtTarget.Day, dtTarget.Hour, 0, 0, 0);
                    break;

                case Period.Minute:
                    // From 14:37:20 this gives 14:38:00, a span of 40 seconds.
                    dtTarget = dtFrom.AddMinutes(1);
                    dtTarget = new DateTime(dtTarget.Year, dtTarget.Month, dtTarget.Day, dtTarget.Hour, dtTarget.Minute, 0, 0);
                    break;
            }

            return (dtTarget - dtFrom);
        }

        /// <summary>
        /// Picks the mask (custom, else the size mask if a limit is set, else the Period default),
        /// formats the current time with it, and makes the result unique within this instance.
        /// </summary>
        private string CreateFileNameSuffix()
        {
            string strMask;

            if (m_strCustomMask.Length==0)
            {
                if (m_nMaxSize > 0)
                    strMask = m_defSwitchBySizeMask;
                else
                    strMask = m_defSwitchByTimeMasks[Convert.ToInt32(m_Period)];
            }
            else
                strMask = m_strCustomMask;

            // The suffix follows m_bUseUTCTime, while GetElapsedTimeToNextEvent always computes
            // boundaries from local time.
            DateTime dt = m_bUseUTCTime ? DateTime.UtcNow : DateTime.Now;
            string strSuffix = dt.ToString(strMask);

            string strSuffixUsed = strSuffix;
            int nExt = 0;
            // A repeated suffix S becomes S_01, then S_02 and so on, with two-digit counters; the
            // first free form is recorded and returned.
            while (m_mapFileNamesUsed.Contains(strSuffixUsed))
            {
                ++nExt;
                strSuffixUsed = strSuffix + "_" + nExt.ToString("00");
            }
            strSuffix = strSuffixUsed;
            m_mapFileNamesUsed.Add(strSuffix, strSuffix);

            return strSuffix;
        }

        private string CreateFileName()
        {
            // The suffix is created, and so recorded as used, each time a file name is built.
            return string.Format(m_strSeedFileName, CreateFileNameSuffix(), m_StartTS);
        }

        /// <summary>
        /// If a timer or watcher already exists, this returns before base.Start is called;
        /// otherwise the first file is opened under the lock and then the base log starts.
        /// </summary>
        public override void Start()
        {
            lock (this)
            {
                if (m_tm != null) return;
                if (m_watcher != null) return;
                SwitchWriter();
            }

            base.Start();
        }

        public override void Stop()
        {
            FileSystemWatcher watcher=null;
            lock (this)
            {                
				// The timer is disposed inside the lock so a callback that runs afterwards finds
				// m_tm null and returns.
				if (m_tm != null)
					m_tm.Dispose ();
                watcher = m_watcher;
                m_tm = null;
                m_watcher = null;
            }

            // The watcher is disposed after the lock is released, so the lock is not held during
            // disposal.
            if (watcher != null)
                watcher.Dispose();

            base.Stop();
        }

        /// <summary>
        /// Replaces any existing timer; with time switching off, none is created and m_tm stays
        /// null.
        /// </summary>
        private void InitTimer()
        {
            lock (this)
            {
                if (m_tm != null)
                {
                    m_tm.Dispose();
                    m_tm = null;
                }

                if (m_bSwitchByTime)
                {
                    System.TimeSpan span = GetElapsedTimeToNextEvent();

                    // First fires at the next boundary and then every hour, but each callback
                    // switches files, and SwitchWriter rebuilds this timer from the new boundary.
                    m_tm = new System.Threading.Timer(
                        new System.Threading.TimerCallback(OnTimer)
                        , null // for: "object state"
                        , span
                        , new System.TimeSpan(1, 0, 0)
                        );
                }
            }
        }

        /// <summary>
        /// Replaces any existing watcher; only a positive m_nMaxSize creates one.
        /// </summary>
        private void InitWatcher()
        {
            lock (this)
            {
                if (m_watcher != null)
                {
                    m_watcher.Dispose();
                    m_watcher = null;
                }

                if (m_nMaxSize > 0)
                {
                    // FileSystemWatcher from .NET:
                    string strFolderPath = System.IO.Path.GetDirectoryName(FileWriter.NormalizeFileName(m_strFileName));
                    m_watcher = new FileSystemWatcher();
                    m_watcher.Path = strFolderPath;
                    // Size changes of any file in that folder raise Changed; m_watcher_Changed
                    // filters out other files.
                    m_watcher.NotifyFilter = NotifyFilters.Size;
                    m_watcher.Changed += new FileSystemEventHandler(m_watcher_Changed);
                    m_watcher.EnableRaisingEvents = true;
                }
            }
        }

        /// <summary>
        /// Returns if Stop has already cleared the timer; otherwise tries a time switch, which is
        /// skipped if another switch is running.
        /// </summary>
        private void OnTimer(object state)
        {
            lock (this)
            {
                if (m_tm == null)
                    return;
            }

            SwitchByTime();
        }

        /// <summary>
        /// Reads the current file's length and switches when it exceeds the limit; returns if the
        /// log was stopped.
        /// </summary>
        private void OnSizeChanged()
        {
            lock (this)
            {
                if (m_watcher == null)
                    return;
            }

            long lFileSize = 0;

            try
            {
                try
                {
                    System.IO.FileInfo file = new System.IO.FileInfo(FileWriter.NormalizeFileName(m_strFileName));
                    lFileSize = file.Length;
                }
                catch (Exception)
                {
                    // If the file cannot be read, for example because it is not there yet, this
                    // event is ignored and a later size change checks again.
                    return;
                }
            }
            finally
            {
            }

            // Strictly greater: with a 1000-byte limit, a 1000-byte file stays and a 1001-byte
            // file triggers a switch.
            if (lFileSize > m_nMaxSize)
            {
                SwitchBySize();
            }
        }

        private void m_watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
        {
            // Compares full paths case-insensitively, so only the file this log is writing to
            // counts.
            if (e.FullPath.ToUpper() == FileWriter.NormalizeFileName(m_strFileName).ToUpper())
                OnSizeChanged();
        }
    }

    #endregion

    #region Auxiliary classes

    /// <summary>
    /// Every instance carries the same fixed message, with optional extra details and an inner
    /// exception.
    /// </summary>
    internal class LoggingException : EVRIVIK.Instrumentation.InstrumentedException
    {
        private const string constLoggingExceptionMessage = "Logging Action Failed";

        public LoggingException() : base(constLoggingExceptionMessage) { }
        public LoggingException(string additionalDetails)
            : base(constLoggingExceptionMessage, additionalDetails)
        {
        }
        public LoggingException(System.Exception inner) : base(constLoggingExceptionMessage, inner) { }
        public LoggingException(string additionalDetails, System.Exception inner)
            : base(constLoggingExceptionMessage, additionalDetails, inner)
        {
        }
    }

    /// <summary>
    /// Raised by EventLogWriter.Write when writing under the built-in source fails.
    /// </summary>
    internal class LoggingSecurityException : EVRIVIK.Instrumentation.InstrumentedException
    {
        public LoggingSecurityException(System.Exception ex)
            : base("Access to Logging Denied", ex)
        {
        }
    }

    /// <summary>
    /// Counts writes for one writer and flushes it once the count reaches the shared threshold; the
    /// writer's Flush is expected to call ResetWritesCount.
    /// </summary>
    public class AutoFlush
    {
        /// <summary>
        /// Static and public, so a change affects every AutoFlush at once, including counts already
        /// under way.
        /// </summary>
        public static int NumberOfWritesBeforeFlush = 1000;

        private int m_nWrites = 0;
        private readonly IWriter m_Writer;
        private object m_Lock = new object();

        internal AutoFlush(IWriter writer)
        {
            m_Writer = writer;
        }

        /// <summary>
        /// Only the counter is guarded by the lock; the flush runs after the lock is released.
        /// Until the writer resets the count, every later write asks for another flush.
        /// </summary>
        internal void CountWrite()
        {
            bool bNeedsFlush = false;

            {
                lock (m_Lock)
                {
                    ++m_nWrites;
                    if (m_nWrites >= NumberOfWritesBeforeFlush)
                        bNeedsFlush = true;
                }

                if (bNeedsFlush)
                    m_Writer.Flush(false);
            }
        }

        /// <summary>
        /// Called from StreamWriter.Flush, so any flush, automatic or explicit, starts the count
        /// again.
        /// </summary>
        internal void ResetWritesCount()
        {
            lock (m_Lock)
            {
                m_nWrites = 0;
            }
        }
    }

    #endregion

    #region TraceWriter

    // SLOW!
    public class TraceWriter : IWriter
    {
        /// <summary>
        /// One lock key shared by every TraceWriter, so output from all instances is serialized.
        /// </summary>
        private static readonly string s_Lock = typeof(TraceWriter).FullName;

        /// <summary>
        /// This static overload takes no lock, unlike Write(WriteRequest).
        /// </summary>
        public static void Write(string strText)
        {
            System.Diagnostics.Trace.WriteLine(strText);
        }


        #region IWriter Members

        public void Write(WriteRequest req)
        {
            lock (s_Lock)
            {
                // Each request is written as one line with empty extra prefixes.
                System.Diagnostics.Trace.WriteLine(CommonPrefixing.PrepareOutputLineForTextOutput(req, "", ""));
            }
        }

        public void Flush(bool blocking)
        {
            lock (s_Lock)
            {
                System.Diagnostics.Trace.Flush();
            }
        }

        public void Close()
        {
            // Close only flushes; there is nothing for this writer to release.
            this.Flush(true);
        }

        #endregion
    }

    #endregion

    #region DebugWriter

    // SLOW!
    public class DebugWriter : IWriter
    {
        private static readonly string s_Lock = typeof(DebugWriter).FullName;

        public static void Write(string strText)
        {
        }


        #region IWriter Members

        public void Write(WriteRequest req)
        {
            lock (s_Lock)
            {
            }
        }

        public void Flush(bool blocking)
        {
            lock (s_Lock)
            {
            }
        }

        public void Close()
        {
            this.Flush(true);
        }

        #endregion
    }

    #endregion

    #region ConsoleWriter

    // SLOW!
    public class ConsoleWriter : IWriter
    {
        /// <summary>
        /// Name of the enum element property read by the static constructor to get each level's
        /// console colour.
        /// </summary>
        internal const string LoggingLevelProperty_ConsoleColor = "ConsoleColor";

        private static readonly string s_Lock = typeof(ConsoleWriter).FullName;

        private static bool s_ColorSupport = true;

        private static Dictionary<LoggingLevel, System.ConsoleColor> s_Colors = new Dictionary<LoggingLevel, System.ConsoleColor>();

        /// <summary>
        /// Builds the level-to-colour map from the ConsoleColor property of each LoggingLevel
        /// element, falling back to Gray when the property is blank.
        /// </summary>
        static ConsoleWriter()
        {
            List<EVRIVIK.Reflection.EnumElement> enums = EVRIVIK.Reflection.EnumElement.ConstructList<LoggingLevel>();
            foreach (var e in enums)
            {
                StringValue enumVal = e.Properties[LoggingLevelProperty_ConsoleColor];
                s_Colors[e.GetEnumValue<LoggingLevel>()] = (System.ConsoleColor)(enumVal.IsNotBlank ?
                                                                                  (int)enumVal.ToEnum<System.ConsoleColor>() :
                                                                                  (int)System.ConsoleColor.Gray);
            }
        }

        private static System.ConsoleColor s_PrefixColor = System.ConsoleColor.White;
        private static System.ConsoleColor s_DetailsColor = System.ConsoleColor.Gray;
        private static System.ConsoleColor s_ContextColor = System.ConsoleColor.Gray;
        private static System.ConsoleColor s_HeadlineColor = System.ConsoleColor.White;
        /// <summary>
        /// Black is used as a marker: when the headline colour is Black, the headline takes the
        /// level's colour instead.
        /// </summary>
        private static bool HeadlineUseLevelColor { get { return s_HeadlineColor == System.ConsoleColor.Black; } }

        #region IWriter Members

        /// <summary>
        /// Writes prefix, level and headline on one line, then the context line and the details,
        /// each in its own colour, all under the class-wide lock so lines from different threads do
        /// not interleave.
        /// </summary>
        public void Write(WriteRequest req)
        {
            lock (s_Lock)
            {
                if (!s_ColorSupport)
                {
                    System.Console.WriteLine(CommonPrefixing.PrepareOutputLineForTextOutput(req, "", ""));
                }
                else
                {
                    CommonPrefixing.TextOutputElements textElements = CommonPrefixing.PrepareOutputLineElements(req, "", "");

                    // Save/Restore colors:
                    System.ConsoleColor orgForegroundColor = System.Console.ForegroundColor;
                    System.ConsoleColor orgBackgroundColor = System.Console.BackgroundColor;

                    try
                    {
                        // The background is forced to Black while writing, and the finally block
                        // restores both original colours even if a write throws.
                        System.Console.BackgroundColor = System.ConsoleColor.Black;

                        if (textElements.Prefix.IsNotEmpty())
                        {
                            System.Console.ForegroundColor = s_PrefixColor;
                            System.Console.Write(textElements.Prefix);
                            System.Console.Write(" ");
                        }

                        if (textElements.Level.IsNotEmpty())
                        {
                            // The level text is coloured from the map built by the static
                            // constructor.
                            System.Console.ForegroundColor = s_Colors[req.Level];
                            System.Console.Write(textElements.Level);
                            System.Console.Write(" ");
                        }

                        if (textElements.Headline.IsNotEmpty())
                        {
                            System.Console.ForegroundColor = HeadlineUseLevelColor ? s_Colors[req.Level] : s_HeadlineColor;
                            System.Console.WriteLine(textElements.Headline);
                        }

                        if (textElements.ExtraContextLine.IsNotEmpty())
                        {
                            System.Console.ForegroundColor = s_ContextColor;
                            System.Console.WriteLine(textElements.ExtraContextLine);
                        }

                        if (textElements.Details.IsNotEmpty())
                        {
                            System.Console.ForegroundColor = s_DetailsColor;
                            System.Console.WriteLine(textElements.Details);
                        }
                    }
                    finally
                    {
                        // Restore colours:
                        System.Console.ForegroundColor = orgForegroundColor;
                        System.Console.BackgroundColor = orgBackgroundColor;
                    }
                }
            }
        }

        public void Flush(bool blocking)
        {
            lock (s_Lock)
            {
                // Flushes the shared console output under the same lock used for writing.
                System.Console.Out.Flush();
            }
        }

        public void Close()
        {
            this.Flush(true);
        }

        #endregion
    }

    #endregion

    #region EventLogWriter

    public class EventLogWriter : IWriter, IDisposable
    {
        /// <summary>
        /// Uses the "Application" log on the local machine.
        /// </summary>
        public EventLogWriter(string sourceName)
            : this("Application", sourceName)
        {
            
        }

        /// <summary>
        /// "." is the local machine.
        /// </summary>
        public EventLogWriter(string logName, string sourceName)
            : this(logName, sourceName, ".")
        {
        }

        public EventLogWriter(string logName, string sourceName, string machineName)
        {
            // A null or empty machine name falls back to the local machine.
            if (string.IsNullOrEmpty(machineName)) machineName = ".";

            this.Log = new System.Diagnostics.EventLog(logName, machineName, sourceName);
        }

        internal const string constInternalEventLogSource = "EVRIVIK.Common.Instrumentation";
        internal static EventLogWriter s_BuiltInWriter;

        /// <summary>
        /// The built-in writer uses the framework's own source name in the Application log.
        /// </summary>
        static EventLogWriter()
        {
            s_BuiltInWriter = new EventLogWriter(constInternalEventLogSource);
        }

        public static EventLogWriter BuiltIn { get { return s_BuiltInWriter; } }

        public System.Diagnostics.EventLog Log { get; private set; }

        public void Dispose()
        {
            if (this.Log != null)
            {
                this.Log.Dispose();
                this.Log = null;
            }
        }

        /// <summary>
        /// Creates the event source on the log and machine of this writer when it is not yet
        /// registered.
        /// </summary>
        public void EnsureDeployment()
        {
            if (!System.Diagnostics.EventLog.SourceExists(this.Log.Source))
            {
                System.Diagnostics.EventSourceCreationData eventSourceData = new System.Diagnostics.EventSourceCreationData(this.Log.Source, this.Log.Log);
                eventSourceData.MachineName = this.Log.MachineName;
                System.Diagnostics.EventLog.CreateEventSource(eventSourceData);
            }
        }

        /// <summary>
        /// Maps the request to an entry type and writes one text entry; failures are traced, not
        /// thrown to the caller.
        /// </summary>
        public void Write(WriteRequest req)
        {
            System.Diagnostics.EventLogEntryType eventType;
            MatchToType(req.Level, req.Category, out eventType);

            string strMessage = CommonPrefixing.PrepareOutputLineForTextOutput(req, "", "");

            try
            {
                this.Log.WriteEntry(strMessage, eventType);
            }
            catch (Exception ex)
            {
                // The exception type traced depends on the source: the built-in source reports
                // LoggingSecurityException, any other LoggingException.
                if (this.Log.Source == constInternalEventLogSource)
                {
                    // This was a pure, internal attempt to use Logging Framework for EventLog Logging:
                    LoggingSecurityException exNew = new LoggingSecurityException(ex);
                    EVRIVIK.Instrumentation.ExceptionInstrumentation.Trace(exNew, EVRIVIK.Instrumentation.ExceptionInstrumentation.TraceDetails.Full);
                }
                else
                {
                    // An external attempt, result of a direct call to EventLogWriter within the code:
                    LoggingException exNew = new LoggingException("EventLogWriter.Write", ex);
                    EVRIVIK.Instrumentation.ExceptionInstrumentation.Trace(exNew, EVRIVIK.Instrumentation.ExceptionInstrumentation.TraceDetails.Full);
                }
            }
        }

        /// <summary>
        /// A defined level decides the type, and levels not listed stay Information. Only for
        /// LoggingLevel.Undefined is the category string matched against EventLogEntryType names,
        /// for example "Warning", with Information when nothing matches.
        /// </summary>
        private bool MatchToType(LoggingLevel level, string strType, out System.Diagnostics.EventLogEntryType type)
        {
            type = System.Diagnostics.EventLogEntryType.Information;

            if (level != LoggingLevel.Undefined)
            {
                switch (level)
                {
                    case LoggingLevel.FatalError:
                    case LoggingLevel.Error:
                    case LoggingLevel.ErrorLevel1:
                    case LoggingLevel.ErrorLevel2:
                    case LoggingLevel.ErrorLevel3:
                    case LoggingLevel.Exception:
                        type = System.Diagnostics.EventLogEntryType.Error;
                        break;

                    case LoggingLevel.Warning:
                    case LoggingLevel.WarningLevel1:
                    case LoggingLevel.WarningLevel2:
                    case LoggingLevel.WarningLevel3:
                        type = System.Diagnostics.EventLogEntryType.Warning;
                        break;

                    case LoggingLevel.Information:
                    case LoggingLevel.InformationLevel1:
                    case LoggingLevel.InformationLevel2:
                    case LoggingLevel.InformationLevel3:
                    case LoggingLevel.Trace:
                    case LoggingLevel.Debug:
                    case LoggingLevel.DebugDetailed:
                    case LoggingLevel.DebugDetailedLevel1:
                    case LoggingLevel.DebugDetailedLevel2:
                    case LoggingLevel.DebugDetailedLevel3:
                    case LoggingLevel.DebugSQL:
                    case LoggingLevel.DebugUltra:
                    case LoggingLevel.DebugUltraInsecure:
                        type = System.Diagnostics.EventLogEntryType.Information;
                        break;
                }

                // Returns false even when the level was mapped; Write ignores the return value.
                return false;
            }

            int nType;
            if (EVRIVIK.Reflection.EnumElement.Match(typeof(System.Diagnostics.EventLogEntryType), strType, out nType))
            {
                type = (System.Diagnostics.EventLogEntryType)nType;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing: each entry is written directly by WriteEntry.
        /// </summary>
        public void Flush(bool blocking)
        {
        }

        /// <summary>
        /// Closes the underlying EventLog; Dispose also releases it and sets Log to null.
        /// </summary>
        public void Close()
        {
            Flush(true);
            this.Log.Close();
        }
    }

    #endregion

    #region StreamWriter

    /// <summary>
    /// Every stream access takes m_Lock and re-checks m_stream, so a writer disposed on another
    /// thread makes later calls return quietly.
    /// </summary>
    public class StreamWriter : IWriter, IDisposable
    {
        private readonly AutoFlush m_Flush;
        protected System.IO.Stream m_stream = null;
        private object m_Lock = new object();

        /// <summary>
        /// For subclasses that assign m_stream themselves, as FileWriter does.
        /// </summary>
        protected StreamWriter()
        {
            m_Flush = new AutoFlush(this);
        }

        /// <summary>
        /// A non-writable stream is still stored, and the thrown exception is only traced; later
        /// writes skip it because they check CanWrite.
        /// </summary>
        public StreamWriter(System.IO.Stream stream)
        {
            try
            {
                m_stream = stream;

                if (!m_stream.CanWrite)
                {
                    throw new LoggingException("StreamWriter: Stream is not writable");
                }
            }
            catch (Exception ex)
            {
                EVRIVIK.Instrumentation.ExceptionInstrumentation.Trace(ex, EVRIVIK.Instrumentation.ExceptionInstrumentation.TraceDetails.Full);
            }

            m_Flush = new AutoFlush(this);
        }

        /// <summary>
        /// Closes, which flushes, then disposes the stream and sets it to null so every later call
        /// returns early.
        /// </summary>
        public virtual void Dispose()
        {
            Close();

            lock (m_Lock)
            {
                if (m_stream != null)
                    m_stream.Dispose();

                m_stream = null;
            }
        }

        /// <summary>
        /// Each request becomes one line ending in the platform newline, then counts toward the
        /// automatic flush.
        /// </summary>
        public virtual void Write(WriteRequest req)
        {
            string s = CommonPrefixing.PrepareOutputLineForTextOutput(req, "", "") + System.Environment.NewLine;
            OutputLine(s);

            m_Flush.CountWrite();
        }

        /// <summary>
        /// Returns when there is no stream; otherwise resets the write count and flushes, ignoring
        /// any flush failure.
        /// </summary>
        public virtual void Flush(bool blocking)
        {
            lock (m_Lock)
            {
                if (m_stream == null)
                    return;
            }

            m_Flush.ResetWritesCount();

            lock (m_Lock)
            {
                try
                {
                    if (m_stream != null && m_stream.CanWrite)
                        m_stream.Flush();
                }
                catch
                {
                }
            }

            System.GC.Collect();
        }

        /// <summary>
        /// Flushes first, then closes the stream; m_stream is left set, and Dispose is what clears
        /// it.
        /// </summary>
        public virtual void Close()
        {
            lock (m_Lock)
            {
                if (m_stream == null)
                    return;
            }

            Flush(true);

            lock (m_Lock)
            {
                try
                {
                    if (m_stream != null)
                        m_stream.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The text is encoded outside the lock; the second lock section re-checks the stream
        /// because it can be disposed between the two sections.
        /// </summary>
        protected void OutputLine(string strOut)
        {
            byte[] arr;

            lock (m_Lock)
            {
                if (m_stream == null)
                    return;
            }
          
            arr = EVRIVIK.IO.TextIO.DefaultEncoding.GetBytes(strOut);

            lock (m_Lock)
            {
                try
                {
                    if (m_stream != null && m_stream.CanWrite )
                    {
                        m_stream.Write(arr, 0, arr.Length);
                    }
                }
                catch
                {
                }
            }
        }
    }

    #endregion

    #region FileWriter

    /// <summary>
    /// Opens a file stream for StreamWriter; if opening fails, m_stream stays null and every write
    /// is silently skipped.
    /// </summary>
    public class FileWriter : StreamWriter
    {
        private static string s_RootFolder;

        /// <summary>
        /// The root defaults to the application's base directory.
        /// </summary>
        static FileWriter()
        {
            s_RootFolder = System.AppDomain.CurrentDomain.BaseDirectory;
        }

        public FileWriter(string strFileName, bool bOverwrite)
        {
            try
            {
                // Overwrite truncates an existing file, otherwise writing appends; FileShare.Read
                // allows other processes to read the file while it is open.
                m_stream = new System.IO.FileStream(NormalizeFileName(strFileName),
                                                     bOverwrite ? System.IO.FileMode.Create : System.IO.FileMode.Append, 
                                                     System.IO.FileAccess.Write, System.IO.FileShare.Read);
            }
            catch (Exception ex)
            {
                // The exception is traced with the file name and not rethrown, so the constructor
                // still succeeds.
                LoggingException exNew = new LoggingException("File Writer: " + strFileName, ex);
                EVRIVIK.Instrumentation.ExceptionInstrumentation.Trace(exNew, EVRIVIK.Instrumentation.ExceptionInstrumentation.TraceDetails.Full);
            }
        }

        /// <summary>
        /// Shared by every FileWriter and used by NormalizeFileName for relative names.
        /// </summary>
        internal static string RootFolder
        {
            get
            {
                return s_RootFolder;
            }
            set
            {
                s_RootFolder = value;
                // A relative value is resolved against the application's base directory and turned
                // into a full path; a rooted value is stored as given.
                if (!System.IO.Path.IsPathRooted(s_RootFolder))
                {
                    s_RootFolder = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, s_RootFolder);
                    System.IO.DirectoryInfo folder = new System.IO.DirectoryInfo(s_RootFolder);
                    s_RootFolder = folder.FullName;
                }
            }
        }
        
        /// <summary>
        /// Relative names are combined with RootFolder and expanded to a full path, so "logs\a.txt"
        /// becomes RootFolder\logs\a.txt; rooted names are returned unchanged.
        /// </summary>
        internal static string NormalizeFileName(string strFileName)
        {
            if (!System.IO.Path.IsPathRooted(strFileName))
            {
                strFileName = System.IO.Path.Combine(RootFolder, strFileName);
                System.IO.FileInfo file = new System.IO.FileInfo(strFileName);
                strFileName = file.FullName;
            }
            return strFileName;
        }
    }

    #endregion
}
