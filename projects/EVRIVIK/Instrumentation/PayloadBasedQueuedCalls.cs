using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using EVRIVIK.IO;
using EVRIVIK.Reflection;

namespace EVRIVIK.Instrumentation {
  /// <summary>
  /// A useful class for processing various events (which similar processing) in a queue.
  /// From the producer point of view, it is as if the events were being executed independently in multiple threads (possibly all at once)
  /// from the point of its launch. However, in the back end, the Queue object ensures that only a predetermined number of them is executed at
  /// the same time, with other events waiting their turn.
  /// </summary>
  /// <typeparam name="TExecutionEntryRequestorId">A type of the "Requestor ID" object used to identify the event request</typeparam>
  /// <typeparam name="TPayload">A type of the payload used by the <see cref="Entry"/> to hold (opaque) data relevant for the event to be processed by the (common) processing method</typeparam>
  public class PayloadBasedQueuedCalls<TExecutionEntryRequestorId, TPayload> : QueuedCalls<TExecutionEntryRequestorId, PayloadBasedQueuedCalls<TExecutionEntryRequestorId, TPayload>.PayloadBasedEntry> {
    #region Construction and Destruction

    /// <inheritdoc />
    public PayloadBasedQueuedCalls(int noParallelExecutions = 1) : base(noParallelExecutions) { }

    /// <inheritdoc />
    public PayloadBasedQueuedCalls(Options options) : base(options) { }

    #endregion

    #region Setting Handlers (in the Payload Based way)

    /// <summary> Configuration method, can not be used with Payload based container </summary>
    /// <exception cref="InvalidOperationException">Does not allow to be used in this class</exception>
    public new void SetHandlers(
      Action<PayloadBasedEntry> executionHandler = null,
      Action<PayloadBasedEntry> disposalHandler = null
    ) {
      // The typed overloads take whole-entry handlers, which would bypass the payload dispatch, so
      // they are blocked here and the payload overload below must be used instead.
      throw new InvalidOperationException("This method cannot be used with payload based container");
    }

    /// <summary>
    /// Queue-wide defaults copied into every entry by _PrepareEntry; changing them later affects
    /// only entries prepared afterwards.
    /// </summary>
    private Action<TExecutionEntryRequestorId, TPayload> m_ExecuteOnPayloadHandler;
    private Action<TExecutionEntryRequestorId, TPayload> m_DisposePayloadHandler;

    /// <summary> Configuration method, allows to define thread-wide handlers for execution and disposal of the payload in the Entry object. Handles can be overridden by entry-wide versions. </summary>
    /// <param name="executionHandler"> Specifies what to do on the payload. To be used on NON-DISPOSED entries only, with thread wide handlers being overriden by handlers set in the entry. </param>
    /// <param name="disposalHandler"> Optional, allows to override the default behavior to destroy an Entry - which is calling Dispose on the Payload object if it is set and implements IDisposable. </param>
    public void SetHandlers(
      Action<TExecutionEntryRequestorId, TPayload> executionHandler = null,
      Action<TExecutionEntryRequestorId, TPayload> disposalHandler = null
      ) {
      // Passing null clears a queue-wide default, so entries prepared afterwards fall back to
      // disposing an IDisposable payload.
      m_ExecuteOnPayloadHandler = executionHandler;
      m_DisposePayloadHandler = disposalHandler;
    }

    /// <summary> Configuration method, can not be used with Payload based container </summary>
    /// <exception cref="InvalidOperationException">Does not allow to be used in this class</exception>
    public new void SetErrorNotification(Action<PayloadBasedEntry, Exception> unhandlerErrorHandler) {
      // Blocked for the same reason as the entry-typed SetHandlers: the error callback must
      // receive requestor id and payload, not the entry.
      throw new InvalidOperationException("This method cannot be used with payload based container");
    }

    private Action<TExecutionEntryRequestorId, TPayload, Exception> m_UnhandledErrorNotificationPayloadHandler;

    /// <summary> Configuration method, can be used to indicate to the class what method to use if there was any exception in the <see cref="SetHandlers(Action{TExecutionEntryRequestorId,TPayload},Action{TExecutionEntryRequestorId,TPayload})"/> handler. Entry-wide handlers take precedence over this thread wide handler. </summary>
    /// <param name="unhandlerErrorHandler"> What to do if there was an unhandled exception in the overridden Execution Handler </param>
    public void SetErrorNotification(Action<TExecutionEntryRequestorId, TPayload, Exception> unhandlerErrorHandler) {
      // Copied into each entry at preparation; entry-level handlers set earlier win because the
      // entry keeps the first non-null value.
      m_UnhandledErrorNotificationPayloadHandler = unhandlerErrorHandler;
    }

