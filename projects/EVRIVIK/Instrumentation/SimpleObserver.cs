#region Using directives

using System;
using EVRIVIK.Reflection;
using System.Runtime.Versioning;
using System.Linq;
#endregion

namespace EVRIVIK.Instrumentation {
  /// <summary>
  /// A concrete implementation of observer that can be used to observe any type of observable. This implementation can be subclassed for
  /// various purposes, its member functions are declared virtual. The changes made in the subclass should have been made with caution as
  /// there may exist other classes/objects that may use the IObserver interface defined by the C# Framework assumming certain behavior of
  /// this observer, see http://msdn.microsoft.com/en-us/library/system.iobserver(v=VS.90).aspx
  /// </summary>
  /// <typeparam name="T">The type the observable observes</typeparam>
  public class SimpleObserver<T> : IObserver<T>, IDisposable {
    #region Member Variables

    /// <summary> Subscription reference used to dispose the observer </summary>
    private IDisposable m_Subscription;

    /// <summary> Observer's loop complete indicator </summary>
    private bool m_IsComplete;

    /// <summary> Observer's handler that handles observer completion </summary>
    private Action m_OnCompleted;

    /// <summary> Observer's handler that handles values supplied by observable </summary>
    private Action<T> m_OnNext;

    /// <summary> Observer's handler that handles handled error conditions raised from the observable </summary>
    private Action<Exception> m_OnError;

    /// <summary> Observer's handler that handles internal housekeeping   </summary>
    private Action m_OnBeginObserving;

    /// <summary> Observer's handler that handles internal housekeeping   </summary>
    private Action m_OnStoppingObserving;

    /// <summary> Observer's handler that handles internal housekeeping   </summary>
    private Action m_OnObservingStopped;

    /// <summary> The lock to control the concurrent access to both the observer and the observable </summary>
    private object m_Lock = new object();

    #endregion

    #region Construction & Departure

    /// <summary> Constructor used for constructing the SimpleObserver </summary>
    /// <param name="source">The underlying observable</param>
    /// <param name="onNextHandler">The handler for the received observable values</param>
    /// <param name="onCompleteHandler">The handler for the complete observable events</param>
    /// <param name="onErrorHandler">The handler for the handled error events raised by the observable</param>
    /// <param name="onBeginObserving">The handler for the observer's internall housekeeping (optional)</param>
    /// <param name="onStoppingObserving">The handler for the observer's internall housekeeping (optional)</param>
    /// <param name="onObservingStopped">The handler for the observer's internall housekeeping (optional)</param>
    public SimpleObserver(
      IObservable<T> source,
      Action<T> onNextHandler = null,
      Action onCompleteHandler = null,
      Action<Exception> onErrorHandler = null,
      Action onBeginObserving = null,
      Action onStoppingObserving = null,
      Action onObservingStopped = null
    ) {
      // Handlers are stored before subscribing because a source may push values synchronously
      // inside Subscribe.
      m_OnCompleted = onCompleteHandler;
      m_OnNext = onNextHandler;
      m_OnError = onErrorHandler;
      m_OnBeginObserving = onBeginObserving;
      m_OnStoppingObserving = onStoppingObserving;
      m_OnObservingStopped = onObservingStopped;
      // With a null source the observer stays idle until BeginObserving is called.
      if (source != null)
        BeginObserving(source);
    }

    /// <summary> Constructor used for constructing the SimpleObserver </summary>
    /// <remarks>The Observaber is constructed in the Disconnect mode and needs the <see cref="BeginObserving" /> method to be executed to become active</remarks>
    /// <param name="onNextHandler">The handler for the received observable values</param>
    /// <param name="onCompleteHandler">The handler for the complete observable events</param>
    /// <param name="onErrorHandler">The handler for the handled error events raised by the observable</param>
    /// <param name="onBeginObserving">The handler for the observer's internall housekeeping (optional)</param>
    /// <param name="onStoppingObserving">The handler for the observer's internall housekeeping (optional)</param>
    /// <param name="onObservingStopped">The handler for the observer's internall housekeeping (optional)</param>
    public SimpleObserver(
      Action<T> onNextHandler = null,
      Action onCompleteHandler = null,
      Action<Exception> onErrorHandler = null,
      Action onBeginObserving = null,
      Action onStoppingObserving = null,
      Action onObservingStopped = null
    )
      : this(null, onNextHandler, onCompleteHandler, onErrorHandler, onBeginObserving, onStoppingObserving, onObservingStopped) { }

    #endregion

    #region services

    /// <summary>Connect the observer with an externally provided observable</summary>
    public void BeginObserving(IObservable<T> source) {
      // Any previous subscription is dropped first, so one observer is attached to at most one
      // source.
      StopObserving();
      lock (m_Lock) {
        // Subscribe runs under the lock, so a source that calls back synchronously into
        // OnCompleted/OnError from another thread waits until the subscription is stored.
        m_Subscription = source.Subscribe(this);
      }
      // Called outside the lock so the housekeeping callback can call back into this observer
      // without blocking.
      OnBeginObserving();
    }

