/*
 * Runs delegates on "linked" threads that inherit the starting thread's named slot values, state
 * object and, optionally, Windows identity, and keeps a parent/child map of those threads. A
 * linked thread is created first: its ThreadStartInfo is built from the calling thread and stored
 * in m_mapThreads. Only then is it started, so that the shared entry point ThreadStartFunction can
 * find that info, copy the slot snapshot into the new thread, impersonate the parent if asked, run
 * the delegate and drop the map entry. The map also answers parent, uptree, child and wait
 * queries, and m_slotNames lists the slot names copied at each hand-off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Security.Principal;

namespace EVRIVIK.Instrumentation
{
	/// <summary>
	/// Obtained through Instance from the singleton base; the constructor is private.
	/// </summary>
	public class ThreadInstrumentation : Common.Singleton<ThreadInstrumentation>
	{
		/// <summary>
		/// Named slots that are copied between threads; it also serves as the lock object for every
		/// slot operation.
		/// </summary>
		private List<string> m_slotNames = new List<string>();
		/// <summary>
		/// A single entry delegate shared by every linked thread; the delegate the caller supplied
		/// is looked up in m_mapThreads instead.
		/// </summary>
		private ThreadStart m_Delegate;
		/// <summary>
		/// Start info for live linked threads and registered roots, keyed by thread id and guarded
		/// by locking itself.
		/// </summary>
		private Dictionary<int, ThreadStartInfo> m_mapThreads = new Dictionary<int, ThreadStartInfo>();
		internal class ThreadStartInfo
		{
			/// <summary>
			/// Zero marks a root thread, which ends the walk in GetParentThreadsUptree.
			/// </summary>
			public int ParentThreadID;
			public ThreadStart TS;
			public ParameterizedThreadStart PTS;
			public WindowsIdentity ParentIdentity;
			/// <summary>
			/// A snapshot of the parent's non-null slot values, taken when the info is built and
			/// written into the child's slots when it starts.
			/// </summary>
			public Dictionary<string, object> TLS = new Dictionary<string, object>();
			public object State;
			public Thread T;
		}

		private ThreadInstrumentation() : base()
		{
			m_Delegate = new ThreadStart(ThreadStartFunction);
		}

		protected override void ExecuteDispose()
		{
			if (m_slotNames != null)
			{
				lock (m_slotNames)
				{
					foreach (string sName in m_slotNames)
					{
						// Releases every tracked name; the list is then cleared and nulled.
						InstrumentedTLS.FreeNamedDataSlot(sName);
					}
					m_slotNames.Clear();
					m_slotNames = null;
				}
			}
		}

		/// <summary>
		/// Copies the array into a new list, so later slot additions do not touch the caller's
		/// array.
		/// </summary>
		public static void Initialize(string[] slotsNames)
		{
			List<string> lstSlots = new List<string>(slotsNames);
			Initialize(lstSlots);
		}

		public static void Initialize(List<string> lstSlots)
		{
			lock (typeof(ThreadInstrumentation))
			{
				ThreadInstrumentation ti = ThreadInstrumentation.Instance;
				// The caller's list object becomes the tracked list, so later additions through
				// AllocateNamedDataSlot show up in it.
				ti.m_slotNames = lstSlots;
				foreach (string str in lstSlots)
				{
					InstrumentedTLS.GetNamedDataSlot(str);
				}
			}
		}

		#region Slots
		/// <summary>
		/// A name is added only once; a repeat call returns the existing slot through
		/// GetNamedDataSlot.
		/// </summary>
		public LocalDataStoreSlot AllocateNamedDataSlot(string slotName)
		{
			lock (m_slotNames)
			{
				if (!m_slotNames.Contains(slotName))
				{
					m_slotNames.Add(slotName);
					return InstrumentedTLS.AllocateNamedDataSlot(slotName);
				}
				return InstrumentedTLS.GetNamedDataSlot(slotName);
			}
		}

		public void SetSlotData(string slotName, object data)
		{
			lock (m_slotNames)
			{
				// Allocating first means setting a new name also starts tracking it.
				LocalDataStoreSlot ldsSlot = AllocateNamedDataSlot(slotName);
				InstrumentedTLS.SetData(ldsSlot, data);
			}
		}

		public object GetSlotData(string slotName)
		{
			lock (m_slotNames)
			{
				// Unknown names return null without touching InstrumentedTLS.
				if (!m_slotNames.Contains(slotName))
					return null;

				LocalDataStoreSlot ldsSlot = InstrumentedTLS.GetNamedDataSlot(slotName);
				return InstrumentedTLS.GetData(ldsSlot);
			}
		}

		public void ClearSlotData(string slotName)
		{
			lock (m_slotNames)
			{
				// Unlike SetSlotData, this never registers a new name.
				if (!m_slotNames.Contains(slotName))
					return;
				SetSlotData(slotName, null);
			}
		}

		/// <summary>
		/// Copies the current thread's non-null slot values into mapTLS, overwriting existing keys,
		/// for every tracked name.
		/// </summary>
		public void FromTLS(Dictionary<string, object> mapTLS)
		{
			if (mapTLS == null)
				return;
			lock (m_slotNames)
			{
				foreach (string key in m_slotNames)
				{
					LocalDataStoreSlot slot = InstrumentedTLS.GetNamedDataSlot(key);
					if (slot != null)
					{
						object val = InstrumentedTLS.GetData(slot);
						if (val != null)
							mapTLS[key] = val;
					}
				}
			}
		}

		/// <summary>
		/// Writes only entries that are present and non-null, so a missing key leaves the thread's
		/// current slot value as it was.
		/// </summary>
		public void ToTLS(Dictionary<string, object> mapTLS)
		{
			if (mapTLS == null)
				return;
			lock (m_slotNames)
			{
				foreach (string key in m_slotNames)
				{
					LocalDataStoreSlot slot = InstrumentedTLS.GetNamedDataSlot(key);
					object val = null;
					if (mapTLS.ContainsKey(key))
						val = mapTLS[key];
					if ((slot != null) && (val != null))
					{
						InstrumentedTLS.SetData(slot, val);
					}
				}
			}
		}

		/// <summary>
		/// Sets every tracked slot on the current thread to null; the names stay tracked.
		/// </summary>
		public void ClearTLS()
		{
			lock (m_slotNames) 
			{
				foreach (string key in m_slotNames)
				{
					LocalDataStoreSlot slot = InstrumentedTLS.GetNamedDataSlot(key);
					InstrumentedTLS.SetData(slot, null);
				}
			}
		}
		#endregion

		#region GetLinkedThread
		/// <summary>
		/// The Get overloads build and register the thread but do not start it, and
		/// impersonateAsParent defaults to true.
		/// </summary>
		public Thread GetLinkedThread(ThreadStart delegateTS)
		{
			return GetLinkedThread(delegateTS, true, null);
		}

		public Thread GetLinkedThread(ThreadStart delegateTS, object state)
		{
			return GetLinkedThread(delegateTS, true, state);
		}

		public Thread GetLinkedThread(ThreadStart delegateTS, bool impersonateAsParent)
		{
			return GetLinkedThread(delegateTS, impersonateAsParent, null);
		}

		public Thread GetLinkedThread(ThreadStart delegateTS, bool impersonateAsParent, object state)
		{
			return GetLinkedThread(delegateTS, null, impersonateAsParent, state);
		}
		#endregion

		#region StartLinkedThread
		public Thread StartLinkedThread(ThreadStart delegateTS)
		{
			return StartLinkedThread(delegateTS, true, null);
		}

		public Thread StartLinkedThread(ThreadStart delegateTS, object state)
		{
			return StartLinkedThread(delegateTS, true, state);
		}

		public Thread StartLinkedThread(ThreadStart delegateTS, bool impersonateAsParent)
		{
			return StartLinkedThread(delegateTS, impersonateAsParent, null);
		}

		public Thread StartLinkedThread(ThreadStart delegateTS, bool impersonateAsParent, object state)
		{
			// Registration inside GetLinkedThread happens before Start; a thread with no map entry
			// returns at once from ThreadStartFunction.
			Thread t = GetLinkedThread(delegateTS, impersonateAsParent, state);
			t.Start();
			return t;
		}
		#endregion

		#region ParameterizedThreadStart
		public Thread GetLinkedThread(ParameterizedThreadStart delegateTS, object state)
		{
			return GetLinkedThread(delegateTS, true, state);
		}

		public Thread StartLinkedThread(ParameterizedThreadStart delegateTS, object state)
		{
			return StartLinkedThread(delegateTS, true, state);
		}

		public Thread GetLinkedThread(ParameterizedThreadStart delegateTS, bool impersonateAsParent, object state)
		{
			return GetLinkedThread(null, delegateTS, impersonateAsParent, state);
		}

		public Thread StartLinkedThread(ParameterizedThreadStart delegateTS, bool impersonateAsParent, object state)
		{
			Thread t = GetLinkedThread(delegateTS, impersonateAsParent, state);
			t.Start();
			return t;
		}
		#endregion

		#region WaitLinkedThreads
		public void WaitLinkedThreads()
		{
			WaitLinkedThreads(true);
		}

		public void WaitLinkedThreads(int timeOut)
		{
			WaitLinkedThreads(true, timeOut);
		}

		public void WaitLinkedThreads(bool recursiveChildren)
		{
			WaitLinkedThreads(Thread.CurrentThread.ManagedThreadId, recursiveChildren);
		}

		public void WaitLinkedThreads(bool recursiveChildren, int timeOut)
		{
			WaitLinkedThreads(Thread.CurrentThread.ManagedThreadId, recursiveChildren, timeOut);
		}

		public void WaitLinkedThreads(int parentThread, int timeOut)
		{
			WaitLinkedThreads(parentThread, true, timeOut);
		}

		/// <summary>
		/// Each child is joined with the full timeOut in turn, so with three children and 1000 ms
		/// the total wait can reach about 3000 ms. The list is a snapshot of the children known at
		/// the time of the call.
		/// </summary>
		public void WaitLinkedThreads(int parentThread, bool recursiveChildren, int timeOut)
		{
			List<Thread> lstChildren = GetLinkedThreads(parentThread, recursiveChildren);
			foreach (Thread child in lstChildren)
			{
				child.Join(timeOut);
			}
		}

		public void WaitLinkedThreads(int parentThread, bool recursiveChildren)
		{
			// -1 makes Join wait without limit.
			WaitLinkedThreads(parentThread, recursiveChildren, -1);
		}
		#endregion

		#region GetParentThreadID
		public int GetParentThreadID()
		{
			return GetParentThreadID(Thread.CurrentThread);
		}

		public int GetParentThreadID(Thread t)
		{
			return GetParentThreadID(t.ManagedThreadId);
		}

		public int GetParentThreadID(int nThreadID)
		{
			ThreadStartInfo tsi = GetThreadStartInfo(nThreadID);
			// Threads with no entry, including finished linked threads whose entries are removed,
			// report 0.
			if (tsi == null)
				return 0;
			return tsi.ParentThreadID;
		}
		#endregion

		#region GetParentThreadUptree
		public List<int> GetParentThreadsUptree()
		{
			return GetParentThreadsUptree(Thread.CurrentThread);
		}

		public List<int> GetParentThreadsUptree(Thread t)
		{
			return GetParentThreadsUptree(t.ManagedThreadId);
		}

		/// <summary>
		/// Walks the parent ids until one is 0. For example, thread 7 with parent 5, whose parent
		/// is a root, gives [7, 5]; an unregistered id gives just itself.
		/// </summary>
		public List<int> GetParentThreadsUptree(int threadID)
		{
			List<int> lst = new List<int>();
			do
			{
				lst.Add(threadID);
				threadID = GetParentThreadID(threadID);
			}
			while (threadID > 0);
			return lst;
		}
		#endregion

		#region ThreadState
		public object GetCurrentThreadState()
		{
			return GetThreadState(Thread.CurrentThread.ManagedThreadId);
		}

		public object GetParentThreadState()
		{
			int nParentThreadID = GetParentThreadID();
			// Returns null when the current thread has no registered parent.
			if (nParentThreadID == 0)
				return null;
			return GetThreadState(nParentThreadID);
		}

		public object GetThreadState(Thread t)
		{
			return GetThreadState(t.GetHashCode());
		}

		public object GetThreadState(int nThreadID)
		{
			ThreadStartInfo tsi = GetThreadStartInfo(nThreadID);
			if (tsi == null)
				return null;
			return tsi.State;
		}
		#endregion

		#region GetTLSEntry/SetTLSEntry
		public object GetTLSEntry(Thread t, string slotName)
		{
			return GetTLSEntry(t.GetHashCode(), slotName);
		}

		/// <summary>
		/// Reads the stored snapshot, not the thread's live slot values.
		/// </summary>
		public object GetTLSEntry(int nThreadID, string slotName)
		{
			ThreadStartInfo tsi = GetThreadStartInfo(nThreadID);
			if (tsi == null)
				return null;

			object value = null;
			tsi.TLS.TryGetValue(slotName, out value);
			return value;
		}

		public void SetTLSEntry(Thread t, string slotName, object obj)
		{
			SetTLSEntry(t.GetHashCode(), slotName, obj);
		}

		/// <summary>
		/// Changes only the snapshot; it reaches the thread's slots only if the thread has not yet
		/// started, since ToTLS runs once at start.
		/// </summary>
		public void SetTLSEntry(int nThreadID, string slotName, object obj)
		{
			ThreadStartInfo tsi = GetThreadStartInfo(nThreadID);
			if (tsi == null)
				return;
			tsi.TLS[slotName] = obj;
		}
		#endregion

		#region ThreadStartInfo methods
		private ThreadStartInfo GetThreadStartInfo()
		{
			return GetThreadStartInfo(Thread.CurrentThread.ManagedThreadId);
		}

		private ThreadStartInfo GetThreadStartInfo(int nThreadID)
		{
			lock (m_mapThreads)
			{
				if (m_mapThreads.ContainsKey(nThreadID))
					return m_mapThreads[nThreadID];
				return null;
			}
		}

		internal ThreadStartInfo BuildThreadStartInfo(object state)
		{
			ThreadStartInfo tsi = new ThreadStartInfo();
			// The creating thread becomes the parent.
			tsi.ParentThreadID = Thread.CurrentThread.ManagedThreadId;
			// A null state inherits the creating thread's own state, if it has one, so a chain of
			// threads can pass one object down.
			tsi.State = state == null ? GetCurrentThreadState() : state;
			FromTLS(tsi.TLS);
			return tsi;
		}

		internal ThreadStartInfo BuildThreadStartInfo(ThreadStart delegateTS, ParameterizedThreadStart delegatePTS, bool impersonateAsParent, object state)
		{
			ThreadStartInfo tsi = BuildThreadStartInfo(state);
			tsi.TS = delegateTS;
			tsi.PTS = delegatePTS;
			// The caller's current identity is captured so ThreadStartFunction can impersonate it
			// inside the child.
			tsi.ParentIdentity = impersonateAsParent ? WindowsIdentity.GetCurrent() : null;
			return tsi;
		}

		private Thread GetLinkedThread(ThreadStart delegateTS, ParameterizedThreadStart delegatePTS, bool impersonateAsParent, object state)
		{
			ThreadStartInfo tsi = BuildThreadStartInfo(delegateTS, delegatePTS, impersonateAsParent, state);
			return GetLinkedThread(tsi);
		}

		internal Thread GetLinkedThread(ThreadStartInfo info)
		{
			Thread t = new Thread(m_Delegate);
			info.T = t;
			lock (m_mapThreads)
			{
				// The Thread object is stored in the info so that GetLinkedThreads can return it
				// and recurse through its id.
				m_mapThreads[t.GetHashCode()] = info;
			}
			return t;
		}

		/// <summary>
		/// Makes an unregistered calling thread a root with parent 0, so its state and slot
		/// snapshot can be queried; if the thread is already registered, nothing changes.
		/// </summary>
		internal void RegisterCurrentThread(object state)
		{
			ThreadStartInfo tsi = GetThreadStartInfo();
			if (tsi == null)
			{
				tsi = BuildThreadStartInfo(state);
				tsi.ParentThreadID = 0;
				tsi.T = Thread.CurrentThread;
				lock (m_mapThreads)
				{
					m_mapThreads[Thread.CurrentThread.ManagedThreadId] = tsi;
				}
			}
		}
		#endregion

		#region GetLinkedThreads
		public List<Thread> GetLinkedThreads()
		{
			return GetLinkedThreads(true);
		}

		public List<Thread> GetLinkedThreads(bool recursive)
		{
			return GetLinkedThreads(Thread.CurrentThread.ManagedThreadId, recursive);
		}

		public List<Thread> GetLinkedThreads(int parentThread)
		{
			return GetLinkedThreads(parentThread, true);
		}

		public List<Thread> GetLinkedThreads(int parentThread, bool recursive)
		{
			lock (m_mapThreads)
			{
				List<Thread> lst = new List<Thread>();
				GetLinkedThreads(lst, parentThread, recursive);
				return lst;
			}
		}

		/// <summary>
		/// The caller must hold the lock on m_mapThreads; recursion collects children depth-first
		/// through each child's own id.
		/// </summary>
		private void GetLinkedThreads(List<Thread> lst, int parentThread, bool recursive)
		{
			foreach (ThreadStartInfo tsi in m_mapThreads.Values)
			{
				if (tsi.ParentThreadID == parentThread)
				{
					lst.Add(tsi.T);
					if (recursive)
						GetLinkedThreads(lst, tsi.T.ManagedThreadId, recursive);
				}
			}
		}
		#endregion

		private void ThreadStartFunction()
		{
			try
			{
				ThreadStartInfo tsi = null;
				lock (m_mapThreads)
				{
					m_mapThreads.TryGetValue(Thread.CurrentThread.ManagedThreadId, out tsi);
					if (tsi == null)
						return;
					// Both the inner return and the outer finally still remove the thread's entry.
					if ((tsi.TS == null) && (tsi.PTS == null))
						return;
				}

				// Copies the parent's snapshot into this thread's slots before the delegate runs.
				ToTLS(tsi.TLS);

				WindowsImpersonationContext impContext = null;
				WindowsIdentity parentIdentity = null;
				try
				{
					if (tsi.ParentIdentity != null)
					{
						WindowsIdentity wi = WindowsIdentity.GetCurrent();
						// Impersonation is skipped when the thread already runs as the parent's
						// account name.
						if (wi.Name != tsi.ParentIdentity.Name)
						{
							// A new identity is built from the parent's token so it can be
							// disposed here without disposing the one stored in the info.
							parentIdentity = new WindowsIdentity(tsi.ParentIdentity.Token);
						}
					}
					if (parentIdentity != null)
					{
						impContext = parentIdentity.Impersonate();
					}

					if (tsi.TS != null)
					{
						ThreadStart d = tsi.TS;
						// Both delegates are cleared before the call, so the same info cannot run
						// a second time through this entry point.
						tsi.TS = null;
						tsi.PTS = null;
						d();
					}
					else if (tsi.PTS != null)
					{
						ParameterizedThreadStart d = tsi.PTS;
						tsi.TS = null;
						tsi.PTS = null;
						// The parameterized form receives the possibly inherited state object.
						d(tsi.State);
					}
				}
				finally
				{
					if (impContext != null)
					{
						// Reverts the impersonation before the identity is disposed.
						impContext.Undo();
					}
					if (parentIdentity != null)
					{
						parentIdentity.Dispose();
					}
				}
			}
			finally
			{
				lock (m_mapThreads)
				{
					// After the thread ends it no longer appears as a child, and its own
					// children's parent lookups find no entry for it.
					m_mapThreads.Remove(Thread.CurrentThread.ManagedThreadId);
				}
			}
		}

		/// <summary>
		/// Starts a plain thread that is not linked: no map entry, slot copy or impersonation.
		/// </summary>
		public static Thread Launch(ThreadStart ts)
		{
			Thread t = new Thread(ts);
			t.Start();
			return t;
		}

		public static Thread Launch(ParameterizedThreadStart pts, object state)
		{
			Thread t = new Thread(pts);
			t.Start(state);
			return t;
		}
	}
}
