/*
 * Holds one unit of pool work: its delegate, calling and return state, owning pool, requesting and
 * executing threads, status and timestamps. Readers take Use() before checking Status, and
 * WaitFinished blocks a caller until the item's result can be read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Principal;

namespace EVRIVIK.Instrumentation
	{
	public class InstrumentedThreadWorkItem
		{
		#region Construction
		public InstrumentedThreadWorkItem()
			{
			}
		#endregion

		#region Public Data
		public InstrumentedThreadWorkItemStatus Status=InstrumentedThreadWorkItemStatus.Accepted;
		public DateTime TimeAccepted=DateTime.Now;
		internal ThreadStart TS;
		internal ParameterizedThreadStart PTS;
		internal ParameterizedThreadStartWithReturnValue PTSR;
		public WindowsIdentity ParentIdentity=null;
		public object CallingState=null;
		public object ReturnState=null;
		public Thread RequestorThread=null;
		public Thread ExecutionThread=null;
		public DateTime TimeServed=DateTime.MinValue;
		public DateTime TimeStarted=DateTime.MinValue;
		public DateTime TimeFinished=DateTime.MinValue;
		public InstrumentedThreadPool ParentPool=null;
		public ManualResetEvent PoolExitEvent=null;

		internal Dictionary<string,object> RequestorTLS=new Dictionary<string,object>();
		#endregion

		#region UsagePattern
		public MonitorLock Use()
			{
			return new MonitorLock(m_Monitor);
			}
		/// <summary>
		/// Polls Status under the item's monitor. Finished returns ReturnState at once. Started
		/// leaves the loop, joins ExecutionThread, then reads ReturnState. Any other status keeps
		/// polling every 50 ms.
		/// </summary>
		public object WaitFinished()
			{
			while(true)
				{
				using(Use())
					{
					if(Status==InstrumentedThreadWorkItemStatus.Finished)
						return ReturnState;
					if(Status==InstrumentedThreadWorkItemStatus.Started)
						{
						break;
						}
					}
				// Sleeps outside the using block, so the monitor is not held while waiting.
				Thread.Sleep(50);
				}
			ExecutionThread.Join();
			return ReturnState;
			}
		#endregion
		#region Used by InstrumentedThreadPool
		private object m_Monitor=new object();
		#endregion
		}
	}
