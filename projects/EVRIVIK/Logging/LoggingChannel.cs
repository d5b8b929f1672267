/*
 * Routes log entries from callers to one or more output logs and decides, for each entry, whether
 * it is written. A channel is set up from configuration or from an InitPrimaryTarget overload,
 * which creates the primary log. Console, trace or debug logs may be added beside it, and Start
 * must run before any Write reaches them. Each Write passes a category filter and a level check,
 * gets the calling thread's indent prefix, and is sent to every log in m_logs. Buffer collects
 * multi-part text, XML or HTML, may encrypt it on Commit, and then calls Write; Globals keeps the
 * shared console, trace and named channels.
 */
using System;
using System.Text;
using System.Data;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Threading;
using System.IO;

using EVRIVIK.Common;
using EVRIVIK.Configuration;
using EVRIVIK.IO;
using EVRIVIK.Instrumentation;
using EVRIVIK.Logging.Output;
using EVRIVIK.Reflection;
using EVRIVIK.Security.Crypt;

using LogType = EVRIVIK.Logging.Output.LogType;
using XmlWriter = System.Xml.XmlWriter;

namespace EVRIVIK.Logging
{
    /// <summary>
    /// Indent and context stacks live in ThreadObject instances. These are keyed by managed thread
    /// id when the channel is multithreaded and by one shared key otherwise. After Dispose, m_logs
    /// is null and every member that calls CheckDisposed throws LoggingException.
    /// </summary>
    public class LoggingChannel : ILog, IDisposable
    {
        #region Globals
        /// <summary>
        /// Process-wide registry holding lazily built console and trace channels plus a
        /// name-to-channel map filled from configuration. All three are guarded by the singleton's
        /// Lock scope.
        /// </summary>
        public class Globals : Singleton<Globals>
        {
            private Globals()
            {
            }

            /// <summary>
            /// Raised through OnValidateChannelParameters for each channel created by
            /// LoadNamedChannels. It receives the channel type and its StartUp property bag before
            /// the primary log is created, so subscribers see the parameters the factory will get.
            /// </summary>
            public static event ChannelParametersHandler ValidateChannelParameters;

            /// <summary>
            /// Named channels go first. The console and trace references are then swapped to null
            /// under the lock, so a later getter call builds fresh instances. Their Dispose runs
            /// after the lock is released, so a channel's shutdown never holds the registry lock.
            /// </summary>
            protected override void ExecuteDispose()
            {
                DisposeNamedChannels();

                LoggingChannel ConsoleChnnel = null;
                LoggingChannel TraceChannel = null;
                using (Lock())
                {
                    ConsoleChnnel = m_Console;
                    TraceChannel = m_Trace;
                    m_Console = null;
                    m_Trace = null;
                }

                if (ConsoleChnnel != null)
                {
                    ConsoleChnnel.Dispose();
                }
                if (TraceChannel != null)
                {
                    TraceChannel.Dispose();
                }
            }

            /// <summary>
            /// Static, so it can be handed to each channel as a ChannelParametersHandler; it does
            /// nothing when the event has no subscriber.
            /// </summary>
            static private void OnValidateChannelParameters(string name, NameValueCollection par)
            {
                if (ValidateChannelParameters != null) ValidateChannelParameters(name, par);
            }


            private LoggingChannel m_Console = null;
            /// <summary>
            /// Built on first use as a single-threaded channel (constructor argument false) with
            /// default level Information and a console log, then started. Creation happens under
            /// the lock, so concurrent first calls get the same instance.
            /// </summary>
            public static LoggingChannel Console
            {
                get
                {
                    using (Singleton<Globals>.Instance.Lock())
                    {
                        if (Singleton<Globals>.Instance.m_Console == null)
                        {
                            Singleton<Globals>.Instance.m_Console = new LoggingChannel(false);
                            Singleton<Globals>.Instance.m_Console.AssignDefaultLevel(LoggingLevel.Information);
                            Singleton<Globals>.Instance.m_Console.EnableConsole();
                            Singleton<Globals>.Instance.m_Console.Start();
                        }
                        return Singleton<Globals>.Instance.m_Console;
                    }
                }
            }

            private LoggingChannel m_Trace = null;
            /// <summary>
            /// Same lazy pattern as Console, but multithreaded, with default level Trace and
            /// writing to the trace output.
            /// </summary>
            public static LoggingChannel Trace
            {
                get
                {
                    using (Singleton<Globals>.Instance.Lock())
                    {
                        if (Singleton<Globals>.Instance.m_Trace == null)
                        {
                            Singleton<Globals>.Instance.m_Trace = new LoggingChannel(true);
                            Singleton<Globals>.Instance.m_Trace.AssignDefaultLevel(LoggingLevel.Trace);
                            Singleton<Globals>.Instance.m_Trace.EnableTrace();
                            Singleton<Globals>.Instance.m_Trace.Start();
                        }
                        return Singleton<Globals>.Instance.m_Trace;
                    }
                }
            }

            /// <summary>
            /// Keys are the configured Name values; the empty string is a valid key and serves as
            /// the root fallback in GetNamedChannel.
            /// </summary>
            private readonly Dictionary<string, LoggingChannel> m_NamedChannels = new Dictionary<string, LoggingChannel>();
            /// <summary>
            /// Each Channel node becomes a channel that is fully initialized, and so already
            /// started by Init, before it is stored. A repeated name, within one call or across
            /// calls, disposes the previous channel and keeps the newest. The registry lock is held
            /// while every Init runs.
            /// </summary>
            public void LoadNamedChannels(ConfigurationNode cfgLog)
            {
                using (Lock())
                {
                    ConfigurationNode[] cfgChannels = cfgLog.GetList("Channels", "Channel");
                    foreach (ConfigurationNode cfgChannel in cfgChannels)
                    {
                        string name = cfgChannel["Name"];
                        LoggingChannel Channel = new LoggingChannel();
                        // The hook must be set before Init, which invokes it just before creating
                        // the primary log.
                        Channel.AddParameterVerification(new ChannelParametersHandler(OnValidateChannelParameters));
                        Channel.Init(cfgChannel);
                        
                        if (m_NamedChannels.ContainsKey(name))
                        {
                            LoggingChannel ch = m_NamedChannels[name];
                            ch.Dispose();
                            m_NamedChannels[name] = Channel;
                        }
                        else
                        {
                            m_NamedChannels.Add(name, Channel);
                        }
                    }
                }
            }

            /// <summary>
            /// Copies and clears under the lock, then disposes outside it, so channel shutdown
            /// never runs while the lock is held.
            /// </summary>
            public void DisposeNamedChannels()
            {
                List<LoggingChannel> Channels = new List<LoggingChannel>();
                using (Lock())
                {
                    Channels.AddRange(m_NamedChannels.Values);
                    m_NamedChannels.Clear();
                }
                foreach(LoggingChannel channel in Channels) channel.Dispose();
            }

            private LoggingChannel _GetNamedChannel(string strName)
            {
                using (Lock())
                {
                    if (m_NamedChannels.ContainsKey(strName))
                        return m_NamedChannels[strName];

                    return null;
                }
            }

            /// <summary>
            /// Tries the name, then each shorter prefix made by cutting at the last dot, then the
            /// empty root name, and returns the first channel found. Example: "App.Data.Sql" tries
            /// "App.Data.Sql", "App.Data", "App" and, with bIncludeBlank, "". With bHierarchical
            /// false only the exact name is tried, and bIncludeBlank then has no effect. Returns
            /// null when nothing matches.
            /// </summary>
            public LoggingChannel GetNamedChannel(string strName, bool bHierarchical = true, bool bIncludeBlank = true)
            {
                List<string> Candidates = new List<string>();
                    
                Candidates.Add(strName);

                if (bHierarchical)
                {
                    // Each pass re-reads LastIndexOf on the shortened string, so the loop ends
                    // once no dot is left.
                    for (int i = strName.LastIndexOf('.'); i != -1; i = strName.LastIndexOf('.'))
                    {
                        strName = strName.SafeSubstring(0, i);
                        Candidates.Add(strName);
                    }

                    if (bIncludeBlank)
                    {
                        Candidates.Add("");
                    }
                }

                foreach (string Candidate in Candidates)
                {
                    LoggingChannel Channel = _GetNamedChannel(Candidate);
                    if (Channel != null) return Channel;
                }

                return null;
            }

            /// <summary>
            /// Candidates are the type's full name and each base type's full name up to, but not
            /// including, System.Object, then the root name when bIncludeRoot is set. Each
            /// candidate is resolved with the dot hierarchy but without the blank root. So for
            /// N.Derived deriving from N.Base the lookup order is N.Derived, N, N.Base, N, then "".
            /// The first match wins.
            /// </summary>
            public LoggingChannel GetObjectChannel(Type tp, bool bIncludeRoot = true)
            {
                List<string> Candidates = new List<string>();
                
                // The do-while makes the starting type itself a candidate even when it derives
                // directly from object.
                do
                {
                    Candidates.Add(tp.FullName);
                    tp = tp.BaseType;
                } while (tp.FullName != typeof(object).FullName);

                if (bIncludeRoot)
                    Candidates.Add("");

                foreach (string Candidate in Candidates)
                {
                    LoggingChannel Channel = GetNamedChannel(Candidate, true, false);
                    if (Channel != null) return Channel;
                }

                return null;
            }
        }
        #endregion

        #region Heartbeats
        /// <summary>
        /// Periodically writes a record to its channel so the output shows the process is alive.
        /// The timer exists only between Start and Stop, and Dispose just calls Stop, so a stopped
        /// heartbeat can be started again.
        /// </summary>
        public class HeartBeat : IDisposable
        {
            private readonly LoggingChannel m_Channel;
            /// <summary>
            /// Milliseconds; used both as the delay before the first record and as the interval
            /// between records.
            /// </summary>
            private readonly int m_Frequency = 300000; // 5 minutes
            private InstrumentedTimer m_HeartBeatTimer = null;
            private readonly LoggingLevel m_LogLevel = LoggingLevel.Trace;
            private readonly string m_SubjectText = "Active";

            public HeartBeat(LoggingChannel logChannel)
            {
                m_Channel = logChannel;
            }
            public HeartBeat(LoggingChannel logChannel, ConfigurationNode cfgHeartBeat)
            {
                m_Channel = logChannel;

                // Unlike subject text and level, which fall back to their defaults when blank,
                // Frequency takes whatever value the node yields.
                m_Frequency = cfgHeartBeat["Frequency"];

                StringValue subjectText = cfgHeartBeat["SubjectText"];
                StringValue logLevel = cfgHeartBeat["LogLevel"];

                if (subjectText.IsBlank == false) m_SubjectText = subjectText;
                if (logLevel.IsBlank == false) m_LogLevel = logLevel.ToEnum<LoggingLevel>();
            }

            public void Dispose()
            {
                Stop();
            }

            /// <summary>
            /// Creates a new timer on each call. The channel calls this from its own Start, or from
            /// EnableHeartBeat when it is already running.
            /// </summary>
            public void Start()
            {
                m_HeartBeatTimer = new InstrumentedTimer();
                m_HeartBeatTimer.SetTimerFunction(InsertHeartBeatRecord);
                m_HeartBeatTimer.Start(m_Frequency, m_Frequency);
            }
            public void Stop()
            {
                if (m_HeartBeatTimer != null)
                {
                    m_HeartBeatTimer.Stop();
                    m_HeartBeatTimer.Dispose();
                    m_HeartBeatTimer = null;
                }
            }

