// Simplified timer for instrumented stuff based on InstrumentedThreadWorkItem

using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Threading;
using EVRIVIK.Common;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// Runs the set delegate on one dedicated linked background thread: once after the initial
    /// delay, then every interval, until stopped. A stop sets m_TimerStop and joins the timer
    /// thread from a separate linked stop thread, aborting it after STOP_WAIT.
    /// </summary>
    public class InstrumentedTimer : IDisposable
    {
        #region Constructors

        public InstrumentedTimer()
            : this(null)
        {
        }

        public InstrumentedTimer(Object state)
            : this(state, null)
        {
        }

        /// <summary>
        /// mapTLS is written into the timer thread's TLS when that thread starts. The subsystem
        /// usage added here is removed in Dispose.
        /// </summary>
        public InstrumentedTimer(Object state, Dictionary<string, object> mapTLS)
        {
            Singleton<ThreadInstrumentation>.AddSubsystemUsage();
            m_State = state;
            m_mapTLS = mapTLS;
            m_TimerStop = new ManualResetEvent(false);
        }

        #endregion Constructors

        #region Configurable options

        /// <summary>
        /// new string allocates a distinct instance rather than the interned literal, so locking on
        /// the literal "TimerMainLock" elsewhere does not share this lock.
        /// </summary>
        private string m_MainLock = new string("TimerMainLock".ToCharArray());

        /// <summary>
        /// In milliseconds. SetTimerFunction restarts a running timer with this value as both the
        /// delay and the interval.
        /// </summary>
        private int m_nInterval = 100;

        private int m_nInitialDelay = 0;

        public static bool DefaultSurviveConsumerException = false;

        /// <summary>
        /// Copied from the static default when each timer is constructed. When false, a tick's
        /// exception ends the timer thread.
        /// </summary>
        public bool SurviveConsumerException = DefaultSurviveConsumerException;

        #endregion Configurable options

        #region Public fields

        public object State
        {
            get
            {
                return m_State;
            }
        }

        #endregion Public fields

        #region Private fields

        private Object m_State;
        private Dictionary<string, object> m_mapTLS;
        private ManualResetEvent m_TimerStop;
        // Make it actual thread and not thread pool thread so if it waits for thread pool it will not be blocked
        private Thread m_StopThread;
        /// <summary>
        /// The longest slice NextTick sleeps between checks of the exit event, so a stop is noticed
        /// within about 50 ms.
        /// </summary>
        private const int PRECISION = 50; // 50 ms

        /// <summary>
        /// Applied per join. StopThread may join twice, which is why WaitUntilStopped waits 2 *
        /// STOP_WAIT + 100 ms.
        /// </summary>
        private const int STOP_WAIT = 120000; // 2 min

        /// <summary>
        /// IsRunning is derived from this item's ExecutionThread being non-null.
        /// </summary>
        private InstrumentedThreadWorkItem m_WorkItem;

        #endregion Private fields

        #region Set working thread routine

        public InstrumentedThreadWorkItem SetTimerFunction(ThreadStart ts)
        {
            return SetTimerFunction(ts, null, false, null);
        }

        public InstrumentedThreadWorkItem  SetTimerFunction(ThreadStart ts, Object state)
        {
            return SetTimerFunction(ts, null, false, state);
        }

        public InstrumentedThreadWorkItem SetTimerFunction(ThreadStart ts, bool impersonateAsParent)
        {
            return SetTimerFunction(ts, null, impersonateAsParent, null);
        }

        public InstrumentedThreadWorkItem SetTimerFunction(ThreadStart ts, bool impersonateAsParent, Object state)
        {
            return SetTimerFunction(ts, null, impersonateAsParent, state);
        }

        public InstrumentedThreadWorkItem SetTimerFunction(ParameterizedThreadStart pts, Object state)
        {
            return SetTimerFunction(null, pts, false, state);
        }

        public InstrumentedThreadWorkItem SetTimerFunction(ParameterizedThreadStart pts, bool impersonateAsParent, Object state)
        {
            return SetTimerFunction(null, pts, impersonateAsParent, state);
        }

        /// <summary>
        /// Rejects both-null and both-set delegates. It stops any running timer, builds a new item
        /// and restarts with Start(m_nInterval, m_nInterval). For example, a timer first started
        /// with a delay of 0 and an interval of 1000 ticks first after 1000 ms once restarted.
        /// </summary>
        private InstrumentedThreadWorkItem SetTimerFunction(ThreadStart ts, ParameterizedThreadStart pts, bool impersonateAsParent, Object state)
        {
            lock (m_MainLock)
            {
                CheckDisposed();
                if ((null == ts && null == pts) ||
                    (null != ts && null != pts)
                    ) throw new ArgumentException("Only one thread start delegate is allowed and it is required");
                bool bWasRunning = IsRunning;
                this.Stop();
                m_WorkItem = new InstrumentedThreadWorkItem(){
                	TS = ts,
                	PTS = pts,
                	ParentIdentity = impersonateAsParent ? WindowsIdentity.GetCurrent() : null,
                	CallingState = state,
                	RequestorThread = Thread.CurrentThread
                };
                Singleton<ThreadInstrumentation>.Instance.FromTLS(m_WorkItem.RequestorTLS);
                if (bWasRunning)
                {
                    Start(m_nInterval, m_nInterval);
                }
                return m_WorkItem;
            }
        }

        #endregion Set working thread routine

        #region Start/restart the timer

        /// <summary>
        /// nInterval 0 gives a single tick, after which the thread exits. IsRunning stays true,
        /// because ExecutionThread is cleared only by StopThread, so the alive check below forces a
        /// restart.
        /// </summary>
        public void Start(int nInitialDelay, int nInterval)
        {
            lock (m_MainLock)
            {
                CheckDisposed();
                if (null == m_WorkItem) throw new InvalidOperationException("Thread function was not set.");
                if (IsRunning)
                {
                    // Calling Start again with the same interval on a running timer does nothing,
                    // even if the delay differs. A different interval or an ended timer thread forces a stop and restart.
                    if (m_nInterval != nInterval || m_WorkItem.ExecutionThread?.IsAlive != true) this.Stop();
                    else return;
                }
                // Written before the thread starts. TimerThread reads them without the lock.
                m_nInitialDelay = nInitialDelay;
                m_nInterval = nInterval;
                using (m_WorkItem.Use())
                {
                    // Let's each tick in separate thread but unlike thread pool we use same-thread
                    // and we link it so if parent stops our thread participates in killing/waiting for the timer.
                    ThreadInstrumentation.ThreadStartInfo tsi = Singleton<ThreadInstrumentation>.Instance.BuildThreadStartInfo(m_WorkItem.CallingState);
                    // Overwrite delegate
                    tsi.TS = new ThreadStart(TimerThread);
                    tsi.ParentIdentity = m_WorkItem.ParentIdentity;
                    // Copy thread's TLS slots for ~data
                    foreach (KeyValuePair<string, object> pair in m_WorkItem.RequestorTLS)
                    {
                        tsi.TLS[pair.Key] = pair.Value;
                    }
                    // Created unstarted; it is started after the lock-protected setup below.
                    m_WorkItem.ExecutionThread = Singleton<ThreadInstrumentation>.Instance.GetLinkedThread(tsi);
                    m_WorkItem.ExecutionThread.IsBackground = true; // Do not keep the process alive
                    // Set once per Start. Each tick then moves the status through Started and
                    // Finished.
                    m_WorkItem.Status = InstrumentedThreadWorkItemStatus.Served;
                    m_WorkItem.TimeServed = DateTime.Now;
                }
                m_WorkItem.ExecutionThread.Start();
            }
        }

        #endregion Start/restart the timer

        #region Stop multiple timer in parallel using tat for speed

        /// <summary>
        /// A temporary pool sized to the collection stops every timer in parallel. Dispose makes
        /// its manager serve all queued stops and wait for linked threads, so this returns after
        /// the stops.
        /// </summary>
        public static void Stop(ICollection<InstrumentedTimer> timers)
        {
            InstrumentedThreadPool tp = new InstrumentedThreadPool(timers.Count);
            foreach (InstrumentedTimer timer in timers)
            {
                tp.QueueWorkItem(new ParameterizedThreadStart(StopTimer), timer);
            }
            tp.Dispose();// Wait until all are served/not queued
        }

        private static void StopTimer(object objTimer)
        {
            InstrumentedTimer timer = objTimer as InstrumentedTimer;
            timer.Stop();
        }

        #endregion Stop multiple timer in parallel using tat for speed

        #region Stop the timer

        /// <summary>
        /// Stop runs RequestStop and then WaitUntilStopped.
        /// </summary>
        public void Stop()
        {
            RequestStop();
            WaitUntilStopped();
        }

        /// <summary>
        /// Returns silently if the timer is disposed, not running, or already being stopped. The
        /// actual join happens on the linked stop thread.
        /// </summary>
        public void RequestStop()
        {
            lock (m_MainLock)
            {
                try
                {
                    CheckDisposed();
                }
                catch(ObjectDisposedException)
                {
                    return;
                }
                if (false == IsRunning) return;
                if (null != m_StopThread) return;
                m_StopThread = Singleton<ThreadInstrumentation>.Instance.StartLinkedThread(this.StopThread);
            }
        }

        /// <summary>
        /// If no stop is pending it requests one, and returns if none was started because the timer
        /// is not running. The join happens outside the lock, waiting at most 2 * 120000 + 100 =
        /// 240100 ms, and m_StopThread is cleared even if the join timed out.
        /// </summary>
        public void WaitUntilStopped()
        {
            Thread stopThread;
            lock (m_MainLock)
            {
                if (null == m_StopThread)
                {
                    RequestStop();
                    if (null == m_StopThread) return;
                }
                stopThread = m_StopThread;
            }
            // Wait until completion. It avoids sync snag for disposed and null of wi.
            stopThread.Join(2 * STOP_WAIT + 100);
            lock (m_MainLock)
            {
                m_StopThread = null;
            }
        }

        /// <summary>
        /// Holds no lock, since Stop may be called while m_MainLock is held. If the timer thread
        /// does not end within STOP_WAIT, Abort is attempted and any exception it throws is
        /// swallowed.
        /// </summary>
        private void StopThread()
        {
            m_TimerStop.Set(); // Neccessary early in case of error goes through even if null
            if (!m_WorkItem.ExecutionThread.Join(STOP_WAIT))
            {
                try
                {
                    m_WorkItem.ExecutionThread.Abort();
                }
                catch
                {
                }
                m_WorkItem.ExecutionThread.Join(STOP_WAIT);
            }
            // Makes IsRunning false.
            m_WorkItem.ExecutionThread = null;
            // Reset so the thread of the next Start does not see a set event and exit at once.
            m_TimerStop.Reset();
        }

        public bool IsRunning
        {
            get
            {
                lock (m_MainLock)
                {
                    // True from Start until StopThread clears ExecutionThread, even after a
                    // one-shot timer thread has ended.
                    return null != m_WorkItem && null != m_WorkItem.ExecutionThread;
                }
            }
        }

        public void CheckDisposed()
        {
            lock (m_MainLock)
            {
                if (null == m_TimerStop) throw new ObjectDisposedException("Timer is already disposed");
            }
        }

        /// <summary>
        /// Stops first, then releases. A second call finds m_TimerStop null: RequestStop returns at
        /// once and the null check returns.
        /// </summary>
        public void Dispose()
        {
            this.Stop();
            lock (m_MainLock)
            {
                if (null == m_TimerStop) return; // Already disposed
                if (m_mapTLS != null) m_mapTLS.Clear();
                m_mapTLS = null;
                m_State = null;
                m_TimerStop.Close();
                m_TimerStop = null;
                Singleton<ThreadInstrumentation>.RemoveSubsystemUsage();
            }
            GC.SuppressFinalize(this);
        }

        #endregion Stop the timer

        #region Timer internal worker thread

        /// <summary>
        /// Copies the constructor's TLS map onto this thread. Scheduling is fixed-rate: each target
        /// is the previous one plus the interval. After an overrun it restarts from now instead of
        /// firing a burst. Example: with interval 100 and a tick taking 250 ms, the target is
        /// already past, so the next one becomes now + 100. The first tick runs right after the
        /// initial delay.
        /// </summary>
        private void TimerThread()
        {
            Singleton<ThreadInstrumentation>.Instance.ToTLS(m_mapTLS);
            int nInitialDelay = 0;
            int nInterval = 0;
            InstrumentedThreadWorkItem wi = null;
            // Set before this thread was started; no lock here, since a caller stopping this thread may hold it.
            {
                nInitialDelay = m_nInitialDelay;
                nInterval = m_nInterval;
                wi = m_WorkItem;
            }
            if(nInitialDelay > 0)
            {
                DateTime dtNext = DateTime.Now.AddMilliseconds(nInitialDelay);
                bool bContinue = NextTick(m_TimerStop, dtNext);
                if (!bContinue) return;
            }
            TimeSpan tsPrecision = new TimeSpan(0, 0, 0, 0, PRECISION);
            DateTime dtNextTick = DateTime.Now.AddMilliseconds(nInterval);
            while (!m_TimerStop.WaitOne(0))
            {
                ExecuteTick(wi);
                // A zero interval means one tick only.
                if (0 == nInterval) return;
                bool bContinue = NextTick(m_TimerStop, dtNextTick);
                if (!bContinue) return;
                // Drops missed ticks rather than catching up.
                if (DateTime.Now > dtNextTick)
                    dtNextTick = DateTime.Now;
                dtNextTick = dtNextTick.AddMilliseconds(nInterval);
            }
        }

        public static void NextTick(int interval)
        {
            NextTick(DateTime.Now.AddMilliseconds(interval));
        }

        public static void NextTick(TimeSpan tsWait)
        {
            NextTick((int)tsWait.TotalMilliseconds);
        }

        /// <summary>
        /// Sleeps until the target without any way to stop early, and returns at once if the target
        /// has passed.
        /// </summary>
        public static void NextTick(DateTime dtNextTick)
        {
            DateTime dtNow = DateTime.Now;
            if (dtNextTick <= dtNow) return;
            TimeSpan tsSleep = dtNextTick - DateTime.Now;
            Thread.Sleep(tsSleep);
        }

        /// <summary>
        /// A null event falls back to a sleep that cannot be interrupted and always returns true.
        /// </summary>
        public static bool NextTick(ManualResetEvent evtExit, int interval)
        {
            if (null == evtExit)
            {
                NextTick(interval);
                return true;
            }
            return NextTick(evtExit, DateTime.Now.AddMilliseconds(interval));
        }

        public static bool NextTick(ManualResetEvent evtExit, TimeSpan tsWait)
        {
            if (null == evtExit)
            {
                NextTick(tsWait);
                return true;
            }
            return NextTick(evtExit, (int)tsWait.TotalMilliseconds);
        }

        /// <summary>
        /// Polls the event in slices of at most PRECISION ms. It returns false as soon as the event
        /// is set and true once the time is reached. Example: with 120 ms left, it sleeps 50, 50,
        /// then 20 ms.
        /// </summary>
        public static bool NextTick(ManualResetEvent evtExit, DateTime dtNextTick)
        {
            if (null == evtExit)
            {
                NextTick(dtNextTick);
                return true;
            }
            TimeSpan tsPrecision = new TimeSpan(0, 0, 0, 0, PRECISION);
            while (DateTime.Now < dtNextTick)
            {
                bool bExit = evtExit.WaitOne(0);
                if (bExit)
                {
                    return false;
                }
                DateTime dtNow = DateTime.Now;
                if (dtNextTick < dtNow)
                {
                    break;
                }
                TimeSpan tsWait = dtNextTick - dtNow;
                TimeSpan tsSleep = tsWait.Ticks < tsPrecision.Ticks ? tsWait : tsPrecision;
                Thread.Sleep(tsSleep);
            }
            return true;
        }

        /// <summary>
        /// Each tick marks the item Started and then Finished. With SurviveConsumerException false,
        /// the exception leaves TimerThread and ticking ends. Otherwise it is dropped and the loop
        /// continues.
        /// </summary>
        private void ExecuteTick(InstrumentedThreadWorkItem wi)
        {
            try
            {
                using (wi.Use())
                {
                    wi.Status = InstrumentedThreadWorkItemStatus.Started;
                    wi.TimeStarted = DateTime.Now;
                }
                if(null != wi.TS)
                {
                    wi.TS();
                }
                else if(null != wi.PTS)
                {
                    wi.PTS(wi.CallingState);
                }
            }
            catch (Exception ex)
            {
                if(!SurviveConsumerException) throw ex;
            }
            finally
            {
                using (wi.Use())
                {
                    wi.Status = InstrumentedThreadWorkItemStatus.Finished;
                    wi.TimeFinished = DateTime.Now;
                }
            }
        }

        #endregion Timer internal worker thread
    }
}
