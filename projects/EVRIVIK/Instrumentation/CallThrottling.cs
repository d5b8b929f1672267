namespace EVRIVIK.Instrumentation
{
    using System;
    using System.Collections.Generic;
    using EVRIVIK.Common;
    using System.Threading;


    /// <summary>
    /// Implements a methodology to slow down (throttle) execution of 
    /// some code or component method calls when their count reaches 
    /// a given threshold within a configured amount of time. The main
    /// motivation is to slow down malicious attempts to flood some 
    /// entry/exit points of the system.
    /// </summary>
    public class CallThrottling : IDisposable
    {
        /// <summary>
        /// A reference identifying default limit configuration
        /// </summary>
        public const string DefaultLimitRef = "";

        /// <summary>
        /// Public constructor. One can use it to register limit objects
        /// later, using RegisterLimit
        /// </summary>
        public CallThrottling()
        {
        }

        /// <summary>
        /// Public constructor for rate throttling
        /// </summary>
        /// <param name="requestsLimit">max number of entries within a fixed time frame</param>
        /// <param name="minutesInLimitPeriod">max number of minutes in the fixed time frame</param>
        public CallThrottling(int requestsLimit, int minutesInLimitPeriod)
        {
            // The limit goes under DefaultLimitRef, which is the reference Enter uses when it is
            // called with no references.
            RegisterLimit(requestsLimit, minutesInLimitPeriod);
        }

         /// <summary>
        /// Public constructor for rate throttling
        /// </summary>
        /// <param name="requestsLimit">max number of entries within a fixed time frame</param>
        /// <param name="tsLimitPeriod">max number of minutes in the fixed time frame</param>
        public CallThrottling(int requestsLimit, TimeSpan tsLimitPeriod)
        {
            RegisterLimit(requestsLimit, tsLimitPeriod);
        }

        /// <summary>
        /// Public constructor for concurrent calls throttling
        /// </summary>
        /// <param name="concurrentCallsLimit">max number of concurrent calls 
        /// before getting blocked</param>
        public CallThrottling(int concurrentCallsLimit)
        {
            RegisterLimit(concurrentCallsLimit);
        }

        /// <summary>
        /// Guards m_RegisteredLimits, every Limit inside it, m_numberOfEnters and m_evtFinish.
        /// </summary>
        private object m_Lock = new object();
        private ManualResetEvent m_evtFinish = null;
        private int m_numberOfEnters = 0;

        /// <summary>
        /// Disposes the instance of the slow down
        /// object
        /// </summary>
        public void Dispose()
        {
            lock (m_Lock)
            {
                // Dispose only acts if a cancellation event was configured. Without one, the
                // limits stay registered and callers already inside Enter are not woken.
                if (m_evtFinish == null)
                    return ;        // nothing to do

                // Signals the event before waiting so that blocked Enter calls stop sleeping in
                // NextTick and return null.
                m_evtFinish.Set() ;
            }

            // Waits with no timeout until every caller that is inside _Enter has left.
            // m_numberOfEnters is decremented in _Enter's finally block.
            ConditionLoop.Wait(
                delegate ()
                {
                    lock (m_Lock)
                        return m_numberOfEnters <= 0 ;
                }
                ) ;

            lock (m_Lock)
            {
                m_evtFinish = null ;
                // Setting this to null makes a later Exit a no-op. A later RegisterLimit or Enter
                // that looks up limits will fail on the null dictionary.
                m_RegisteredLimits = null ; 
            }
        }

        ///<summary>
        ///Registers a max-number-of-calls limit
        ///</summary>
        ///<param name="requestsLimit">max number of entries within a fixed time frame</param>
        ///<param name="minutesInLimitPeriod">max number of minutes in the fixed time frame</param>
        public void RegisterLimit(int requestsLimit, int minutesInLimitPeriod)
        {
            RegisterLimit(DefaultLimitRef, requestsLimit, minutesInLimitPeriod);
        }
        
        ///<summary>
        ///Registers a max-number-of-calls limit
        ///</summary>
        ///<param name="limitReference">marker for referring 
        ///this rate limit configuration object</param>
        ///<param name="requestsLimit">max number of entries within a fixed time frame</param>
        ///<param name="minutesInLimitPeriod">max number of minutes in the fixed time frame</param>
        public void RegisterLimit(string limitReference, int requestsLimit, int minutesInLimitPeriod)
        {
            // The minutes are turned into a TimeSpan. For example, 5 gives a period of 00:05:00.
            RegisterLimit(limitReference, requestsLimit, new TimeSpan(0, minutesInLimitPeriod, 0));
        }

        ///<summary>
        ///Registers a max-number-of-calls limit
        ///</summary>
        ///<param name="requestsLimit">max number of entries within a fixed time frame</param>
        ///<param name="tsLimitPeriod">max number of minutes in the fixed time frame</param>
        public void RegisterLimit(int requestsLimit, TimeSpan tsLimitPeriod)
        {
            RegisterLimit(DefaultLimitRef, requestsLimit, tsLimitPeriod) ;
        }

        /// <summary>
        /// Registers a max-number-of-calls limit
        /// </summary>
        /// <param name="limitReference">marker for referring 
        /// this rate limit configuration object</param>
        /// <param name="requestsLimit">max number of entries within a fixed time frame</param>
        /// <param name="tsLimitPeriod">max number of minutes in the fixed time frame</param>
        public void RegisterLimit(string limitReference, int requestsLimit, TimeSpan tsLimitPeriod)
        {
            lock (m_Lock)
            {
                Limit l = null;

                if (m_RegisteredLimits.TryGetValue(limitReference, out l) == false)
                {
                    l = new Limit();
                    // A rate limit and a concurrency limit can share one Limit under the same
                    // reference. Registering again overwrites values and keeps the log and the
                    // counters.
                    m_RegisteredLimits[limitReference] = l ;
                }

                l.RequestsLimit = requestsLimit;
                l.LimitPeriod = tsLimitPeriod;
            }
        }
        
        ///<summary>
        ///Registers a max-number-of-calls limit
        ///</summary>
        ///<param name="concurrentCallsLimit">max number of concurrent calls before getting blocked</param>
        public void RegisterLimit(int concurrentCallsLimit)
        {
            RegisterLimit(DefaultLimitRef, concurrentCallsLimit);
        }

        ///<summary>
        ///Registers a max-number-of-calls limit
        ///</summary>
        ///<param name="limitReference">marker for referring 
        ///this concurrent calls configuration object</param>
        ///<param name="concurrentCallsLimit">max number of concurrent calls before getting blocked</param>
        public void RegisterLimit(string limitReference, int concurrentCallsLimit)
        {
            lock (m_Lock)
            {
                Limit l = null;

                if (m_RegisteredLimits.TryGetValue(limitReference, out l) == false)
                {
                    l = new Limit();
                    m_RegisteredLimits[limitReference] = l ;
                }

                l.ConcurrentCallsLimit = concurrentCallsLimit;
            }
        }

        /// <summary>
        /// The event that gets signaled once the Dispose method gets 
        /// called. It can be used for a quick exit from the
        /// whole idea.
        /// </summary>
        /// <param name="evtFinish"></param>
        public void ConfigureCancellationEvent(ManualResetEvent evtFinish)
        {
            // This is not locked and can be set at any time. Only after it is set do Dispose and
            // the Enter sleeps react to cancellation.
            m_evtFinish = evtFinish;
        }

         /// <summary>
         /// Allows to use rate throttling for subsequent calls to slot-blocking.
         /// If this flag is NOT set, count of requests will be based on number
         /// of calls to the Enter() method. If they are set, this number will 
         /// NOT include calls that are blocked because of the maximum number of
         /// slots being already taken and the max number of calls are not reached
         /// yet. 
         /// </summary>
         public bool BasedOnCompletionTime { get; set; }

        /// <summary>
        /// Enters the slow down. Here the implementation may 
        /// sleep for a while, if it's needed, trying to fit 
        /// as many calls within the given timeframe as it 
        /// was configured. Then the method checks whether 
        /// the max number of calls has been reached and if
        /// there is a need to cool down it does it. The 
        /// method may return a null reference if the provider
        /// has been disposed.
        /// </summary>
        public CallEntry Enter(params string [] references)
        {
            return _Enter(-1, references) ;
        }

        /// <summary>
        /// Enters the slow down. Here the implementation may 
        /// sleep for a while, if it's needed, trying to fit 
        /// as many calls within the given timeframe as it 
        /// was configured. Then the method checks whether 
        /// the max number of calls has been reached and if
        /// there is a need to cool down it does it. The 
        /// method may return a null reference if the provider
        /// has been disposed. If the timeout value elapses, returns
        /// a null reference.
        /// </summary>
        public CallEntry Enter(int timeout, params string[] references)
        {
            return _Enter(timeout, references);
        }

        /// <summary>
        /// To be used by the Enter methods to implement 
        /// the slow down
        /// </summary>
        private CallEntry _Enter(int timeout, params string[] references)
        {
            try
            {
                // Counted before anything else so that Dispose waits for this call, including
                // calls that return early.
                lock (m_Lock)
                    m_numberOfEnters++;

                if (m_evtFinish != null && m_evtFinish.WaitOne(0))
                    return null ;        // dispose has been called

                DateTime dtTimeout = DateTime.Now;

                // A timeout of 0, or a negative value other than -1, leaves the deadline at now,
                // so any needed sleep returns null.
                if (timeout > 0)
                {
                    dtTimeout += new TimeSpan(0, 0, 0, 0, timeout);
                }
                else if (timeout == -1)
                {
                    dtTimeout = DateTime.MaxValue;
                }

                List<string> lstReferences = new List<string>() ;

                // With no references, the call is checked only against the default limit.
                if (references.IsNotEmpty())
                    lstReferences.AddRange(references);
                else
                    lstReferences.Add(DefaultLimitRef);

                CallEntry ce = new CallEntry() ;

                ce.References = lstReferences;

                while (true)
                {
                    // This is the longest wait any referenced limit needs. Zero means every limit
                    // admits the call now.
                    TimeSpan tsSleepTime = new TimeSpan();

                    lock (m_Lock)
                    {
                        foreach (string strReference in lstReferences)
                        {
                            Limit l = null;

                            m_RegisteredLimits.TryGetValue(strReference, out l);

                            if (l != null)
                            {
                                if (l.ConcurrentCallsLimit > 0)
                                {
                                    if (l.ConcurrentCallsCount >= l.ConcurrentCallsLimit)
                                    {
                                        TimeSpan tsSleep = new TimeSpan(0, 0, 0, 0, 100);
                                        
                                        if (tsSleep > tsSleepTime)
                                            tsSleepTime = tsSleep;
                                        
                                        // The slot is full, so the rate check for this reference
                                        // is skipped. The call polls again after 100 ms.
                                        continue;
                                    }
                                }

                                // Entries older than this cutoff fall out of the rate window.
                                DateTime dtTS = DateTime.Now - l.LimitPeriod;

                                while (true)
                                {
                                    if (l.RequestsLog.Count <= 0)
                                        break;

                                    CallEntry ceTop = l.RequestsLog.Peek();
                                    
                                    // Entries are dropped only from the head, and only once they
                                    // have finished waiting, or finished executing in completion
                                    // mode. An older head that has not finished blocks newer
                                    // entries from being removed.
                                    if (
                                        (!BasedOnCompletionTime && ceTop.TS < dtTS && ceTop.WaitingComplete == true)
                                        ||
                                        (BasedOnCompletionTime && ceTop.TSCompleted < dtTS && ceTop.Executed == true) 
                                        )
                                    {
                                        l.RequestsLog.Dequeue();
                                        continue;
                                    }

                                    // The window is full. The call must wait until the head entry
                                    // leaves the window.
                                    if (l.RequestsLog.Count >= l.RequestsLimit)
                                    {
                                        //sleep until sqRequestsLog.ts expires
                                        DateTime dtLimitExpiration;

                                        if (BasedOnCompletionTime)
                                        {
                                            if (!ceTop.Executed)
                                                dtLimitExpiration = DateTime.Now;
                                            else if (ceTop.TSCompleted > ceTop.TS)
                                                dtLimitExpiration = ceTop.TSCompleted;
                                            else
                                                dtLimitExpiration = ceTop.TS ;
                                        }
                                        else
                                        {
                                            dtLimitExpiration = ceTop.TS ;
                                        }

                                        // For example, with the head at 12:00:00.000 and a
                                        // 1-minute period, the retry is at 12:01:00.010. The extra
                                        // 10 ms makes sure the head is strictly older than the
                                        // cutoff.
                                        dtLimitExpiration =
                                            (dtLimitExpiration + l.LimitPeriod).AddMilliseconds(10);

                                        TimeSpan goTime =
                                            dtLimitExpiration - DateTime.Now;
                                        
                                        if (goTime > tsSleepTime)
                                            tsSleepTime = goTime;
                                        
                                    }

                                    break;      // break always, except for the dequeue cases above
                                }
                            }
                        }

                        // The call is logged under all its references only when none of them
                        // requires waiting, so a call is never counted in one window while it is
                        // blocked by another.
                        if (tsSleepTime.Ticks == 0)
                        {
                            foreach (string strReference in ce.References)
                            {
                                Limit l = null;

                                m_RegisteredLimits.TryGetValue(strReference, out l);

                                if (l != null)
                                {
                                    l.RequestsLog.Enqueue(ce);

                                    // Slots are counted only for references with a concurrency limit. Exit
                                    // decrements them under the same condition.
                                    if (l.ConcurrentCallsLimit > 0)
                                        l.ConcurrentCallsCount++;
                                }
                            }
                        }
                    }

                    if (tsSleepTime.Ticks > 0)
                    {
                        // If the sleep would pass the deadline, the call sleeps only until the
                        // deadline and then gives up.
                        if (DateTime.Now + tsSleepTime > dtTimeout)
                        {
                            // the time out value will be hit soon. Make sure we do sleep
                            // until the time out value gets hit and then return null
                            TimeSpan tsToGo = dtTimeout - DateTime.Now;

                            if (tsToGo.Ticks > 0)
                                InstrumentedTimer.NextTick(m_evtFinish, tsToGo);

                            return null;
                        }

                        // this method may return false, if the slow-down has been disposed 
                        if (InstrumentedTimer.NextTick(m_evtFinish, tsSleepTime) == false)
                            return null;
                    }
                    else
                    {
                        break;      // nothing to wait for
                    }
                }

                lock (m_Lock)
                {
                    // TS is reset to the admission time. Until then, the constructor's time marks
                    // the entry, and the queue may already hold it, so rate pruning uses the
                    // admission time once it is set.
                    ce.TS = DateTime.Now;
                    ce.WaitingComplete = true ;
                }

                return ce;
            }
            finally
            {
                // This runs on every path, including a null return or an exception, so Dispose's
                // wait can finish.
                lock (m_Lock)
                    m_numberOfEnters--;
            }
        }

        /// <summary>
        /// Exits the slow-down object 
        /// </summary>
        public void Exit(CallEntry ce)
        {
            if (ce == null)
                return;

            lock (m_Lock)  // protects from null
            {
                // the null check is required because
                // this method can be called even after
                // the disposal

                if (m_RegisteredLimits == null)
                    return;

                // In completion mode, rate-log entries can expire only after this point.
                ce.Executed = true;
                ce.TSCompleted = DateTime.Now;

                foreach (string strReference in ce.References)
                {
                    Limit l = null;

                    m_RegisteredLimits.TryGetValue(strReference, out l);
                    
                    if (l != null)
                    {
                        if (l.ConcurrentCallsLimit > 0)
                            l.ConcurrentCallsCount--;
                    }
                }
            }
        }

        /// <summary>
        /// A single method implementation to use objects of this class. Use
        /// it, if there is no need to enclose any code between blocked calls
        /// to the slow-down object.
        /// </summary>
        /// <param name="references">objects the call might potentially affect</param>
        /// <returns>
        /// true if the call has been approved to proceed; otherwise - false (some exception happened,
        /// probably the wait for the next call took too long)
        /// </returns>
        public bool Apply(params string [] references)
        {
            return Apply(-1, references) ;
        }
        
        /// <summary>
        /// A single method implementation to use objects of this class. Use
        /// it, if there is no need to enclose any code between blocked calls
        /// to the slow-down object.
        /// </summary>
        /// <param name="timeout">A timeout value in milliseconds. After this time has elapsed, the method 
        /// will return false.</param>
        /// <param name="references">objects the call might potentially affect</param>
        /// <returns>
        /// true if the call has been approved to proceed; otherwise - false (some exception happened,
        /// probably the wait for the next call took too long)
        /// </returns>
        public bool Apply(int timeout, params string[] references)
        {
            using (Monitor monitor = EnterCall(timeout, references))
            {
                if (monitor == null)
                    return false ;

                // The Monitor is disposed at the end of the using block, so Exit runs immediately
                // and the slot is held only for the admission.
                return monitor.InProgress;
            }
        }

        /// <summary>
        /// Similar to Apply method. Sets a using block of code
        /// with an IDisposable object.
        /// </summary>
        public Monitor EnterCall(params string[] references)
        {
            return EnterCall(-1, references);
        }

        /// <summary>
        /// Similar to Apply method. Sets a using block of code
        /// with an IDisposable object.
        /// </summary>
        /// <param name="timeout">A timeout value in milliseconds. After this time has elapsed, the method 
        /// will return null.</param>
        public Monitor EnterCall(int timeout, params string[] references)
        {
            CallEntry ce = Enter(timeout, references);

            if (ce == null)
                return null;

            return new Monitor(this, ce);
        }

        /// <summary>
        /// A class that's returned from Enter methods and is passed to the exit method
        /// </summary>
        public class CallEntry
        {
            public Guid Id { get; set; }
            public List<string> References = new List<string>();
            public DateTime TS { get; set; }
            public DateTime TSCompleted { get; set; }
            public bool WaitingComplete { get; set; }
            public bool Executed { get; set; }

            internal CallEntry()
            {
                Id = Guid.NewGuid();
                TS = DateTime.Now;
            }
        }

        /// <summary>
        /// Class that represents 'limit configuration' object
        /// </summary>
        private class Limit
        {
            /// <summary>
            /// Max number of calls allowed during limit period
            /// </summary>
            public int RequestsLimit { get; set; }
            /// <summary>
            /// Limit period (for rate slow down)
            /// </summary>
            public TimeSpan LimitPeriod { get; set; }
            /// <summary>
            /// Max number of concurrent calls (if this limit is slot-based)
            /// </summary>
            public int ConcurrentCallsLimit { get; set; }

            /// <summary>
            /// Queue of call objects within the limit period (for rate based)
            /// </summary>
            internal Queue<CallEntry> RequestsLog = new Queue<CallEntry>();
            
            /// <summary>
            /// Maintains count of concurrent calls (for slot based)
            /// </summary>
            internal int ConcurrentCallsCount = 0;
        }

        private Dictionary<string, Limit> m_RegisteredLimits = new Dictionary<string, Limit>();

        /// <summary>
        /// A using-friendly class that enters and exits the slow 
        /// down
        /// </summary>
        public class Monitor: IDisposable
        {
            private CallThrottling m_CT;
            private CallEntry m_CE;

            internal Monitor(CallThrottling ct, CallEntry ce)
            {
                m_CT = ct;
                m_CE = ce ;
            }

            public bool InProgress
            {
                get
                {
                    // This becomes false after Dispose. A second Dispose does nothing, so Exit
                    // runs at most once.
                    return m_CE != null;
                }
            }

            public void Dispose()
            {
                if (m_CE != null)
                {
                    m_CT.Exit(m_CE);
                    m_CE = null;
                    m_CT = null;
                }
            }
        }
    }
}