            /// <summary>
            /// Written with category HeartBeat and the vital-information dump as body, so the
            /// channel's category and level filters apply to it like any entry.
            /// </summary>
            private void InsertHeartBeatRecord()
            {
                m_Channel.Write(m_LogLevel, "HeartBeat", m_SubjectText, ContextInstrumentation.DumpVitalInformation());
            }
        }
        #endregion

        /// <summary>
        /// Read once when each channel's field initializer runs, so changing it affects only
        /// channels created afterwards.
        /// </summary>
        public static bool DefaultAcceptBlankCategories = true;
        /// <summary>
        /// The parameterless constructor builds a multithreaded channel.
        /// </summary>
        public LoggingChannel()
            : this(true)
        {
        }

        #region Constructors
        /// <summary>
        /// bMultiThreaded picks thread-safe log types in the InitPrimaryTarget overloads and
        /// per-thread keys in ThreadObject. InitPrimaryTarget(string, ...) later replaces it with
        /// the created log's own setting. The channel starts stopped, and Start is required before
        /// writes are emitted.
        /// </summary>
        public LoggingChannel(bool bMultiThreaded)
        {
            IsRunning = false;
            
            m_bMultiThreaded = bMultiThreaded;
         
            m_Indents = new ThreadObject<string>(this);
            m_Contexts = new ThreadObject<Context>(this);
        }

        /// <summary>
        /// Reports the current flag, which can change after InitPrimaryTarget.
        /// </summary>
        public bool ThreadSafe { get { return m_bMultiThreaded; } }

        #endregion

        #region File I/O Options
        /// <summary>
        /// Static: it sets FileWriter.RootFolder, so it affects every file-based log rather than
        /// one channel.
        /// </summary>
        public static void SetupFileRootFolder(string strBaseDirectory)
        {
            FileWriter.RootFolder = strBaseDirectory;
        }
        #endregion

        #region Intializations
        private bool m_bMultiThreaded;
        /// <summary>
        /// Format used by WriteEntry; taken from the primary log in InitPrimaryTarget(string, ...),
        /// otherwise it stays Text.
        /// </summary>
        private LogFileType m_entryType = LogFileType.Text;
        /// <summary>
        /// A fresh Guid for each channel instance.
        /// </summary>
        internal Guid Id = Guid.NewGuid();
        private HeartBeat m_HeartBeat = null;
        /// <summary>
        /// Slot name used by ThreadIdentity; set from Format/LotName in Init or by
        /// ConfigurePrefixingOptions.
        /// </summary>
        private string m_LotName = null;

        /// <summary>
        /// Both lists null means category filtering is off; see _PassCategory.
        /// </summary>
        private List<string> m_IncludedCategories = null;
        private List<string> m_ExcludedCategories = null;

        /// <summary>
        /// Activated is set to true only when Init finds an Encryption group. Profile names a
        /// SymmetricImplementationProvider entry used in Buffer.Commit, and an empty Profile means
        /// Symmetric.Encrypt. Default is the initial encryption choice for each new Buffer, and
        /// Debug switches encryption off even when activated.
        /// </summary>
        public class BufferEncryption
        {
            public bool Activated { get; set; }
            public string Profile { get; set; }
            public bool Default { get; set; }
            public bool Debug { get; set; }
        }

        /// <summary>
        /// Starts with every flag false, so buffers are not encrypted unless Init finds an
        /// Encryption group.
        /// </summary>
        private BufferEncryption m_Encryption = new BufferEncryption();

        /// <summary>
        /// Configures and starts the channel from a Channel node, and the order matters. The
        /// validation hook sees the StartUp parameters before the primary log is created, and
        /// MaxLevel is applied before Level because ConfigureChannelLevel reads m_MaxLevel.
        /// Active=false comes after both and overrides them. HeartBeat is read only after
        /// InitPrimaryTarget has set m_bMultiThreaded from the log. When no primary log is created,
        /// Init returns early and the channel is never started.
        /// </summary>
        public virtual void Init(ConfigurationNode cfgChannel)
        {
            NameValueCollection parTarget = null;
            NameValueCollection parFormat = null;
            NameValueCollection parFiles = null;

            ConfigurationNode cfgTarget = cfgChannel.GetGroup("StartUp");
            parTarget = cfgTarget.PropertyBag;

            if (cfgChannel.GroupExists("Format"))
            {
                ConfigurationNode cfgFormat = cfgChannel.GetGroup("Format");
                parFormat = cfgFormat.PropertyBag;

                NameValueCollectionAssistant AssistedParFormat = parFormat.AssistedCollection();

                // m_LotName is kept for ThreadIdentity; parFormat itself goes to the log factory
                // as prefixing options.
                m_LotName = AssistedParFormat["LotName"];
            }

            if (cfgChannel.GroupExists("MultiFile"))
            {
                ConfigurationNode cfgFiles = cfgChannel.GetGroup("MultiFile");
                parFiles = cfgFiles.PropertyBag;
            }

            string type = cfgChannel["Type"];
            // Set only by Globals.LoadNamedChannels; a channel configured any other way calls no
            // hook here.
            ChannelParametersHandler h = validateChannelParameters;
            if(h != null) h(type, parTarget);
            InitPrimaryTarget(type, parTarget, parFormat, parFiles);
            if (PrimaryLog == null)
            {
                return;
            }

            if (cfgChannel.SettingExists("EnableTrace"))
            {
                bool bTrace = cfgChannel["EnableTrace"].BoolValue;
                if (bTrace) EnableTrace();
            }
            if (cfgChannel.SettingExists("EnableConsole"))
            {
                bool bConsole = cfgChannel["EnableConsole"].BoolValue;
                if (bConsole) EnableConsole();
            }

            if (cfgChannel.GroupExists("Encryption"))
            {
                ConfigurationNode cfgEncryption = cfgChannel.GetGroup("Encryption");

                m_Encryption = new BufferEncryption();
                m_Encryption.Activated = true;
                // Activated is set to true before ObjectFromNode fills the object from the group.
                Serialize.ObjectFromNode(m_Encryption, cfgEncryption, true);
            }

            if (cfgChannel.SettingExists("MaxLevel"))
            {
                ApplyLevelFilter(cfgChannel["MaxLevel"]);
            }

            if (cfgChannel.SettingExists("Level"))
            {
                ConfigureChannelLevel(cfgChannel["Level"]);
            }
            
            if (cfgChannel.SettingExists("DefaultLevel"))
            {
                ConfigureDefaultLevel(cfgChannel["DefaultLevel"]);
            }
            if (cfgChannel.SettingExists("Active"))
            {
                // An inactive channel gets LoggingOff as both channel level and max filter, so
                // PassChannel fails and Start returns without starting the logs.
                bool bActive = cfgChannel["Active"];
                if (bActive == false)
                {
                    AssignChannelLevel(LoggingLevel.LoggingOff);
                    AssignLevelFilter(LoggingLevel.LoggingOff);
                }
            }

            // Lifetime watchers are added only when the primary log implements ILifeTimeSupport;
            // otherwise the Lifetime group is ignored.
            ILifeTimeSupport lifetimeSource = PrimaryLog as ILifeTimeSupport;
            if (lifetimeSource != null)
            {
                if (cfgChannel.GroupExists("Lifetime"))
                {
                    ConfigurationNode cfgLifeTimeManager = cfgChannel.GetGroup("Lifetime");
                    lifetimeSource.AddLifeTimeWatchers(cfgLifeTimeManager);
                }
            }
            // Heartbeats are configured only for multithreaded channels, judged by the flag just
            // taken from the primary log.
            if (m_bMultiThreaded)
            {
                if (cfgChannel.GroupExists("HeartBeat"))
                {
                    ConfigurationNode cfgHeartBeat = cfgChannel.GetGroup("HeartBeat");
                    EnableHeartBeat(cfgHeartBeat);
                }
            }

            // Each list assignment replaces any earlier list; _PassCategory shows how blank
            // acceptance, Included and Excluded combine.
            if (cfgChannel.GroupExists("CategoryFilter"))
            {
                ConfigurationNode cfgFilter = cfgChannel.GetGroup("CategoryFilter");

                if (cfgFilter.SettingExists("AcceptBlankCategories"))
                {
                    SetAcceptBlankCategories(cfgFilter["AcceptBlankCategories"]);
                }

                if (cfgFilter.ListExists("Included"))
                {
                    List<string> included = new List<string>();
                    StringValue[] includedCategories = cfgFilter.GetList("Included");
                    foreach (StringValue candidate in includedCategories) included.Add(candidate);
                    AssignIncludedCategories(included);
                }

                if (cfgFilter.ListExists("Excluded"))
                {
                    List<string> excluded = new List<string>();
                    StringValue[] excludedCategories = cfgFilter.GetList("Excluded");
                    foreach (StringValue candidate in excludedCategories) excluded.Add(candidate);
                    AssignExcludedCategories(excluded);
                }
            }

            // Starts the logs and heartbeat unless the level settings above have closed the
            // channel.
            Start();
        }

        public void InitPrimaryTarget(LogType type, NameValueCollection mapConstructor, NameValueCollection mapPrefixingOptions, NameValueCollection mapMultifile)
        {
            InitPrimaryTarget(type.ToString(), mapConstructor, mapPrefixingOptions, mapMultifile);
        }
        /// <summary>
        /// Central overload: the factory gets this channel, the type name and the three parameter
        /// bags. A null result leaves PrimaryLog null with nothing added to m_logs. Otherwise the
        /// cast requires a Log, and its threading mode and entry format override the channel's.
        /// Calling it again adds another log to m_logs and repoints PrimaryLog, while earlier logs
        /// keep receiving writes.
        /// </summary>
        public void InitPrimaryTarget(string type, NameValueCollection mapConstructor, NameValueCollection mapPrefixingOptions, NameValueCollection mapMultifile)
        {
            PrimaryLog = LogFactory.CreateLog(this, type, mapConstructor, mapPrefixingOptions, mapMultifile);
            if (PrimaryLog == null) return;
            m_logs.Add(PrimaryLog);
            m_bMultiThreaded = ((Log)PrimaryLog).IsMultiThreaded;
            m_entryType = ((Log)PrimaryLog).EntryType;
        }
        public void InitPrimaryTarget(string strFileName, bool bOverwrite)
        {
            InitPrimaryTarget(strFileName, bOverwrite, LogFileType.Text);
        }
        public void InitPrimaryTarget(string strFileName, bool bOverwrite, LogFileType fileType)
        {
            InitPrimaryTarget(strFileName, bOverwrite, fileType, false);
        }
        /// <summary>
        /// Maps the file format and threading mode to a LogType. bMultiFile names the path key
        /// SeedFileName instead of FileName and, only when multithreaded, selects a multi-file
        /// type. Example: Xml with multithreading and bMultiFile gives ThreadSafeMultiXmlFileLog;
        /// the same call on a single-threaded channel gives SingleThreadedXmlFileLog. Any other
        /// file type leaves NoLogging.
        /// </summary>
        public void InitPrimaryTarget(string strFileName, bool bOverwrite, LogFileType fileType, bool bMultiFile)
        {
            NameValueCollection mapConstructor = new NameValueCollection();
            mapConstructor[bMultiFile ? "SeedFileName" : "FileName"] = strFileName;
            mapConstructor["Overwrite"] = bOverwrite.DisplayedAsBooleanTrueFalse();
            mapConstructor["FileType"] = fileType.ToString();
            LogType type = LogType.NoLogging;
            switch (fileType)
            {
                case LogFileType.Html:
                    type = m_bMultiThreaded ? (bMultiFile ? LogType.ThreadSafeMultiHtmlFileLog : LogType.ThreadSafeHtmlFileLog) : LogType.SingleThreadedHtmlFileLog;
                    break;
                case LogFileType.Text:
                    type = m_bMultiThreaded ? (bMultiFile ? LogType.ThreadSafeMultiTextFileLog : LogType.ThreadSafeTextFileLog) : LogType.SingleThreadedTextFileLog;
                    break;
                case LogFileType.Xml:
                    type = m_bMultiThreaded ? (bMultiFile ? LogType.ThreadSafeMultiXmlFileLog : LogType.ThreadSafeXmlFileLog) : LogType.SingleThreadedXmlFileLog;
                    break;
            }
            InitPrimaryTarget(type, mapConstructor, null, null);
        }

