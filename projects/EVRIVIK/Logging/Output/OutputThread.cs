using System;
using System.Threading;
using System.Collections;
using System.Runtime.ConstrainedExecution;

namespace EVRIVIK.Logging.Output
{
	internal class OutputThread : IDisposable , IWriter 
	{
		private IWriter m_writer = null;
		private bool		m_bReplacementMode = false;

		private object	m_Lock = new object();
		private Thread	m_loggingThread = null;
		private ManualResetEvent m_evtNewData = null;
		private ManualResetEvent m_evtExit = null;
		private bool		m_bEmptyQueueOnExit = false;

		private Queue		m_qBuffer = new Queue();

		public OutputThread(IWriter writer)
		{
			m_writer = writer;
		}

		public void ReplaceWriter(IWriter writer, bool bFlushBuffer)
		{
			lock(m_Lock)
			{
				// This flag is set only while the writer itself is swapped, so the Stop and Start
				// calls here run normally. Both are called here under the same lock.
				if(m_bReplacementMode) return;

				// Stop current thread and replace writer
				bool bRunning = IsRunning;
				Stop(bFlushBuffer);
				m_bReplacementMode = true;
				m_writer = writer;
				m_bReplacementMode = false;

				// Restart if needed
				if(m_writer != null & bRunning)
				{
					this.Start();
				}
				m_bReplacementMode = false;
			}
		}

		public void Start()
		{
			lock(m_Lock)
			{
				if(m_bReplacementMode) return;
				if(m_loggingThread != null) return;
				if(m_writer == null) return;

				m_bEmptyQueueOnExit = false;
				m_evtExit = new ManualResetEvent(false);
				m_evtNewData = new ManualResetEvent(false);

				// Create and start up the logging thread
				m_loggingThread = new Thread(new ThreadStart(LoggingThread));
				m_loggingThread.Priority = ThreadPriority.Lowest;
				// A background thread does not keep the process alive on exit. Anything still
				// queued is written only if Stop(true) runs first.
				m_loggingThread.IsBackground = true;

				// Must not be foreground, or the thread won't terminate after the program does!
				m_loggingThread.Start();
			}
		}

		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		public void Stop(bool bFlushBuffer)
		{
			bool bThreadIsAlive = false;
			lock(m_Lock)
			{
				if(m_bReplacementMode) return;
				if(m_loggingThread == null) return;
				if(m_writer == null) return;
				bThreadIsAlive = m_loggingThread.IsAlive;
			}

			// The join happens outside the lock. Holding it would deadlock, because the logging
			// thread may need the lock.
			if(bThreadIsAlive)
			{
				// Finish everything in the queue but don't wait forever
				m_bEmptyQueueOnExit = bFlushBuffer;
				m_loggingThread.Priority = ThreadPriority.Highest;
				// Before exit the writer is flushed from the calling thread. If the queue is to be
				// emptied, the logging thread then drains it once more after the exit event.
				if(bFlushBuffer) m_writer.Flush(true);
				m_evtExit.Set();
				// Forced blocking to avoid data loss on process termination
				m_loggingThread.Join();
				m_loggingThread = null;
			}

			lock(m_Lock)
			{
				m_evtNewData.Close();
				m_evtExit.Close();
				m_evtExit = null;
				m_evtNewData = null;
			}
		}

		public bool IsRunning
		{
			get 
			{
				lock(m_Lock)
				{
					return (m_loggingThread != null) && m_loggingThread.IsAlive;
				}
			}
		}

		private void LoggingThread()
		{
			try
			{
				WaitHandle[] handles = new WaitHandle[2];
				handles[0] = m_evtNewData;
				handles[1] = m_evtExit;

				// First make sure there is nothing already queued
				PopAll();

				while(true)
				{
					// Wait for something to be queued
					int handle = WaitHandle.WaitAny(handles);
					// Index 1 is the exit event. WaitAny returns the lowest signalled index, so
					// pending data is handled before exit when both events are set.
					if(handle > 0) 
					{
						if(m_bEmptyQueueOnExit) PopAll();
						break;
					}
					m_evtNewData.Reset();

					// Process it on our thread
					PopAll();
				}
			}
			catch(ThreadAbortException)
			{
				PopAll();
			}
			catch
			{
				// Eat all other exceptions here because otherwise an unhandled exception
				// will bring down the whole app
			}
		}

		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		public void Dispose()
		{
			try
			{
				this.Stop(true);
			}
			catch
			{
			}
			finally
			{
				m_writer = null;
			}
		}

		private void Push(WriteRequest req)
		{
			lock(m_Lock)
			{
				// Requests pushed while no thread is running are dropped, not buffered.
				if(m_loggingThread == null) return;
				// Add it to the queue
				lock(m_qBuffer)
				{
					m_qBuffer.Enqueue(req);
					if(m_evtNewData != null)
					{
						m_evtNewData.Set();
					}
				}
			}
		}

		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		private void PopAll()
		{
			while(Pop())
			{
			}
			try
			{
				lock(m_qBuffer) m_writer.Flush(true);
			}
			catch
			{
			}
		}
		private bool Pop()
		{
			WriteRequest req = null;
			lock(m_qBuffer)
			{
				if(m_qBuffer.Count > 0)
				{
					req = (WriteRequest)m_qBuffer.Dequeue();
				}
				else
				{
					// The event is reset under the queue lock, so a Set from Push cannot be lost
					// between the empty check and the reset.
					if(m_evtNewData != null) m_evtNewData.Reset();
					return false;
				}
			// The write stays under the queue lock so entries keep their order across threads.
			// If writing fails, bad luck...
			try
			{
				// A null entry is the marker queued by a non-blocking Flush, and it makes the
				// writer flush on this thread.
				if(req == null)
					m_writer.Flush(false);
				else
					m_writer.Write(req);
			}
			catch
			{
				// Eat exceptions
			}
			}
			return true;
		}

		public void Write(WriteRequest req)
		{
			Push(req);
		}

		public void Flush(bool blocking)
		{
			// Enqueue null entry (so we can execute flush on proper thread)
			if(blocking)
			{
				// A blocking flush drains the queue on the caller's thread at raised priority, and
				// the original priority is then restored.
				ThreadPriority myPriority = Thread.CurrentThread.Priority;
				Thread.CurrentThread.Priority = ThreadPriority.Highest;
				PopAll();
				Thread.CurrentThread.Priority = myPriority;
			}
			else
			{
				this.Push(null);
			}
		}

		public void Close()
		{
			Flush(true);
		}

	}
}
