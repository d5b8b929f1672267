namespace EVRIVIK.Instrumentation {
    using System.Threading;
    using EVRIVIK.Common;


    /// <summary>
    /// Status of InstrumentedThreadWorkItem
    /// </summary>
    public enum InstrumentedThreadWorkItemStatus {
        /// <summary>
        /// Members are listed in lifecycle order, from Accepted through Served and Started to
        /// Finished.
        /// </summary>
        Accepted,
        Served,
        Started,
        Finished
    };

    /// <summary>
    /// Public delegate for InstrumentedThreadWorkItem's callback.
    /// This callback takes the same parameter as ParameterizedThreadStart, but returns a value.
    /// </summary>
    public delegate object ParameterizedThreadStartWithReturnValue(object state);
}