        /// <summary>
        /// The event-log type is chosen from the current threading flag.
        /// </summary>
        public void InitPrimaryTarget(string strLogName, string strSourceName, string strMachineName)
        {
            NameValueCollection mapConstructor = new NameValueCollection();
            mapConstructor["LogName"] = strLogName;
            mapConstructor["SourceName"] = strSourceName;
            mapConstructor["MachineName"] = strMachineName;

            InitPrimaryTarget(m_bMultiThreaded ? LogType.ThreadSafeEventLog : LogType.SingleThreadedEventLog, mapConstructor, null, null);
        }

        /// <summary>
        /// Passes bCleanMail as false to the full overload.
        /// </summary>
        public void InitPrimaryTarget(string strSmtpServer, int nSmtpPort, string strSmtpUser, string strSmtpPassword, string strFrom, string strTo, string strSubjectPrefix, string strBodyPrefix, string strBodySuffix, bool bHTMLMail,
            SmtpDeliveryMethod method = SmtpDeliveryMethod.Network, string strPickupLocation="", bool bEnableSsl=false, MailPriority priority=MailPriority.Normal)
        {
            InitPrimaryTarget(strSmtpServer, nSmtpPort, strSmtpUser, strSmtpPassword, strFrom, strTo, strSubjectPrefix, strBodyPrefix, strBodySuffix, bHTMLMail, false, method, strPickupLocation, bEnableSsl, priority);
        }

        /// <summary>
        /// Packs the SMTP settings as strings keyed by name: booleans through
        /// DisplayedAsBooleanTrueFalse, enums by their names and the port by ToString.
        /// </summary>
        public void InitPrimaryTarget(string strSmtpServer, int nSmtpPort, string strSmtpUser, string strSmtpPassword, string strFrom, string strTo, string strSubjectPrefix, string strBodyPrefix, string strBodySuffix, bool bHTMLMail, bool bCleanMail,
            SmtpDeliveryMethod method = SmtpDeliveryMethod.Network, string strPickupLocation="", bool bEnableSsl=false, MailPriority priority=MailPriority.Normal)
        {
            NameValueCollection mapConstructor = new NameValueCollection();
            mapConstructor["SmtpServer"] = strSmtpServer;
            mapConstructor["SmtpPort"] = nSmtpPort.ToString();
            mapConstructor["SmtpUser"] = strSmtpUser;
            mapConstructor["SmtpPassword"] = strSmtpPassword;
            mapConstructor["From"] = strFrom;
            mapConstructor["To"] = strTo;
            mapConstructor["SubjectPrefix"] = strSubjectPrefix;
            mapConstructor["BodyPrefix"] = strBodyPrefix;
            mapConstructor["BodySuffix"] = strBodySuffix;
            mapConstructor["HTMLMail"] = bHTMLMail.DisplayedAsBooleanTrueFalse();
            mapConstructor["CleanMail"] = bCleanMail.DisplayedAsBooleanTrueFalse();
            mapConstructor["Method"] = method.ToString();
            mapConstructor["PickupLocation"] = strPickupLocation;
            mapConstructor["EnableSsl"] = bEnableSsl.DisplayedAsBooleanTrueFalse();
            mapConstructor["Priority"] = priority.ToString();

            InitPrimaryTarget(m_bMultiThreaded ? LogType.ThreadSafeEmailLog : LogType.SingleThreadedEmailLog, mapConstructor, null, null);
        }

        /// <summary>
        /// Uses a ready-made log as primary and points its Channel at this one; its threading mode
        /// and entry type are not read back here.
        /// </summary>
        public void InitPrimaryType(ILog log)
        {
            log.Channel = this;
            PrimaryLog = log;
            m_logs.Add(PrimaryLog);
        }
        /// <summary>
        /// Wraps the writer in ThreadSafeLog or Log according to the current threading flag.
        /// </summary>
        public void InitPrimaryType(IWriter writer)
        {
            PrimaryLog = m_bMultiThreaded ? (Log)new ThreadSafeLog(writer) : new Log(writer);
            PrimaryLog.Channel = this;
            m_logs.Add(PrimaryLog);
        }

        #endregion

        #region PrefixingOptions
        /// <summary>
        /// Applies the prefix settings to each Log already in m_logs, so call it after adding the
        /// logs it should affect. A log added later through EnableSpecial copies them from the
        /// primary. typePadding of -1 means the length of the longest LoggingLevel name.
        /// </summary>
        public void ConfigurePrefixingOptions(bool bTimestamp, bool bThreadID, bool bThreadPrincipal, string strLotName, int threadPrincipalWidth, int threadIdentityWidth, int typePadding, bool utcTime)
        {
            if (typePadding == -1)
            {
                // Example: if the longest level name had 11 characters, the level column would be
                // padded to 11.
                int longest = -1;
                Array all = Enum.GetNames(typeof(LoggingLevel));
                foreach (String candidate in all)
                {
                    longest = Math.Max(candidate.Length, longest);
                }
                typePadding = longest;
            }

            foreach (ILog Item in m_logs)
            {
                Log ItemLog = Item as Log;
                if (ItemLog != null)
                {
                    ItemLog.ConfigurePrefixOptions(bTimestamp, bThreadID, bThreadPrincipal, strLotName, threadPrincipalWidth, threadIdentityWidth, typePadding, utcTime);
                }
            }

            // Also updates the channel's own slot name used by ThreadIdentity.
            m_LotName = strLotName;
        }
        #endregion

        #region MultiFileOptions
        /// <summary>
        /// Has an effect only when the primary log is a ThreadSafeMultiFileLog; for any other
        /// primary the call does nothing.
        /// </summary>
        public void ConfigureMultiFileOptions(ThreadSafeMultiFileLog.Period period, ThreadSafeMultiFileLog.StartOfWeek sow, bool bSwitchByTime, int nMaxSize, string strMask, bool bUseUTCTime)
        {
            ThreadSafeMultiFileLog TargetLog = PrimaryLog as ThreadSafeMultiFileLog;
            if (TargetLog != null)
            {
                TargetLog.ConfigureRules(period, sow, bSwitchByTime, nMaxSize, strMask, bUseUTCTime);
            }
        }
        #endregion

		#region SpecialTargets
        /// <summary>
        /// Adds a trace, debug or console log unless the primary log is already of that kind, in
        /// which case nothing is added. The new log inherits the primary's prefix options. It
        /// becomes primary when none exists yet, which is how Globals builds channels made only of
        /// special outputs. It is not started here, and Start returns early on a channel that is
        /// already running.
        /// </summary>
        public void EnableSpecial(LogTextOutputType TextOutputType)
        {
            Log SourceLog = null;
            if (PrimaryLog != null)
            {
                SourceLog = PrimaryLog as Log;
                if (SourceLog != null)
                {
                    if (TextOutputType == LogTextOutputType.Trace)
                    {
                        if (SourceLog.Type == LogType.SingleThreadedTraceLog || SourceLog.Type == LogType.ThreadSafeTraceLog)
                            return;
                    }
                    else if (TextOutputType == LogTextOutputType.Debug)
                    {
                        if (SourceLog.Type == LogType.SingleThreadedDebugLog || SourceLog.Type == LogType.ThreadSafeDebugLog)
                            return;
                    }
                    else if (TextOutputType == LogTextOutputType.Console)
                    {
                        if (SourceLog.Type == LogType.SingleThreadedConsoleLog || SourceLog.Type == LogType.ThreadSafeConsoleLog)
                            return;
                    }
                }
            }
            // The threading mode chooses the wrapper type.
            Log SpecialLog = null;
            if (m_bMultiThreaded)
                SpecialLog = new ThreadSafeLog(TextOutputType);
            else
                SpecialLog = new Log(TextOutputType);
            
            SpecialLog.Channel = this;

            if (SourceLog != null)
            {
                SourceLog.TransferPrefixOptionsToLog(SpecialLog);
            }

            if (PrimaryLog == null) PrimaryLog = SpecialLog;
            m_logs.Add(SpecialLog);
        }

        public void EnableTrace()
        {
            EnableSpecial(LogTextOutputType.Trace);
        }
        public void EnableConsole()
        {
            EnableSpecial(LogTextOutputType.Console);
        }
        public void EnableDebug()
        {
            EnableSpecial(LogTextOutputType.Debug);
        }
        #endregion

        #region HeartBeat
        /// <summary>
        /// Replaces any previous heartbeat, disposing it first. The new one starts now only if the
        /// channel is running; otherwise the channel's Start starts it.
        /// </summary>
        public void EnableHeartBeat()
        {
            if (m_HeartBeat != null)
            {
                m_HeartBeat.Dispose();
            }
            m_HeartBeat = new HeartBeat(this);
            if (IsRunning) m_HeartBeat.Start();
        }

        public void EnableHeartBeat(ConfigurationNode heartBeat)
        {
            if (m_HeartBeat != null)
            {
                m_HeartBeat.Dispose();
            }
            m_HeartBeat = new HeartBeat(this, heartBeat);
            if (IsRunning) m_HeartBeat.Start();
        }
        #endregion

        #region PrimaryTarget
        /// <summary>
        /// First log created or attached; Start, Stop, Write and Flush do nothing while it is null.
        /// </summary>
        public ILog PrimaryLog { get; private set; }
        #endregion

        #region Globals
        /// <summary>
        /// Instance hook handed in by Globals; stays null for channels not built by
        /// LoadNamedChannels.
        /// </summary>
        private ChannelParametersHandler validateChannelParameters;

        private void AddParameterVerification(ChannelParametersHandler validateChannelParameters)
        {
            this.validateChannelParameters = validateChannelParameters;
        }

        public static LoggingChannel GetTrace()
        {
            return Globals.Trace;
        }

        public static LoggingChannel GetConsole()
        {
            return Globals.Console;
        }

        /// <summary>
        /// Static shortcut to the registry's hierarchical name lookup; returns null when no
        /// candidate name matches.
        /// </summary>
        public static LoggingChannel GetByName(string name, bool bHierarchical = true, bool bIncludeBlank = true)
        {
            return Singleton<Globals>.Instance.GetNamedChannel(name, bHierarchical, bIncludeBlank);
        }

        /// <summary>
        /// Resolves through the type's base chain; see Globals.GetObjectChannel for the candidate
        /// order.
        /// </summary>
        public static LoggingChannel GetByObject(Type tp, bool bIncludeRoot = true)
        {
            return Singleton<Globals>.Instance.GetObjectChannel(tp, bIncludeRoot);
        }

        public BufferEncryption EncryptionSetup
        {
            get { return m_Encryption; }
        }
        #endregion

