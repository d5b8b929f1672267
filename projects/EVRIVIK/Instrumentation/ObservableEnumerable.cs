/*
 * Turns a push-based IObservable<T> into a blocking, pull-based IEnumerable<T>. The SimpleObserver
 * built in the constructor forwards each value to PublishToQueue, and forwards completion or error
 * to Complete or OnError; BeginObserving subscribes it on another thread. The enumerator dequeues
 * values under the shared lock and, when the queue is empty, blocks on the queue-activity and
 * completion events. Disposing the enumerable or any of its enumerators tears down the observer
 * and the lifetime bucket and sets the completion event, so a blocked MoveNext wakes and ends.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using EVRIVIK.Common;
using EVRIVIK.Instrumentation;

#endregion

namespace EVRIVIK.Instrumentation {
	public class ObservableEnumerable<T> : IEnumerable<T>, IDisposable {
		#region private nested Enumerator class

		class Enumerator : IEnumerator<T> {
			ObservableEnumerable<T> m_Parent;
			T m_Current;
			object m_Lock;
			internal Enumerator(ObservableEnumerable<T> parent) {
				m_Parent = parent;
				m_Lock = m_Parent.m_Lock;
			}
			public T Current {
				get { return m_Current; }
			}
			object IEnumerator.Current {
				get { return Current; }
			}
			public void Dispose() {
				lock (m_Lock){
					if (m_Parent!=null){
						// Disposing the enumerator, as the end of a foreach does, disposes the
						// whole enumerable, so it cannot be enumerated again.
						m_Parent.Dispose();
						m_Parent = null;
					}
				}
			}
			public bool MoveNext() {
				lock (m_Parent.m_Lock) {
					// A null observer means the enumerable was disposed, so no further values are
					// returned even if some are still queued.
					if (m_Parent.m_Observer==null)
						return false;
					if (m_Parent.m_QueuedNodes.Count>0) {
						m_Current = m_Parent.m_QueuedNodes.Dequeue();
						// Resetting is harmless while items remain, because the next call finds
						// them through the count check before it would wait.
						m_Parent.m_evtQueueActivity.Reset();
						return true;
					}
				}
				// WaitAny returns the lowest signalled index, so queued items win over completion;
				// completion only ends the loop once the queue is empty.
				// A failed source rethrows its error here, once the queue is empty.
				if (WaitHandle.WaitAny(new WaitHandle[] { m_Parent.m_evtQueueActivity, m_Parent.m_evtComplete }) == 1) {
					if (m_Parent.m_Error != null)
						ExceptionDispatchInfo.Capture(m_Parent.m_Error).Throw();
					return false;
				}
				lock (m_Parent.m_Lock) {
					m_Current = m_Parent.m_QueuedNodes.Dequeue();
					m_Parent.m_evtQueueActivity.Reset();
					return true;
				}
			}
			/// <summary>
			/// Reset does nothing, so the enumerator cannot rewind to values already dequeued.
			/// </summary>
			public void Reset() { }
		}

		#endregion

		#region Member Variables

		readonly object m_Lock = new object();

    SimpleObserver<T> m_Observer;

		DisposableBucket m_LifeTimeControl = new DisposableBucket();
		public DisposableBucket LifeTimeControl { get { return m_LifeTimeControl; } }

		public SimpleObserver<T> Observer { get { return m_Observer; } }

		Queue<T> m_QueuedNodes = new Queue<T>();

		ManualResetEvent m_evtQueueActivity = new ManualResetEvent(false);

		ManualResetEvent m_evtComplete = new ManualResetEvent(false);

		Exception m_Error;

		#endregion

		#region Construction and Destruction

		public ObservableEnumerable() {
	    m_Observer = new SimpleObserver<T>(
		    (newdata) => PublishToQueue(newdata), 
        () => Complete(), 
        (e) => OnError(e)
      );
		}

  	#endregion

    #region Member functions

    public void BeginObserving(IObservable<T> source) {
    	m_Observer.BeginObservingAsync(source);
  	}

  	#endregion

    #region Implementation of IDisposable

    /// <summary> Implementation of IDisposable </summary>
		public void Dispose() {
			lock (m_Lock) {
				if (m_Observer!=null){
					m_Observer.Dispose();
					m_Observer = null;
				}
				if (m_LifeTimeControl!=null){
					m_LifeTimeControl.Dispose();
					m_LifeTimeControl = null;
				}
				// Wakes any MoveNext blocked in WaitAny, so it returns false instead of waiting
				// forever.
				m_evtComplete.Set();
			}
		}
		#endregion

		#region Methods for use by the Observer

		public void PublishToQueue(T newData) {
			lock (m_Lock) {
				m_QueuedNodes.Enqueue(newData);
				// The event is set inside the same lock as Enqueue, so a MoveNext woken by it
				// finds the value when it takes the lock.
				m_evtQueueActivity.Set();
			}
		}

		public void Complete() {
			m_evtComplete.Set();
		}

		public void OnError(Exception e) {
			// Kept for MoveNext, which throws it after the queued values.
			m_Error = e;
			m_evtComplete.Set();
		}

		#endregion

		#region Enumeration related methods

		public IEnumerator<T> GetEnumerator() {
			lock(m_Lock) {
				if (m_Observer == null)
					throw new ObjectDisposedException("Observable Enumerable");
			}
			return new Enumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return new Enumerator(this);
		}

		#endregion
	}
}