    #endregion

    #region Method used to launch the execution handler

    /// <summary> Executes the payload execution handler of the entry, if both the handler and the payload are set. </summary>
    internal static void ExecutionHandler(PayloadBasedEntry me) {
      // A null payload is skipped silently, so an entry created without a payload runs nothing
      // even when a handler is set.
      if (me.m_ExecuteOnPayloadHandler != null && me.Payload != null) {
        me.m_ExecuteOnPayloadHandler(me.RequestorId, me.Payload);
      }
    }

    #endregion

    #region General Error Handling

    /// <summary> Invokes handler for handling an unhandled exception if this handler is defined. </summary>
    /// <param name="ex">The exception</param>
    internal static void ExceptionHandler(PayloadBasedEntry me, Exception ex) {
      // With no handler the exception is dropped here; the payload passed may be null or already
      // cleared.
      if (me.m_UnhandledErrorNotificationPayloadHandler != null) {
        me.m_UnhandledErrorNotificationPayloadHandler(me.RequestorId, me.Payload, ex);
      }
    }

    #endregion

    #region Method for completing the PayloadBasedEntry fille with (predefined) handlers when launching a new entry

    /// <summary> Invoked internally to complete the Entry object with any predefined handlers. </summary>
    protected override void _PrepareEntry(QueuedCalls<TExecutionEntryRequestorId, PayloadBasedEntry>.BaseEntry entry) {
      // Base preparation runs first; the entry's SetHandlers only fills empty slots, so handlers
      // given in PrepareExecutionRequest take precedence over these queue-wide ones.
      base._PrepareEntry(entry);
      (entry as PayloadBasedEntry).SetHandlers(m_ExecuteOnPayloadHandler, m_DisposePayloadHandler);
      (entry as PayloadBasedEntry).SetErrorNotification(m_UnhandledErrorNotificationPayloadHandler);
    }

    #endregion

    #region Factory for producing entry objects, based on the predefined hanlders present in this Queue (if any)

    /// <summary> Helper method to allow simple construction of the payload-bearing Entry Execution Request &amp; payload objects in one statement. </summary>
    /// <param name="payload"> Payload object containing the specific data that the "entry" is operating on &amp; processing </param>
    /// <param name="executionHandler"> Specific (as opposed to general, thread-wide, as set using <see cref="SetHandlers"/>) execution handler </param>
    /// <param name="disposalHandler"> Specific (as opposed to general, thread-wide, as set using <see cref="SetHandlers"/>) disposal handler </param>
    public PayloadBasedEntry PrepareExecutionRequest(
      TPayload payload = default(TPayload),
      Action<TExecutionEntryRequestorId, TPayload> executionHandler = null,
      Action<TExecutionEntryRequestorId, TPayload> disposalHandler = null
    ) {
      // Uses the default requestor id, so all entries created this way share one id (null for
      // reference types).
      return PrepareExecutionRequest(default(TExecutionEntryRequestorId), payload, executionHandler, disposalHandler);
    }

    /// <summary> Helper method to allow simple construction of the payload-bearing Entry Execution Request &amp; payload objects in one statement. </summary>
    /// <param name="idRequestor"> Id of the sender, used to deal with delayed/canceled execution requests </param>
    /// <param name="payload"> Payload object containing the specific data that the "entry" is operating on &amp; processing </param>
    /// <param name="executionHandler"> Specific (as opposed to general, thread-wide, as set using <see cref="SetHandlers"/>) execution handler </param>
    /// <param name="disposalHandler"> Specific (as opposed to general, thread-wide, as set using <see cref="SetHandlers"/>) disposal handler </param>
    public PayloadBasedEntry PrepareExecutionRequest(
      TExecutionEntryRequestorId idRequestor,
      TPayload payload = default(TPayload),
      Action<TExecutionEntryRequestorId, TPayload> executionHandler = null,
      Action<TExecutionEntryRequestorId, TPayload> disposalHandler = null
    ) {
      // The entry is only built here, not queued; queue-wide handlers are merged later by
      // _PrepareEntry.
      return new PayloadBasedEntry(idRequestor, payload, executionHandler, disposalHandler);
    }

    #endregion

    #region Inner classes - the PayloadBasedEntry class may contain extensions specific for the Payload flavor of the Queue

    /// <summary>
    /// Entry that carries a payload and dispatches execution, disposal and error reporting with the
    /// requestor id and payload as arguments.
    /// </summary>
    public class PayloadBasedEntry : Entry {
      public TPayload Payload { get; set; }