        #region Buffering
        /// <summary>
        /// Accumulates one entry's body; Commit then adds the prefix, suffix and any encryption,
        /// hands the entry to the channel and disposes the buffer. The body mode is tracked in
        /// m_Flags, and each XML or HTML append starts a new builder. Once an XML or HTML method
        /// has been used the flag stays set, so every later text write replaces the whole builder
        /// before appending.
        /// </summary>
        public class Buffer : IDisposable
        {
            /// <summary>
            /// ValueDelimiter is static and shared by all buffers and by
            /// StructuredEntry.SerializeAsText; passing DefaultValueDelimiterDesignator as
            /// delimiter means use it.
            /// </summary>
            public const string DefaultValueDelimiter = "=";
            public const string DefaultValueDelimiterDesignator = "__DEFAULT__";
            public const string ATTACHMENT_ELEMENT = "SCTLOG_ATTACHMENT";
            public static string ValueDelimiter = DefaultValueDelimiter;

            private StringBuilder m_Builder = new StringBuilder();
            private LoggingLevel m_Level = LoggingLevel.Undefined;
            private DetailsFlags m_Flags = new DetailsFlags();

            private Indenter m_Indenter;
            private ContextScope m_CtxtScope;

            /// <summary>
            /// Called by AllocateBuffer after filtering with the already resolved level, so the
            /// SetEncrypted call here sees that level. The initial encryption choice is the
            /// channel's Default flag.
            /// </summary>
            internal Buffer(LoggingChannel parent, LoggingLevel level, string strCategory, string strHeader, string strPrefix, string strSuffix)
            {
                Channel = parent;
                Category = strCategory;
                Header = strHeader;
                Prefix = strPrefix;
                Suffix = strSuffix;
                m_Level = level;
                SetEncrypted(Channel.m_Encryption.Default);
            }

            /// <summary>
            /// Leaves Level Undefined, so the DebugUltraInsecure rule in SetEncrypted cannot apply
            /// at construction.
            /// </summary>
            internal Buffer(LoggingChannel parent, string strCategory, string strHeader, string strPrefix, string strSuffix)
            {
                Channel = parent;
                Category = strCategory;
                Header = strHeader;
                Prefix = strPrefix;
                Suffix = strSuffix;
                SetEncrypted(Channel.m_Encryption.Default);
            }

            public LoggingChannel Channel { get; set; }
            public LoggingLevel Level
            {
                get { return m_Level; }
                set { m_Level = value; }
            }
            public string Category { get; set; }
            public string Header { get; set; }
            public string Prefix { get; set; }
            public string Suffix { get; set; }
            public string Tag { get; set; }

            public void Indent()
            {
                m_Indenter = Channel.Indent();
            }

            public void SetContext(Context ctx)
            {
                m_CtxtScope = Channel.EnterContext(ctx);
            }

            public void SetContext(string contextRef)
            {
                m_CtxtScope = Channel.EnterContext(contextRef);
            }

            public void SetContext(string contextType, string contextRef)
            {
                m_CtxtScope = Channel.EnterContext(contextType, contextRef);
            }

            /// <summary>
            /// Reads the channel's current context for this thread, whether or not it was set
            /// through this buffer.
            /// </summary>
            public Context Context { get { return Channel.CurrentContext(); } }

            /// <summary>
            /// Getting the builder counts as a text write and follows the same reset rule as
            /// SetCleanMethod.
            /// </summary>
            public StringBuilder Builder
            {
                get
                {
                    SetCleanMethod();
                    return _Builder;
                }
            }

            /// <summary>
            /// Throws once Dispose or Commit has nulled m_Builder.
            /// </summary>
            private StringBuilder _Builder
            {
                get
                {
                    if (m_Builder == null) throw new LoggingException("EVRIVIK.Logging.LoggingChannel.Buffer.Builder: Allocated buffer was either disposed or not allocated");

                    return m_Builder;
                }
            }

            /// <summary>
            /// Ends the indent and context scopes opened through this buffer, so they cover
            /// everything written until Commit.
            /// </summary>
            public void Dispose()
            {
                m_Builder = null;
                Channel = null;

                if (m_Indenter != null)
                {
                    m_Indenter.Dispose();
                    m_Indenter = null;
                }
                if (m_CtxtScope != null)
                {
                    m_CtxtScope.Dispose();
                    m_CtxtScope = null;
                }
            }

            /// <summary>
            /// Checks only the max filter, not the channel level or category; it needs the buffer
            /// to still hold its Channel, that is, not yet committed.
            /// </summary>
            public bool PassLevel(LoggingLevel level)
            {
                return Channel._PassLevel(level);
            }

            /// <summary>
            /// Example: with default settings "__DEFAULT__" becomes "=", while ": " is returned
            /// unchanged.
            /// </summary>
            internal static string PairValueDelimiter(string delim)
            {
                if (delim == DefaultValueDelimiterDesignator) return ValueDelimiter;
                return delim;
            }

            /// <summary>
            /// Rules in order: DebugUltraInsecure forces true, then a channel without activated
            /// encryption forces false, then Debug forces false. Example: activated encryption with
            /// Debug false and Default true gives true. Any call on a channel without an Encryption
            /// group gives false, even for DebugUltraInsecure.
            /// </summary>
            public void SetEncrypted(bool encrypt)
            {
                if (Level == LoggingLevel.DebugUltraInsecure) encrypt = true;
                if (Channel.m_Encryption.Activated == false) encrypt = false;
                else if (Channel.m_Encryption.Debug) encrypt = false;
                m_Flags.Encrypted = encrypt;
            }

            /// <summary>
            /// Text mode; existing XML or HTML content is dropped as described for the class.
            /// </summary>
            public void SetCleanMethod()
            {
                if (m_Flags.XML || m_Flags.HTML) 
                    m_Builder = new StringBuilder();

                m_Flags.Text = true;
            }
            /// <summary>
            /// Always starts a new builder, dropping anything written before.
            /// </summary>
            public void SetHTMLMethod()
            {
                m_Builder = new StringBuilder();
                m_Flags.HTML = true;
            }
            public void SetXMLMethod()
            {
                m_Builder = new StringBuilder();
                m_Flags.XML = true;
            }

            public void Write(string data)
            {
                SetCleanMethod();
                _Builder.Append(data);
            }
            public void WriteLine(string data)
            {
                SetCleanMethod();
                _Builder.AppendLine(data);
            }
            public void WriteLine()
            {
                SetCleanMethod();
                _Builder.AppendLine();
            }

            /// <summary>
            /// true gives one indent unit and false an empty string.
            /// </summary>
            private string _Indent(bool indent)
            {
                string strResult = "";
                if (indent)
                {
                    strResult = Channel.m_IndentUnit;
                }
                return strResult;
            }
            /// <summary>
            /// Example: with unit "  " and 3 steps the result is six spaces; zero or negative steps
            /// give an empty string.
            /// </summary>
            private string _Indent(int steps)
            {
                string strResult = "";
                for (int i = 0; i < steps; i++) strResult += Channel.m_IndentUnit;
                return strResult;
            }

            public void WriteLine(Object caption, Object value, int indent)
            {
                WriteLine(caption, value, DefaultValueDelimiterDesignator, _Indent(indent));
            }
            public void WriteLine(Object caption, Object value, bool indent)
            {
                WriteLine(caption, value, DefaultValueDelimiterDesignator, _Indent(indent));
            }

            public void WriteLine(Object caption, Object value, string delim, int indent)
            {
                WriteLine(caption, value, delim, _Indent(indent));
            }
            public void WriteLine(Object caption, Object value, string delim, bool indent)
            {
                WriteLine(caption, value, delim, _Indent(indent));
            }

            /// <summary>
            /// Writes indent, caption, delimiter and value on one line. Example: caption "Port",
            /// value 8080 and the default delimiter give "Port=8080" followed by a newline.
            /// </summary>
            public void WriteLine(Object caption, Object value, string delim = DefaultValueDelimiterDesignator, string indent = "")
            {
                SetCleanMethod();
                _Builder
                    .Append(indent)
                    .Append(caption)
                    .Append(PairValueDelimiter(delim))
                    .AppendLine(value);
            }

            public void AppendTextStream(Stream stream)
            {
                AppendStream(stream);
            }
            public void AppendTextStream(Stream stream, Encoding encoding)
            {
                AppendStream(stream, encoding);
            }

            /// <summary>
            /// Decodes the stream as UTF-8.
            /// </summary>
            [Obsolete("Use AppendTextStream instead")]
            public void AppendStream(Stream stream)
            {
                AppendStream(stream, Encoding.UTF8);
            }
            [Obsolete("Use AppendTextStream instead")]
            public void AppendStream(Stream stream, Encoding encoding)
            {
                SetCleanMethod();
                _Builder.Append(TextIO.StringFromStream(stream, encoding));
            }

            /// <summary>
            /// Stores the bytes as the text returned by Base64.EncryptToString, in text mode.
            /// </summary>
            public void AppendBinaryStream(byte[] bytes)
            {
                string strBase64Encoded = Base64.EncryptToString(bytes, 0, -1);

                SetCleanMethod();
                _Builder.Append(strBase64Encoded);
            }
            public void AppendBinaryStream(Stream stream)
            {
                byte[] buffer = stream.ReadStream();
                AppendBinaryStream(buffer);
            }

            /// <summary>
            /// Wraps the encoded bytes in a SCTLOG_ATTACHMENT element with a name attribute and
            /// appends it as XML, which replaces anything already in the builder.
            /// </summary>
            public void AttachStream(byte[] bytes, string attachmentName)
            {
                string strBase64Encoded = Base64.EncryptToString(bytes, 0, -1);
                XmlDocument xdocXML = new XmlDocument();
                xdocXML.LoadXml("<SCTLOG_ATTACHMENT/>");
                xdocXML.DocumentElement.SetAttribute("name", attachmentName);
                xdocXML.DocumentElement.InnerText = strBase64Encoded;

                AppendXML(xdocXML);
            }
            public void AttachStream(Stream stream, string attachmentName)
            {
                byte[] buffer = stream.ReadStream();
                AttachStream(buffer, attachmentName);
            }
            /// <summary>
            /// A missing file returns without writing anything. The file is opened read-only with
            /// read sharing and closed after reading, and the attachment name is the file name
            /// without its directory.
            /// </summary>
            public void AttachFile(string fileName)
            {
                FileInfo fiTarget = new FileInfo(fileName);
                if (fiTarget.Exists == false) return;

                using (FileStream fi = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    AttachStream(fi, fiTarget.Name);
                }
            }

            public void AppendHTML(string strHTML)
            {
                SetHTMLMethod();
                _Builder.Append(strHTML);
            }

            /// <summary>
            /// Writes straight into the current builder, indented and without an XML declaration.
            /// Callers select XML mode first because that replaces the builder this writer targets.
            /// </summary>
            private XmlWriter PrepareXMLWriter() 
            {
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    OmitXmlDeclaration = true
                };
                return XmlWriter.Create(_Builder, settings);
            }

            // Valid XML
            public void AppendXML(string strXML) 
            {
                // The string is appended as is; it is not parsed or checked.
                SetXMLMethod();
                _Builder.Append(strXML); 
            }
            /// <summary>
            /// Close flushes the writer into the builder before the using block disposes it.
            /// </summary>
            public void AppendXML(XmlNode xmlDoc)
            {
                SetXMLMethod();
                using (XmlWriter xwd = PrepareXMLWriter())
                {
                    xmlDoc.WriteTo(xwd);
                    xwd.Close();  
                }
            }

            // Xml-encoded text
            // Suitable for quoting XML inside text.
            public void AppendEncodedXML(string strXML)
            {
                // Escapes the text so markup appears literally inside a text entry.
                SetCleanMethod();
                _Builder.Append(XmlHelpers.XmlTextEncode(strXML));
            }

