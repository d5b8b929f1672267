using System;
using System.Threading;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// A counting semaphore whose free count can be read (Available), so pools can tell whether a
    /// slot is free without waiting.
    /// </summary>
    public class InstrumentedSemaphore : IDisposable
    {
        private readonly SemaphoreSlim m_Semaphore;

        public InstrumentedSemaphore(int count) : this(count, count)
        {
        }

        public InstrumentedSemaphore(int initialCount, int maximumCount)
        {
            m_Semaphore = new SemaphoreSlim(initialCount, maximumCount);
        }

        public bool Available { get { return m_Semaphore.CurrentCount > 0; } }

        public void WaitOne() { m_Semaphore.Wait(); }
        public bool WaitOne(int timeOut) { return m_Semaphore.Wait(timeOut); }
        public void Wait() { m_Semaphore.Wait(); }
        public bool Wait(int timeOut) { return m_Semaphore.Wait(timeOut); }

        public void Release() { m_Semaphore.Release(); }

        public void Dispose() { m_Semaphore.Dispose(); }
    }
}
