using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EVRIVIK.Common;

namespace EVRIVIK.Instrumentation
	{
	/// <summary>
	/// Collects pushed items and hands them to the handler from one monitoring thread. When
	/// processingThreads is above 1, items go through a thread pool instead.
	/// </summary>
	public class InstrumentedThreadQueue<T>:IDisposable
		{
		public delegate void ProcessingHandlerDelegate(T obj);
		private Queue<T> m_Queue=new Queue<T>();
		#region Construction
		public InstrumentedThreadQueue(ProcessingHandlerDelegate handler=null,int processingThreads=1,ManualResetEvent evtExit=null)
			{
			m_Handler=handler;
			if(evtExit!=null)
				{
				m_evtExternalExit=evtExit;
				}
			// With one thread or fewer, items run inline on the monitoring thread, in push order.
			if(processingThreads>1)
				{
				m_TP=new InstrumentedThreadPool(processingThreads);
				}
			}
		#endregion
		#region Public interface
		public void Start()
			{
			// Stops any earlier run first, so only one monitoring thread exists.
			Stop();
			m_evtExit.Reset();
			if(m_evtExternalExit!=null)
				{
				m_ExitMonitoringThread=ThreadInstrumentation.Instance.StartLinkedThread(ExitMonitoringThread);
				}

			m_MainQueueMonitoringThread=ThreadInstrumentation.Instance.StartLinkedThread(MonitoringThread);
			}
		public void Stop()
			{
			m_evtExit.Set();
			WaitComplete();
			}
		public void WaitComplete()
			{
			if(m_ExitMonitoringThread!=null)
				m_ExitMonitoringThread.Join();
			if(m_MainQueueMonitoringThread!=null)
				m_MainQueueMonitoringThread.Join();
			// Waits for every queued pool item, not only the items started so far.
			if(m_TP!=null)
				m_TP.WaitUntilAllServed();
			// Next line: make sure all the created threads within ProcessingHandler() are complete too
			ThreadInstrumentation.Instance.WaitLinkedThreads();
			}
		#endregion
		#region IDisposable Members
		public void Dispose()
			{
			// A second Dispose does nothing, because m_evtExit is null after the first.
			if(m_evtExit!=null)
				{
				// Sets m_evtExit, so the monitoring thread ends even when Stop was not called.
				m_evtExit.Set();
				WaitComplete();
				m_evtExit.Close();
				m_evtObjectArrived.Close();
				m_evtExit=null;
				m_evtObjectArrived=null;
				m_evtExternalExit=null;
				m_ExitMonitoringThread=null;
				m_MainQueueMonitoringThread=null;
				if(m_TP!=null)
					{
					m_TP.Dispose();
					m_TP=null;
					}
				}
			}
		#endregion
		#region Implementation

		/// <summary>
		/// In safe exit mode this method waits for every member of the queue to be served
		/// </summary>
		private void MonitoringThread()
			{
			// Index 0 is exit, so exit wins when both events are set.
			WaitHandle[] arrWaits={m_evtExit,m_evtObjectArrived};
			while(true)
				{
				int iEvent=WaitHandle.WaitAny(arrWaits);
				if(iEvent==0) // exit event
					{
					break;
					}
				// This is the only place where m_evtObjectArrived is being reset.  
				m_evtObjectArrived.Reset();
				Flush();
				}
			// A final drain after exit, so items pushed before Stop are still handled.
			Flush();
			}
		/// <summary>
		/// Contains all the mechanisms to migrate from hitting the "outer exit event" to hitting "inner exit event"
		/// </summary>
		private void ExitMonitoringThread()
			{
			WaitHandle[] arrWaits={m_evtExit,m_evtExternalExit};
			WaitHandle.WaitAny(arrWaits);
			m_evtExit.Set();
			}

		public void Push(T obj)
			{
			lock(m_QLock)
				{
				m_Queue.Enqueue(obj);
				// Set under the queue lock, so the monitor's Reset followed by Flush cannot lose
				// an item.
				m_evtObjectArrived.Set();
				}
			}
		/// <summary>
		/// This essentially migrates objects from the initial queue into the processing thread pool
		/// The queue itself acts like a hub and as a concentrator
		/// </summary>
		private void Flush()
			{
			// migrate refs from queue to local.  once the refs are local, the queue reused (concurrent threads pushing to the queue)
			// the local memory gets processed
			T[] arrLocal=null;
			lock(m_QLock)
				{
				// Empty queue: nothing to do. The swap below keeps the lock short while handlers
				// run.
				if(m_Queue.Count==0) return;
				arrLocal=m_Queue.ToArray();
				m_Queue.Clear();
				}

			// serve them
			foreach(T o in arrLocal)
				{
				if(m_TP!=null)
					{
					m_TP.QueueWorkItem(AsyncProcessingHandler,o);
					}
				else
					{
					ProcessingHandler(o);
					}
				}
			}
		private void AsyncProcessingHandler(object o)
			{
			ProcessingHandler((T)o);
			}
		protected virtual void ProcessingHandler(T obj)
			{
			if(m_Handler!=null)
				m_Handler(obj);
			else
				throw new NotImplementedException("The processing handler is not provided");
			}
		private object m_QLock=new object();
		private ManualResetEvent m_evtExit=new ManualResetEvent(false);
		private ManualResetEvent m_evtExternalExit;
		private Thread m_ExitMonitoringThread;
		private ManualResetEvent m_evtObjectArrived=new ManualResetEvent(false);
		private Thread m_MainQueueMonitoringThread;
		private InstrumentedThreadPool m_TP; // If invoked with the different structure -threads per queue- the queue itself will be serving the events in parallel mode
		private ProcessingHandlerDelegate m_Handler;
		#endregion
		}
	}