            /// <summary>
            /// Writes the configuration element as indented XML in XML mode, replacing the builder.
            /// </summary>
            public void AppendConfiguration(ConfigurationNode cfg)
            {
                AppendXML(cfg.Element.IndentedOuterXml(true));
            }

            public void AppendEncodedConfiguration(ConfigurationNode cfg)
            {
                AppendEncodedXML(cfg.Element.IndentedOuterXml(true));
            }

            /// <summary>
            /// A null DataSet writes a text note instead. Otherwise the DataSet's XML, with or
            /// without an inline schema, replaces the builder.
            /// </summary>
            public void AppendDataSet(DataSet ds, bool bIncludeSchema)
            {
                if (ds == null)
                {
                    SetCleanMethod();
                    _Builder.AppendLine("DataSet is not available");
                    return;
                }

                SetXMLMethod();
                using (XmlWriter xwd = PrepareXMLWriter())
                {
                    ds.WriteXml(xwd, bIncludeSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);
                    xwd.Close();
                }
            }
            /// <summary>
            /// One caption=value line per column using the default delimiter; a null row gives a
            /// single note line.
            /// </summary>
            public void AppendDataRow(DataRow dr)
            {
                SetCleanMethod();
                if (dr == null) _Builder.AppendLine("DataRow is empty");
                else
                {
                    _Builder.AppendLine("DataRow. Fields:");
                    foreach (DataColumn dc in dr.Table.Columns)
                        WriteLine(dc.ColumnName, dr[dc.ColumnName].AssistedObjectValue().TextValue);
                }
            }
            /// <summary>
            /// A table with no rows is treated like null and written as a text note.
            /// </summary>
            public void AppendDataTable(DataTable dt, bool includeSchema)
            {
                if (dt == null || dt.Rows.Count == 0)
                {
                    SetCleanMethod();
                    _Builder.AppendLine("DataTable is empty");
                    return;
                }

                SetXMLMethod();
                using (XmlWriter xwd = PrepareXMLWriter())
                {
                    dt.WriteXml(xwd, includeSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);
                    xwd.Close();
                }
            }
            /// <summary>
            /// Full exception dump, appended as text.
            /// </summary>
            public void AppendException(Exception ex)
            {
                SetCleanMethod();
                _Builder.Append(ExceptionInstrumentation.Dump(ex, ExceptionInstrumentation.TraceDetails.Full));
            }

            public void AppendVitalInformation()
            {
                SetCleanMethod();
                _Builder.Append(ContextInstrumentation.DumpVitalInformation());
            }

            public void AppendHttpContext()
            {
                SetCleanMethod();
                _Builder.Append(ContextInstrumentation.DumpHttpContext());
            }

            /// <summary>
            /// Each pair becomes a caption, delimiter and value line through WriteLine, in the
            /// dictionary's enumeration order.
            /// </summary>
            public void AppendDictionary<TKey, TValue>(IDictionary<TKey, TValue> dict, string delim = DefaultValueDelimiterDesignator)
            {
                SetCleanMethod();
                foreach (KeyValuePair<TKey, TValue> de in dict)
                {
                    AppendEntry(de, delim);
                }
            }

            public void AppendEntry<TKey, TValue>(KeyValuePair<TKey, TValue> de, string delim = DefaultValueDelimiterDesignator)
            {
                SetCleanMethod();
                WriteLine(de.Key, de.Value, delim);
            }

            public void AppendList(List<string> lst, int indent)
            {
                AppendList(lst, _Indent(indent));
            }
            public void AppendList(List<string> lst, bool indent)
            {
                AppendList(lst, _Indent(indent));
            }
            /// <summary>
            /// Null items are skipped; each other item gets the indent and its own line.
            /// </summary>
            public void AppendList(List<string> lst, string indent = "")
            {
                SetCleanMethod();
                foreach (string strValue in lst)
                {
                    if (strValue == null) continue;
                    _Builder.Append(indent).AppendLine(strValue);
                }
            }

            public void AppendList(List<object> lst, int indent)
            {
                AppendList(lst, _Indent(indent));
            }
            public void AppendList(List<object> lst, bool indent)
            {
                AppendList(lst, _Indent(indent));
            }
            public void AppendList(List<object> lst, string indent = "")
            {
                SetCleanMethod();
                foreach (object value in lst)
                {
                    if (value == null) continue;
                    AppendObject(value, indent);
                }
            }

            public void AppendArray(string[] arr, int indent)
            {
                AppendArray(arr, _Indent(indent));
            }
            public void AppendArray(string[] arr, bool indent)
            {
                AppendArray(arr, _Indent(indent));
            }
            /// <summary>
            /// Unlike the list overloads, null items are not skipped; StringBuilder.AppendLine with
            /// null adds an empty line.
            /// </summary>
            public void AppendArray(string[] arr, string indent = "")
            {
                SetCleanMethod();
                foreach (string strValue in arr)
                {
                    _Builder.Append(indent).AppendLine(strValue);
                }
            }

            public void AppendArray(object[] arr, int indent)
            {
                AppendArray(arr, _Indent(indent));
            }
            public void AppendArray(object[] arr, bool indent)
            {
                AppendArray(arr, _Indent(indent));
            }
            public void AppendArray(object[] arr, string indent = "")
            {
                SetCleanMethod();
                foreach (object value in arr)
                {
                    if (value == null) continue;
                    AppendObject(value, indent);
                }
            }

            public void AppendObject(object obj, int indent)
            {
                AppendObject(obj, _Indent(indent));
            }
            public void AppendObject(object obj, bool indent)
            {
                AppendObject(obj, _Indent(indent));
            }
            /// <summary>
            /// Uses ObjectDump.Dump; the maxLevel overloads below use DumpDeep with that depth
            /// limit.
            /// </summary>
            public void AppendObject(object obj, string indent = "")
            {
                SetCleanMethod();
                _Builder.Append(ObjectDump.Dump(obj, indent));
            }

            public void AppendObject(object obj, int maxLevel, int indent)
            {
                AppendObject(obj, maxLevel, _Indent(indent));
            }
            public void AppendObject(object obj, int maxLevel, bool indent)
            {
                AppendObject(obj, maxLevel, _Indent(indent));
            }
            public void AppendObject(object obj, int maxLevel, string indent = "")
            {
                SetCleanMethod();
                _Builder.Append(ObjectDump.DumpDeep(obj, maxLevel, indent));
            }

            /// <summary>
            /// NoInlining keeps this method as a real stack frame, which the frame offset passed to
            /// GetCaller relies on.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void AppendExecutingMethod()
            {
                SetCleanMethod();
                _Builder.AppendLine(StackTraceAssistant.GetCaller(this, 0).Signature());
            }

            /// <summary>
            /// Prefix goes before the body on its own line and Suffix after it on its own line.
            /// When the flag is set, a non-empty body is encrypted by the named profile's
            /// implementation, or by Symmetric.Encrypt when no profile is named, and the result
            /// goes through Base64.CreateBase64String. The entry then takes the channel's full
            /// Write path, where category and level are checked again. The buffer is disposed in
            /// every case, including when Channel is already null.
            /// </summary>
            public void Commit()
            {
                if (Channel != null)
                {
                    if (Prefix.IsNullOrEmpty() == false)
                    {
                        m_Builder.Insert(0, Prefix + Environment.NewLine);
                    }
                    if (Suffix.IsNullOrEmpty() == false)
                    {
                        m_Builder.Append(Environment.NewLine);
                        m_Builder.Append(Suffix);
                    }

                    StringBuilder sbFinal = m_Builder;
                    // An empty result, after prefix and suffix, is written unencrypted as an empty
                    // string.
                    if (sbFinal.Length > 0)
                    {
                        if (m_Flags.Encrypted)
                        {
                            sbFinal = new StringBuilder();
                            string strInner = m_Builder.ToString();
                            if (Channel.m_Encryption.Profile.IsNotEmpty())
                            {
                                EncryptionImplementation encrMechanism = Singleton<SymmetricImplementationProvider>.Instance[Channel.m_Encryption.Profile];
                                strInner = encrMechanism.Encrypt(strInner);
                            }
                            else
                            {
                                strInner = Symmetric.Encrypt(strInner);
                            }

                            strInner = Base64.CreateBase64String(strInner);

                            sbFinal.Append(strInner);
                        }
                    }

                    // The tagged overload is used only when Tag is set; otherwise the untagged one
                    // passes an empty tag.
                    if (Tag.IsNullOrEmpty())
                        Channel.Write(m_Level, Category, Header, sbFinal.ToString(), m_Flags);
                    else
                        Channel.Write(m_Level, Category, Header, sbFinal.ToString(), Tag, m_Flags);
                }

                Dispose();
            }
        }
        #endregion

        #region Convenience structured data
        /// <summary>
        /// Subclasses expose their fields to Serialize, which maps them by reflection into
        /// name-value pairs and renders them as text, HTML or XML. ReadFromXml turns the XML form
        /// back into string values.
        /// </summary>
        public class StructuredEntry
        {
            /// <summary>
            /// The runtime class name serves as the caption and as the XML root element.
            /// </summary>
            public string Serialize(LogFileType fileType)
            {
                string className = this.GetType().Name;
                Dictionary<string, object> mapAttributes = EVRIVIK.Reflection.Serialize.MapFromStruct(this);

                return Serialize(fileType, mapAttributes, className);
            }
            public static string Serialize(LogFileType fileType, Dictionary<string, object> mapAttributes)
            {
                return Serialize(fileType, mapAttributes, "Properties");
            }
            /// <summary>
            /// Formats other than Html, Text and Xml give an empty string.
            /// </summary>
            public static string Serialize(LogFileType fileType, Dictionary<string, object> mapAttributes, string strClassName)
            {
                switch (fileType)
                {
                    case LogFileType.Html:
                        return SerializeAsHTML(mapAttributes, strClassName);

                    case LogFileType.Text:
                        return SerializeAsText(mapAttributes, strClassName, Buffer.DefaultValueDelimiterDesignator);

                    case LogFileType.Xml:
                        return SerializeAsXML(mapAttributes, strClassName);
                }

                return "";
            }
            /// <summary>
            /// Aligns the values: each name plus delimiter is padded to the longest name length
            /// plus one, then a space and the display value follow. Example: for keys "Id" and
            /// "Name" with "=", the longest is 4, giving "Id=   1" and "Name= x". An empty map
            /// gives an empty string.
            /// </summary>
            public static string SerializeAsText(Dictionary<string, object> mapAttributes, string strClassName, string delim = Buffer.DefaultValueDelimiterDesignator)
            {
                int nLongest = int.MinValue;
                foreach (string strName in mapAttributes.Keys)
                {
                    nLongest = Math.Max(nLongest, strName.Length);
                }

                StringBuilder sbFinal = new StringBuilder();
                foreach (string strName in mapAttributes.Keys)
                {
                    sbFinal.Append((strName + Buffer.PairValueDelimiter(delim)).PadRight(nLongest + 1)).Append(" ").Append(ObjectValue.Get(mapAttributes[strName]).DisplayedAsString).Append(Environment.NewLine);
                }

                return sbFinal.ToString();
            }
            /// <summary>
            /// A header row with Attribute and Value, then one row per pair holding the name and
            /// its display value.
            /// </summary>
            public static string SerializeAsHTML(Dictionary<string, object> mapAttributes, string strClassName)
            {
                string strCaptionTable = "<table><th>Attribute</th><th>Value</th>";
                string strCloseTable = "</table>";

                StringBuilder sbFinal = new StringBuilder();
                sbFinal.Append(strCaptionTable);
                foreach (string strName in mapAttributes.Keys)
                {
                    ObjectValue ovValue = ObjectValue.Get(mapAttributes[strName]);
                    sbFinal.Append("<tr>");
                    sbFinal.Append("<td>").Append(strName).Append("</td><td>").Append(ovValue.DisplayedAsString).Append("</td>");
                    sbFinal.Append("</tr>");
                }
                sbFinal.Append(strCloseTable);

                return sbFinal.ToString();
            }
            /// <summary>
            /// The root element is named after the class, with one Attribute element per pair
            /// carrying a name attribute and the display value as text. XmlDocument escapes that
            /// text, and CreateElement throws for a class name that is not a valid XML name.
            /// </summary>
            public static string SerializeAsXML(Dictionary<string, object> mapAttributes, string strClassName)
            {
                XmlDocument xsn = new XmlDocument();
                XmlElement xelst = xsn.CreateElement(strClassName);
                xsn.AppendChild(xelst);

                foreach (string strName in mapAttributes.Keys)
                {
                    ObjectValue ovValue = ObjectValue.Get(mapAttributes[strName]);
                    XmlElement xelAttr = xsn.CreateElement("Attribute");
                    xelAttr.SetAttribute("name", strName);
                    xelAttr.InnerText = ovValue.DisplayedAsString;
                    xelst.AppendChild(xelAttr);
                }

                return xsn.InnerXml;
            }

