/*
 * Owns one InstrumentedThreadPool and queues each call's _Execute method on it as a work item.
 */
using EVRIVIK.Common;
using System.Threading;

namespace EVRIVIK.Instrumentation
{
    internal class AsyncCallsPool : Singleton<AsyncCallsPool>
    {
        /// <summary>
        /// Fixed pool size, read once in Init.
        /// </summary>
        private int m_NumberOfThreads = 100;
        private InstrumentedThreadPool m_TP;

        private AsyncCallsPool()
        {
            Init();
        }

        private void Init()
        {
            m_TP = new InstrumentedThreadPool(m_NumberOfThreads);
        }


        internal InstrumentedThreadWorkItem QueueCall(AsyncCall cp)
        {
            return m_TP.QueueWorkItem(new ThreadStart(cp._Execute));
        }
    }
}
