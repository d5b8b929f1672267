using System;

using System.Collections.Generic;
using System.Collections;


using System.Threading;
using System.Reflection;

using EVRIVIK.Common;
using EVRIVIK.Logging;

#region Instrumentation namespace
namespace EVRIVIK.Instrumentation {
	#region InstrumentedDictionaryFactory
	// Class that maintain a dictionary of instrumented resources.
	// For instance a list of workflows
	public abstract class DictionaryFactory<TKey, TValue, TImpl>
							: ReloadableSingleton<TImpl>
			where TKey : 	IComparable, IEnumerable
			where TValue :	DictionaryFactory<TKey, TValue, TImpl>.Node
			where TImpl :	DictionaryFactory<TKey, TValue, TImpl> {
		#region Class Behavior
		public class Behavior {
			public const int DefaultDelayedUnloadTick = 5;

			public bool	AsyncLoad {
				get;
				set;
			}
			public bool DelayedUnload {
				get;
				set;
			}
            /// <summary>
            /// A tick of zero would make the removal thread wait zero minutes and spin, so it falls
            /// back to the default.
            /// </summary>
            internal void AdjustDefaults() {
				if (DelayedUnloadTick == 0)
					DelayedUnloadTick = DefaultDelayedUnloadTick;
			}
			public int					DelayedUnloadTick = DefaultDelayedUnloadTick;
			public LoggingChannel		Channel = LoggingChannel.Globals.Trace;
			public string				LoggingCategory = "";
			public string				LoggingIdentitySlot = "";
		}
		#endregion

		#region Abstract class Node
		// Base class for all the dictionary nodes
		public abstract class Node
					: RefCounted {
			protected Node (TKey key) {
				m_Key = key;
			}

			public TKey	Key { get { return m_Key; } }

			internal void ForceDisconnect () {
				m_Disconnected = true;
			}

			/// <summary>
			/// Runs when the last user releases the node. A node detached by a reload is no longer
			/// in the dictionary, so it disposes itself; otherwise the parent decides between
			/// immediate and delayed removal.
			/// </summary>
			protected override void OnNoUsage () {
				using (m_Parent.EnterDataAccess ()) {
					if (m_Disconnected)
						Dispose ();
					else {
						m_Parent.ReportUnusedNode (m_Key);
					}
				}
			}

			abstract protected void	initialize (params object[] initializationData);

			protected virtual void preinitialize (
					params object[] initializationData) {}
			internal void _preinit (params object[] initializationData) {
				preinitialize (initializationData);
			}

			/// <summary>
			/// The initialized event is set in finally so waiters in WaitInitialized and Dispose
			/// are released even when initialize throws.
			/// </summary>
			internal void _initialize (params object[] initializationData) {
				try {
					initialize (initializationData);
				} finally {
					// Tell whoever is waiting that we're done
					m_Initialized.Set ();

					m_Parent.m_Behavior.Channel.Write (
							LoggingLevel.DebugUltra,
							GetType ().FullName,
							"Node has been initialized: " + Key.ToString (),
							"");
				}
			}

			protected	TKey							m_Key;
			internal	DictionaryFactory<TKey, TValue, TImpl>
														m_Parent;

			private		 bool							m_Disconnected = false;
			private		 ManualResetEvent				m_Initialized = new ManualResetEvent (false);

			protected void WaitInitialized () {
				if (!m_Initialized.WaitOne (0)) {
					m_Parent.m_Behavior.Channel.Write (
							LoggingLevel.DebugUltra,
							GetType ().FullName,
							"Waiting for node to be initialized: " + Key.ToString (),
							"");

					m_Initialized.WaitOne ();
				}
			}

			internal ObjectScope<TValue> Use () {
				return (this as TValue).SafeScope ();
			}

			/// <summary>
			/// Waits for any pending background initialization before closing the event, so a node
			/// is never torn down while initialize is still running.
			/// </summary>
			public override void Dispose () {
				if (m_Initialized != null) {
					WaitInitialized ();
					m_Initialized.Close ();
					m_Initialized = null;
				}
				base.Dispose ();
			}
		}

		private class InitNodeThreadState {
			public TValue		Node;
			public object[]		Parameters;
		}
		#endregion

		#region Class DataLock
		// Data protection lock
		protected class DataLock
						: IDisposable {
			private ReaderLockUsage	m_Rdr;
			private	MonitorLock		m_Lock;

			/// <summary>
			/// Reader lock on the parent first, then the monitor lock; Dispose releases them in
			/// reverse order.
			/// </summary>
			internal DataLock (DictionaryFactory<TKey, TValue, TImpl> parent) {
				m_Rdr = parent.EnterMultiUserMode ();
				m_Lock = new MonitorLock (parent.m_Lock);
			}

			public void Dispose () {
				if (m_Lock != null) {
					m_Lock.Dispose ();
					m_Lock = null;
				}
				if (m_Rdr != null) {
					m_Rdr.Dispose ();
					m_Rdr = null;
				}
			}
		}

		protected virtual DataLock EnterDataAccess () {
			return new DataLock (this);
		}
		#endregion

		#region Public Methods
		// Set alternative behavior options
		public void ConfigureBehaviorOptions (Behavior behavior) {
			// Any running removal thread is stopped and joined before the behavior is swapped, so
			// it never reads a half-changed configuration; the exit flag is reset for a new
			// thread.
			if (m_RemovalThread != null) {
				// Stop existing thread removal thread if any has started
				m_ExitRequested.Set ();
				m_RemovalThread.Join ();
				m_RemovalThread = null;
				m_ExitRequested.Reset ();
			}

			m_Behavior = behavior == null ? new Behavior () : behavior;
			m_Behavior.AdjustDefaults ();

			if (m_Behavior.DelayedUnload) {
				m_RemovalThread = ThreadInstrumentation.Instance.StartLinkedThread (RemovalThread);
			}
		}

		// Register a node key with its creation parameters
		public void RegisterNodeType (TKey key) {
			// Dictionary.Add throws if the key is already registered.
			m_Params.Add (key, null);
		}

		public void RegisterNodeType (TKey key, params object[] parameters) {
			m_Params.Add (key, parameters);
		}
		#endregion

		#region Protected Methods
		protected virtual Type NodeType (TKey key, params object[] initializationData) {
			return typeof (TValue);
		}

		protected virtual TValue createInstance (TKey key, params object[] initializationData) {
			m_Behavior.Channel.Write (
							LoggingLevel.DebugUltra,
							GetType ().FullName,
							"Node instantiating: " + key.ToString (),
							"");

			Type nodeType = NodeType (key, initializationData);
			// The type chosen by NodeType must derive from TValue, and must have a constructor
			// taking a single TKey, public or not.
			if (!typeof (TValue).IsAssignableFrom (nodeType)) {
				InvalidOperationException e = new InvalidOperationException (
							"Incompatible type for the node");
				InstrumentedException ie = new InstrumentedException (e.Message, e);
				ie.AddAdditionalDetailsEntry ("Node type", nodeType.FullName);
				ie.AddAdditionalDetailsEntry ("Based Node type", typeof (TValue).FullName);
				throw ie;
			}
			ConstructorInfo ci = nodeType.GetConstructor (
								BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
								null,
								new Type[] { typeof (TKey)},
								null);
			TValue	node = ci.Invoke (new object[] { key }) as TValue;
			node.m_Parent = this;
			// preinitialize always runs on the calling thread before initialize is scheduled, so
			// it happens before the node is returned and stored.
			node._preinit (initializationData);

			// Locate a thread to handle the initialization
			// We need to do that because some initialization may take
			//	while to perform.
			// however, in the case of the initator, we do it sequencially
			InitNodeThreadState ins = new InitNodeThreadState ();
			ins.Node = node;
			ins.Parameters = initializationData;

			// With AsyncLoad the node is returned before it is ready; node code must call
			// WaitInitialized before relying on initialized state.
			if (m_Behavior.AsyncLoad)
				ThreadInstrumentation.Instance.StartLinkedThread (new ParameterizedThreadStart (InitNode), ins);
			else
				InitNode (ins);

			return node;
		}

		private void InitNode (object objInitNodeThreadState) {
			InitNodeThreadState ins = objInitNodeThreadState as InitNodeThreadState;
			if (ins != null)
				ins.Node._initialize (ins.Parameters);
		}
		#endregion

		#region Main method
		public ObjectScope<TValue>	this[TKey key] { get { return this[new TKey[] { key}]; } }

		public	ObjectScope<TValue> this[TKey[] keys] {
			get {
				m_Behavior.Channel.Write (
							LoggingLevel.DebugUltra,
							GetType ().FullName,
							"Node requested: " + StringExtenders.Join (keys, "/", '\0'),
							"");

				using (EnterDataAccess ()) {
					Node value = null;
					// Retrieve an existing value
					if (!m_Nodes.TryGetValue (keys, out value)) {
						// Create it one on the fly
						object[] initializationData = null;
						TKey	node = default (TKey);
						// The lookup takes the whole key path and reports back the single key that
						// matched; that key, not the path, is used both to create the node and to
						// store it.
						if (m_Params.TryGetValue (keys, out initializationData, out node)) {
							// Creation, and initialization when AsyncLoad is off, runs while
							// holding the data lock, so a slow initialize blocks every other
							// request on this dictionary.
							value = createInstance (node, initializationData);
							m_Nodes.Add (node, value);
						} else
							m_Behavior.Channel.Write (
									LoggingLevel.Error,
									GetType().FullName,
									"Invalid node requested: " + StringExtenders.Join (keys, "/", '\0'),
									"");
							
					}

					if (value != null) {
						// A node handed out again is taken off the removal queue so the delayed
						// removal thread does not free it while in use.
						m_RemovalQueue.Remove (value.Key);
						return value.Use ();
					}

					return null;
				}
			}
		}
		#endregion

		#region Removal functions & Thread
		// The following methods will determine whether we need
		//	to simply remove the node on the fly, or to proceed with delayed removal
		protected virtual void _ReportUnusedNode (TKey key) {
			m_Behavior.Channel.Write (
						LoggingLevel.DebugUltra,
						GetType ().FullName,
						"Node recycled: " + key.ToString (),
						"");
			Node node = null;
			if (m_Nodes.TryGetValue (key, out node)) {
				if (m_Behavior.DelayedUnload) {
					int usage;
					int curUsage;
					int delayedUsage;
					node.Stats (out usage, out curUsage, out delayedUsage);
 
					// Delayed usage served as a cycle identification here
					m_RemovalQueue[key] = curUsage * 4;

					m_Behavior.Channel.Write (
							LoggingLevel.DebugUltra,
							GetType ().FullName,
							"Node " + key.ToString () + " added to removal queue with usage " + m_RemovalQueue[key].ToString (),
							"");
				} else
					_RemoveNode (node);
			}
		}

		internal void _RemoveNode (Node node) {
			m_Behavior.Channel.Write (
						LoggingLevel.DebugUltra,
						GetType ().FullName,
						"Node to be removed: " + node.Key.ToString (),
						"");
			// The node is disposed before being dropped from both collections, all under the
			// caller's data lock.
			node.Dispose ();
			m_Nodes.Remove (node.Key);
			m_RemovalQueue.Remove (node.Key);
		}

		internal void ReportUnusedNode (TKey key) {
			using (EnterDataAccess ()) {
				_ReportUnusedNode (key);
			}
		}

		protected override void _Reload (object state) {
			m_Behavior.Channel.Write (
						LoggingLevel.DebugUltra,
						GetType ().FullName,
						"Reload routine",
						"");
			// First attempt to remove all nodes in eventual removal queue
			if (m_RemovalQueue != null) {
				List<TKey> queueKeys = new List<TKey> (m_RemovalQueue.Keys);
				_FlushRemovalQeue (queueKeys);
			}

			if (m_Nodes != null) {
				foreach (Node node in m_Nodes.Values)
					if (node != null)
						node.ForceDisconnect ();
			}

			// Fresh collections replace the old ones instead of clearing them, leaving still-used
			// nodes out of the new dictionary.
			m_Nodes = new Dictionary<TKey, Node> (); // All created nodes
			m_RemovalQueue = new Dictionary<TKey, int> (); // All nodes getting unused
		}

		private void RemovalThread () {
			if (m_Behavior.LoggingIdentitySlot.IsNotEmpty ()) {
				ThreadInstrumentation.Instance.SetSlotData (m_Behavior.LoggingIdentitySlot, "_UTILITY_");
			}
			try {
				m_Behavior.Channel.Write (
							LoggingLevel.DebugUltra,
							GetType ().FullName,
							"Beginning of removal queue",
							"");

				// Each tick waits DelayedUnloadTick minutes (60000 ms each); with the default of 5
				// that is one pass every 300000 ms. The loop ends when exit is requested, then
				// everything still queued is flushed at once.
				while (InstrumentedTimer.NextTick (m_ExitRequested, 60000 * m_Behavior.DelayedUnloadTick)) {
					using (EnterDataAccess ()) {
						m_Behavior.Channel.Write (
								LoggingLevel.DebugUltra,
								GetType ().FullName,
								"Removal queue tick",
								"");
						// Foreach Item, decrease its delayed usage, if it reached 0, erase it
						List<TKey>	keysToRemove = new List<TKey> ();
						// Iterates over a copy of the keys because the loop writes back into the
						// removal queue, which would break enumeration of the live dictionary.
						foreach (TKey key in new List<TKey> (m_RemovalQueue.Keys)) {
							int reqUsage = m_RemovalQueue[key];
							if (reqUsage == 0)
								keysToRemove.Add (key);
							else
								m_RemovalQueue[key] = reqUsage / 2;
						}

						_FlushRemovalQeue (keysToRemove);
					}
				}
				using (EnterDataAccess ()) {
					List<TKey> Keys = new List<TKey> (m_RemovalQueue.Keys);
					_FlushRemovalQeue (Keys);
				}
				m_Behavior.Channel.Write (
						LoggingLevel.DebugUltra,
						GetType ().FullName,
						"End of removal queue",
						"");
			} finally {
				if (m_Behavior.LoggingIdentitySlot.IsNotEmpty ()) {
					ThreadInstrumentation.Instance.SetSlotData (m_Behavior.LoggingIdentitySlot, "");
				}
			}
		}

		private void _FlushRemovalQeue (List<TKey> keysToRemove) {
			foreach (TKey key in keysToRemove) {
				Node node = null;
				m_Nodes.TryGetValue (key, out node);
				if (node != null)
					_RemoveNode (node);
			}
		}
		#endregion

		protected override void ExecuteDispose () {
			m_Behavior.Channel.Write (
							LoggingLevel.DebugUltra,
							GetType ().FullName,
							"Disposing instrumented container",
							"");
			if (m_ExitRequested != null) {
				// Force a full unload
				using (EnterDataAccess ()) {
					_Reload (null);
				}
				if (m_RemovalThread != null) {
					// Stop existing thread removal thread if any has started
					m_ExitRequested.Set ();
					m_RemovalThread.Join ();
				}
				m_ExitRequested.Close ();
				m_ExitRequested = null;
			}
			base.ExecuteDispose ();
		}

		private		Dictionary<TKey, Node>		m_Nodes; // All created nodes
		private		Dictionary<TKey, int>		m_RemovalQueue; // All nodes getting unused
		private		Thread						m_RemovalThread; // Delayed removal thread

		protected	object						m_Lock = new object (); // Data access lock
		private		Dictionary<TKey, object[]>	m_Params =new Dictionary<TKey, object[]> (); // Creation parameters
		private		Behavior					m_Behavior = new Behavior (); // Optional behavior

		private		ManualResetEvent			m_ExitRequested = new ManualResetEvent (false); // Exit flag for removal thread
	}
	#endregion