            /// <summary>
            /// Collects every Attribute element anywhere in the document, and a name seen twice
            /// keeps the last value. All values come back as strings whatever type was serialized.
            /// XmlResolver is null, so no external resources are fetched while loading.
            /// </summary>
            public static Dictionary<string, object> ReadFromXml(string sXmlAttributes)
            {
                Dictionary<string, object> mapAttributes = new Dictionary<string, object>();

                XmlDocument xsn = new XmlDocument();
                xsn.XmlResolver = null;
                xsn.LoadXml(sXmlAttributes);
                XmlNodeList xelAttrs = xsn.SelectNodes("//Attribute");
                foreach (XmlElement pair in xelAttrs)
                {
                    string strName = pair.GetAttribute("name");
                    // InnerText removes markup escaping, so a value written as "a&b" is read back
                    // as "a&b".
                    string strValue = pair.InnerText;

                    mapAttributes[strName] = strValue;
                }

                return mapAttributes;
            }
        }
        #endregion

        #region ThreadObject
        // Used to mantain indentation levels and any other thread-local objects.
        private class ThreadObject<T>
        {
            /// <summary>
            /// The parent supplies the threading flag on every access, so a later change of that
            /// flag changes which key is used.
            /// </summary>
            private LoggingChannel m_Parent;

            internal ThreadObject(LoggingChannel parent)
            {
                m_Parent = parent;
            }

            /// <summary>
            /// One stack per key; the dictionary itself is the lock object for Push, Pop and
            /// Current.
            /// </summary>
            private Dictionary<int, Stack<T>> s_Threads = new Dictionary<int, Stack<T>>();

            private int _CurrentThreadID
            {
                // Single-threaded channels share key 0, so all threads see one indent stack and
                // one context stack.
                get { return m_Parent.m_bMultiThreaded ? Thread.CurrentThread.ManagedThreadId : 0; }
            }

            /// <summary>
            /// Hands the current top, or default(T) when the key has no stack, to ph and pushes
            /// what it returns, so each level is built from the one below. Example for indents:
            /// null becomes "  ", then "    ".
            /// </summary>
            internal void Push(PushHander<T> ph)
            {
                Object lck= s_Threads;
                Monitor.Enter(lck);
                try
                {
                    int threadID = _CurrentThreadID;
                    Stack<T> tio = null;
                    s_Threads.TryGetValue(threadID, out tio);
                    T cur = default(T);
                    if (tio != null) cur = tio.Peek();

                    if (tio == null) tio = new Stack<T>();
                    tio.Push(ph(cur));
                    s_Threads[threadID] = tio;
                }
                finally
                {
                    Monitor.Exit(lck);
                }
            }

            /// <summary>
            /// Popping with nothing pushed does nothing, and an emptied stack is removed so
            /// finished threads leave no entry behind.
            /// </summary>
            internal void Pop()
            {
                Object lck = s_Threads;
                Monitor.Enter(lck);
                try
                {
                    int threadID = _CurrentThreadID;
                    Stack<T> tio;
                    if (s_Threads.TryGetValue(threadID, out tio))
                    {
                        if (tio.Count > 0) tio.Pop();
                        if (tio.Count == 0) s_Threads.Remove(threadID);
                    }
                }
                finally
                {
                    Monitor.Exit(lck);
                }
            }

            /// <summary>
            /// Returns default(T) when nothing is pushed, which is null for both string and
            /// Context.
            /// </summary>
            internal T Current()
            {
                Object lck = s_Threads;
                Monitor.Enter(lck);
                try
                {
                    int threadID = _CurrentThreadID;
                    Stack<T> tio;
                    s_Threads.TryGetValue(threadID, out tio);
                    if (tio == null || tio.Count == 0)
                    {
                        return default(T);
                    }
                    else
                    {
                        return tio.Peek();
                    }
                }
                finally
                {
                    Monitor.Exit(lck);
                }
            }
        }
        #endregion

        #region Indent
        /// <summary>
        /// Raises the indent level on construction and lowers it once on Dispose, for use in a
        /// using block; further Dispose calls do nothing.
        /// </summary>
        public class Indenter : IDisposable
        {
            private LoggingChannel m_parent;

            internal Indenter(LoggingChannel parent)
            {
                m_parent = parent;
                m_parent.IncreaseIndentLevel();
            }

