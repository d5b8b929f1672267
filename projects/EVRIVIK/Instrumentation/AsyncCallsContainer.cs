/*
 * Tracks a set of asynchronous calls keyed by their Guid Id, and lets callers create, start,
 * query, cancel, wait for and remove them. Every Prepare overload builds its call through the
 * generic PrepareCall<TCall>, which runs an optional init handler, links the call to this
 * container and stores it. Each Begin overload does the same and then calls Execute. The internal
 * Notify methods forward to the public OnStatusChanged, OnUnhandledException and OnProgressUpdated
 * delegates. All dictionary access locks on the dictionary itself, and Dispose can cancel and wait
 * before clearing it.
 */
using EVRIVIK.Common;
using EVRIVIK.Instrumentation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVRIVIK.Instrumentation
{
    public class AsyncCallsContainer : IDisposable
    {
        /// <summary>
        /// Holds every prepared call until RemoveCall or Dispose; it is also the lock object for
        /// every read and write, so it should never be touched without locking it.
        /// </summary>
        private Dictionary<Guid, AsyncCall> m_ManagedCalls = new Dictionary<Guid, AsyncCall>();

        /// <summary>
        /// These statics only seed the instance properties below when a container is constructed,
        /// so changing them later affects containers created afterwards, not existing ones.
        /// </summary>
        public static bool DefaultWaitUntilFinishOnDispose = false;
        public static bool DefaultCancelOnDispose = true;


        public bool WaitUntilFinishOnDispose { get; set; } = DefaultWaitUntilFinishOnDispose;
        public bool CancelOnDispose { get; set; } = DefaultCancelOnDispose;


        public Action<AsyncCall> OnStatusChanged { get; set; }
        public Action<AsyncCall, Exception> OnUnhandledException { get; set; }
        public Action<AsyncCall> OnProgressUpdated { get; set; }

        public TCall PrepareCall<TCall>(string name, Action<TCall> initCallHandler = null) where TCall : AsyncCall, new()
        {
            var call = new TCall();
            call.Name = name;

            initCallHandler?.Invoke(call);

            // The init handler runs before the call is linked and registered, so it sees a call
            // with its Name set but no parent; a call whose Id is already stored replaces the
            // earlier entry.
            call.m_Parent = this;
            lock (m_ManagedCalls)
                m_ManagedCalls[call.Id] = call;

            return call;
        }
        public TCall BeginCall<TCall>(string name, Action<TCall> initCallHandler = null) where TCall : AsyncCall, new()
        {
            var call = PrepareCall<TCall>(name, initCallHandler);
            call.Execute();
            return call;
        }


        public AsyncCall PrepareCall(string name, Action executionHandler, Action<AsyncCall> initCallHandler = null)
        {
            // Init is applied before the caller's handler, so that handler sees a call that
            // already has its execution delegate.
            return PrepareCall<SimpleAsyncCall>(name, (c) => {
                c.Init(executionHandler);
                initCallHandler?.Invoke(c);
            });
        }

        public AsyncCall BeginCall(string name, Action executionHandler, Action<AsyncCall> initCallHandler = null)
        {
            var call = PrepareCall(name, executionHandler, initCallHandler);
            call.Execute();
            return call;
        }

        #region -- begin tasks with payload - regular --
        public TCall PrepareCall<TCall, TPayload>(string name, TPayload payload, Action<TCall> initCallHandler = null)
            where TCall : AsyncCallWithPayload<TPayload>, new()
        {
            // Payload is assigned after PrepareCall has run the init handler, so that handler
            // still sees the type's default payload, not the one passed here.
            var call = PrepareCall<TCall>(name, initCallHandler);
            call.Payload = payload;
            return call;
        }

        public TCall BeginCall<TCall, TPayload>(string name, TPayload payload, Action<TCall> initCallHandler = null)
            where TCall : AsyncCallWithPayload<TPayload>, new()
        {
            var call = PrepareCall<TCall, TPayload>(name, payload, initCallHandler);
            call.Execute();
            return call;
        }
        #endregion

        #region -- begin tasks with payload - simple --
        public AsyncCall PrepareCall<TPayload>(string name, TPayload payload, Action<TPayload> executionHandler, Action<AsyncCall> initCallHandler = null)
        {
            // Unlike the regular payload overload, here Payload and the delegate are both set
            // before the caller's init handler runs.
            return PrepareCall<SimpleAsyncCallWithPayload<TPayload>>(name, (c) => {
                c.Payload = payload;
                c.Init(executionHandler);
                initCallHandler?.Invoke(c);
            });
        }

        public AsyncCall BeginCall<TPayload>(string name, TPayload payload, Action<TPayload> executionHandler, Action<AsyncCall> initCallHandler = null)
        {
            var call = PrepareCall<TPayload>(name, payload, executionHandler, initCallHandler);
            call.Execute();
            return call;
        }
        #endregion

        public Dictionary<Guid, Tuple<Guid, string, AsyncCallStatus>> GetCurrentCalls()
        {
            // Copies Id, Name and Status into new tuples under the lock, so the result is a
            // snapshot that does not change as calls progress.
            Dictionary<Guid, Tuple<Guid, string, AsyncCallStatus>> allCalls = new Dictionary<Guid, Tuple<Guid, string, AsyncCallStatus>>();
            lock (m_ManagedCalls)
            {
                foreach (var c in m_ManagedCalls.Values)
                    allCalls[c.Id] = new Tuple<Guid, string, AsyncCallStatus>(c.Id, c.Name, c.Status);
            }
            return allCalls;
        }

        public List<Tuple<Guid, string, AsyncCallStatus>> GetCallsByStatus(AsyncCallStatus status)
        {
            // GetCurrentCalls takes the same lock again; C# locks are reentrant for the owning
            // thread, so this does not deadlock.
            lock (m_ManagedCalls)
            {
                return GetCurrentCalls()
                    .Where(de => de.Value.Item3 == status)
                    .Select(de => de.Value)
                    .ToList();
            }
        }

        public List<Tuple<Guid, string, AsyncCallStatus>> GetRunningCalls()
        {
            return GetCallsByStatus(AsyncCallStatus.Running);
        }

        public List<Tuple<Guid, string, AsyncCallStatus>> GetCompletedCalls()
        {
            return GetCallsByStatus(AsyncCallStatus.Complete);
        }

        public AsyncCallStatus GetCurrentStatus(Guid callId)
        {
            var call = this[callId];
            // An Id that is not registered, including one already removed, reports Complete rather
            // than failing.
            if (call != null)
                return call.Status;
            else
                return AsyncCallStatus.Complete;
        }
        public AsyncCall this[Guid callId]
        {
            get
            {
                lock (m_ManagedCalls)
                {
                    AsyncCall currentCallHolder = null;
                    // TryGetValue leaves the holder null when the Id is missing, so the indexer
                    // returns null instead of throwing.
                    m_ManagedCalls.TryGetValue(callId, out currentCallHolder);
                    return currentCallHolder;
                }
            }
        }
        public List<AsyncCall> GetCallsByName(string name)
        {
            lock (m_ManagedCalls)
            {
                return m_ManagedCalls.Values
                    .Where(c => c.Name == name)
                    .ToList();
            }
        }

        internal void NotifyStatusChanged(AsyncCall call)
        {
            OnStatusChanged?.Invoke(call);
        }

        internal void NotifyUnhandledException(AsyncCall call, Exception ex)
        {
            // The exception is traced before the optional handler runs, so it is recorded even
            // when no handler is set.
            ExceptionInstrumentation.Trace(ex, $"Exception during execution of the call {call.Name}({call.Id})");
            OnUnhandledException?.Invoke(call, ex);
        }

        internal void NotifyProgressUpdate(AsyncCall call)
        {
            OnProgressUpdated?.Invoke(call);
        }

        public void CancelAll()
        {
            lock (m_ManagedCalls)
            {
                if (m_ManagedCalls.Count > 0)
                {
                    // Only calls reporting IsRunning get a cancel request; New and finished calls
                    // are left alone.
                    foreach (var call in m_ManagedCalls.Values.Where(c => c.IsRunning))
                    {
                        call.RequestCancel();
                    }
                }
            }
        }

        public void WaitUntilAllFinished(int timeout = -1)
        {
            lock (m_ManagedCalls)
            {
                if (m_ManagedCalls.Count > 0)
                {
                    // Each started call gets the full timeout in turn, so with a timeout of 1000
                    // and three started calls the total wait can reach about 3000. The lock is
                    // held throughout, so other threads that prepare, look up or remove calls
                    // block until this returns.
                    foreach (var call in m_ManagedCalls.Values.Where(c => c.Status != AsyncCallStatus.New))
                    {
                        call.WaitUntilFinished(timeout);
                    }
                }
            }
        }

        /// <summary>
        /// Calls whose status is New never started, so there is nothing to cancel or wait for.
        /// </summary>
        public void RemoveCall(Guid callId, bool waitUntilFinish = false, bool cancelIfRunning = true)
        {
            lock (m_ManagedCalls)
            {
                AsyncCall managedCall = null;
                if (m_ManagedCalls.TryGetValue(callId, out managedCall))
                {
                    if (managedCall.Status != AsyncCallStatus.New)
                    {
                        if (managedCall.IsRunning)
                        {
                            if (cancelIfRunning)
                                managedCall.RequestCancel();
                        }

                        if (waitUntilFinish)
                            managedCall.WaitUntilFinished();
                    }

                    // The parent link is cleared before removal, so the call no longer points at
                    // this container.
                    managedCall.m_Parent = null;
                    m_ManagedCalls.Remove(callId);
                }
            }
        }

        public void Dispose()
        {
            // With the default settings (cancel on, wait off), running calls are asked to cancel
            // and the container is emptied without waiting for them.
            if (CancelOnDispose)
                CancelAll();

            if (WaitUntilFinishOnDispose)
                WaitUntilAllFinished();

            lock (m_ManagedCalls)
                m_ManagedCalls.Clear();
        }
    }
}