	#region MonitorLock
    /// <summary>
    /// Helper class to acquire a lock and release it.
    /// </summary>
    /// <example>
    /// using (new MonitorLock(lock))
    /// {
    ///     DoSomethingInACriticalSection();
    /// }
    /// </example>
    public class MonitorLock : IDisposable
    {
        private object m_objLock;
        /// <summary>
        /// Constructor.  Acquires a lock for the given object.
        /// </summary>
        /// <param name="objLock">Object on which to acquire the lock.</param>
        public MonitorLock(object objLock)
        {
            m_objLock = objLock;
            if (m_objLock != null)
            {
                // The lock object's type picks the wait and release pair; any other object falls
                // back to Monitor, and a null object takes no lock at all.
                if (m_objLock is InstrumentedSemaphore)
                    ((InstrumentedSemaphore)m_objLock).WaitOne();
                else if (m_objLock is System.Threading.Mutex)
                    ((Mutex)m_objLock).WaitOne();
                else if (m_objLock is System.Threading.Semaphore)
                    ((Semaphore)m_objLock).WaitOne();
                else
                    Monitor.Enter(m_objLock);
            }
        }

        /// <summary>
        /// Releases the lock.
        /// </summary>
        public void Dispose()
        {
            if (m_objLock != null)
            {
                if (m_objLock is InstrumentedSemaphore)
                    ((InstrumentedSemaphore)m_objLock).Release();
                else if (m_objLock is System.Threading.Mutex)
                    ((Mutex)m_objLock).ReleaseMutex();
                else if (m_objLock is System.Threading.Semaphore)
                    ((Semaphore)m_objLock).Release();
                else
                    Monitor.Exit(m_objLock);
                // Cleared so a second Dispose does not release twice.
                m_objLock = null;
            }
        }
    }
	#endregion

