namespace EVRIVIK.Instrumentation
{
    using System;
    using System.Collections.Generic;
    using EVRIVIK.Common;
    using System.Threading; 

    /// <summary>
    /// Implements a pool of preallocated objects preventing the memory fragmentation
    /// and granting access to the objects on first-come first-serve basis. Objects
    /// are preallocated (up to the configured number), once an object becomes free
    /// it gets resurrected, if it's needed. BENGINESHARED-0007
    /// </summary>
    public class ObjectsPool<TObject>: IDisposable
    {
        private PoolNode[] m_ObjectsPool;
        private InstrumentedSemaphore m_Semaphore;
        /// <summary>
        /// Signature of handler to create an object
        /// </summary>
        public delegate TObject CreateObject();
        private CreateObject m_NewObjectHandler;

        /// <summary>
        /// Constructor for the object pool
        /// </summary>
        /// <param name="maxObjects">maximum number of objects in the pool</param>
        /// <param name="creationHandler">handler to create an object</param>
        public ObjectsPool(int maxObjects, CreateObject creationHandler)
            : this(new InitOptions { MaxObjects = maxObjects, CreationHandler = creationHandler })
        {
        }

        /// <summary>
        /// Constructor for the object pool with options to allocate all objects right upon creating the pool
        /// </summary>
        /// <param name="maxObjects">maximum number of objects in the pool</param>
        /// <param name="allocateAll">if true allocates all objects right away</param>
        /// <param name="creationHandler">handler to create an object</param>
        public ObjectsPool(int maxObjects, bool allocateAll, CreateObject creationHandler)
            : this(new InitOptions { MaxObjects = maxObjects, AllocateAll = allocateAll, CreationHandler = creationHandler })
        {
        }

        /// <summary>
        /// Constructor for the object pool with option to control how many objects are being initially allocated
        /// </summary>
        /// <param name="maxObjects">maximum number of objects in the pool</param>
        /// <param name="initiallyAllocated">number of objects that need to be allocated initially</param>
        /// <param name="creationHandler">handler to create an object</param>
        public ObjectsPool(int maxObjects, int initiallyAllocated, CreateObject creationHandler)
            : this(new InitOptions { MaxObjects = maxObjects, InitiallyAllocated = initiallyAllocated, CreationHandler = creationHandler })
        {
        }

        /// <summary>
        /// Options that have been exposed as part of the constructor
        /// </summary>
        public class InitOptions
        {
            /// <summary>
            /// maximum number of objects in the pool
            /// </summary>
            public int MaxObjects { get; set; }
            /// <summary>
            /// number of objects that need to be allocated initially
            /// </summary>
            public int InitiallyAllocated { get; set; }
            /// <summary>
            /// if true allocates all objects right away
            /// </summary>
            public bool AllocateAll { get; set; }
            /// <summary>
            /// handler to create an object
            /// </summary>
            public CreateObject CreationHandler { get; set; }
            /// <summary>
            /// AllocateAll takes precedence over InitiallyAllocated.
            /// </summary>
            internal int AllocateOnInit { get { return AllocateAll ? MaxObjects : InitiallyAllocated; } }
        }

        private object m_Lock = new object();

        /// <summary>
        /// Constructor for the object pool
        /// </summary>
        /// <param name="options">pool options</param>
        public ObjectsPool(InitOptions options)
        {
            m_ObjectsPool = new PoolNode[options.MaxObjects];
            //  BR5361: InstrumentedSemaphore instead of Semaphore to allow better monitoring
            m_Semaphore = new InstrumentedSemaphore(options.MaxObjects);
            m_NewObjectHandler = options.CreationHandler;

            int iAllocateSomeOnInit = options.AllocateOnInit;

            if (iAllocateSomeOnInit > 0)
            {
                // Values above MaxObjects are capped at the array length.
                for (int iInit = 0; iInit < iAllocateSomeOnInit && iInit < m_ObjectsPool.Length; iInit++)
                {
                    m_ObjectsPool[iInit] = new PoolNode(m_NewObjectHandler());
                }
            }
        }

        /// <summary>
        /// Gets access to an object. If all the objects in the pool are preallocated the call
        /// will block until one of the objects become available again
        /// </summary>
        public ServedObject ServeObject()
        {
            return TryServeObject(-1);
        }

