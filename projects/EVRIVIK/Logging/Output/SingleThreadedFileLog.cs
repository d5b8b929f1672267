/*
 * Creates an HTML, text or XML file log whose name is a composite format string. It can also
 * register lifetime watchers with a shared controller, and disposal releases them.
 */
using System;
using System.Collections.Generic;
using EVRIVIK.Configuration;
using EVRIVIK.Common;

namespace EVRIVIK.Logging.Output
{
    public class SingleThreadedFileLog : Log, ILifeTimeSupport
    {
        private List<LogFileLifetimeWatcher> m_lstLifetimeWatchers = null;

        /// <summary>
        /// Casts the integer to LogFileType and delegates to the typed constructor.
        /// </summary>
        public SingleThreadedFileLog(String FileName, bool Overwrite, Int32 FileType)
            : this(FileName, Overwrite, (LogFileType)FileType)
        {
        }

        public SingleThreadedFileLog(String FileName, bool Overwrite, LogFileType FileType)
        {
            if (String.IsNullOrEmpty(FileName))
                throw new ArgumentNullException("FileName", "Missing");

            // FileName is a format string in which {0} is the current time and {1} the start
            // stamp, which at this point is still the construction time because Start has not run.
            // For example, app_{0:yyyyMMdd}.log puts the current date in that pattern. Literal
            // braces must be doubled, or String.Format throws a FormatException.
            String tmpFn = String.Format(FileName, m_UTCTime ? DateTime.UtcNow : DateTime.Now, m_StartTS);

            m_EntryType = FileType;
            switch (FileType)
            {
                case LogFileType.Html:
                    m_OutputWriter = new HtmlFileWriter(tmpFn, Overwrite);
                    m_Type = LogType.SingleThreadedHtmlFileLog;
                    break;
                case LogFileType.Text:
                    m_OutputWriter = new FileWriter(tmpFn, Overwrite);
                    m_Type = LogType.SingleThreadedTextFileLog;
                    break;
                case LogFileType.Xml:
                    m_OutputWriter = new XmlWriter(tmpFn, Overwrite);
                    m_Type = LogType.SingleThreadedXmlFileLog;
                    break;
            }

            // Ownership is set only after the switch has chosen the writer.
            InitOwnership(true);
        }

        public void AddLifeTimeWatchers(ConfigurationNode cfgLifeTime)
        {
            // This registers one usage of the controller subsystem, and _Dispose releases it only
            // when the watcher list is not null.
            Singleton<LogFileLifetimeController>.AddSubsystemUsage();
            m_lstLifetimeWatchers = Singleton<LogFileLifetimeController>.Instance.AddLifetimeWatchers(cfgLifeTime);
        }

        protected override void _Dispose()
        {
            base._Dispose();

            // The list is set to null afterwards, so a second dispose skips this block and does
            // not release the usage twice.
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