	#region ReaderLock
    /// <summary>
    /// Helper class to acquire a ReaderWriterLock lock and release it.
    /// Read access only initially.
    /// </summary>
    /// <example>
    /// using (new ReaderLockUsage(rwLock))
    /// {
    ///     DoSomethingInACriticalSection();
    /// }
    /// </example>
    public abstract class ReaderWriterLockUsage : IDisposable
    {
        protected System.Threading.ReaderWriterLock m_RWLock;
        protected System.Threading.LockCookie m_LC;
        protected bool m_LCValid;
        protected bool m_AcquiredNewLock;

        /// <summary>
        /// Constructor.  Acquires a lock for the given object.
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire.</param>
        public ReaderWriterLockUsage(System.Threading.ReaderWriterLock rwLock)
        {
            m_RWLock = rwLock;
        }

        /// <summary>
        /// Upgrades the reader lock to a writer lock.
        /// </summary>
        public void UpgradeToWriterLock()
        {
            UpgradeToWriterLock(-1);
        }

		/// <summary>
		/// Upgrades the reader lock to a writer lock.
		/// </summary>
        /// <param name="timeOut">Lock timeout in mSec.</param>
        public void UpgradeToWriterLock(int timeOut)
        {
			// Only upgrades when this thread holds a reader lock; otherwise nothing changes and
			// the cookie stays invalid.
			if (m_RWLock.IsReaderLockHeld){
				m_LC = m_RWLock.UpgradeToWriterLock(timeOut);
				m_LCValid = true;
			}
        }

