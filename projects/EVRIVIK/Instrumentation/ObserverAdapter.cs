#region Using directives

using System;
using System.Linq;

#endregion

namespace EVRIVIK.Instrumentation {
  /// <summary>
  /// Subscribes to an IObservable of any element type known only at run time and forwards its
  /// values to object-typed handlers.
  /// </summary>
  public class ObserverAdapter : IDisposable {
    #region Private nested classes

    /// <summary>
    /// Typed bridge created by reflection; it forwards all three notifications to the adapter,
    /// bypassing SimpleObserver's own handlers.
    /// </summary>
    private class UnderlyingObserver<T> : SimpleObserver<T> {
      private ObserverAdapter m_Adapter;
      [ThreadStatic]
      private static ObserverAdapter s_Constructing;
      private static IObservable<T> Prepare(ObserverAdapter adapter, IObservable<T> source) {
        s_Constructing = adapter;
        return source;
      }
      private ObserverAdapter Adapter {
        get { return m_Adapter ?? s_Constructing; }
      }
      public UnderlyingObserver(ObserverAdapter adapter, IObservable<T> source)
        : base(Prepare(adapter, source)) {
        // A source that pushes synchronously during Subscribe reaches the forwarders through
        // the thread's pending adapter until this is assigned.
        m_Adapter = adapter;
        s_Constructing = null;
      }
      public override void OnNext(T value) {
        Adapter.OnNext(value);
      }
      public override void OnCompleted() {
        Adapter.OnCompleted();
      }
      public override void OnError(Exception error) {
        Adapter.OnError(error);
      }
    }

    #endregion
    #region  Member Variables

    /// <summary> Subscription reference used to dispose the observer </summary>
    private IDisposable m_UnderlyingObserver;

    /// <summary> Observer's loop complete indicator </summary>
    private bool m_IsComplete;

    /// <summary> Observer's handler that handles observer completion </summary>
    private Action m_OnCompleted;

    /// <summary> Observer's handler that handles values supplied by observable </summary>
    private Action<object> m_OnNext;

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

    /// <summary> Constructor used for constructing the ObserverAdapter </summary>
    /// <remarks>The Observaber is constructed in the Disconnect mode and needs the <see cref="BeginObserving" /> method to be executed to become active</remarks>
    /// <param name="onNextHandler">The handler for the received observable values</param>
    /// <param name="onCompleteHandler">The handler for the complete observable events</param>
    /// <param name="onErrorHandler">The handler for the handled error events raised by the observable</param>
    /// <param name="onBeginObserving">The handler for the observer's internall housekeeping (optional)</param>
    /// <param name="onStoppingObserving">The handler for the observer's internall housekeeping (optional)</param>
    /// <param name="onObservingStopped">The handler for the observer's internall housekeeping (optional)</param>
    public ObserverAdapter(
      Action<object> onNextHandler = null,
      Action onCompleteHandler = null,
      Action<Exception> onErrorHandler = null,
      Action onBeginObserving = null,
      Action onStoppingObserving = null,
      Action onObservingStopped = null
    ) {
      m_OnCompleted = onCompleteHandler;
      m_OnNext = onNextHandler;
      m_OnError = onErrorHandler;
      m_OnBeginObserving = onBeginObserving;
      m_OnStoppingObserving = onStoppingObserving;
      m_OnObservingStopped = onObservingStopped;
    }

    #endregion

    #region services

    /// <summary>Test whether a given, unspecified object can act as observale and tell it to its consumer</summary>
    public static bool IsObservable(object sourceObservable) {
      // Matches by interface name only, so any interface whose name starts with IObservable
      // passes, not just the generic one; a null argument throws.
      return sourceObservable.GetType().GetInterfaces().Any((tp) => tp.Name.StartsWith("IObservable"));
    }
    /// <summary>Connect the observer with an externally provided unknown objectobservable</summary>
    /// <exception cref="ArgumentException">Is throw when the externally provided object is NOT observable, i.e. does NOT implements an generic IObservable interface.</exception>
    public void BeginObserving(object sourceObservable) {
      // Checked before StopObserving, so a rejected source leaves the current subscription in
      // place.
      if (!IsObservable(sourceObservable)) {
        throw new ArgumentException("The source is not IObservable");
      }
      StopObserving();
      lock (m_Lock) {
        // Picks the first IObservable<> the type implements; a type implementing several element
        // types is observed only for that one.
        var observableInterface = sourceObservable.GetType().GetInterfaces().FirstOrDefault((tp) => tp.IsGenericType && tp.GetGenericTypeDefinition() == typeof(IObservable<>));
        // If no generic IObservable<> was found, the first generic argument of the source type
        // itself is used; First throws when it has none.
        var typ = (observableInterface ?? sourceObservable.GetType()).GetGenericArguments().First();
        Type constructed = typeof(UnderlyingObserver<>).MakeGenericType(typ);
        if (m_UnderlyingObserver != null) {
          m_UnderlyingObserver.Dispose();
          m_UnderlyingObserver = null;
        }
        // Constructing the bridge subscribes it; disposing it later unsubscribes through
        // SimpleObserver.Dispose.
        m_UnderlyingObserver = (IDisposable)Activator.CreateInstance(constructed, this, sourceObservable);
      }
      // Called outside the lock so the callback may use this adapter freely.
      OnBeginObserving();
    }

    /// <summary>Connect the observer with an externally provided unkonwn object observable asynchronously in a different thread</summary>
    /// <exception cref="ArgumentException">Is throw when the externally provided object is NOT observable, i.e. does NOT implements an generic IObservable interface.</exception>
    public void BeginObservingAsync(object sourceObservable) {
      // Exceptions, including the ArgumentException, surface on the background thread, not to the
      // caller.
      ThreadInstrumentation.Launch(() => {
        BeginObserving(sourceObservable);
      });
    }

    /// <summary>Disconnect the observer from the externally provided observable, making this observer idle</summary>
    public void StopObserving() {
      // The callback runs while the bridge may still deliver values.
      OnStoppingObserving();
      lock (m_Lock) {
        m_IsComplete = false;
        if (m_UnderlyingObserver != null) {
          m_UnderlyingObserver.Dispose();
          m_UnderlyingObserver = null;
        }
      }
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

    /// <summary> Read only readonly indicator of whther the behaviour of the observer has finished </summary>
    public Boolean IsComplete {
      get {
        lock (m_Lock) {
          // True when idle or after the source completed or failed.
          return (m_UnderlyingObserver == null || m_IsComplete);
        }
      }
    }

    #endregion

    #region Events

    /// <summary>Handles the observable's notification that the observation loop has completed</summary>
    public virtual void OnCompleted() {
      lock (m_Lock) {
        // Set before the handler check, so a missing handler still leaves the adapter marked
        // complete.
        m_IsComplete = true;
      }
      if (m_OnCompleted != null)
        m_OnCompleted();
    }


    /// <summary>Handles the observable's notification that a "handled error" has happened in the observable</summary>
    public virtual void OnError(Exception error) {
      lock (m_Lock) {
        m_IsComplete = true;
      }
      if (m_OnError == null)
        throw new NotImplementedException();
      m_OnError(error);
    }

    /// <summary>Handles the response from the observable </summary>
    public virtual void OnNext(object value) {
      // Values arrive boxed as object; a missing handler throws on each value.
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
      // Same order as SimpleObserver: prepare hook, unsubscribe, finalize hook.
      ExecutePrepareDispose();
      StopObserving();
      ExecuteFinalizeDispose();
    }
    #endregion
  }
}
