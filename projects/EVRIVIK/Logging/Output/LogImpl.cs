/*
 * Turns every Write overload into one WriteRequest and hands it to the current writer. The request
 * carries the prefix settings and the channel's context and thread identity. The writer field is
 * the shared state: Flush and WriteRequest copy it under lock(this) and use the copy outside the
 * lock, so once _Dispose nulls it, later calls simply return. Start stamps the start time and sets
 * the running flag, Stop clears it, and Dispose runs Stop before _Dispose. Derived classes supply
 * the writer and may add extra targets through ResolveExtraTargets.
 */
using System;
using System.Security.Principal;

namespace EVRIVIK.Logging.Output
{
    public abstract class LogImpl : ILog, IDisposable
    {
        /// <summary>
        /// WriteRequest reads this channel's context and thread identity on every write, so Channel
        /// must be set before anything is written.
        /// </summary>
        protected LoggingChannel m_OwnerChannel;
        /// <summary>
        /// This is the destination of every request. It is read and cleared under lock(this), and a
        /// null value makes Write and Flush return without doing anything.
        /// </summary>
        protected IWriter m_OutputWriter;

        /// <summary>
        /// Set at construction and set again by Start; each request carries it as the log start
        /// time.
        /// </summary>
        protected DateTime m_StartTS = DateTime.Now;
        protected String m_LotName = "";

        protected bool m_ThreadID = true,
                       m_ThreadPrincipal = true,
                       m_TimeStamp = true;
        public bool m_IsRunning = false;
        /// <summary>
        /// These widths are copied into each request: m_LotWidth becomes the identity width and
        /// m_TypeWidth the level padding.
        /// </summary>
        protected int m_LotWidth = 16,
                        m_ThreadPrincipalWidth = 24,
                        m_TypeWidth = 5;
        protected bool m_UTCTime = false;

        #region ILoggingTarget Members

        public abstract bool IsMultiThreaded
        {
            get;
        }

        public abstract LogFileType EntryType
        {
            get;
        }

        public LoggingChannel Channel
        {
            get { return m_OwnerChannel; }
            set { m_OwnerChannel = value; }
        }

        public bool IsRunning { get { return m_IsRunning; } }
        public virtual void Start()
        {
            // Calling Start replaces the construction-time stamp, so entries written after it
            // report this time instead.
            m_StartTS = m_UTCTime ? DateTime.UtcNow : DateTime.Now;
            m_IsRunning = true;
        }
        public virtual void Stop()
        {
            m_IsRunning = false;
        }

        public virtual void Flush(bool blocking)
        {
            IWriter wrTmp = null;
            // Only the read of the field is locked; the writer's own Flush runs after the lock is
            // released.
            lock (this)
            {
                wrTmp = m_OutputWriter;
            }

            if (null == wrTmp)
                return;

            wrTmp.Flush(blocking);
        }

        /// <summary>
        /// Each overload fills in defaults (Undefined level, empty strings, null flags) and
        /// forwards to the next, so every chain ends in the six-argument form, which alone calls
        /// WriteRequest.
        /// </summary>
        public virtual void Write(String strLine)
        {
            Write(LoggingLevel.Undefined, strLine);
        }

        public virtual void Write(LoggingLevel level, String strLine)
        {
            Write(level, "", strLine, "");
        }

        /// <summary>
        /// oLine must not be null, because its ToString is called before anything else.
        /// </summary>
        public virtual void Write(Object oLine, String strCategory)
        {
            Write(LoggingLevel.Undefined, strCategory, oLine.ToString(), "");
        }

        public virtual void Write(LoggingLevel level, Object oLine, String strCategory)
        {
            Write(level, strCategory, oLine.ToString(), "");
        }

        public virtual void Write(String type, String subject, String body)
        {
            Write(LoggingLevel.Undefined, type, subject, body);
        }

        public virtual void Write(LoggingLevel level, String type, String subject, String body)
        {
            Write(level, type, subject, body, "");
        }

        public virtual void Write(String type, String subject, String body, String tag)
        {
            Write(LoggingLevel.Undefined, type, subject, body, tag);
        }

        public virtual void Write(LoggingLevel level, String type, String subject, String body, String tag)
        {
            Write(level, type, subject, body, tag, null);
        }

