/*
 * Tracks one call's ID, request and result, plus how long it has run. A worker stores the result
 * with SetResult or SetComplete, and other threads poll IsRunning or block in WaitComplete.
 * Completion is a manual-reset event, and the result and end time share one lock.
 */
using System;
using System.Threading;
using EVRIVIK.Common;

namespace EVRIVIK.Progress
{
//========================================================================================================================
    public class AsyncCallContext : IDisposable
    {
        private object m_CallID;
        private object m_Request;
        private object m_Result;
        private object m_Lock = new object();
        /// <summary>
        /// Once Set, the event stays signaled, so IsRunning stays false and every later wait
        /// returns at once.
        /// </summary>
        private ManualResetEvent m_ExecutionComplete = new ManualResetEvent(false);
        /// <summary>
        /// The start time is taken at construction, not when the work begins.
        /// </summary>
        private DateTime m_ExecutionStart = DateTime.Now;
        /// <summary>
        /// MinValue means no result has been stored yet.
        /// </summary>
        private DateTime m_ExecutionEnd = DateTime.MinValue;

        public AsyncCallContext(object callID, object request)
        {
            m_CallID = callID;
            m_Request = request;
        }
        public object CallID { get { return m_CallID; } }
        public object Request { get { return m_Request; } }
        public object Result { get { lock (m_Lock) return m_Result; } }
        public bool IsRunning { get { return !m_ExecutionComplete.WaitOne(0); } }
        public void WaitComplete()
        {
            m_ExecutionComplete.WaitOne();
        }
        public void SetComplete(object result = null)
        {
            // A null result leaves any earlier result unchanged.
            if (result != null)
                SetResult(result);
            m_ExecutionComplete.Set();
        }
        public void SetResult(object result, bool bComplete = false)
        {
            // After completion, the result and end time can no longer change.
            if (!IsRunning)
                throw new InvalidOperationException("Once execution is complete, object is read-only");
            lock (m_Lock)
            {
                // The end time is stamped only here, so completing without any result leaves
                // Duration counting up to the current time.
                m_ExecutionEnd = DateTime.Now;
                m_Result = result;
            }
            if (bComplete)
                SetComplete();
        }
        public TimeSpan Duration
        {
            get
            {
                lock (m_Lock)
                {
                    // Built at 10:00:00 with a result set at 10:00:05, this gives 5 seconds.
                    return ((m_ExecutionEnd == DateTime.MinValue) ? DateTime.Now : m_ExecutionEnd) - m_ExecutionStart;
                }
            }
        }

        public void Dispose()
        {
            if (m_ExecutionComplete != null)
            {
                m_ExecutionComplete.Close();
                // Nulling the event makes a second Dispose call do nothing.
                m_ExecutionComplete = null;
            }
        }
    }
}
