using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EVRIVIK.Instrumentation {
  #region Classes and Interface(s) Documentation
  /// <summary>
  /// Toolbox for running async code synchronously off the SynchronizationContext.
  /// </summary>

  ///<remarks>
  ///Sometimes when using Task&lt;T&gt;, you will use the await keyword to join it within an async method:
  ///This style of programming allows you to easily create responsive applications. However, in "top-level" handlers - e.g., a button-click event - your code may prefer an "old-fashioned" blocking wait:
  ///
  ///async Task DelayAsync() { await Task.Delay(TimeSpan.FromSeconds(1)); }
  ///void Button1_Click(...) { DelayAsync().Wait(); }
  ///
  ///Unfortunately, it can be a bit tricky. In particular, this next naive attempt will deadlock:
  ///async Task DelayAsync() { await Task.Delay(TimeSpan.FromSeconds(1)); }
  ///Task.Factory.StartNew(() =>  { DelayAsync().Wait(); }).Wait();
  ///
  ///This deadlock came about because of how await works. By default, when you await a Task, an awaiter is captured that represents the "current context". The method is then executed asynchronously, and later resumes within that context. Both of these contexts are "single threaded". So in the first example, the button-click event handler blocks an operating system thread inside Wait (the main GUI thread) waiting for the entire method to complete. So in order for DelayAsync to finish, its await needs to resume executing on that GUI thread. But that GUI thread is already blocked, and the result is deadlock.
  ///
  ///
  /// </remarks>

  #endregion
  public static class SameThreadAsyncContextScope {
    /// <summary>
    /// Single-threaded context: posted continuations are queued and run by the thread calling
    /// RunOnCurrentThread.
    /// </summary>
    public sealed class SC : SynchronizationContext {
      private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> queue = 
        new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

      /// <summary>
      /// Send is not overridden, so synchronous sends use the base behaviour rather than this
      /// queue.
      /// </summary>
      public override void Post(SendOrPostCallback d, object state) {
        queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
      }
      public void RunOnCurrentThread() {
        while (true) {
          var serviceh = new KeyValuePair<SendOrPostCallback,object>();
          // Blocks until an item arrives; false only after Complete and once the queue is drained.
          var hasQueue = queue.TryTake(out serviceh,-1);
          if (!hasQueue) break;
          serviceh.Key(serviceh.Value);
        }
      }
      public void Complete() {
        queue.CompleteAdding();
      }
    }
    /// <summary>
    /// Runs an async delegate to completion, resuming its awaits on the calling thread instead of
    /// the previous context, which avoids the deadlock described above.
    /// </summary>
    public static void Run(Func<Task> func) {
      var prevCtx = SynchronizationContext.Current;
      try {
        var syncCtx = new SC();
        // Must be installed before func starts so its awaits capture this context.
        SynchronizationContext.SetSynchronizationContext(syncCtx);

        var t = func();

        // Continuation runs on the default scheduler, not on the blocked loop thread, so it can
        // end the loop.
        t.ContinueWith(
          tt => { 
            syncCtx.Complete();
          },
          TaskScheduler.Default
        );
        syncCtx.RunOnCurrentThread();
        // Rethrows the task's original exception, not an AggregateException, after the loop ends.
        t.GetAwaiter().GetResult();
      } finally {
        // Restores the caller's context even when the delegate throws.
        SynchronizationContext.SetSynchronizationContext(prevCtx);
      }
    }
  }
}
