using EVRIVIK.Common;
using System;
using System.Linq;
using System.Threading;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// Represents a call to an asynchronous method.
    /// </summary>
    public abstract class AsyncCall : IDisposable
    {
        #region Status
        /// <summary>
        /// Set by the container; a call detached before it runs fails, and the notifications of a
        /// call removed while running are no longer passed to the container.
        /// </summary>
        internal AsyncCallsContainer m_Parent = null;

        private object m_Lock = new object();
        private AsyncCallStatus m_Status = AsyncCallStatus.New;
        ManualResetEvent m_evtStarted = new ManualResetEvent(false);
        ManualResetEvent m_evtFinished = new ManualResetEvent(false);
        ManualResetEvent m_evtCancelRequested = new ManualResetEvent(false);
        InstrumentedThreadWorkItem m_WI = null;
        #endregion Status
        #region Progress
        protected int m_TotalUnits = 0;
        protected int m_CompletedUnits = 0;
        #endregion Progress

        #region properties
        /// <summary>
        /// Name - optional name for the LongCall
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Id - unique identifier of the LongCall
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// Status of the current execution.
        /// Can be read by as many instances as desired but only the executing call can assign a new value.
        /// </summary>
        public AsyncCallStatus Status
        {
            // Reads and writes take m_Lock. Handlers run after the lock is released, but when the
            // setter is called inside Protect() they run while it is still held.
            get { lock (m_Lock) { return m_Status; } }
            internal set
            {
                lock (m_Lock) { m_Status = value; }
                this.StatusChanged();
            }
        }

        public bool IsNotStarted
        {
            get
            {
                lock (m_Lock)
                {
                    // Re-entrant Monitor lock, so the nested Status read does not deadlock.
                    return this.Status.In(AsyncCallStatus.New, AsyncCallStatus.Scheduled);
                }
            }
        }

        public bool IsRunning
        {
            get { return Status == AsyncCallStatus.Running; }
        }

        public bool IsRunComplete
        {
            get
            {
                lock (m_Lock)
                {
                    return this.Status.In(AsyncCallStatus.Complete, AsyncCallStatus.Cancelled, AsyncCallStatus.Failed);
                }
            }
        }

        /// <summary>
        /// Returns true when the async call has finished, thus, if no error occurred, the result is already available.
        /// </summary>
        public bool IsFinished
        {
            get
            {
                // A zero timeout only samples the event and never blocks.
                return m_evtFinished.WaitOne(0);
            }
        }

        public bool HasStarted
        {
            get
            {
                return m_evtStarted.WaitOne(0);
            }
        }

        /// <summary>
        /// Waits until the LongCall is finished or until the given timeout elapses; if -1 passed, it waits for infinite time.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool WaitUntilFinished(int timeout = -1)
        {
            return this.m_evtFinished.WaitOne(timeout);
        }
        #endregion

        /// <summary>
        /// Exposes the status lock so derived classes can update several fields atomically; dispose
        /// the returned object to release it.
        /// </summary>
        public MonitorLock Protect() { return new MonitorLock(m_Lock); }

        #region operations
        /// <summary>
        /// Executes the call by queuing it to the instrumented threads.
        /// The _ExecuteImpl method is called during execution from the instrumented thread.
        /// </summary>
        public void Execute()
        {
            // Scheduled is set before queueing so a fast worker cannot be overwritten back to
            // Scheduled after it sets Running.
            Status = AsyncCallStatus.Scheduled;
            m_WI = Singleton<AsyncCallsPool>.Instance.QueueCall(this);
        }
        #endregion Operations

        #region internals
        /// <summary>
        /// Executed by the thread pool after the Execute method is called
        /// </summary>
        internal void _Execute()
        {
            // The finally block always sets the finished event, even when the call was never
            // attached, so waiters are released.
            try
            {
                if (m_Parent == null)
                {
                    throw new System.InvalidOperationException("LongCall cannot be detached");
                }
                this.Status = AsyncCallStatus.Running;
                this.m_evtStarted.Set();
                try
                {
                    // A cancel requested before the worker started ends the call without running
                    // the body.
                    if (WasCancelRequested)
                    {
                        using (Protect())
                        {
                            MarkAsCancelled();
                        }
                        return;
                    }
                    _ExecuteImpl();
                    using (Protect())
                    {
                        // Completes only if still Running, so a body that marked itself Cancelled
                        // or Failed keeps that status.
                        if (this.m_Status == AsyncCallStatus.Running)
                        {
                            MarkAsComplete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    using (Protect())
                    {
                        // A derived class returning true suppresses the unhandled-exception
                        // notification, but the call is still marked Failed.
                        if (!_HandleExecutionException(ex))
                            UnhandledException(ex);
                    }
                    

                    using (Protect())
                    {
                        MarkAsFailed();
                    }
                }
            }
            finally
            {
                using (Protect())
                {
                    // The payload is released before the finished event, so waiters never see a
                    // live payload after finishing.
                    _CleanUpPayload();
                }
                m_evtFinished.Set();
            }
        }
        protected abstract void _ExecuteImpl();
        protected virtual void _CleanUpPayload()
        {

        }
        protected virtual bool _HandleExecutionException(Exception ex)
        {
            // return true and handle the exception in the descendant class
            return false;
        }
        protected virtual void _StatusChanged()
        {

        }
        void StatusChanged()
        {
            // execute the inherited method 
            this._StatusChanged();
            this.OnStatusChanged?.Invoke(this);
            m_Parent?.NotifyStatusChanged(this);
        }
        void UnhandledException(Exception ex)
        {
            this.OnUnhandledException?.Invoke(this, ex);
            m_Parent?.NotifyUnhandledException(this, ex); // the only one subscribed to this event
        }
        protected void MarkAsComplete()
        {
            Status = AsyncCallStatus.Complete;
        }
        protected void MarkAsFailed()
        {
            Status = AsyncCallStatus.Failed;
        }

        /// <summary>
        /// Only signals a request; the body must poll WasCancelRequested and mark itself cancelled.
        /// </summary>
        public void RequestCancel()
        {
            this.m_evtCancelRequested.Set();
        }
        public bool WasCancelRequested
        {
            get
            {
                return this.m_evtCancelRequested.WaitOne(0);
            }
        }

        protected void MarkAsCancelled()
        {
            Status = AsyncCallStatus.Cancelled;
        }

        #endregion internals

        #region progress
        protected void InitTotalUnits(int totalUnits)
        {
            using (Protect())
            {
                m_TotalUnits = totalUnits;
            }
            this.ProgressUpdated();
        }

        protected void UpdateCompletedUnits(int completedUnits)
        {
            using (Protect())
            {
                m_CompletedUnits = completedUnits;
            }
            this.ProgressUpdated();
        }

        public Action<AsyncCall> OnProgressUpdated { get; set; }

        private void ProgressUpdated()
        {
            this.OnProgressUpdated?.Invoke(this);

            m_Parent?.NotifyProgressUpdate(this);
        }
        /// <summary>
        /// Returns the percentage value of the progress in the range of 0 to 1
        /// </summary>
        public double Progress
        {
            get
            {
                using (Protect())
                {
                    if (m_TotalUnits == 0)
                    {
                        return 0.0;
                    }

                    double progress = (double)m_CompletedUnits / (double)m_TotalUnits;
                    return progress;
                }
            }
        }
        #endregion progress

        public Action<AsyncCall> OnStatusChanged { get; set; }
        public Action<AsyncCall, Exception> OnUnhandledException { get; set; }
        #region IDisposable implementation

        /// <summary>
        /// Blocks up to one minute for a started call to finish and throws if it has not; the
        /// events are closed afterwards.
        /// </summary>
        public void Dispose()
        {
            if (m_evtStarted.WaitOne(0) && !m_evtFinished.WaitOne(TimeSpan.FromMinutes(1)))
            {
                throw new InvalidOperationException(string.Format("The Dispose must not be called by the consumer code - {0}({1})", this.Name, this.Id));
            }

            this.m_evtCancelRequested.Close();
            this.m_evtFinished.Close();
            this.m_evtStarted.Close();
        }
        #endregion IDisposable implementation
    }

    public class SimpleAsyncCall : AsyncCall
    {
        internal void Init(Action executionHandler)
        {
            this.m_ExecutionHandler = executionHandler;
        }
        Action m_ExecutionHandler = null;
        protected override void _ExecuteImpl()
        {
            this.m_ExecutionHandler();
        }
    }

    public abstract class AsyncCallWithPayload<TPayload> : AsyncCall
    {
        #region properties
        /// <summary>
        /// Payload is the payload to process by Execute.
        /// </summary>
        public TPayload Payload { get; set; }
        #endregion properties

        #region operations
        public void Execute(TPayload payload)
        {
            this.Payload = payload;
            this.Execute();
        }
        #endregion
        protected override void _CleanUpPayload()
        {
            if (this.Payload != null)
            {
                if (this.Payload is System.IDisposable oDisp)
                {
                    oDisp.Dispose();
                }
                this.Payload = default;
            }

            base._CleanUpPayload();
        }
    }

    /// <summary>
    /// Duplicates the payload handling of AsyncCallWithPayload because it derives from AsyncCall
    /// directly. Disposable payloads are disposed once the call ends.
    /// </summary>
    public class SimpleAsyncCallWithPayload<TPayload> : AsyncCall
    {
        Action<TPayload> m_ExecutionHandler = null;
        internal void Init(Action<TPayload> executionHandler)
        {
            this.m_ExecutionHandler = executionHandler;
        }
        protected override void _ExecuteImpl()
        {
            this.m_ExecutionHandler(this.Payload);
        }
        #region properties
        /// <summary>
        /// Payload is the payload to process by Execute.
        /// </summary>
        public TPayload Payload { get; set; }
        #endregion properties

        #region operations
        public void Execute(TPayload payload)
        {
            this.Payload = payload;
            this.Execute();
        }
        #endregion
        protected override void _CleanUpPayload()
        {
            if (this.Payload != null)
            {
                if (this.Payload is System.IDisposable oDisp)
                {
                    oDisp.Dispose();
                }
                this.Payload = default;
            }

            base._CleanUpPayload();
        }
    }

}