        /// <summary>
        /// Gets access to an object. If all the objects in the pool are preallocated the call
        /// will block up to the indicated time-out and then return null
        /// </summary>
        public ServedObject TryServeObject(int timeOut)
        {
            _CheckDisposed();

            // BR5361: make sure we monitor blocking around the semaphore
            if (!m_Semaphore.WaitOne(timeOut))
                return null;

            using (Lock())
            {
                foreach (PoolNode node in m_ObjectsPool)
                {
                    if (node != null)
                    {
                        // A node is free only when it holds just its own pool usage. Each
                        // ServedObject adds one more.
                        if (node.InUse)
                            continue;

                        return new ServedObject(this, node);
                    }
                }

                // An empty slot is filled lazily, for example after Flush or when not all objects
                // were allocated at creation.
                for (int iAlloc = 0; iAlloc < m_ObjectsPool.Length; iAlloc++)
                {
                    if (m_ObjectsPool[iAlloc] == null)
                    {
                        try
                        {
                            m_ObjectsPool[iAlloc] = new PoolNode(m_NewObjectHandler());
                        }
                        catch
                        {
                            m_Semaphore.Release();
                            throw;
                        }
                        return new ServedObject(this, m_ObjectsPool[iAlloc]);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Cleans up all objects managed by the pool but keeps the pool open
        /// </summary>
        public void Flush()
        {
            _Flush(false);
        }

        private Dictionary<int, ServedObject> m_Usages = new Dictionary<int, ServedObject>();
        private ManualResetEvent m_evtUsageComplete = new ManualResetEvent(false);

        public int AllocatedObjects
        {
            get
            {
                using (Lock())
                {
                    if (m_ObjectsPool == null)
                        return 0;

                    int iResult = 0;

                    foreach (PoolNode node in m_ObjectsPool)
                        iResult += (node == null ? 0 : 1);

                    return iResult;
                }
            }
        }

        public void Dispose()
        {
            _Flush(true);

            while (true)
            {
                bool bWait = false;

                using (Lock())
                {
                    bWait = m_Usages.Count > 0;
                }

                if (bWait)
                {
                    // Each usage that completes signals this event, and the count is checked again
                    // under the lock.
                    m_evtUsageComplete.WaitOne();
                    m_evtUsageComplete.Reset();
                    continue;
                }

                break;
            }

            m_evtUsageComplete.Close();
            m_Semaphore.Dispose();
        }

        internal class PoolNode: RefCounted
        {
            private ObjectScope<TObject> m_Object;

            internal PoolNode(TObject obj)
            {
                m_Object = new ObjectScope<TObject>(obj);
                // The pool's own usage. The node is disposed only when the pool and all its
                // current users have released it.
                AddUsage();
            }

            public TObject Object
            {
                get { return m_Object != null ? m_Object.Object : default(TObject); }
            }

            public bool InUse { get { return CurrentUsage > 1; } }

            protected override void OnNoUsage()
            {
                Reset();
            }

            private void Reset()
            {
                if (m_Object != null)
                {
                    m_Object.Dispose();
                    m_Object = null;
                }
            }

            public override void Dispose()
            {
                Reset();
                base.Dispose();
            }
        }

        private void UsageBegins(ServedObject u)
        {
            // Usages are keyed by hash code, so two live ServedObjects with the same hash
            // overwrite each other.
            m_Usages[u.GetHashCode()] = u;
        }

        private void _Flush(bool disposing)
        {
            using (Lock())
            {
                foreach (PoolNode node in m_ObjectsPool)
                {
                    if (node != null)
                    {
                        // Releases the pool's usage. A node that is still served survives until
                        // its user disposes it.
                        node.RemoveUsage();
                    }
                }

                // A disposed pool sets this to null, which makes _CheckDisposed throw. Flush keeps
                // the same capacity with empty slots.
                m_ObjectsPool = disposing ? null : new PoolNode[m_ObjectsPool.Length];
            }
        }

        private MonitorLock Lock()
        {
            return new MonitorLock(m_Lock);
        }

        /// <summary>
        /// When you get an object from the pool you get a wrapper around it. Once you
        /// dispose it, the inner objects returns to the pool
        /// </summary>
        public class ServedObject : IDisposable
        {
            private ObjectsPool<TObject> m_Parent;
            private ObjectScope<PoolNode> m_Node;

            internal ServedObject(ObjectsPool<TObject> parent, PoolNode node)
            {
                if (node != null)
                    m_Node = new ObjectScope<PoolNode>(node);

                m_Parent = parent;
                m_Parent.UsageBegins(this);
            }

            public TObject Object
            {
                get { return m_Node != null ? m_Node.Object.Object : default(TObject); }
            }

            public void Dispose()
            {
                if (m_Parent != null)
                {
                    m_Node.Dispose();
                    m_Node = null;

                    m_Parent.UsageComplete(this);
                    m_Parent = null;
                }
            }
        }
        
        private void UsageComplete(ServedObject u)
        {
            using (Lock())
            {
                m_Usages.Remove(u.GetHashCode());
                m_evtUsageComplete.Set();
            }

            // Released outside the lock, and only after the usage has been removed.
            m_Semaphore.Release();
        }

        private void _CheckDisposed()
        {
            using (Lock())
            {
                if (m_ObjectsPool == null)
                    throw new InvalidOperationException("Objects pool has been disposed");
            }
        }
    }

    /// <summary>
    /// Implements access to the most frequently used engines from a pre-allocated collection. If there are multiple
    /// instances of any given engine a set of preconfigured engines is being kept allocated.
    /// </summary>
    public class ObjectServer<TObject> : Singleton<ObjectServer<TObject>>
    {
        public static void Activate(ObjectsPool<TObject>.InitOptions options)
        {
            // Only the first Activate creates the pool. Later calls with different options are
            // ignored.
            if (HasInstance)    // we only want to initialize once
                return;
        
            Singleton<ObjectServer<TObject>>.AddSubsystemUsage();
            Instance._Init(options);
        }

        public static void Activate(int maxObjects, ObjectsPool<TObject>.CreateObject creationHandler)
        {
            Activate(new ObjectsPool<TObject>.InitOptions 
            { MaxObjects = maxObjects, CreationHandler = creationHandler });
        }

        public static void Activate(int maxObjects, bool allocateAll, ObjectsPool<TObject>.CreateObject creationHandler)
        {
            Activate(new ObjectsPool<TObject>.InitOptions { MaxObjects = maxObjects, CreationHandler = creationHandler, AllocateAll = allocateAll });
        }

        public static void Activate(int maxObjects, int initiallyAllocated, ObjectsPool<TObject>.CreateObject creationHandler)
        {
            Activate(new ObjectsPool<TObject>.InitOptions { MaxObjects = maxObjects, CreationHandler = creationHandler, InitiallyAllocated = initiallyAllocated });
        }

        public static void AddSubsystemUsage()
        {
            // This hides the base method so the singleton cannot be brought up without pool
            // options.
            throw new InvalidOperationException("The dedicated Activate method is required to initialize this singleton");
        }
        
        private ObjectsPool<TObject> m_Pool;
        private object m_Lock = new object();

        private ObjectServer()
        {
        }

        private void _Init(ObjectsPool<TObject>.InitOptions options)
        {
            m_Pool = new ObjectsPool<TObject>(options);
        }

        protected override void ExecuteDispose()
        {
            ObjectsPool<TObject> pool = null;

            lock (m_Lock)
            {
                // The pool is taken and cleared under the lock, but disposed outside it, because
                // disposal can block waiting for outstanding served objects.
                pool = m_Pool;
                m_Pool = null;
            }

            if (pool != null)
            {
                pool.Dispose();
            }

            base.ExecuteDispose();
        }

        public ObjectsPool<TObject>.ServedObject ServeObject()
        {
            _CheckDisposed();
            // m_Pool is read outside the lock, so a concurrent dispose can still clear it after
            // the check.
            return m_Pool.ServeObject();
        }

        public ObjectsPool<TObject>.ServedObject TryServeObject(int timeOut)
        {
            _CheckDisposed();
            return m_Pool.TryServeObject(timeOut);
        }

        public void Flush()
        {
            _CheckDisposed();
            lock (m_Lock)
            {
                m_Pool.Flush();
            }
        }

        public int AllocatedObjects
        {
            get 
            {
                _CheckDisposed();
                return m_Pool.AllocatedObjects;
            }
        }

        private void _CheckDisposed()
        {
            lock (m_Lock)
            {
                if (m_Pool == null)
                    throw new InvalidOperationException("Objects pool has been disposed");
            }
        }
    }    
}
