/*
 * Creates an HTML, text or XML file log through the thread-safe base, with its name built from a
 * format string. It can register lifetime watchers with a shared controller, and disposal releases
 * them.
 */
using System;
using System.Collections.Generic;
using EVRIVIK.Configuration;
using EVRIVIK.Common;

namespace EVRIVIK.Logging.Output
{
    public class ThreadSafeFileLog : ThreadSafeLog, ILifeTimeSupport
    {
        private List<LogFileLifetimeWatcher> m_lstLifetimeWatchers = null;

        /// <summary>
        /// Casts the integer to LogFileType and delegates to the typed constructor.
        /// </summary>
        public ThreadSafeFileLog(String FileName, bool Overwrite, Int32 FileType)
            : this(FileName, Overwrite, (LogFileType)FileType)
        {
        }

        public ThreadSafeFileLog(String FileName, bool Overwrite, LogFileType FileType)
        {
            if (String.IsNullOrEmpty(FileName))
                throw new ArgumentNullException("FileName", "Missing");

            // {0} is the current time and {1} the start stamp, which here is still the
            // construction time. For example, app_{0:yyyyMMdd}.log puts the current date in that
            // pattern, and literal braces must be doubled or String.Format throws.
            String tmpFn = String.Format(FileName, m_UTCTime ? DateTime.UtcNow : DateTime.Now, m_StartTS);

            m_EntryType = FileType;
            switch (FileType)
            {
                case LogFileType.Html:
                    m_OutputWriter = new HtmlFileWriter(tmpFn, Overwrite);
                    m_Type = LogType.ThreadSafeHtmlFileLog;
                    break;
                case LogFileType.Text:
                    m_OutputWriter = new FileWriter(tmpFn, Overwrite);
                    m_Type = LogType.ThreadSafeTextFileLog;
                    break;
                case LogFileType.Xml:
                    m_OutputWriter = new XmlWriter(tmpFn, Overwrite);
                    m_Type = LogType.ThreadSafeXmlFileLog;
                    break;
            }

            // InitOwnership and then InitOutputThread run only after the switch has assigned the
            // writer.
            InitOwnership(true);
            InitOutputThread();
        }

        public void AddLifeTimeWatchers(ConfigurationNode cfgLifeTime)
        {
            // Each usage registered here is released once in _Dispose, and only while the watcher
            // list is not null.
            Singleton<LogFileLifetimeController>.AddSubsystemUsage();
            m_lstLifetimeWatchers = Singleton<LogFileLifetimeController>.Instance.AddLifetimeWatchers(cfgLifeTime);
        }

        protected override void _Dispose()
        {
            base._Dispose();

            // The list is set to null afterwards, so a repeated dispose skips this block.
            if (m_lstLifetimeWatchers != null)
            {
                foreach (LogFileLifetimeWatcher w in m_lstLifetimeWatchers)
                {
                    Singleton<LogFileLifetimeController>.Instance.FinishWatching(w);
                }

                Singleton<LogFileLifetimeController>.RemoveSubsystemUsage();
                m_lstLifetimeWatchers = null;
            }
        }
    }
}