        /// <summary>
        /// Downgrades the writer lock to a reader lock.
        /// </summary>
        public void RestoreReaderLock()
        {
            if (m_LCValid)
            {
                m_RWLock.DowngradeFromWriterLock(ref m_LC);
            }
        }

        /// <summary>
        /// Releases the lock.
        /// </summary>
        public virtual void Dispose()
        {
            if (m_RWLock != null)
            {
                // A lock acquired here is released fully; one that was only upgraded from an
                // existing reader lock is downgraded back, leaving the caller's reader lock held.
                if (m_AcquiredNewLock)
                {
                    if (m_RWLock.IsWriterLockHeld)
                        m_RWLock.ReleaseWriterLock();
                    else if (m_RWLock.IsReaderLockHeld)
                        m_RWLock.ReleaseReaderLock();
                }
                else
                {
                    if (m_RWLock.IsWriterLockHeld)
                    {
                        if (m_LCValid)
                            m_RWLock.DowngradeFromWriterLock(ref m_LC);
                    }
                }
                m_RWLock = null;
            }
            GC.SuppressFinalize(this);
        }
    }

    public class ReaderLockUsage : ReaderWriterLockUsage
    {
        /// <summary>
        /// Constructor.  Acquires a lock for the given object.
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire.</param>
        public ReaderLockUsage(System.Threading.ReaderWriterLock rwLock) : this(rwLock, -1)
        {
        }