    /// <summary>Connect the observer with an externally provided observable asynchronously in a different thread</summary>
    public void BeginObservingAsync(IObservable<T> source) {
      // Returns before the subscription exists; IsComplete reads true until the background thread
      // has subscribed.
      ThreadInstrumentation.Launch(() => {
        BeginObserving(source);
      });
    }

    /// <summary>Disconnect the observer from the externally provided observable, making this observer idle</summary>
    public void StopObserving() {
      // The stopping callback runs before the subscription is disposed, so it can still receive
      // values.
      OnStoppingObserving();
      lock (m_Lock) {
        // Reset so that IsComplete afterwards depends only on whether a new subscription exists.
        m_IsComplete = false;
        if (m_Subscription != null) {
          m_Subscription.Dispose();
          m_Subscription = null;
        }
      }
      // Runs after the subscription is gone and the state is reset.
      OnObservingStopped();
    }

    /// <summary>Disconnect the observer from the observable asynchronously in a different thread, making this observer idle</summary>
    public void StopObservingAsync() {
      ThreadInstrumentation.Launch(() => {
        StopObserving();
      });
    }

    #endregion 

    #region Attributes

    /// <summary>Allow to "take ownership" of the subscription. This is useful when the responsibility of permorming the BeginObserving is taken up by an external code. When StopObserving is called, such subscription will be disposed.</summary>
    public void AttachSubscription(IDisposable subscription) {
      // Replaces the stored subscription without disposing the previous one and without taking the
      // lock.
      m_Subscription = subscription;
    }

    /// <summary> Read only readonly indicator of whther the behaviour of the observer has finished </summary>
    public Boolean IsComplete {
      get {
        lock (m_Lock) {
          // True when idle or after the source signalled completion or error.
          return (m_Subscription == null || m_IsComplete);
        }
      }
    }

    #endregion

    #region Events

    /// <summary>Implements IObserver required method, handles the observable's notification that the observation loop has completed</summary>
    /// <exception cref="NotImplementedException">Thrown when no handler has been provided in the constructor</exception>
    public virtual void OnCompleted() {
      lock (m_Lock) {
        // Marked complete before the handler runs, so the flag is set even when no handler exists
        // and an exception follows.
        m_IsComplete = true;
      }
      // Without a completion handler the notification throws back into the source.
      if (m_OnCompleted == null)
        throw new NotImplementedException();
      m_OnCompleted();
    }


    /// <summary>Implements IObserver requires method, handles the observable's notification that a "handled error" has happened in the observable</summary>
    /// <exception cref="NotImplementedException">Thrown when no handler has been provided in the constructor</exception>
    public virtual void OnError(Exception error) {
      lock (m_Lock) {
        // An error also counts as completion for IsComplete.
        m_IsComplete = true;
      }
      if (m_OnError == null)
        throw new NotImplementedException();
      m_OnError(error);
    }

    /// <summary>Implements IObserver requred method, handles the response from the observable </summary>
    /// <exception cref="NotImplementedException">Thrown when no handler has been provided in the constructor</exception>
    public virtual void OnNext(T value) {
      // A missing value handler throws into the source on every value.
      if (m_OnNext == null)
        throw new NotImplementedException();
      m_OnNext(value);
    }

    /// <summary>Virtual method that is called to execute internal housekeeping when the Observer is being initilized (which is the first opportunity when we can safely assume all observables are alive) </summary>
    protected virtual void OnBeginObserving() {
      if (m_OnBeginObserving != null)
        m_OnBeginObserving();
    }

    /// <summary>Virtual method that is called to execute internal housekeeping when the Observside is being completed and it is ok to invoked any of the subscribed callbacks </summary>
    protected virtual void OnStoppingObserving() {
      if (m_OnStoppingObserving != null) {
        m_OnStoppingObserving();
      }
    }

    /// <summary>Virtual method that is called to execute internal housekeeping when the Observside has been completed and all the class internzl state is consistent </summary>
    protected virtual void OnObservingStopped() {
      if (m_OnObservingStopped != null) {
        m_OnObservingStopped();
      }
    }

    /// <summary>Virtual method that is called to execute internal housekeeping when the Observside is being destroyed </summary>
    protected virtual void ExecutePrepareDispose() { }

    /// <summary>Virtual method that is called to execute internal housekeeping when the Observside is being destroyed </summary>
    protected virtual void ExecuteFinalizeDispose() { }

    /// <summary>Implements IDisposable requred method, handles housekeeping before the observable is destroyed </summary>
    public void Dispose() {
      // Subclass hook runs while still subscribed; the final hook runs after unsubscribing.
      ExecutePrepareDispose();
      StopObserving();
      ExecuteFinalizeDispose();
    }
    #endregion
  }
}
