// Top-level class implementing a self-managed
// instrumented thread pool.

using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Threading;
using EVRIVIK.Instrumentation;
using EVRIVIK.Common;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// Queued work items wait in a queue until a manager thread, started by the constructor, hands
    /// each one to its own linked thread from ThreadInstrumentation. Up to twice nSize items can be
    /// dispatched at a time, but a semaphore sized nSize limits how many run their delegate at
    /// once. Dispose sets the exit event, and the manager then dispatches everything still queued
    /// and waits for the linked threads.
    /// </summary>
    public class InstrumentedThreadPool : IDisposable
    {
        #region Instance events

        /// <summary>
        /// Raised four times for each item: on the queuing thread when it is enqueued, on the
        /// manager thread when it is served, and on the execution thread when it starts and when it
        /// finishes. The enqueue notification runs while m_MainLock is held.
        /// </summary>
        public event WorkItemEventHandler OnWorkItemEvent;

        #endregion Instance events

        #region Default error handler

        /// <summary>
        /// Each new pool copies this value into m_UnhandledErrorHandler through a field
        /// initializer. Changing it afterwards does not affect pools that already exist.
        /// </summary>
        public static UnhandledErrorHandler DefaultUnhandledErrorHandler { get; set; }

        #endregion Default error handler

        #region Constructors and destructors

        public InstrumentedThreadPool(int nSize)
            : this(nSize, null, null, false)
        {
        }

        public InstrumentedThreadPool(int nSize, Object state)
            : this(nSize, state, null, false)
        {
        }

        public InstrumentedThreadPool(int nSize, Dictionary<string, object> mapTLS)
            : this(nSize, null, mapTLS, false)
        {
        }

        public InstrumentedThreadPool(int nSize, bool detachThread)
            : this(nSize, null, null, detachThread)
        {
        }

        public InstrumentedThreadPool(int nSize, Object state, bool detachThread)
            : this(nSize, state, null, detachThread)
        {
        }

        public InstrumentedThreadPool(int nSize, Dictionary<string, object> mapTLS, bool detachThread)
            : this(nSize, null, mapTLS, detachThread)
        {
        }

        public InstrumentedThreadPool(int nSize, Object state, Dictionary<string, object> mapTLS)
            : this(nSize, state, mapTLS, false)
        {
        }

        /// <summary>
        /// nSize sets both the semaphore's initial and maximum count and the dispatch limit in
        /// ServeWorkItems (nSize * 2). mapTLS is kept and copied into the manager thread's slots
        /// when that thread starts. state becomes the manager thread's start state.
        /// </summary>
        public InstrumentedThreadPool(int nSize, Object state, Dictionary<string, object> mapTLS, bool detachThread)
        {
            // Paired with RemoveSubsystemUsage in Dispose.
            Singleton<ThreadInstrumentation>.AddSubsystemUsage();
            m_ThreadsLimits = nSize;
            m_ThreadPoolLimit = new InstrumentedSemaphore(nSize, nSize);
            m_ThreadPoolExit = new ManualResetEvent(false);
            m_NewItemArrived = new ManualResetEvent(false);
            _mapTLS = mapTLS;
            // It's important to register BEFORE calling child thread because ThreadInstrumentation depends
            // on registered base threads to distinct child threads from external ones
            Singleton<ThreadInstrumentation>.Instance.RegisterCurrentThread(null);
            // With detachThread, the manager thread is started from inside a short-lived linked
            // launcher thread instead of directly from the calling thread.
            if (detachThread)
            {
                // This thread will own main thread only of a short while
                Thread detachedLauncherThread = Singleton<ThreadInstrumentation>.Instance.StartLinkedThread(
                        new ParameterizedThreadStart(MainThreadLauncherThread),
                        state
                        );
                // The join returns only after the launcher has assigned m_MainThread, so
                // MainThread, State and Dispose see it once the constructor returns.
                detachedLauncherThread.Join();
            }
            else
            {
                LaunchMainThread(state);
            }
        }

        private void MainThreadLauncherThread(Object state)
        {
            LaunchMainThread(state);
        }

        private void LaunchMainThread(Object state)
        {
            // m_MainThread is assigned on whichever thread runs this, which is the launcher thread
            // in detached mode.
            m_MainThread = Singleton<ThreadInstrumentation>.Instance.StartLinkedThread(WorkItemsManagerThread, state);
        }

        #endregion Constructors and destructors

        #region Private fields

        /// <summary>
        /// Gates execution rather than dispatch. Each work thread waits on it after being counted
        /// as running and releases it in its outer finally.
        /// </summary>
        private InstrumentedSemaphore m_ThreadPoolLimit;
        // Sync object
        private object m_MainLock = new object();
        /// <summary>
        /// Set by Dispose and handed to every item as PoolExitEvent. CheckDisposed treats a set or
        /// null event as disposed, so queueing is refused as soon as Dispose starts, even while the
        /// manager is still draining.
        /// </summary>
        private ManualResetEvent m_ThreadPoolExit;
        private Thread m_MainThread;
        // Thread pool control
        private int m_ThreadsLimits;

        /// <summary>
        /// Incremented before the semaphore wait, so it also counts threads that are blocked
        /// waiting for a slot. ServeWorkItems subtracts it from the dispatch limit.
        /// </summary>
        private int m_CurrentlyRunningThreads;
        /// <summary>
        /// Counts items dequeued by ServeWorkItems whose thread has not yet entered
        /// ThreadPoolWorkItemThread. WaitUntilAllCompleted checks it.
        /// </summary>
        private int m_ServedNotStartedThreads;
        /// <summary>
        /// Accessed only under m_MainLock.
        /// </summary>
        private Queue<InstrumentedThreadWorkItem> m_Workitems = new Queue<InstrumentedThreadWorkItem>();
        /// <summary>
        /// Set on every enqueue and every time a work thread finishes, so the manager re-runs
        /// ServeWorkItems for items the dispatch limit held back. ServeWorkItems resets it under
        /// the lock.
        /// </summary>
        private ManualResetEvent m_NewItemArrived;
        // Error handling
        UnhandledErrorHandler m_UnhandledErrorHandler = DefaultUnhandledErrorHandler;
        // TLS
        Dictionary<string, object> _mapTLS;

        #endregion Private fields

        #region Public properties

        public object State
        {
            get
            {
                lock (m_MainLock)
                {
                    if (null == m_MainThread) return null;
                    // Returns null before the manager thread exists and after Dispose. Otherwise
                    // it asks the instrumentation for the state stored under the manager thread's
                    // hash code.
                    return Singleton<ThreadInstrumentation>.Instance.GetThreadState(m_MainThread.GetHashCode());
                }
            }
        }

        public Thread MainThread
        {
            get
            {
                lock (m_MainLock)
                {
                    return m_MainThread;
                }
            }
        }

        #endregion Public properties

        #region Check Disposed

        private void CheckDisposed()
        {
            lock (m_MainLock)
            {
                // A set event means Dispose has begun. A null event means Dispose has finished
                // releasing resources.
                if (null == m_ThreadPoolExit || m_ThreadPoolExit.WaitOne(0))
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }
            }
        }

        #endregion Check Disposed

        #region Attach/call exception filter

        /// <summary>
        /// The handler sets handled to true to swallow the exception. If it leaves handled false,
        /// or no handler is attached, the exception is rethrown on the work item's thread.
        /// </summary>
        public delegate void UnhandledErrorHandler(Exception ex, InstrumentedThreadWorkItem wi, out bool handled);

        public delegate void WorkItemEventHandler(InstrumentedThreadWorkItem item);

        #endregion Attach/call exception filter

        #region Wait until all workitems are going to be served/completed usually for testing

        public void WaitUntilAllServed()
        {
            _WaitUntilAllServed(false);
        }

        public void WaitUntilAllCompleted()
        {
            _WaitUntilAllServed(true);
        }

        /// <summary>
        /// Polls every 100 ms. In served mode it returns once the queue is empty. In completion
        /// mode it also waits until no item is dispatched-but-unstarted or running. Example: two
        /// items have been dequeued but their threads have not started yet; served mode returns,
        /// while completion mode keeps waiting.
        /// </summary>
        private void _WaitUntilAllServed(bool waitUntilCompletion)
        {
            while (true)
            {
                lock (m_MainLock)
                {
                    if (0 == m_Workitems.Count && (false == waitUntilCompletion || (
                        0 == m_ServedNotStartedThreads && 0 == m_CurrentlyRunningThreads)))
                    {
                        return;
                    }
                }
                Thread.Sleep(100);
            }
        }

        #endregion Wait until all workitems are going to served/completed usually for testing

        #region Attach exception handlers

        /// <summary>
        /// Replaces the handler without taking the lock. Passing null makes every exception from a
        /// work item rethrow.
        /// </summary>
        public void AttachExceptionhandler(UnhandledErrorHandler handler)
        {
            m_UnhandledErrorHandler = handler;
        }

        #endregion Attach exception handlers

        #region IDisposable implementation

        /// <summary>
        /// Returns early if the manager thread is already gone. The second null check inside the
        /// later lock covers concurrent Dispose calls: both signal and join, but only one releases
        /// the resources.
        /// </summary>
        public void Dispose()
        {
            lock (m_MainLock)
            {
                if (null == m_MainThread) return;
            }
            // The manager thread sees this, serves every remaining item regardless of the limit,
            // and waits for linked threads before exiting.
            m_ThreadPoolExit.Set();
            // Joined outside m_MainLock because ServeWorkItems on the manager thread and the work
            // threads' finally blocks both take that lock. Holding it here would block them.
            m_MainThread.Join();
            lock (m_MainLock)
            {
                if (null == m_MainThread) return;
                m_ThreadPoolExit.Close();
                m_ThreadPoolExit = null;
                m_ThreadPoolLimit.Dispose();
                m_ThreadPoolLimit = null;
                m_NewItemArrived.Close();
                m_NewItemArrived = null;
                m_MainThread = null;
                if (_mapTLS != null) _mapTLS.Clear();
                _mapTLS = null;
                Singleton<ThreadInstrumentation>.RemoveSubsystemUsage();
                // Placed inside the lock, after all handles are closed and nulled.
                GC.SuppressFinalize(this);
            }
        }

        #endregion IDisposable implementation

        #region Queuing regular workitems

        /// <summary>
        /// Returns null without queueing when m_ThreadPoolLimit.Available is false. The check and
        /// the enqueue sit under the same re-entrant lock, so no other queuing call can slip in
        /// between them.
        /// </summary>
        public InstrumentedThreadWorkItem TryQueueWorkItem(ThreadStart ts)
        {
            lock (m_MainLock)
            {
                if (!m_ThreadPoolLimit.Available) return null;
                return QueueWorkItem(ts);
            }
        }

        public InstrumentedThreadWorkItem TryQueueWorkItem(ThreadStart ts, Object state)
        {
            lock (m_MainLock)
            {
                if (!m_ThreadPoolLimit.Available) return null;
                return QueueWorkItem(ts, state);
            }
        }

        public InstrumentedThreadWorkItem TryQueueWorkItem(ThreadStart ts, bool impersonateAsParent)
        {
            lock (m_MainLock)
            {
                if (!m_ThreadPoolLimit.Available) return null;
                return QueueWorkItem(ts, impersonateAsParent);
            }
        }

        public InstrumentedThreadWorkItem TryQueueWorkItem(ThreadStart ts, bool impersonateAsParent, Object state)
        {
            lock (m_MainLock)
            {
                if (!m_ThreadPoolLimit.Available) return null;
                return QueueWorkItem(ts, impersonateAsParent, state);
            }
        }

        public InstrumentedThreadWorkItem QueueWorkItem(ThreadStart ts)
        {
            return QueueWorkItem(ts, null, null, false, null);
        }

        public InstrumentedThreadWorkItem QueueWorkItem(ThreadStart ts, Object state)
        {
            return QueueWorkItem(ts, null, null, false, state);
        }

        public InstrumentedThreadWorkItem QueueWorkItem(ThreadStart ts, bool impersonateAsParent)
        {
            return QueueWorkItem(ts, null, null, impersonateAsParent, null);
        }

        public InstrumentedThreadWorkItem QueueWorkItem(ThreadStart ts, bool impersonateAsParent, Object state)
        {
            return QueueWorkItem(ts, null, null, impersonateAsParent, state);
        }

        /// <summary>
        /// Queues the item and blocks the calling thread in WaitFinished until the item is done.
        /// </summary>
        public void ExecuteWorkItem(ThreadStart ts)
        {
            InstrumentedThreadWorkItem wi = QueueWorkItem(ts);
            wi.WaitFinished();
        }

        public void ExecuteWorkItem(ThreadStart ts, Object state)
        {
            InstrumentedThreadWorkItem wi = QueueWorkItem(ts, state);
            wi.WaitFinished();
        }

        public void ExecuteWorkItem(ThreadStart ts, bool impersonateAsParent)
        {
            InstrumentedThreadWorkItem wi = QueueWorkItem(ts, impersonateAsParent);
            wi.WaitFinished();
        }

        public void ExecuteWorkItem(ThreadStart ts, bool impersonateAsParent, Object state)
        {
            InstrumentedThreadWorkItem wi = QueueWorkItem(ts, impersonateAsParent, state);
            wi.WaitFinished();
        }

        public InstrumentedThreadWorkItem TryQueueWorkItem(ParameterizedThreadStart pts, Object state)
        {
            lock (m_MainLock)
            {
                if (!m_ThreadPoolLimit.Available) return null;
                return QueueWorkItem(pts, state);
            }
        }

        public InstrumentedThreadWorkItem TryQueueWorkItem(ParameterizedThreadStart pts, bool impersonateAsParent, Object state)
        {
            lock (m_MainLock)
            {
                if (!m_ThreadPoolLimit.Available) return null;
                return QueueWorkItem(pts, impersonateAsParent, state);
            }
        }

        public InstrumentedThreadWorkItem QueueWorkItem(ParameterizedThreadStart pts, Object state)
        {
            return QueueWorkItem(null, pts, null, false, state);
        }

        public InstrumentedThreadWorkItem QueueWorkItem(ParameterizedThreadStart pts, bool impersonateAsParent, Object state)
        {
            return QueueWorkItem(null, pts, null, impersonateAsParent, state);
        }

        public void ExecuteWorkItem(ParameterizedThreadStart pts, Object state)
        {
            InstrumentedThreadWorkItem wi = QueueWorkItem(pts, state);
            wi.WaitFinished();
        }

        public void ExecuteWorkItem(ParameterizedThreadStart pts, bool impersonateAsParent, Object state)
        {
            InstrumentedThreadWorkItem wi = QueueWorkItem(pts, impersonateAsParent, state);
            wi.WaitFinished();
        }

        /// <summary>
        /// The work thread stores the delegate's result in the item's ReturnState. This overload
        /// returns whatever WaitFinished yields for that item.
        /// </summary>
        public Object ExecuteWorkItem(ParameterizedThreadStartWithReturnValue ptsr, Object state)
        {
            InstrumentedThreadWorkItem wi = QueueWorkItem(null, null, ptsr, false, state);
            return wi.WaitFinished();
        }

        public Object ExecuteWorkItem(ParameterizedThreadStartWithReturnValue ptsr, bool impersonateAsParent, Object state)
        {
            InstrumentedThreadWorkItem wi = QueueWorkItem(null, null, ptsr, impersonateAsParent, state);
            return wi.WaitFinished();
        }

        /// <summary>
        /// Exactly one of ts, pts and ptsr must be non-null. For example, passing both ts and pts
        /// counts 2 and throws ArgumentException. When impersonateAsParent is set, the identity is
        /// captured on the queuing thread.
        /// </summary>
        private InstrumentedThreadWorkItem QueueWorkItem(ThreadStart ts, ParameterizedThreadStart pts, ParameterizedThreadStartWithReturnValue ptsr, bool impersonateAsParent, Object state)
        {
            // CheckDisposed takes the same lock, which is re-entrant, so checking inside the lock
            // keeps the check and the enqueue below together.
            lock (m_MainLock)
            {
                CheckDisposed();
                int nNotNull = 0;
                if(null != ts) nNotNull++;
                if(null != pts) nNotNull++;
                if(null != ptsr) nNotNull++;
                if(nNotNull != 1) throw new ArgumentException("Only one thread start delegate is allowed and it is required");
                InstrumentedThreadWorkItem wi = new InstrumentedThreadWorkItem()
                {
                	TS = ts,
                	PTS = pts,
                	PTSR =ptsr,
                	ParentIdentity = impersonateAsParent ? WindowsIdentity.GetCurrent() : null,
                	CallingState = state,
                	RequestorThread = Thread.CurrentThread,
                	ParentPool = this,
                	PoolExitEvent = m_ThreadPoolExit
                };
                // Runs on the queuing thread with the item's RequestorTLS. ServeWorkItems later
                // copies each RequestorTLS entry into the execution thread's start info.
                Singleton<ThreadInstrumentation>.Instance.FromTLS(wi.RequestorTLS);
                m_Workitems.Enqueue(wi);
                // Wakes the manager thread's WaitAny.
                m_NewItemArrived.Set();
                // Notify about added iterm
                if (null != OnWorkItemEvent) OnWorkItemEvent(wi);
                return wi;
            }
        }

        #endregion Queueing regular workitems

        #region Current item access

        /// <summary>
        /// Works only on a pool execution thread whose instrumentation state is the work item. From
        /// any other thread the cast yields null and the getter throws.
        /// </summary>
        public static InstrumentedThreadWorkItem CurrentItem
        {
            get
            {
                Object state = Singleton<ThreadInstrumentation>.Instance.GetCurrentThreadState();
                InstrumentedThreadWorkItem wiCurrent = state as InstrumentedThreadWorkItem;
                if (null == wiCurrent) throw new InvalidOperationException("Property is valid to call only from consumer function invoked by the thread pool.");
                return wiCurrent;
            }
        }

        #endregion Current item access

        #region Process state access

        public static Object CurrentCallingState
        {
            get
            {
                InstrumentedThreadWorkItem wiCurrent = CurrentItem;
                // Reads the field inside the item's Use scope, like every other item access in
                // this class.
                using (wiCurrent.Use())
                {
                    return wiCurrent.CallingState;
                }
            }
        }

        #endregion Process state access

        #region Return state access

        // Only applicable for delegate of type ParameterizedThreadStartWithReturnValue

        public static Object CurrentReturnState
        {
            // Inside a ParameterizedThreadStartWithReturnValue delegate, the work thread
            // overwrites ReturnState with the delegate's return value once it returns.
            get
            {
                InstrumentedThreadWorkItem wiCurrent = CurrentItem;
                using (wiCurrent.Use())
                {
                    return wiCurrent.ReturnState;
                }
            }
            // A value set here from a ParameterizedThreadStartWithReturnValue delegate is replaced
            // by that delegate's return value as soon as it returns.
            set
            {
                InstrumentedThreadWorkItem wiCurrent = CurrentItem;
                using (wiCurrent.Use())
                {
                    wiCurrent.ReturnState = value;
                }
            }
        }

        #endregion Return state access

        #region Main thread internal worker method

        /// <summary>
        /// Runs for the pool's whole lifetime. It first copies the constructor's TLS map into its
        /// own slots, then loops, serving items whenever woken, until the exit event arrives.
        /// </summary>
        private void WorkItemsManagerThread()
        {
            // Copy TLS from requesting threads
            if (_mapTLS != null)
            {
                foreach (KeyValuePair<string, object> pair in _mapTLS)
                {
                    Singleton<ThreadInstrumentation>.Instance.SetSlotData(pair.Key.ToString(), pair.Value);
                }
            }

            // The exit event sits at index 0 because WaitAny reports the lowest signalled index,
            // so exit wins when both events are set.
            WaitHandle[] eventsArray = new WaitHandle[2]
            {   
                m_ThreadPoolExit,
                m_NewItemArrived
            };

            while (true)
            {
                int nNotified = WaitHandle.WaitAny(eventsArray);
                if (0 == nNotified) // m_ThreadPoolExit
                {
                    // forceServing dispatches every queued item, ignoring the 2x limit, before the
                    // manager waits for linked threads.
                    ServeWorkItems(true);
                    // Dispose would not be able to kill thread pool main thread until this join is over
                    Singleton<ThreadInstrumentation>.Instance.WaitLinkedThreads(true);
                    return;
                }
                else if (1 == nNotified) // m_NewItemArrived
                {
                    // One more or event more work items were added,
                    // so we let the main loop to serve them
                    ServeWorkItems(false);
                }
            }
        }

        /// <summary>
        /// Items are dequeued under the lock; threads are created and started outside it. The limit
        /// is nAvailable = m_ThreadsLimits * 2 - m_CurrentlyRunningThreads. For example, with a
        /// limit of 4 and 3 running, up to 5 items are taken. The postfix decrement tests before
        /// decrementing, so exactly nAvailable items leave the queue, and none when the value is
        /// zero or negative. Leftover items wait until a finishing thread sets m_NewItemArrived.
        /// </summary>
        private void ServeWorkItems(bool forceServing)
        {
            List<InstrumentedThreadWorkItem> arrWI = new List<InstrumentedThreadWorkItem>();
            int nAvailable = 0;
            lock (m_MainLock)
            {
                // Allow the thread pool to be oversubscribed twice the number of requested threads.
                nAvailable = m_ThreadsLimits * 2 - m_CurrentlyRunningThreads;
                while (m_Workitems.Count > 0 && (forceServing || 0 < nAvailable--))
                {
                    InstrumentedThreadWorkItem wi = m_Workitems.Dequeue();
                    arrWI.Add(wi);
                    m_ServedNotStartedThreads++;
                }
                // Reset under the lock, so any enqueue or finish after this point sets the event
                // again and nothing is missed.
                m_NewItemArrived.Reset();
            }

            foreach (InstrumentedThreadWorkItem wi in arrWI)
            {
                using (wi.Use())
                {
                    // Update status
                    wi.Status = InstrumentedThreadWorkItemStatus.Served;
                    wi.TimeServed = DateTime.Now;
                    // Remote/copy original thread TLS except for instrumentation TLS slots
                    ThreadInstrumentation.ThreadStartInfo tsi = Singleton<ThreadInstrumentation>.Instance.BuildThreadStartInfo(wi);
                    // OVERWRITE item delegate by a new one
                    tsi.PTS = new ParameterizedThreadStart(ThreadPoolWorkItemThread);
                    tsi.ParentIdentity = wi.ParentIdentity;
                    // Copy thread's TLS slots for ~data
                    foreach (KeyValuePair<string, object> pair in wi.RequestorTLS)
                    {
                        tsi.TLS[pair.Key] = pair.Value;
                    }
                    // The thread is created here but only started below, after the served
                    // notification.
                    wi.ExecutionThread = Singleton<ThreadInstrumentation>.Instance.GetLinkedThread(tsi);
                }
                // Notify about updated iterm
                if (null != OnWorkItemEvent) OnWorkItemEvent(wi);
                // Launch/dispatch the thread
                wi.ExecutionThread.Start();
            }
        }

        #endregion Main thread internal worker method

        #region Internal worker methods

        /// <summary>
        /// The counters move before the semaphore wait, so a dispatched thread counts as running
        /// even while it blocks for a slot. The outer finally releases the slot, decrements the
        /// count and wakes the manager, even when the item is null or its delegate throws.
        /// </summary>
        private void ThreadPoolWorkItemThread(object state)
        {
            try
            {
                lock (m_MainLock)
                {
                    m_ServedNotStartedThreads--;
                    m_CurrentlyRunningThreads++;
                }
                m_ThreadPoolLimit.WaitOne();
                InstrumentedThreadWorkItem wi = state as InstrumentedThreadWorkItem;
                // Really should not be here but rather never fail
                if (null == wi) return;
                // The inner finally marks the item Finished and raises the event before an
                // unhandled exception leaves the thread.
                try
                {
                    // Update status
                    using (wi.Use())
                    {
                        wi.Status = InstrumentedThreadWorkItemStatus.Started;
                        wi.TimeStarted = DateTime.Now;
                    }
                    // Notify about start
                    if (null != OnWorkItemEvent) OnWorkItemEvent(wi);
                    try
                    {
                        // Exactly one delegate is non-null, as QueueWorkItem enforces.
                        if(null != wi.TS)
                        {
                            wi.TS();
                        }
                        else if(null != wi.PTS)
                        {
                            wi.PTS(wi.CallingState);
                        }
                        else if(null != wi.PTSR)
                        {
                            // Overwrites any ReturnState the delegate set through
                            // CurrentReturnState.
                            wi.ReturnState = wi.PTSR(wi.CallingState);
                        }
                    }
                    catch (Exception ex)
                    {
                        bool bHandled = false;
                        if (null != m_UnhandledErrorHandler)
                        {
                            m_UnhandledErrorHandler(ex, wi, out bHandled);
                        }
                        // A bare throw rethrows the original exception on this thread, and the
                        // finally blocks still run.
                        if (false == bHandled) throw;
                    }
                }
                finally
                {
                    // Update status END
                    using (wi.Use())
                    {
                        wi.Status = InstrumentedThreadWorkItemStatus.Finished;
                        wi.TimeFinished = DateTime.Now;
                    }
                    // Notify about finished
                    if (null != OnWorkItemEvent) OnWorkItemEvent(wi);
                }
            }
            finally
            {
                // Released before the decrement so a waiting thread can take the slot straight
                // away.
                m_ThreadPoolLimit.Release();
                lock (m_MainLock)
                {
                    m_CurrentlyRunningThreads--;
                    // Wakes the manager so items held back by the dispatch limit get served.
                    m_NewItemArrived.Set();
                }
            }
        }

        #endregion Internal worker methods
    }
}
