using EVRIVIK.Instrumentation;

namespace EVRIVIK.Common
{
    /// <summary>
    /// This is base class for all reference counted objects
    /// Lets you keep track of user of the object
    /// Note, this class defines equality by <see cref="object.ReferenceEquals(object, object)"/>
    /// </summary>
    public abstract class RefCounted : IRefCounted, System.IDisposable
    {
        /// <summary>
        /// Each instance has its own private lock object, so outside code holding a reference to
        /// this object can never block the counters.
        /// </summary>
        private object m_Lock = new object();
        private int m_UsageCounter = 0;
        private int m_MaxConcurrentUsage = 0;
        private int m_TotalUsage = 0;

        protected RefCounted() { }


        /// <summary>
        /// called when object is no longer used
        /// </summary>
        protected abstract void OnNoUsage();

        /// <summary>
        /// Locks current object with a lock assigned to this object
        /// </summary>
        public MonitorLock Lock() { return new MonitorLock(m_Lock); }

        /// <summary>
        /// adds usage of this subsystem (used in resoruce pooling to indicate part active between checking out and back in)
        /// </summary>
        public void AddUsage()
        {
            using (Lock())
            {
                // Total usage only grows and peak usage only rises, so both keep their values
                // after the object returns to zero users.
                m_UsageCounter++;
                m_TotalUsage++;
                // Peak follows the current count: after AddUsage three times and RemoveUsage once,
                // current is 2, total 3, peak 3.
                m_MaxConcurrentUsage = m_UsageCounter > m_MaxConcurrentUsage ? m_UsageCounter : m_MaxConcurrentUsage;
            }
        }

        /// <summary>
        /// removes usage of this subsystem (used in resoruce pooling to indicate part active between checking out and back in)
        /// </summary>
        public  void RemoveUsage()
        {
            using (Lock())
            {
                // There is no check below zero; one RemoveUsage too many gives -1, and OnNoUsage
                // is skipped because it fires only on the exact step down to 0.
                m_UsageCounter--;
                // OnNoUsage runs while the lock is still held, so a later AddUsage waits until the
                // release has finished.
                if (m_UsageCounter == 0) OnNoUsage();
            }
        }

        /// <summary>
        /// provides stats for this object - who else is using it
        /// </summary>
        /// <param name="currentUsage">number of concurrent usages now</param>
        /// <param name="totalUsage">total number of usages</param>
        /// <param name="maxConcurrentUsage">highest number of concurrent usages</param>
        public void Stats(out int currentUsage, out int totalUsage, out int maxConcurrentUsage)
        {
            using (Lock())
            {
                // All three values are read under one lock, so the snapshot is consistent and
                // current never exceeds peak.
                currentUsage = m_UsageCounter;
                totalUsage = m_TotalUsage;
                maxConcurrentUsage = m_MaxConcurrentUsage;
            }
        }

        /// <summary>
        /// Gets the number of concurrent usages
        /// </summary>
        public int CurrentUsage
        {
            get
            {
                using (Lock())
                {
                    return m_UsageCounter;
                }
            }
        }

        /// <summary>
        /// Disposes of the object
        /// </summary>
        public virtual void Dispose() { }
    }
}