      #region Construction and departure

      /// <summary>
      /// The base receives a dispatcher delegate, so the real payload handler is looked up at run
      /// time and can still be filled in after construction.
      /// </summary>
      internal PayloadBasedEntry(
        TExecutionEntryRequestorId idRequestor = default(TExecutionEntryRequestorId),
        TPayload payload = default(TPayload),
        Action<TExecutionEntryRequestorId, TPayload> executionHandler = null,
        Action<TExecutionEntryRequestorId, TPayload> disposalHandler = null
      )
        : base(idRequestor, (me) => ExecutionHandler(me)) {
        base.SetErrorNotification((me, ex) => ExceptionHandler(me, ex));
        // Set before the queue merges its defaults, so these constructor handlers are the ones
        // that stick.
        SetHandlers(executionHandler, disposalHandler);
        Payload = payload;
      }

      #endregion

      #region Assignement methods (over-ride the default ones)

      internal Action<TExecutionEntryRequestorId, TPayload> m_ExecuteOnPayloadHandler;

      internal Action<TExecutionEntryRequestorId, TPayload> m_DisposePayloadHandler;

      public void SetHandlers(
        Action<TExecutionEntryRequestorId, TPayload> executionHandler = null,
        Action<TExecutionEntryRequestorId, TPayload> disposalHandler = null
      ) {
        // First non-null assignment wins; a handler already set is never replaced, and null never
        // clears one.
        if (executionHandler != null && m_ExecuteOnPayloadHandler == null) {
          m_ExecuteOnPayloadHandler = executionHandler;
        }
        // Same first-wins rule: once a disposal handler is set it cannot be changed on this entry.
        if (disposalHandler != null && m_DisposePayloadHandler == null) {
          m_DisposePayloadHandler = disposalHandler;
        }
      }

      internal Action<TExecutionEntryRequestorId, TPayload, Exception> m_UnhandledErrorNotificationPayloadHandler;

      public void SetErrorNotification(Action<TExecutionEntryRequestorId, TPayload, Exception> unhandledExceptionHandler) {
        // First-wins as well, so the entry-specific error handler outranks the queue-wide one
        // merged later.
        if (unhandledExceptionHandler != null && m_UnhandledErrorNotificationPayloadHandler == null) {
          m_UnhandledErrorNotificationPayloadHandler = unhandledExceptionHandler;
        }
      }

      /// <summary> Entry-specific setting handlers method, can not be used with Payload based container </summary>
      /// <exception cref="InvalidOperationException">Does not allow to be used in this class</exception>
      public new void SetHandlers(
        Action<PayloadBasedEntry> executionHandler = null,
        Action<PayloadBasedEntry> disposalHandler = null
      ) {
        // Blocked so callers cannot install whole-entry handlers that skip the payload dispatch.
        throw new InvalidOperationException("This method cannot be used with payload based container");
      }

      /// <summary> Entry-specific error handling setting method, can not be used with Payload based container </summary>
      /// <exception cref="InvalidOperationException">Does not allow to be used in this class</exception>
      public new void SetErrorNotification(Action<PayloadBasedEntry, Exception> unhandlerErrorHandler) {
        // Blocked so error callbacks always receive the requestor id and payload rather than the
        // entry.
        throw new InvalidOperationException("This method cannot be used with payload based container");
      }

      #endregion
      #region Entry-specific disposal

      /// <summary> Overriden ancestor method </summary>
      protected override void _ExecuteDispose() {
        // Nothing is done for a null payload, so a second dispose is a no-op because the payload
        // is cleared below.
        if (Payload != null) {
          try {
            // A custom disposal handler replaces IDisposable.Dispose entirely; it must dispose the
            // payload itself if needed.
            if (m_DisposePayloadHandler != null) {
              m_DisposePayloadHandler(this.RequestorId, this.Payload);
            } else if (Payload is IDisposable) {
              (Payload as IDisposable).Dispose();
            }
          } catch (Exception ex) {
            // A throwing error handler is swallowed so disposal always reaches the payload reset
            // below.
            try {
              if (m_UnhandledErrorNotificationPayloadHandler != null) {
                m_UnhandledErrorNotificationPayloadHandler(RequestorId, Payload, ex);
              }
            } catch {
              //no go, we are doomed
            }
          }
          // Cleared even when disposal threw, which keeps repeated dispose calls from running the
          // handler twice.
          Payload = default(TPayload);
        }
      }

      #endregion
    }

    #endregion
  }
}