		/// <summary>
		/// Constructor.  Acquires a lock for the given object.
		/// </summary>
		/// <param name="rwLock">ReaderWriterLock to acquire.</param>
        /// <param name="timeOut">Lock timeout in mSec.</param>
        public ReaderLockUsage(System.Threading.ReaderWriterLock rwLock, int timeOut) : base(rwLock)
        {
            m_RWLock.AcquireReaderLock(timeOut);
            m_AcquiredNewLock = true;
        }
    }

    /// <summary>
    /// Helper class to acquire a ReaderWriterLock lock and release it.
    /// Write access (Frees up existing reader lock when possible).
    /// </summary>
    /// <example>
    /// using (new WriterLockUsage(rwLock))
    /// {
    ///     DoSomethingInACriticalSection();
    /// }
    /// </example>
    public class WriterLockUsage : ReaderWriterLockUsage
    {
        /// <summary>
        /// Constructor.  Acquires a lock for the given object.
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire.</param>
        public WriterLockUsage(System.Threading.ReaderWriterLock rwLock) : this(rwLock, -1)
        {
        }

        /// <summary>
        /// Constructor.  Acquires a lock for the given object.
        /// </summary>
        /// <param name="rwLock">ReaderWriterLock to acquire.</param>
        /// <param name="timeOut">Lock timeout in mSec.</param>
        public WriterLockUsage(System.Threading.ReaderWriterLock rwLock, int timeOut) : base(rwLock)
        {
            // A thread already holding a reader lock upgrades instead of acquiring, because
            // requesting a writer lock while holding a reader lock would deadlock.
            if (m_RWLock.IsReaderLockHeld)
            {
                m_LC = m_RWLock.UpgradeToWriterLock(timeOut);
                m_LCValid = true;
                m_AcquiredNewLock = false;
            }
            else
            {
                m_RWLock.AcquireWriterLock(timeOut);
                m_AcquiredNewLock = true;
            }
        }
    }
	#endregion
}
#endregion