            public void Dispose()
            {
                if (m_parent != null)
                {
                    m_parent.DecreaseIndentLevel();
                    m_parent = null;
                }
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        #region Contextual logging
        public delegate Context FillContextHandler(Context ctx);

        /// <summary>
        /// Pushes a context on construction and pops it once on Dispose. The pop acts on the
        /// disposing thread's stack, so on a multithreaded channel the scope should be disposed on
        /// the thread that created it.
        /// </summary>
        public class ContextScope : IDisposable
        {
            private LoggingChannel m_parent;

            internal ContextScope(LoggingChannel parent, string contextRef)
            {
                m_parent = parent;
                m_parent.PushContext(contextRef);
            }

            internal ContextScope(LoggingChannel parent, string contextType, string contextRef)
            {
                m_parent = parent;
                m_parent.PushContext(contextType, contextRef);
            }

            internal ContextScope(LoggingChannel parent, Context ctx)
            {
                m_parent = parent;
                m_parent.PushContext(ctx);
            }

            public void Dispose()
            {
                if (m_parent != null)
                {
                    m_parent.PopContext();
                    m_parent = null;
                }
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        #region Buffering
        public delegate void BufferBuilderHandler(LoggingChannel.Buffer buffer);
        /// <summary>
        /// Handler of a buffer builder. Returning false implies a commit should not be done
        /// </summary>
        public delegate bool CancellableBufferBuilderHandler(LoggingChannel.Buffer buffer);

        /// <summary>
        /// Overloads without a level pass Undefined, which is later resolved to the channel or
        /// default level; overloads without a category pass an empty one.
        /// </summary>
        public virtual LoggingChannel.Buffer AllocateBuffer(LoggingLevel level, string strHeader)
        {
            return AllocateBuffer(level, strHeader, "", "");
        }
        public virtual LoggingChannel.Buffer AllocateBuffer(LoggingLevel level, string strHeader, string strPrefix, string strSuffix)
        {
            return AllocateBuffer(level, "", strHeader, strPrefix, strSuffix);
        }
        public LoggingChannel.Buffer AllocateBuffer(string strHeader)
        {
            return AllocateBuffer(strHeader, "", "");
        }
        public LoggingChannel.Buffer AllocateBuffer(string strHeader, string strPrefix, string strSuffix)
        {
            return AllocateBuffer(LoggingLevel.Undefined, "", strHeader, strPrefix, strSuffix);
        }
        public virtual LoggingChannel.Buffer AllocateBuffer(LoggingLevel level, string strCategory, string strHeader)
        {
            return AllocateBuffer(level, strCategory, strHeader, "", "");
        }
        /// <summary>
        /// Returns null when the category or the level is filtered out, so callers must check for
        /// null. The buffer gets the resolved level. Running state is not checked here; Write drops
        /// the entry later if the channel is stopped.
        /// </summary>
        public virtual LoggingChannel.Buffer AllocateBuffer(LoggingLevel level, string strCategory, string strHeader, string strPrefix, string strSuffix)
        {
            CheckDisposed();

            if (_PassCategory(strCategory) == false) return null;
            if (ResolveRequestLevel(ref level) == false) return null;

            return new LoggingChannel.Buffer(this, level, strCategory, strHeader, strPrefix, strSuffix);
        }
        public LoggingChannel.Buffer AllocateBuffer(string strCategory, string strHeader)
        {
            return AllocateBuffer(strCategory, strHeader, "", "");
        }
        public LoggingChannel.Buffer AllocateBuffer(string strCategory, string strHeader, string strPrefix, string strSuffix)
        {
            return AllocateBuffer(LoggingLevel.Undefined, strCategory, strHeader, strPrefix, strSuffix);
        }

        public void Write(LoggingLevel level, string strHeader, BufferBuilderHandler handler)
        {
            Write(level, strHeader, "", "", handler);
        }
        /// <summary>
        /// The handler runs only when a buffer was allocated, so formatting work is skipped for
        /// filtered entries; Commit always follows the handler.
        /// </summary>
        public void Write(LoggingLevel level, string strHeader, string strPrefix, string strSuffix, BufferBuilderHandler handler)
        {
            LoggingChannel.Buffer buffer = AllocateBuffer(level, strHeader, strPrefix, strSuffix);
            if (buffer != null)
            {
                handler(buffer);
                buffer.Commit();
            }
        }

        public void Write(string strHeader, BufferBuilderHandler handler)
        {
            Write(strHeader, "", "", handler);
        }
        public void Write(string strHeader, string strPrefix, string strSuffix, BufferBuilderHandler handler)
        {
            LoggingChannel.Buffer buffer = AllocateBuffer(strHeader, strPrefix, strSuffix);
            if (buffer != null)
            {
                handler(buffer);
                buffer.Commit();
            }
        }

        public void Write(LoggingLevel level, string strCategory, string strHeader, BufferBuilderHandler handler)
        {
            Write(level, strCategory, strHeader, "", "", handler);
        }
        public void Write(LoggingLevel level, string strCategory, string strHeader, string strPrefix, string strSuffix, BufferBuilderHandler handler)
        {
            LoggingChannel.Buffer buffer = AllocateBuffer(level, strCategory, strHeader, strPrefix, strSuffix);
            if (buffer != null)
            {
                handler(buffer);
                buffer.Commit();
            }
        }

        public void Write(string strCategory, string strHeader, BufferBuilderHandler handler)
        {
            Write(strCategory, strHeader, "", "", handler);
        }
        public void Write(string strCategory, string strHeader, string strPrefix, string strSuffix, BufferBuilderHandler handler)
        {
            LoggingChannel.Buffer buffer = AllocateBuffer(strCategory, strHeader, strPrefix, strSuffix);
            if (buffer != null)
            {
                handler(buffer);
                buffer.Commit();
            }
        }

        public void Write(LoggingLevel level, string strHeader, CancellableBufferBuilderHandler handler)
        {
            Write(level, strHeader, "", "", handler);
        }
        /// <summary>
        /// Commit happens only when the handler returns true; on false the buffer is left without
        /// Commit or Dispose.
        /// </summary>
        public void Write(LoggingLevel level, string strHeader, string strPrefix, string strSuffix, CancellableBufferBuilderHandler handler)
        {
            LoggingChannel.Buffer buffer = AllocateBuffer(level, strHeader, strPrefix, strSuffix);
            if (buffer != null)
            {
                if (handler(buffer)) buffer.Commit();
            }
        }

        public void Write(string strHeader, CancellableBufferBuilderHandler handler)
        {
            Write(strHeader, "", "", handler);
        }
        public void Write(string strHeader, string strPrefix, string strSuffix, CancellableBufferBuilderHandler handler)
        {
            LoggingChannel.Buffer buffer = AllocateBuffer(strHeader, strPrefix, strSuffix);
            if (buffer != null)
            {
                if (handler(buffer)) buffer.Commit();
            }
        }

        public void Write(LoggingLevel level, string strCategory, string strHeader, CancellableBufferBuilderHandler handler)
        {
            Write(level, strCategory, strHeader, "", "", handler);
        }
        public void Write(LoggingLevel level, string strCategory, string strHeader, string strPrefix, string strSuffix, CancellableBufferBuilderHandler handler)
        {
            LoggingChannel.Buffer buffer = AllocateBuffer(level, strCategory, strHeader, strPrefix, strSuffix);
            if (buffer != null)
            {
                if (handler(buffer)) buffer.Commit();
            }
        }

        public void Write(string strCategory, string strHeader, CancellableBufferBuilderHandler handler)
        {
            Write(strCategory, strHeader, "", "", handler);
        }
        public void Write(string strCategory, string strHeader, string strPrefix, string strSuffix, CancellableBufferBuilderHandler handler)
        {
            LoggingChannel.Buffer buffer = AllocateBuffer(strCategory, strHeader, strPrefix, strSuffix);
            if (buffer != null)
            {
                if (handler(buffer)) buffer.Commit();
            }
        }

        public void WriteEntry(string strHeader, StructuredEntry entry)
        {
            WriteEntry("", strHeader, entry);
        }
        public void WriteEntry(string strHeader, bool encrypt, StructuredEntry entry)
        {
            WriteEntry("", strHeader, encrypt, entry);
        }
        public void WriteEntry(string strCategory, string strHeader, StructuredEntry entry)
        {
            WriteEntry(strCategory, strHeader, false, entry);
        }
        public void WriteEntry(string strCategory, string strHeader, bool encrypt, StructuredEntry entry)
        {
            WriteEntry(LoggingLevel.Undefined, strCategory, strHeader, encrypt, entry);
        }
        public void WriteEntry(LoggingLevel level, string strCategory, string strHeader, StructuredEntry entry)
        {
            WriteEntry(level, strCategory, strHeader, false, entry);
        }
        /// <summary>
        /// encrypt set to true can only switch encryption on, since SetEncrypted still clears it
        /// when the channel has no activated encryption or is in Debug mode. The entry is
        /// serialized in the channel's entry type and appended in the matching mode. HTML and XML
        /// replace the buffer, while text goes through Builder.
        /// </summary>
        public void WriteEntry(LoggingLevel level, string strCategory, string strHeader, bool encrypt, StructuredEntry entry)
        {
            CheckDisposed();

            LoggingChannel.Buffer buffer = AllocateBuffer(level, strCategory, strHeader, "", "");
            if (buffer == null) return;
            if (encrypt) buffer.SetEncrypted(true);
                
            string chunk = entry.Serialize(m_entryType);
            if (m_entryType == LogFileType.Html)
            {
                buffer.AppendHTML(chunk);
            }
            else if (m_entryType == LogFileType.Xml)
            {
                buffer.AppendXML(chunk);
            }
            else
            {
                buffer.Builder.AppendLine(chunk);
            }
            buffer.Commit();
        }
        public void WriteEntry(string strHeader, Dictionary<string, object> mapAttributes)
        {
            WriteEntry(strHeader, false, mapAttributes);
        }
        public void WriteEntry(string strHeader, bool encrypt, Dictionary<string, object> mapAttributes)
        {
            WriteEntry("", strHeader, encrypt, mapAttributes);
        }
        public void WriteEntry(string strCategory, string strHeader, Dictionary<string, object> mapAttributes)
        {
            WriteEntry(strCategory, strHeader, false, mapAttributes);
        }
        public void WriteEntry(string strCategory, string strHeader, bool encrypt, Dictionary<string, object> mapAttributes)
        {
            WriteEntry(LoggingLevel.Undefined, strCategory, strHeader, encrypt, mapAttributes);
        }
        public void WriteEntry(LoggingLevel level, string strCategory, string strHeader, Dictionary<string, object> mapAttributes)
        {
            WriteEntry(level, strCategory, strHeader, false, mapAttributes);
        }
        /// <summary>
        /// Same steps as the StructuredEntry form, but the map is serialized with the caption
        /// Properties.
        /// </summary>
        public void WriteEntry(LoggingLevel level, string strCategory, string strHeader, bool encrypt, Dictionary<string, object> mapAttributes)
        {
            CheckDisposed();

            LoggingChannel.Buffer buffer = AllocateBuffer(level, strCategory, strHeader, "", "");
            if (buffer == null) return;
            if (encrypt) buffer.SetEncrypted(true);

            string chunk = StructuredEntry.Serialize(m_entryType, mapAttributes);
            if (m_entryType == LogFileType.Html)
            {
                buffer.AppendHTML(chunk);
            }
            else if (m_entryType == LogFileType.Xml)
            {
                buffer.AppendXML(chunk);
            }
            else
            {
                buffer.Builder.AppendLine(chunk);
            }
            buffer.Commit();
        }
        #endregion

        #region Special Log Entries
        /// <summary>
        /// Exception entries are produced by ExceptionInstrumentation.Trace with full details
        /// against this channel.
        /// </summary>
        public void WriteException(Exception ex)
        {
            ExceptionInstrumentation.Trace(this, ex, ExceptionInstrumentation.TraceDetails.Full);
        }
        public void WriteException(LoggingLevel level, Exception ex)
        {
            ExceptionInstrumentation.Trace(this, level, ex, ExceptionInstrumentation.TraceDetails.Full);
        }
        public void WriteException(Exception ex, string strHeader)
        {
            ExceptionInstrumentation.Trace(this, ex, strHeader, ExceptionInstrumentation.TraceDetails.Full);
        }
        public void WriteException(LoggingLevel level, Exception ex, string strHeader)
        {
            ExceptionInstrumentation.Trace(this, level, ex, strHeader, ExceptionInstrumentation.TraceDetails.Full);
        }
        #endregion

        #region EntryType
        public LogFileType EntryType { get { return m_entryType; } }
        #endregion

        #region Indentation Control
        // For convenience and to support env that cannot use using()
        public LoggingChannel.Indenter Indent()
        {
            // The returned scope has already raised the level.
            return new LoggingChannel.Indenter(this);
        }

        /// <summary>
        /// Unscoped forms: each IncreaseIndent needs a matching DecreaseIndent on the same thread.
        /// </summary>
        public void IncreaseIndent()
        {
            IncreaseIndentLevel();
        }
        public void DecreaseIndent()
        {
            DecreaseIndentLevel();
        }

        private delegate T PushHander<T>(T current);

        private readonly ThreadObject<string> m_Indents = null;
        /// <summary>
        /// Appended once per level. ConfigureIndent replaces it, and prefixes already pushed keep
        /// the old unit.
        /// </summary>
        private string m_IndentUnit = "  ";
        private const string constDefaultIndentPrefix = "  ";

        internal void IncreaseIndentLevel()
        {
            // Each level's prefix is the previous prefix plus one unit, with a null previous
            // prefix treated as empty.
            m_Indents.Push((indent) => indent.ToStringIfNull()+m_IndentUnit);
        }
        internal void DecreaseIndentLevel()
        {
            m_Indents.Pop();
        }
        internal string GetCurrentIndentPrefix()
        {
            return m_Indents.Current().ToStringIfNull();
        }
        /// <summary>
        /// Example: with a two-space unit and a six-space prefix the level is 3.
        /// </summary>
        internal int CurrentIndentLevel
        {
            get
            {
                return GetCurrentIndentPrefix().Length / IndentSize;
            }
        }
        private int IndentSize { get { return m_IndentUnit.Length; } }
        /// <summary>
        /// indentChar is a character code. Example: (4, 32) gives four spaces and (1, 9) one tab.
        /// </summary>
        public void ConfigureIndent(int indentSize, int indentChar)
        {
            m_IndentUnit = new String(Convert.ToChar(indentChar), indentSize);
        }
        private string BuildIndent()
        {
            // The prefix Write puts before each non-empty subject.
            return GetCurrentIndentPrefix();
        }
        #endregion

        #region Context Control
        private readonly ThreadObject<Context> m_Contexts = null;

        public LoggingChannel.ContextScope EnterContext(Context ctxData)
        {
            return new LoggingChannel.ContextScope(this, ctxData);
        }
        public LoggingChannel.ContextScope EnterContext(string contextRef)
        {
            return new LoggingChannel.ContextScope(this, contextRef);
        }
        public LoggingChannel.ContextScope EnterContext(string contextType, string contextRef)
        {
            return new LoggingChannel.ContextScope(this, contextType, contextRef);
        }
        /// <summary>
        /// Pushes a context whose Type is null.
        /// </summary>
        public void PushContext(string contextRef)
        {
            PushContext(null, contextRef);
        }
        /// <summary>
        /// Fills a new context, linked to the current one, with the given type and reference.
        /// </summary>
        public void PushContext(string contextType, string contextRef)
        {
            PushContext((ctx) =>
            {
                ctx.Type = contextType;
                ctx.Ref = contextRef;
                return ctx;
            });
        }

        public void PushContext(FillContextHandler pch)
        {
            _PushContext((ctx) => pch(ctx));
        }

        /// <summary>
        /// At the bottom of the stack the caller's own object is pushed as is. Deeper down, the new
        /// node linked to the parent is pushed after Serialize.StructToStruct(ctx, ctxData).
        /// </summary>
        public void PushContext(Context ctxData)
        {
            _PushContext((ctx) =>
            {
                if (ctx.ParentContext == null) return ctxData;
                Serialize.StructToStruct(ctx, ctxData);
                return ctx;
            });
        }

        /// <summary>
        /// Each context pushed starts as a new Context whose ParentContext is the current top, null
        /// at the bottom. The value pch returns is what gets pushed.
        /// </summary>
        private void _PushContext(FillContextHandler pch)
        {
            m_Contexts.Push((ctxParent) =>
            {
                Context ctx = new Context();
                ctx.ParentContext = ctxParent;
                return pch(ctx);
            });
        }
        public void PopContext()
        {
            m_Contexts.Pop();
        }
        /// <summary>
        /// Returns null when no context is pushed under this thread's key.
        /// </summary>
        public Context CurrentContext()
        {
            return m_Contexts.Current();
        }
        #endregion

        #region Thread Identity
        /// <summary>
        /// Reads and writes the thread slot data named by m_LotName; with no slot name, get returns
        /// null and set does nothing. Any exception from GetSlotData is swallowed and yields null.
        /// </summary>
        public object ThreadIdentity
        {
            get
            {
                object lpResult = null;
                if (m_LotName.IsNotEmpty())
                {
                    try
                    {
                        lpResult = Singleton<ThreadInstrumentation>.Instance.GetSlotData(m_LotName);
                    }
                    catch (Exception) {}
                }
                return lpResult;
            }
            set
            {
                if (m_LotName.IsNotEmpty())
                {
                    Singleton<ThreadInstrumentation>.Instance.SetSlotData(m_LotName, value);
                }
            }
        }
        #endregion

        #region Filtering & Levels
        /// <summary>
        /// Accepts either a MaximumLoggingLevel name, cast to LoggingLevel, or a LoggingLevel name.
        /// A string that yields Undefined both ways leaves the filter unchanged.
        /// </summary>
        public void ApplyLevelFilter(string strLevel)
        {
            if (strLevel.IsNullOrEmpty()) return;

            LoggingLevel level = LoggingLevel.Undefined;

            MaximumLoggingLevel mlevel = strLevel.ToEnum<MaximumLoggingLevel>();
            if (mlevel != MaximumLoggingLevel.Undefined) level = (LoggingLevel)mlevel;
            else level = strLevel.ToEnum<LoggingLevel>();

            if (level != LoggingLevel.Undefined) AssignLevelFilter(level);
        }

        /// <summary>
        /// m_MaxLevel is the upper bound on levels written, with Undefined meaning no bound.
        /// m_ChannelLevel, when set, is the level every entry takes. m_DefaultLevel is the level
        /// given to entries that arrive as Undefined.
        /// </summary>
        private LoggingLevel m_MaxLevel = LoggingLevel.Undefined;
        private LoggingLevel m_ChannelLevel = LoggingLevel.Undefined;
        private LoggingLevel m_DefaultLevel = LoggingLevel.Trace;
        public void AssignLevelFilter(LoggingLevel maxLevel)
        {
            m_MaxLevel = maxLevel;
        }

        /// <summary>
        /// When a max filter is active the value becomes the default level; only with no filter, or
        /// with LoggingOff, does it become the forced channel level.
        /// </summary>
        public void ConfigureChannelLevel(string strLevel)
        {
            if (strLevel.IsNullOrEmpty()) return;

            LoggingLevel level = strLevel.ToEnum<LoggingLevel>();
            if (level == LoggingLevel.Undefined) return;

            if (m_MaxLevel != LoggingLevel.LoggingOff && m_MaxLevel != LoggingLevel.Undefined) AssignDefaultLevel(level);
             else AssignChannelLevel(level);
        }
        public void AssignChannelLevel(LoggingLevel level)
        {
            m_ChannelLevel = level;
        }

        public void ConfigureDefaultLevel(string strLevel)
        {
            if (strLevel.IsNullOrEmpty()) return;

            LoggingLevel level = strLevel.ToEnum<LoggingLevel>();
            if (level == LoggingLevel.Undefined) return;

            AssignDefaultLevel(level);
        }
        public void AssignDefaultLevel(LoggingLevel level)
        {
            m_DefaultLevel = level;
        }

        /// <summary>
        /// Lets callers skip building an entry. With Undefined it reduces to the channel check,
        /// because _PassLevel accepts Undefined.
        /// </summary>
        public bool PassLogging() { return PassLogging(LoggingLevel.Undefined); }
        public bool PassLogging(LoggingLevel level)
        {
            if (PassChannel() == false) return false;
            return PassLevel(level);
        }

        /// <summary>
        /// Channel-wide gate: closed when the max filter or the channel level is LoggingOff. An
        /// unset channel level passes, and a set one must fit under the max filter.
        /// </summary>
        private bool PassChannel()
        {
            if (m_MaxLevel == LoggingLevel.LoggingOff) return false;
            if (m_ChannelLevel == LoggingLevel.Undefined) return true;
            if (m_ChannelLevel == LoggingLevel.LoggingOff) return false;

            return _PassLevel(m_ChannelLevel);
        }
        /// <summary>
        /// With a forced channel level the request level is ignored, because PassChannel has
        /// already checked the forced level.
        /// </summary>
        private bool PassLevel(LoggingLevel level)
        {
            if (m_ChannelLevel != LoggingLevel.Undefined) return true;
            return _PassLevel(level);
        }
        /// <summary>
        /// Replaces level with the level actually written: the channel level if set, else the
        /// default level when the request is Undefined. Example: with no channel level and default
        /// Trace, an Undefined request becomes Trace and must fit under m_MaxLevel. An explicit
        /// LoggingOff request is always dropped.
        /// </summary>
        private bool ResolveRequestLevel(ref LoggingLevel level)
        {
            if (PassChannel() == false) return false;
            if (level == LoggingLevel.LoggingOff) return false;

            if (m_ChannelLevel != LoggingLevel.Undefined) level = m_ChannelLevel;
            else if (level == LoggingLevel.Undefined) level = m_DefaultLevel;

            return _PassLevel(level);
        }
        /// <summary>
        /// A level passes when its numeric value is at most the max filter's; Undefined on either
        /// side passes.
        /// </summary>
        private bool _PassLevel(LoggingLevel level)
        {
            if (m_MaxLevel == LoggingLevel.Undefined) return true;
            if (level == LoggingLevel.Undefined) return true;
            return ((int)m_MaxLevel >= (int)level);
        }
        #endregion

        #region Category Filtering
        public void SetAcceptBlankCategories(bool accept)
        {
            m_AcceptBlankCategories = accept;
        }

        public void AssignIncludedCategories(List<string> list)
        {
            m_IncludedCategories = list;
        }
        public void AssignExcludedCategories(List<string> list)
        {
            m_ExcludedCategories = list;
        }

        private bool m_AcceptBlankCategories = DefaultAcceptBlankCategories;

        /// <summary>
        /// With no lists, every category passes, and a blank category passes when blanks are
        /// accepted. Otherwise an excluded category fails, and when the included list has entries
        /// any category outside it fails. Example with Excluded [Sql] and Included [Net, Io]: Sql
        /// fails, Web fails, Net passes, and a blank category passes only if blanks are accepted.
        /// </summary>
        private bool _PassCategory(string category)
        {
            if (m_IncludedCategories == null && m_ExcludedCategories == null) return true;

            if (category.IsNullOrEmpty() && m_AcceptBlankCategories == true) return true;

            if (m_ExcludedCategories != null && category.In(m_ExcludedCategories)) return false;
            if (m_IncludedCategories.IsNotEmpty(false) && category.NotIn(m_IncludedCategories)) return false;

            return true;
        }
        #endregion

        #region ILog Interface
        /// <summary>
        /// Every output log, with the primary first when set through InitPrimaryTarget or
        /// InitPrimaryType; null after Dispose.
        /// </summary>
        private List<ILog> m_logs = new List<ILog>();

        /// <summary>
        /// Exposes the live list rather than a copy.
        /// </summary>
        public IList<ILog> Loggers
        { get { return m_logs; } }

        /// <summary>
        /// As an ILog the channel is its own channel; assigning has no effect.
        /// </summary>
        public LoggingChannel Channel
        {
            get { return this; }
            set { }
        }

        /// <summary>
        /// Throws when disposed, and does nothing without a primary log, when already running or
        /// when the channel gate is closed. Otherwise it starts every log and then the heartbeat,
        /// and sets IsRunning last.
        /// </summary>
        public virtual void Start()
        {
            CheckDisposed();

            if (PrimaryLog == null)
            {
                return;
            }
            if (IsRunning) return;
            if (PassChannel() == false) return;

            foreach (ILog Logger in m_logs)
            {
                Logger.Start();
            }
            if (m_HeartBeat != null)
            {
                m_HeartBeat.Start();
            }
            IsRunning = true;
        }

        /// <summary>
        /// The heartbeat stops before the logs, so no heartbeat record goes to a log that is being
        /// stopped.
        /// </summary>
        public void Stop()
        {
            CheckDisposed();

            if (IsRunning == false) return;
            if (PrimaryLog == null) return;
            if (m_HeartBeat != null) m_HeartBeat.Stop();
            foreach (ILog Logger in m_logs)
            {
                Logger.Stop();
            }
            IsRunning = false;
        }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// The line becomes the subject, with an empty category and an empty body.
        /// </summary>
        public void Write(string strLine)
        {
            Write(LoggingLevel.Undefined, strLine);
        }
        public void Write(LoggingLevel level, string strLine)
        {
            Write(level, (Object)strLine, "");
        }

        [Obsolete("Legacy mistake 1")]
        public void Write(object oLine, string strCategory)
        {
            Write(LoggingLevel.Undefined, oLine, strCategory);
        }
        /// <summary>
        /// A null line becomes an empty subject; the object's ToString text is used otherwise.
        /// </summary>
        [Obsolete("Legacy mistake 2")]
        public void Write(LoggingLevel level, object oLine, string strCategory)
        {
            if (oLine == null) oLine = "";
            Write(level, strCategory, oLine.ToString(), "");
        }

        public virtual void Write(string type, string subject, string body)
        {
            Write(LoggingLevel.Undefined, type, subject, body);
        }
        public virtual void Write(LoggingLevel level, string type, string subject, string body)
        {
            Write(level, type, subject, body, "", (DetailsFlags)null);
        }

        public virtual void Write(string type, string subject, string body, string tag)
        {
            Write(LoggingLevel.Undefined, type, subject, body, tag);
        }
        public virtual void Write(LoggingLevel level, string type, string subject, string body, string tag)
        {
            Write(level, type, subject, body, tag, (DetailsFlags)null);
        }

        public virtual void Write(string type, string subject, string body, DetailsFlags flags)
        {
            Write(LoggingLevel.Undefined, type, subject, body, flags);
        }
        public virtual void Write(LoggingLevel level, string type, string subject, string body, DetailsFlags flags)
        {
            Write(level, type, subject, body, "", flags);
        }

        public virtual void Write(string type, string subject, string body, string tag, DetailsFlags flags)
        {
            Write(LoggingLevel.Undefined, type, subject, body, tag, flags);
        }

        /// <summary>
        /// Every entry takes this path. It is dropped without a primary log, when the channel is
        /// stopped, or when the category or level filter rejects it. A non-empty subject gets this
        /// thread's indent prefix, and the entry goes to each log in order with the resolved level.
        /// Body, tag and flags pass through unchanged.
        /// </summary>
        public virtual void Write(LoggingLevel level, string type, string subject, string body, string tag, DetailsFlags flags)
        {
            CheckDisposed();

            if (PrimaryLog == null) return;
            if (IsRunning == false) return;

            if (_PassCategory(type) == false) return;
            if (ResolveRequestLevel(ref level) == false) return;

            if (subject.IsNotEmpty())
            {
                subject = BuildIndent() + subject;
            }

            foreach (ILog Logger in m_logs)
            {
                Logger.Write(level, type, subject, body, tag, flags);
            }
        }

        /// <summary>
        /// Flushes every log and passes blocking on to each.
        /// </summary>
        public void Flush(bool blocking)
        {
            CheckDisposed();
            if (PrimaryLog == null) return;
            if (IsRunning == false) return;
            foreach (ILog Logger in m_logs)
            {
                Logger.Flush(blocking);
            }
        }

        /// <summary>
        /// Stops the channel, disposes each log that implements IDisposable, and sets m_logs to
        /// null, which is what marks the channel as disposed.
        /// </summary>
        public virtual void Dispose()
        {
            Stop();
            PrimaryLog = null;
            if (m_logs != null)
            {
                foreach (ILog Logger in m_logs)
                {
                    IDisposable disp = Logger as IDisposable;
                    if (disp != null) disp.Dispose();
                }

                m_logs.Clear();
                m_logs = null;
            }
        }
        /// <summary>
        /// Derived from m_logs alone.
        /// </summary>
        public bool IsDisposed { get { return m_logs == null; } }
        private void CheckDisposed()
        {
            if (IsDisposed) throw new LoggingException("Use of disposed logging channel.");
        }
        #endregion
    }


}