        public virtual void Write(String type, String subject, String body, DetailsFlags flags)
        {
            Write(LoggingLevel.Undefined, type, subject, body, flags);
        }

        public virtual void Write(LoggingLevel level, String type, String subject, String body, DetailsFlags flags)
        {
            Write(level, type, subject, body, "", flags);
        }

        public virtual void Write(String type, String subject, String body, String tag, DetailsFlags flags)
        {
            Write(LoggingLevel.Undefined, type, subject, body, tag, flags);
        }

        /// <summary>
        /// Every other overload in this class ends here, so overriding this one intercepts them
        /// all.
        /// </summary>
        public virtual void Write(LoggingLevel level, String type, String subject, String body, String tag, DetailsFlags flags)
        {
            WriteRequest(level, type, subject, body, tag, flags);
        }

        /// <summary>
        /// ThreadIdentityWidth is stored as m_LotWidth. TransferPrefixOptionsToLog passes the
        /// fields back in this same parameter order, so copying settings between logs keeps each
        /// value in its place.
        /// </summary>
        public void ConfigurePrefixOptions(bool Timestamp, bool ThreadID, bool ThreadPrincipal, String LotName, int ThreadPrincipalWidth, int ThreadIdentityWidth, int TypePaddingWidth, bool UTCTime)
        {
            m_TimeStamp = Timestamp;
            m_ThreadID = ThreadID;
            m_ThreadPrincipal = ThreadPrincipal;
            m_LotName = LotName;
            m_LotWidth = ThreadIdentityWidth;
            m_TypeWidth = TypePaddingWidth;
            m_ThreadPrincipalWidth = ThreadPrincipalWidth;
            m_UTCTime = UTCTime;
        }

        public void TransferPrefixOptionsToLog(Log logTarget)
        {
            logTarget.ConfigurePrefixOptions(m_TimeStamp, m_ThreadID, m_ThreadPrincipal, m_LotName, m_ThreadPrincipalWidth, m_LotWidth, m_TypeWidth, m_UTCTime);
        }

        #endregion

        protected void WriteRequest(LoggingLevel level, String category, String subject, String data, String extraTargets, DetailsFlags flags)
        {
            IWriter wrTmp = null;
            lock (this)
            {
                wrTmp = m_OutputWriter;
            }

            if (null == wrTmp)
                return;

            WriteRequest req = new WriteRequest();

            req.LogStartTime = m_StartTS;
            // Only the UTC case sets the request time here; otherwise the request keeps the value
            // it was given on creation.
            if (m_UTCTime)
                req.RequestTime = DateTime.UtcNow;

            // Null text becomes an empty string, so the writer never receives a null category,
            // subject or details; Tag is passed through unchanged.
            req.Category = category ?? "";
            req.Subject = subject ?? "";
            req.Details = data ?? "";

            req.UseThread = m_ThreadID;
            req.UseTimestamp = m_TimeStamp;

            req.IdentityWidth = m_LotWidth;
            req.LevelPadding = m_TypeWidth;
            req.UsePrincipal = m_ThreadPrincipal;
            req.PrincipalWidth = m_ThreadPrincipalWidth;

            req.Tag = extraTargets;
            // A null flags argument is replaced by a new default instance.
            req.Flags = flags ?? new DetailsFlags();
            req.Context = m_OwnerChannel.CurrentContext();

            Object threadId = m_OwnerChannel.ThreadIdentity;
            req.RequestThreadIdentity = (threadId == null) ? "" : threadId.ToString();

            req.Level = level;

            // This runs after every field is filled, so an override sees the complete request
            // before it is written.
            ResolveExtraTargets(req);

            wrTmp.Write(req);
        }

        protected virtual void ResolveExtraTargets(WriteRequest req)
        {
        }

        public IWriter Writer { get { return m_OutputWriter; } }

        #region IDisposable Members

        /// <summary>
        /// Stop comes first, so the log reports not running before its writer is released.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _Dispose();
        }

        /// <summary>
        /// The file logs override this and call the base first, which releases the writer before
        /// they finish their watchers.
        /// </summary>
        protected virtual void _Dispose()
        {
            lock (this)
            {
                m_OutputWriter = null;
            }
        }

        #endregion
    }
}
