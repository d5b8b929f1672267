/*
 * Runs caller-supplied entries on one orchestration thread. It pulls them from a blocking queue
 * and from several priority queues, all keyed by requestor id, so a newer request from the same
 * requestor displaces an older queued one. PushExecutionRequest prepares an entry, gives it an id
 * when needed, queues it under m_QueuesLock and then signals m_evtNewItem. The orchestration
 * thread empties the blocking queue first, then picks among the non-empty priority queues by
 * weight, and runs each entry either inline or on a linked thread gated by a semaphore. Blocking
 * callers wait for completion and dispose the entry themselves, while other entries are disposed
 * after execution. Optional counters pass queue lengths to a low-priority thread and record
 * timings when entries are disposed, and Dispose sets the finish event, which ends both threads
 * after a final drain and flush.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EVRIVIK.Common;
using EVRIVIK.Containers;
using EVRIVIK.Statistics;
using System.Linq;
using NodaTime;
using EVRIVIK.Reflection;
using EVRIVIK.IO.TemplateParser;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// The constraint makes every entry derive from the nested BaseEntry, which lets entries pass
    /// themselves to handlers as TExecutionEntry and lets this class reach their internal
    /// timestamps and priorities.
    /// </summary>
    public class QueuedCalls<TExecutionEntryRequestorId, TExecutionEntry> : IDisposable
        where TExecutionEntry : QueuedCalls<TExecutionEntryRequestorId, TExecutionEntry>.BaseEntry
    {
        #region FIELDS

        /// <summary>
        /// These are queue-wide defaults copied into each Entry by _PrepareEntry at push time; an
        /// entry that already has its own handlers keeps them.
        /// </summary>
        private Action<TExecutionEntry> m_ExecutionHandler;
        private Action<TExecutionEntry> m_DisposalHandler;
        private Action<TExecutionEntry, Exception> m_UnhandledErrorNotification;

        private Options m_Options = new Options();

        /// <summary>
        /// Holds one queue per priority level, where index 0 holds level 1, the highest priority.
        /// These queues, m_BlockingQueue and m_BalanceUpdates are all read and changed only under
        /// m_QueuesLock.
        /// </summary>
        private List<ExecutionQueue> m_NonBlockingQueues;
        private object m_QueuesLock = new object();

        /// <summary>
        /// Set after every push and reset by the orchestration thread before each drain, so a push
        /// during a drain causes one more pass.
        /// </summary>
        private ManualResetEvent m_evtNewItem = new ManualResetEvent(false);
        private ExecutionQueue m_BlockingQueue = new ExecutionQueue();

        private Thread m_OrchestrationThread = null;
        /// <summary>
        /// Both background threads wait on this event; setting it is what ends them. It is replaced
        /// by Options.EvtFinish when one is supplied.
        /// </summary>
        private ManualResetEvent m_evtFinish = new ManualResetEvent(false);
        /// <summary>
        /// When this is false, the event belongs to whoever supplied it, so Dispose stops it from
        /// being closed here.
        /// </summary>
        private bool m_OwnEvtFinish = true;

        private object m_DisposalLock = new object();
        /// <summary>
        /// Set once, under m_DisposalLock, by the orchestration thread when it leaves its main
        /// loop; pushes are refused from then on.
        /// </summary>
        private bool m_OrchestrationThreadTerminated = false;

        /// <summary>
        /// This stays null when at most one execution is allowed, and then entries run directly on
        /// the orchestration thread.
        /// </summary>
        private InstrumentedSemaphore m_ParallelExecutionSemaphore = null;

        /// <summary>
        /// This is the aggregation interval handed to BalanceMonitor.SetupPerSecond.
        /// </summary>
        private const int constAggregationInterval = 15;

        // Performance counters
        private BalanceMonitor<int> m_BM = null;
        /// <summary>
        /// Holds per-entry timing statistics indexed by the balance monitor's time slot, and is
        /// guarded by m_PCLock.
        /// </summary>
        private SparseArray<RequestTimeIntervals> m_RequestStats = new SparseArray<RequestTimeIntervals>();
        private Thread m_BalanceUpdateThread = null;
        private object m_PCLock = new object();

        /// <summary>
        /// Holds queue-length samples, each a time and a total entry count. They are produced under
        /// m_QueuesLock and moved into the balance monitor by the balance thread.
        /// </summary>
        private Queue<Tuple<DateTime, int>> m_BalanceUpdates = new Queue<Tuple<DateTime, int>>();
        private ManualResetEvent m_evtBalanceUpdate = new ManualResetEvent(false);

        #endregion FIELDS

        #region CONSTRUCTOR

        /// <summary>
        /// Uses default options apart from the number of parallel executions.
        /// </summary>
        public QueuedCalls(int noParallelExecutions = 1)
        {
            m_Options = new Options() { NumberOfParallelExecutions = noParallelExecutions };
            Init();
        }

        public QueuedCalls(Options options)
        {
            // The caller's Options object is kept by reference, so Init's clamping of
            // NumberOfPriorityLevels shows on that object. Later changes to fields read per push,
            // such as ReplaceDuplicates, also take effect here.
            m_Options = options;
            Init();
        }

        /// <summary>
        /// Order matters: the queue list and the finish event are set up before the balance and
        /// orchestration threads start, so they never observe them unset.
        /// </summary>
        private void Init()
        {
            // A value of 1 or less leaves the semaphore null, which makes _ExecuteCurrentRequests
            // run entries one at a time on the orchestration thread.
            if (m_Options.NumberOfParallelExecutions > 1)
            {
                m_ParallelExecutionSemaphore = new InstrumentedSemaphore(m_Options.NumberOfParallelExecutions);
            }

            // Zero or a negative count is raised to one level, so there is always at least one
            // non-blocking queue to index.
            if (m_Options.NumberOfPriorityLevels < 1)
            {
                m_Options.NumberOfPriorityLevels = 1;
            }

            m_NonBlockingQueues = new List<ExecutionQueue>();
            for (int i = 0; i < m_Options.NumberOfPriorityLevels; i++)
            {
                ExecutionQueue eq = new ExecutionQueue();
                // Queues past the end of PriorityWeights keep weight 0. For example, 3 levels with
                // 2 weights leave the third queue at weight 0, and it is served only while every
                // positive-weight queue is empty.
                if (m_Options.PriorityWeights.IsNotEmpty(false) && m_Options.PriorityWeights.Count > i)
                {
                    eq.Weight = m_Options.PriorityWeights[i];
                }
                m_NonBlockingQueues.Add(eq);
            }

            // The internally created event is closed before an external event replaces it. Setting
            // that external event from outside also stops both threads.
            if (m_Options.EvtFinish != null)
            {
                m_evtFinish.Close();
                m_evtFinish = m_Options.EvtFinish;
                m_OwnEvtFinish = false;
            }

            if (m_Options.EnablePerformanceCounters)
            {
                InitPerformanceCounters();
            }

            // The orchestration thread is started last, after the queues, the weights, the finish
            // event and the counters are all in place.
            m_OrchestrationThread = Singleton<ThreadInstrumentation>.Instance.StartLinkedThread(OrchestrationThread);
        }

        /// <summary>
        /// A null argument leaves the current handler unchanged. A new handler reaches only entries
        /// pushed afterwards, because _PrepareEntry copies the handlers at push time.
        /// </summary>
        public void SetHandlers(Action<TExecutionEntry> executionHandler = null, Action<TExecutionEntry> disposalHandler = null)
        {
            if (executionHandler != null)
            {
                m_ExecutionHandler = executionHandler;
            }

            if (disposalHandler != null)
            {
                m_DisposalHandler = disposalHandler;
            }
        }

        /// <summary>
        /// Unlike SetHandlers, this assigns even a null value, which removes the notification for
        /// entries pushed later.
        /// </summary>
        public void SetErrorNotification(Action<TExecutionEntry, Exception> unhandlerErrorHandler)
        {
            m_UnhandledErrorNotification = unhandlerErrorHandler;
        }

        protected virtual void _PrepareEntry(BaseEntry entry)
        {
            // Only Entry carries handlers. Since Entry.SetHandlers fills only unset slots,
            // handlers given to an entry's constructor take precedence over the queue-wide ones.
            if (entry is Entry)
            {
                (entry as Entry).SetHandlers(m_ExecutionHandler, m_DisposalHandler);
            }
            entry.SetErrorNotification(m_UnhandledErrorNotification);
            // m_Parent is needed later by BaseEntry.Dispose to collect statistics, and by
            // DiscardOldEntry to tell whether an entry sits in the blocking queue.
            entry.m_Parent = this;
        }

        #endregion CONSTRUCTOR

        #region ID GENERATION

        /// <summary>
        /// This is the default RequestorIdFunction, so it runs only when a push has to produce an
        /// id, and any NotSupportedException surfaces from PushExecutionRequest.
        /// </summary>
        private static TExecutionEntryRequestorId DefaultUniqueIdFunction()
        {
            Type t = typeof(TExecutionEntryRequestorId);

            object id = null;

            if (t.Equals(typeof(Int32)))
            {
                id = QueuedCallsUtils.UniqueIdFunction<int>();
            }else if(t.Equals(typeof(String)))
            {
                id = QueuedCallsUtils.UniqueIdFunction<String>();
            }else if(t.Equals(typeof(Guid)))
            {
                id = QueuedCallsUtils.UniqueIdFunction<Guid>();
            }
            else
            {
                // Any other id type must declare a non-public static parameterless GenerateUnique
                // method, which is invoked with no arguments; the cast at the end needs its result
                // to be of the id type.
                System.Reflection.MethodInfo mi = t.GetMethod("GenerateUnique", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (mi != null)
                {
                    id = mi.Invoke(null, new object[0]);
                }
                else
                {
                    throw new NotSupportedException("Id must be int, string, Guid or Composite of int, string or Guid");
                }
            }

            return (TExecutionEntryRequestorId)id;
        }

        /// <summary>
        /// A null id counts as default, and so does one equal to default(T). For example, an int id
        /// of 0 counts as default and gets replaced by a generated id at push. An id that
        /// implements _IDefaultCheck decides for itself.
        /// </summary>
        private static bool IsIdDefault(TExecutionEntryRequestorId id)
        {
            if(id == null)
            {
                return true;
            }
            if(id is QueuedCallsUtils._IDefaultCheck)
            {
                return (id as QueuedCallsUtils._IDefaultCheck).IsDefault;
            }
            if (id.Equals(default(TExecutionEntryRequestorId)))
            {
                return true;
            }
            return false;
        }

        #endregion ID GENERATION

        #region BLOCKING/NON BLOCKING ENTRIES

        /// <summary>
        /// Level 0 selects blocking mode, and any other level queues the entry without waiting.
        /// </summary>
        public void PushExecutionRequest(TExecutionEntry entry, int priorityLevel = 1)
        {
            // the priority level can be any positive number and defines the situation when the synchronous entry can be executed
            // 0 entries are always executed first
            // 1 entries will the processed when the queue is available..
            PushExecutionRequest(entry, (priorityLevel == 0), priorityLevel);
        }

        public void PushExecutionRequest(TExecutionEntry entry, bool blocking, int priorityLevel = 1)
        {
            // This is checked under the disposal lock at entry and again under the queues lock
            // before queuing. The final drain takes the queues lock only after the flag is set,
            // so a request that arrives while shutdown is in progress is either refused there or
            // picked up by the final drain.
            lock (m_DisposalLock)
            {
                if (m_OrchestrationThreadTerminated)
                {
                    throw new ObjectDisposedException("The container has been disposed.  No new execution requests are allowed");
                }
            }

            // The entry is prepared outside m_QueuesLock, so its handlers and parent are set
            // before the orchestration thread can see it.
            _PrepareEntry(entry);

            bool creationFlag = false;
            // creationFlag records that the id was just produced by RequestorIdFunction, which
            // lets the code below skip searching the queues for an earlier entry with the same id.
            if (m_Options.IgnoreRequestorIds || entry.RequestorId == null || IsIdDefault(entry.RequestorId))
            {
                entry.RequestorId = m_Options.RequestorIdFunction.Invoke();
                creationFlag = true;
            }

            lock (m_QueuesLock)
            {
                if (m_OrchestrationThreadTerminated)
                {
                    throw new ObjectDisposedException("The container has been disposed.  No new execution requests are allowed");
                }

                // Level 0 always blocks, even when the caller passed blocking as false.
                if (priorityLevel == 0)
                {
                    blocking = true;
                }

                if (blocking)
                {
                    // ensure that non of the requestorIDs are waiting in the non blocking queues
                    if (!creationFlag)
                    {
                        // Pending non-blocking entries of the same requestor are discarded, that
                        // is completed and disposed, so only this blocking request serves that
                        // requestor.
                        foreach (var q in m_NonBlockingQueues)
                        {
                            q.RemoveRequestor(entry.RequestorId);
                        }
                    }

                    // now push to blocking queue
                    m_BlockingQueue.Enqueue(entry, m_Options.ReplaceDuplicates);
                }
                else
                {
                    // set the original priority on entry
                    entry.m_PriorityPosted = priorityLevel;
                    // m_PriorityPosted keeps the requested level for statistics, while
                    // m_PriorityQueued changes if the entry is merged into a higher-priority queue
                    // below.
                    entry.m_PriorityQueued = priorityLevel;

                    // adjust priority
                    priorityLevel--;
                    // Maps levels to queue indexes. Level 1 maps to index 0; with 3 queues, level
                    // 7 is clamped to index 2, the lowest priority.
                    if (priorityLevel >= m_NonBlockingQueues.Count)
                    {
                        priorityLevel = m_NonBlockingQueues.Count - 1;
                    }

                    if (creationFlag)
                    {
                        // no need to waste time 
                        m_NonBlockingQueues[priorityLevel].JustAdd(entry);
                    }
                    else
                    {
                        // first delete the ID from lower priority queues
                        for (int prio = priorityLevel + 1; prio < m_NonBlockingQueues.Count; prio++)
                        {
                            // Earlier entries for this requestor in lower-priority queues are
                            // dropped, so the new request cannot be served twice.
                            m_NonBlockingQueues[prio].RemoveRequestor(entry.RequestorId);
                        }

                        // then check if we need to replace it in a primary queue
                        bool replaced = false;
                        // If a higher-priority queue already holds this requestor, the new entry
                        // replaces the old one there instead. For example, posting at level 3
                        // while the id waits at level 1 gives m_PriorityQueued = 1, so a requestor
                        // never moves down.
                        for (int prio = 0; prio < priorityLevel; prio++)
                        {
                            ExecutionQueue eq = m_NonBlockingQueues[prio];
                            if (eq.ContainsRequestor(entry.RequestorId))
                            {
                                eq.ReplaceRequestor(entry, m_Options.ReplaceDuplicates);
                                entry.m_PriorityQueued = prio + 1;
                                replaced = true;
                                break;
                            }
                        }
                        if (!replaced)
                        {
                            // now push to the queue considering priority
                            m_NonBlockingQueues[priorityLevel].Enqueue(entry, m_Options.ReplaceDuplicates);
                        }
                    }
                }

                // This is stamped under the lock, before the orchestration thread can dequeue the
                // entry, and the queue-length sample taken here already counts the new entry.
                entry.m_tsQueued = DateTime.Now;
                UpdateConcurrentQueuesStats(entry.m_tsQueued);
            }

            // The signal is raised outside the lock. If the orchestration thread is in the middle
            // of a drain, it finds the event set afterwards and drains again.
            m_evtNewItem.Set();

            // The blocking caller waits for completion, either after execution or after its entry
            // is displaced, and then disposes the entry itself; for that reason ExecutionFunction
            // skips disposal for blocking entries.
            if (blocking)
            {
                entry.WaitUntilFinished();
                entry.Dispose();
            }
        }

        #endregion BLOCKING/NON BLOCKING ENTRIES

        #region QUEUE CLEARANCE

        /// <summary>
        /// Every removed entry goes through DiscardOldEntry: it is completed, which wakes blocking
        /// callers, and non-blocking entries are disposed. Entries already dequeued for execution
        /// are not affected.
        /// </summary>
        public void ClearAllQueues()
        {
            lock (m_QueuesLock)
            {
                m_BlockingQueue.ClearAll();
                foreach (ExecutionQueue eq in m_NonBlockingQueues)
                {
                    eq.ClearAll();
                }
            }
        }
        public void ClearQueue(int priorityLevel)
        {
            lock (m_QueuesLock)
            {
                // Levels map to indexes the same way as at push, and a level beyond the last queue
                // is ignored.
                priorityLevel--;
                if (priorityLevel >= m_NonBlockingQueues.Count)
                {
                    return;
                }

                m_NonBlockingQueues[priorityLevel].ClearAll();
            }
        }

        /// <summary>
        /// Removes the requestor from the blocking queue and from every priority queue, with the
        /// same discard handling as ClearAllQueues.
        /// </summary>
        public void ClearRequestor(TExecutionEntryRequestorId id)
        {
            lock (m_QueuesLock)
            {
                m_BlockingQueue.RemoveRequestor(id);
                foreach (ExecutionQueue eq in m_NonBlockingQueues)
                {
                    eq.RemoveRequestor(id);
                }
            }
        }

        /// <summary>
        /// Each queue does nothing here unless the id type implements _ICategoryCheck.
        /// </summary>
        public void ClearCategory(string category)
        {
            lock (m_QueuesLock)
            {
                m_BlockingQueue.ClearCategory(category);
                foreach (ExecutionQueue eq in m_NonBlockingQueues)
                {
                    eq.ClearCategory(category);
                }
            }
        }


        #endregion QUEUE CLEARANCE

        #region ORCHESTRATION

        /// <summary>
        /// The semaphore wait happens on the orchestration thread. With NumberOfParallelExecutions
        /// entries already running, it stops dequeuing until one of them finishes.
        /// </summary>
        private void PooledExecutionFunction(BaseEntry entryToExecute, bool isBlocking)
        {
            m_ParallelExecutionSemaphore.Wait();

            // Everything the static worker needs travels in this object, including the semaphore
            // it must release.
            EntryExecutionPoolObject o = new EntryExecutionPoolObject() { Options = m_Options, EntryToExecute = entryToExecute, IsBlocking = isBlocking, Semaphore = m_ParallelExecutionSemaphore };

            Singleton<ThreadInstrumentation>.Instance.StartLinkedThread(new ParameterizedThreadStart(AsyncExecutionFunction), o);
        }

        /// <summary>
        /// The finally block releases the semaphore slot even when execution or disposal throws, so
        /// a failing entry does not permanently use up a slot.
        /// </summary>
        static void AsyncExecutionFunction(object o)
        {
            EntryExecutionPoolObject epo = (o as EntryExecutionPoolObject);
            try
            {
                ExecutionFunction(epo.Options, epo.EntryToExecute, epo.IsBlocking);
            }
            finally
            {
                epo.Semaphore.Release();
            }
        }

        /// <summary>
        /// This object carries the parameters for a pooled execution thread, which accepts only a
        /// single object argument.
        /// </summary>
        class EntryExecutionPoolObject
        {
            internal Options Options;
            internal QueuedCalls<TExecutionEntryRequestorId, TExecutionEntry>.BaseEntry EntryToExecute;
            internal bool IsBlocking;
            internal InstrumentedSemaphore Semaphore;
        }



        /// <summary>
        /// When throttling is set and the monitor is not in progress, the entry is not executed,
        /// but it is still marked complete, so a blocking caller wakes, and a non-blocking one is
        /// disposed here.
        /// </summary>
        static void ExecutionFunction(Options options, BaseEntry entryToExecute, bool isBlocking)
        {
            CallThrottling.Monitor monitor = null;
            try
            {
                if (options.Throttling != null)
                {
                    monitor = options.Throttling.EnterCall(entryToExecute.ThrottlingReferences());
                }
                // The entry runs when there is no throttling, or when EnterCall returned a monitor
                // that is in progress; a null monitor counts as not admitted.
                if (options.Throttling == null || (monitor != null && (monitor.InProgress)))
                {
                    entryToExecute.Execute();
                }
                else
                {
                    entryToExecute.MarkAsComplete();
                }
                // Blocking entries are left for the waiting caller to dispose after
                // WaitUntilFinished returns.
                if (!isBlocking)
                {
                    entryToExecute.Dispose();
                }
            }
            finally
            {
                // The throttling monitor is released whether or not execution or disposal threw.
                if (monitor != null)
                {
                    monitor.Dispose();
                }
            }
        }

        private void OrchestrationThread()
        {
            // Each pass resets the new-item event before draining. WaitAny returns the lowest
            // signalled index, so once m_evtFinish is set the loop ends even while new items keep
            // arriving.
            do
            {
                m_evtNewItem.Reset();
                _ExecuteCurrentRequests();
            }
            while (WaitHandle.WaitAny(new WaitHandle[] { m_evtFinish, m_evtNewItem }) != 0);

            lock (m_DisposalLock)
            {
                // From this point on, new pushes are refused, both at their first check and again
                // under m_QueuesLock.
                m_OrchestrationThreadTerminated = true;
            }

            // This final drain runs entries that were queued before the flag was set, so none is
            // left waiting when the thread ends.
            _ExecuteCurrentRequests();

            // The thread ends only after this call, so Dispose's Join on the orchestration thread
            // also covers it.
            Singleton<ThreadInstrumentation>.Instance.WaitLinkedThreads();
        }

        /// <summary>
        /// Takes one entry per iteration under m_QueuesLock and executes it outside the lock, until
        /// every queue is empty.
        /// </summary>
        private void _ExecuteCurrentRequests()
        {
            while (true)
            {
                TExecutionEntry entry = null;
                bool isBlocking = false;
                lock (m_QueuesLock)
                {
                    // Blocking entries are always served before any priority queue.
                    if (!m_BlockingQueue.IsEmpty)
                    {
                        entry = m_BlockingQueue.Dequeue();
                        isBlocking = true;
                    }
                    else
                    {
                        ExecutionQueue queueToPullFrom = null;
                        // Both lists are rebuilt for every pick, so each choice reflects the queue
                        // contents at that moment.
                        List<ExecutionQueue> queuesWithPositiveWeight = new List<ExecutionQueue>();
                        List<ExecutionQueue> queuesWithZeroWeight = new List<ExecutionQueue>();

                        foreach (ExecutionQueue eq in m_NonBlockingQueues)
                        {
                            if (!eq.IsEmpty)
                            {
                                if (eq.Weight > 0)
                                {
                                    queuesWithPositiveWeight.Add(eq);
                                }
                                else
                                {
                                    queuesWithZeroWeight.Add(eq);
                                }
                            }
                        }

                        if (queuesWithPositiveWeight.Count > 0)
                        {
                            if (queuesWithPositiveWeight.Count == 1)
                            {
                                queueToPullFrom = queuesWithPositiveWeight.First();
                            }
                            else
                            {
                                // With several candidates, the list is passed to
                                // ShuffleAlgorithm.Shuffle, which reads each queue's Weight
                                // through IWeightDistributionSupport, and the first result is
                                // used.
                                queueToPullFrom = ShuffleAlgorithm.Shuffle(queuesWithPositiveWeight, 1).First();
                            }
                        }
                        else if (queuesWithZeroWeight.Count > 0)
                        {
                            // The candidate lists keep index order, so the first zero-weight queue
                            // is the highest-priority one among them.
                            queueToPullFrom = queuesWithZeroWeight.First();
                        }

                        if (queueToPullFrom != null)
                        {
                            entry = queueToPullFrom.Dequeue();
                        }
                    }

                    // Breaking out of the loop here also leaves the lock block, so the lock is
                    // released.
                    if (entry == null)
                    {
                        // no more calls..
                        break;
                    }
                    // update performance counters..
                    UpdateConcurrentQueuesStats();
                }

                // Execution happens outside m_QueuesLock, so pushes and clears can proceed while
                // an entry runs.
                if (m_ParallelExecutionSemaphore == null)
                {
                    // synchronous execution
                    ExecutionFunction(m_Options, entry, isBlocking);
                }
                else
                {
                    PooledExecutionFunction(entry,isBlocking);
                }
            }
        }

        #endregion ORCHESTRATION

        #region PERFORMANCE COUNTERS

        /// <summary>
        /// Creates the balance monitor and starts a lowest-priority thread that posts queued
        /// samples to it.
        /// </summary>
        private void InitPerformanceCounters()
        {
            m_BM = BalanceMonitor<int>.SetupPerSecond(constAggregationInterval);
            m_BalanceUpdateThread = Singleton<ThreadInstrumentation>.Instance.GetLinkedThread(BalanceMonitoringUpdatesThread);
            m_BalanceUpdateThread.Priority = ThreadPriority.Lowest;
            m_BalanceUpdateThread.Start();

        }

        // The performance counters are to be maintained by this dedicated thread
        // - there are two threads that can call it: Main execution thread and the Orchestration thread
        //   - any of those threads can directly call balance monitor.  this makes bringing that thread to the 
        //   - load up and would cause serialization of the main backend
        // - principle: any thread that desires counting needs to push it to the ingress concurrent queue
        // - Perf monitor thread needs to read the queue and update performance counters
        // 
        // Enforcement of correct conduct
        // - There will be window at the end of the execution when the whole queue will be flushed and threads joined..

        private void UpdateConcurrentQueuesStats()
        {
            // Stamps the sample with the current time; the push path passes the entry's queued
            // time instead.
            UpdateConcurrentQueuesStats(DateTime.Now);
        }

        private void UpdateConcurrentQueuesStats(DateTime asOfTS)
        {
            // Nothing is recorded when performance counters are disabled.
            if (m_BM == null)
            {
                return;
            }

            int total = 0;
            // Every caller holds m_QueuesLock, so the total is consistent. For example, 1 blocking
            // entry plus priority queues of 2 and 3 entries gives 6.
            total = this.m_BlockingQueue.Count + this.m_NonBlockingQueues.Sum((q => q.Count));

            this.m_BalanceUpdates.Enqueue(new Tuple<DateTime, int>(asOfTS, total));
            // nevertheless, we are asking perf thread to wake up and process queues asynchronously

            this.m_evtBalanceUpdate.Set();
        }

        private void FlushConcurrentQueuesStats()
        {
            if (m_BM == null)
            {
                return;
            }

            // The event is reset before draining, so a sample added after the drain sets it again
            // and is flushed on the next wake.
            this.m_evtBalanceUpdate.Reset();

            List<Tuple<DateTime, Int32>> dequeued = new List<Tuple<DateTime, int>>();
            // Samples are drained under m_QueuesLock, as producers use that lock, and then posted
            // under m_PCLock only, so pushes are not held up by the balance monitor.
            lock (this.m_QueuesLock)
            {
                while (m_BalanceUpdates.Count > 0)
                {
                    Tuple<DateTime, Int32> t = m_BalanceUpdates.Dequeue();
                    dequeued.Add(t);
                }
            }

            lock(m_PCLock)
            {
                foreach (Tuple<DateTime, Int32> t in dequeued)
                {
                    m_BM.PostBalanceUpdate(t.Item1, t.Item2);
                }
            }
        }

        private void BalanceMonitoringUpdatesThread()
        {
            while(true)
            {
                // Index 0 is the finish event; the thread flushes once more and exits, which
                // Dispose waits for with Join.
                if(WaitHandle.WaitAny(new WaitHandle[]{m_evtFinish,m_evtBalanceUpdate}) == 0)
                {
                    FlushConcurrentQueuesStats();
                    return;
                }
                FlushConcurrentQueuesStats();
            }
        }

        /// <summary>
        /// Called from BaseEntry.Dispose, possibly on several execution threads at once, so the
        /// shared statistics are changed only under m_PCLock.
        /// </summary>
        private void CollectEntryStats(BaseEntry be)
        {
            if(m_BM == null)
            {
                return;
            }

            // what time slot should we register with?

            Tuple<int, string> profile = new Tuple<int, string>(be.m_PriorityPosted, be.RequestorType);

            // Statistics are keyed by posted priority and requestor type. Blocking entries keep
            // m_PriorityPosted at 0, since only the non-blocking branch sets it, so they are
            // counted under priority 0.
            lock (m_PCLock)
            {
                // The entry is filed under the slot of the time it was queued, not the time it
                // ran.
                RequestTimeIntervals rti = m_RequestStats.GetForUpdate(m_BM.Slot(be.m_tsQueued));
                RequestTimeIntervals.Unit u = null;
                if (!rti.Counters.TryGetValue(profile, out u))
                {
                    u = new RequestTimeIntervals.Unit();
                    rti.Counters.Add(profile, u);
                }

                // Wait time is measured from creation. For an entry that never ran it is 0, yet it
                // is still recorded.
                u.WaitTime.Add((Int32)be.WaitDuration.TotalMilliseconds);

                // An entry that was throttled or displaced was never served, so it counts as
                // skipped and adds no execution or total times.
                if (be.HasBeenExecuted)
                {
                    u.ExecutionTime.Add((Int32)be.ExecutionDuration.TotalMilliseconds);
                    u.TotalDuration.Add((Int32)be.TotalDuration.TotalMilliseconds);
                }
                else
                {
                    u.SkippedRequests++;
                }

                u.QueuedRequests++;
            }
        }

        /// <summary>
        /// Holds timing aggregates per (priority, requestor type) profile for one slot, or merged
        /// over many slots.
        /// </summary>
        public class RequestTimeIntervals
        {
            public Dictionary<Tuple<Int32, String>, Unit> Counters = new Dictionary<Tuple<int, string>, Unit>();
            /// <summary>
            /// Tuple keys compare component by component, so the result is ordered by priority and
            /// then by requestor type.
            /// </summary>
            public ListDictionary<Tuple<int, string>, Unit> CountersSorted()
            {
                ListDictionary<Tuple<int, string>, Unit> ls = new ListDictionary<Tuple<int, string>, Unit>();
                foreach (Tuple<Int32, String> t in Counters.Keys.OrderBy(k => k))
                {
                    ls.Add(t, Counters[t]);
                }

                return ls;
            }

            public class Unit
            {
                /// <summary>
                /// Counts profile entries that were never served.
                /// </summary>
                public Int32 SkippedRequests { get; set; }
                /// <summary>
                /// Counts every entry of the profile, whether it was served or skipped.
                /// </summary>
                public Int32 QueuedRequests { get; set; }
                public AggregatedValue<Int32> WaitTime { get; set; } = new AggregatedValue<Int32>();
                public AggregatedValue<Int32> ExecutionTime { get; set; } = new AggregatedValue<Int32>();
                public AggregatedValue<Int32> TotalDuration { get; set; } = new AggregatedValue<Int32>();
            }

            /// <summary>
            /// Merges another set into this one profile by profile, creating missing profiles and
            /// adding both counts and aggregates.
            /// </summary>
            internal void Append(RequestTimeIntervals source)
            {
                foreach (KeyValuePair<Tuple<Int32, String>, Unit> kvp in source.Counters)
                {
                    Unit u = null;
                    if (!this.Counters.TryGetValue(kvp.Key, out u))
                    {
                        u = new Unit();
                        this.Counters.Add(kvp.Key, u);
                    }
                    u.WaitTime.Add(kvp.Value.WaitTime);
                    u.ExecutionTime.Add(kvp.Value.ExecutionTime);
                    u.TotalDuration.Add(kvp.Value.TotalDuration);
                    u.SkippedRequests += kvp.Value.SkippedRequests;
                    u.QueuedRequests += kvp.Value.QueuedRequests;
                }
            }
        }

        /// <summary>
        /// Pairs one burst of activity reported by the balance monitor with the statistics merged
        /// over that burst's slots.
        /// </summary>
        public class PerformanceCounterLot
        {
            public DateTime LotBegin { get{ return BurstOfActivity.BeginningOfBurst; } }
            public DateTime LotEnd { get{ return BurstOfActivity.EndOfBurst; } }
            public BalanceMonitor<Int32>.BurstOfActivity BurstOfActivity { get; set; }
            public RequestTimeIntervals Intervals { get; set; }
        }

        /// <summary>
        /// Renders the collected lots as HTML through a template, as JSON or as a deep object dump.
        /// </summary>
        public class PerformanceReport
        {
            public List<PerformanceCounterLot> Lots { get; internal set; }

            public string HTML()
            {
                return TemplateInvoke.Generate("EVRIVIK.Net.HTML.Template.SimpleHTMLTemplateProcessor", this, "QC_PerformanceReport.html", null);
            }

            public string JSON()
            {
                return EVRIVIK.IO.JSON.Serialize(Lots, (EVRIVIK.IO.JSON.SerializeOptions)null);
            }

            public string Dump()
            {
                return ObjectDump.DumpDeep(Lots);
            }
        }

        /// <summary>
        /// True only when performance counters were enabled in the options.
        /// </summary>
        public bool HasPerformanceCounters
        {
            get
            {
                return m_BM != null;
            }
        }

        /// <summary>
        /// Returns null when counters are disabled. Otherwise it builds one lot per burst, merging
        /// the statistics of every slot in the burst.
        /// </summary>
        public PerformanceReport BuildPerformanceReport()
        {
            if (m_BM == null)
            {
                return null;
            }

            // Pending queue-length samples are flushed first, so the bursts include the latest
            // activity.
            FlushConcurrentQueuesStats();

            List<PerformanceCounterLot> l = new List<PerformanceCounterLot>();

            lock (m_PCLock)
            {
                // The balance monitor is paused while holding m_PCLock and before its bursts are
                // enumerated.
                m_BM.PauseMonitoring(true);

                foreach (var burstOfActivity in m_BM.EnumerateBurstsOfActivity())
                {
                    PerformanceCounterLot lot = new PerformanceCounterLot();
                    lot.BurstOfActivity = burstOfActivity;
                    lot.Intervals = new RequestTimeIntervals();

                    // Slots are visited in the order the burst recorded them, and each slot's
                    // statistics are merged into the lot.
                    foreach (Int64 slot in burstOfActivity.ActiveEntries.KeysAsAdded)
                    {
                        RequestTimeIntervals rti = m_RequestStats[slot];
                        lot.Intervals.Append(rti);
                    }

                    l.Add(lot);
                }
            }
            return new PerformanceReport() { Lots = l };
        }

        #endregion PERFORMANCE COUNTERS

        #region DISPOSAL

        /// <summary>
        /// Stops both threads before releasing their events. A second call skips this block because
        /// m_OrchestrationThread is null by then.
        /// </summary>
        public void Dispose()
        {
            if (m_OrchestrationThread != null)
            {
                // Setting the finish event ends the orchestration loop after a final drain, and
                // Join waits for that drain.
                m_evtFinish.Set();
                m_OrchestrationThread.Join();

                if (this.m_BalanceUpdateThread != null)
                {
                    // The balance thread also waits on m_evtFinish, so it is joined before that
                    // event is closed.
                    m_BalanceUpdateThread.Join();
                }

                // An externally supplied finish event is left open for its owner.
                if (m_OwnEvtFinish)
                {
                    m_evtFinish.Close();
                }
                m_evtFinish = null;

                if(m_ParallelExecutionSemaphore != null)
                {
                    m_ParallelExecutionSemaphore.Dispose();
                    m_ParallelExecutionSemaphore = null;
                }

                // Pushes after disposal are refused by the terminated flag before this event could
                // be used.
                m_evtNewItem.Close();
                m_evtNewItem = null;

                m_OrchestrationThread = null;

                this.m_evtBalanceUpdate.Close();
                this.m_evtBalanceUpdate = null;
                this.m_BalanceUpdateThread = null;
            }

            // The balance monitor is paused even on a repeated Dispose.
            if (this.m_BM != null)
            {
                this.m_BM.PauseMonitoring(true);
            }
        }

        #endregion DISPOSAL

        #region NESTED TYPES

        /// <summary>
        /// Base for queued work. The queue sets its parent, timestamps and priorities, while
        /// subclasses supply _Execute and optionally _ExecuteDispose.
        /// </summary>
        public abstract class BaseEntry : IDisposable
        {
            internal protected QueuedCalls<TExecutionEntryRequestorId, TExecutionEntry> m_Parent = null;

            /// <summary>
            /// Signalled when the entry completes or is discarded; set to null in Dispose, which
            /// also marks the entry as disposed.
            /// </summary>
            private ManualResetEvent m_evtComplete = new ManualResetEvent(false);


            /// <summary>
            /// The timestamps use DateTime.MinValue to mean a stage was never reached.
            /// </summary>
            internal DateTime m_tsCreated = DateTime.Now;
            internal DateTime m_tsQueued = DateTime.MinValue;
            internal DateTime m_tsRemoved = DateTime.MinValue;
            internal DateTime m_tsServed = DateTime.MinValue;
            internal DateTime m_tsCompleted = DateTime.MinValue;
            internal DateTime m_tsDisposed = DateTime.MinValue;


            /// <summary>
            /// m_PriorityPosted is the level the caller requested, and m_PriorityQueued is the
            /// level of the queue actually holding the entry.
            /// </summary>
            internal Int32 m_PriorityPosted = 0;
            internal Int32 m_PriorityQueued = 0;

            private Action<TExecutionEntry, Exception> m_UnhandledErrorNotification = null;
            private string[] m_ThrottlingReferences = null;

            /// <summary>
            /// A default id makes PushExecutionRequest generate one.
            /// </summary>
            protected BaseEntry(TExecutionEntryRequestorId idRequestor = default(TExecutionEntryRequestorId))
            {
                this.RequestorId = idRequestor;
            }

            public TExecutionEntryRequestorId RequestorId { get; internal set; }

            /// <summary>
            /// Records the completion time before releasing waiters, so a woken caller sees the
            /// duration fields already set.
            /// </summary>
            internal void MarkAsComplete()
            {
                m_tsCompleted = DateTime.Now;
                m_evtComplete.Set();
            }

            internal void WaitUntilFinished()
            {
                m_evtComplete.WaitOne();
            }

            /// <summary>
            /// Only Execute sets m_tsServed, so an entry that was throttled or displaced reports
            /// false here.
            /// </summary>
            internal Boolean HasBeenExecuted
            {
                get { return m_tsServed != DateTime.MinValue; }
            }

            /// <summary>
            /// Durations are derived from the timestamps. For example, an entry created at 0 ms,
            /// served at 250 ms and completed at 400 ms has a wait of 250, an execution of 150 and
            /// a total of 400.
            /// </summary>
            internal TimeSpan WaitDuration
            {
                get { return HasBeenExecuted ? (m_tsServed - m_tsCreated) : default(TimeSpan); }
            }
            /// <summary>
            /// For an entry that never ran, this covers the time from creation until it was marked
            /// complete, but CollectEntryStats does not record it.
            /// </summary>
            internal TimeSpan TotalDuration
            {
                get { return (m_tsCompleted - m_tsCreated); }
            }
            internal TimeSpan ExecutionDuration
            {
                get { return (m_tsCompleted - m_tsServed); }
            }

            internal String RequestorType
            {
                get
                {
                    // Ids that do not implement _ICategoryCheck report an empty type, so all such
                    // entries share one profile per priority.
                    return (RequestorId is QueuedCallsUtils._ICategoryCheck) ? ((QueuedCallsUtils._ICategoryCheck)RequestorId).RequestorType : "";
                }
            }

            /// <summary>
            /// A repeated call returns here, because the first call set the completion event to
            /// null.
            /// </summary>
            public void Dispose()
            {
                if (m_evtComplete == null)
                {
                    return;
                }

                try
                {
                    // An exception from _ExecuteDispose goes to the error notification, and any
                    // failure of the notification itself is swallowed.
                    _ExecuteDispose();
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (m_UnhandledErrorNotification != null)
                        {
                            m_UnhandledErrorNotification(this as TExecutionEntry, ex);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
                finally
                {
                    // The event is closed and the statistics collected even when disposal threw.
                    // This relies on m_Parent being set by _PrepareEntry.
                    m_evtComplete.Close();
                    m_evtComplete = null;

                    m_tsDisposed = DateTime.Now;
                    // collect stats
                    this.m_Parent.CollectEntryStats(this);
                }
            }

            /// <summary>
            /// The first non-null notification wins, so one set on the entry before it is pushed is
            /// not overridden by the queue's.
            /// </summary>
            public void SetErrorNotification(Action<TExecutionEntry, Exception> unhandlerErrorHandler)
            {
                if (unhandlerErrorHandler != null && m_UnhandledErrorNotification == null)
                {
                    m_UnhandledErrorNotification = unhandlerErrorHandler;
                }
            }

            /// <summary>
            /// m_tsServed is stamped before _Execute, so an entry whose handler throws still counts
            /// as executed; completion is signalled in every case.
            /// </summary>
            internal void Execute()
            {
                try
                {
                    m_tsServed = DateTime.Now;
                    _Execute();
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (m_UnhandledErrorNotification != null)
                        {
                            m_UnhandledErrorNotification(this as TExecutionEntry, ex);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
                finally
                {
                    MarkAsComplete();
                }
            }

            protected abstract void _Execute();

            protected virtual void _ExecuteDispose()
            {

            }

            /// <summary>
            /// References set here take precedence over _ResolveThrottlingReferences.
            /// </summary>
            public void SetThrottlingReferences(params string[] referencesForThrottling)
            {
                m_ThrottlingReferences = referencesForThrottling;
            }

            protected virtual string[] _ResolveThrottlingReferences()
            {
                return null;
            }

            /// <summary>
            /// Resolved lazily and cached. A null result is resolved again on each call.
            /// </summary>
            internal string[] ThrottlingReferences()
            {
                if(m_ThrottlingReferences == null)
                {
                    m_ThrottlingReferences = _ResolveThrottlingReferences();
                }

                return m_ThrottlingReferences;
            }
        }

        /// <summary>
        /// Delegates execution and disposal to handlers, which come from the constructor or are
        /// copied from the queue when the entry is pushed.
        /// </summary>
        public abstract class Entry : BaseEntry
        {
            private Action<TExecutionEntry> m_ExecutionHandler;
            private Action<TExecutionEntry> m_DisposalHandler;

            protected Entry(TExecutionEntryRequestorId idRequestor = default(TExecutionEntryRequestorId), Action<TExecutionEntry> executionHandler = null, Action<TExecutionEntry> disposalHandler = null)
                : base(idRequestor)
            {
                SetHandlers(executionHandler, disposalHandler);
            }

            /// <summary>
            /// The first non-null handler wins for each slot, so later queue-wide handlers do not
            /// override the ones already set.
            /// </summary>
            public void SetHandlers(Action<TExecutionEntry> executionHandler = null, Action<TExecutionEntry> disposalHandler = null)
            {
                if (executionHandler != null && m_ExecutionHandler == null)
                {
                    m_ExecutionHandler = executionHandler;
                }

                if (disposalHandler != null && m_DisposalHandler == null)
                {
                    m_DisposalHandler = disposalHandler;
                }
            }

            protected override void _Execute()
            {
                if (m_ExecutionHandler != null)
                {
                    m_ExecutionHandler(this as TExecutionEntry);
                }
            }

            protected override void _ExecuteDispose()
            {
                if (m_DisposalHandler != null)
                {
                    m_DisposalHandler(this as TExecutionEntry);
                }
            }
        }

        /// <summary>
        /// An insertion-ordered map from requestor id to entry, so each requestor has at most one
        /// pending entry per queue.
        /// </summary>
        private class ExecutionQueue : ShuffleAlgorithm.IWeightDistributionSupport
        {
            /// <summary>
            /// Weight 0 means the queue is served only when no positive-weight queue has entries.
            /// </summary>
            public Int32 Weight { get; set; } = 0;

            public Int32 Count { get { return UnderlyingQueue.Count; } }
            public Boolean IsEmpty { get { return Count == 0; } }

            public ListDictionary<TExecutionEntryRequestorId, TExecutionEntry> UnderlyingQueue = new ListDictionary<TExecutionEntryRequestorId, TExecutionEntry>();

            public void Enqueue(TExecutionEntry entry, Boolean replace)
            {
                this.ReplaceRequestor(entry, replace);
            }

            /// <summary>
            /// Returns null when empty. Otherwise it takes the first key in KeysAsAdded order and
            /// stamps the removal time.
            /// </summary>
            public TExecutionEntry Dequeue()
            {
                if (this.IsEmpty)
                {
                    return default(TExecutionEntry);
                }

                ICollection<TExecutionEntryRequestorId> key = UnderlyingQueue.KeysAsAdded;
                TExecutionEntry entry = UnderlyingQueue[key.First()];

                UnderlyingQueue.Remove(entry.RequestorId);

                entry.m_tsRemoved = DateTime.Now;

                return entry;
            }

            public Boolean ContainsRequestor(TExecutionEntryRequestorId idRequestor)
            {
                return UnderlyingQueue.ContainsKey(idRequestor);
            }

            /// <summary>
            /// A matching entry is discarded (completed and, outside the blocking queue, disposed)
            /// before its key is removed.
            /// </summary>
            public void RemoveRequestor(TExecutionEntryRequestorId idRequestor)
            {
                DiscardOldEntry(idRequestor);
                UnderlyingQueue.Remove(idRequestor);
            }

            /// <summary>
            /// Skips the discard step, and is used only for freshly generated ids.
            /// </summary>
            public void JustAdd(TExecutionEntry entry)
            {
                UnderlyingQueue.Add(entry.RequestorId, entry);
            }

            /// <summary>
            /// With replace, the old entry is discarded and its key is overwritten in place.
            /// Without it, the key is removed and the new entry is added again.
            /// </summary>
            public void ReplaceRequestor(TExecutionEntry entry, Boolean replace)
            {
                TExecutionEntryRequestorId idRequestor = entry.RequestorId;
                if (replace)
                {
                    DiscardOldEntry(idRequestor);
                    UnderlyingQueue[idRequestor] = entry;
                }
                else
                {
                    RemoveRequestor(idRequestor);
                    UnderlyingQueue.Add(idRequestor, entry);
                }
            }

            /// <summary>
            /// A displaced entry is completed here, so a caller blocked on it wakes up, and its
            /// stats are collected as a skipped request, since it was never served. A blocking
            /// entry is disposed by its caller after the wait, so its event is still there if that
            /// caller has not started waiting yet; any other entry is disposed here.
            /// </summary>
            private void DiscardOldEntry(TExecutionEntryRequestorId idRequestor)
            {
                TExecutionEntry e = default(TExecutionEntry);
                if (UnderlyingQueue.TryGetValue(idRequestor, out e))
                {
                    e.m_tsRemoved = DateTime.Now;
                    e.MarkAsComplete();
                    if (e.m_Parent.m_BlockingQueue != this)
                    {
                        e.Dispose();
                    }
                }
            }

            public void ClearAll()
            {
                // Keys are copied first because RemoveRequestor changes the map during the loop.
                foreach (TExecutionEntryRequestorId id in UnderlyingQueue.Keys.ToList())
                {
                    RemoveRequestor(id);
                }
            }

            public void ClearCategory(string category)
            {
                // The check is on the static id type, so every id in the loop below can be cast
                // without failing.
                if (!typeof(QueuedCallsUtils._ICategoryCheck).IsAssignableFrom(typeof(TExecutionEntryRequestorId)))
                {
                    return; // category is not supported
                }

                foreach (TExecutionEntryRequestorId id in UnderlyingQueue.Keys.ToList())
                {
                    QueuedCallsUtils._ICategoryCheck c = (QueuedCallsUtils._ICategoryCheck)id;
                    if (c.RequestorType == category)
                    {
                        RemoveRequestor(id);
                    }
                }
            }
        }

        public class Options
        {
            /// <summary>
            /// When set, every push gets a freshly generated id, so existing entries are never
            /// displaced by id.
            /// </summary>
            public Boolean IgnoreRequestorIds { get; set; } = false;
            /// <summary>
            /// Controls whether ReplaceRequestor overwrites the existing key in place or removes it
            /// and adds the entry again.
            /// </summary>
            public Boolean ReplaceDuplicates { get; set; } = true;
            /// <summary>
            /// Called only when a push has no usable id, or when IgnoreRequestorIds is set.
            /// </summary>
            public Func<TExecutionEntryRequestorId> RequestorIdFunction { get; set; } = DefaultUniqueIdFunction;
            public Int32 NumberOfPriorityLevels { get; set; } = 1;
            /// <summary>
            /// Weights are matched to priority levels by index, and levels beyond the list get
            /// weight 0.
            /// </summary>
            public List<Int32> PriorityWeights { get; set; } = QueuedCallsUtils.Steep2Priority;
            public Int32 NumberOfParallelExecutions { get; set; } = 1;
            public Boolean EnablePerformanceCounters { get; set; } = false;
            /// <summary>
            /// When set, every execution first passes through EnterCall with the entry's throttling
            /// references.
            /// </summary>
            public CallThrottling Throttling { get; set; } = null;
            /// <summary>
            /// An external event that stops the queue's threads when set and is not closed by
            /// Dispose.
            /// </summary>
            public ManualResetEvent EvtFinish { get; set; } = null;
        }
        #endregion NESTED TYPES
    }
}
