using System;
using static EVRIVIK.Reflection.EnumElement;

namespace EVRIVIK.Progress
{
    /// <summary>
    /// The DisplayName attributes give the text shown for each status in the user interface.
    /// </summary>
    public enum ProgressStatus
    {
        [DisplayName("Not Scheduled")]
        NotScheduled,
        [DisplayName("Not Started")]
        NotStarted,
        [DisplayName("Scheduled")]
        Scheduled, 
        [DisplayName("Preparing for Execution")]
        PreparingExecution,
        [DisplayName("Executing ...")]
        Executing, //aggregat for the running status from several concurrent threads
        [DisplayName("Wrapping Up ...")]
        WrapUp,
        [DisplayName("Canceling ...")]
        Canceling, //after cancel is requested before the thread has stopped
        [DisplayName("Complete")]
        Complete,
        [DisplayName("Incomplete")]
        Incomplete, //comletion status if Finish or Cancel method called but resulted in unfinished target state
        [DisplayName("Canceled")]
        Canceled,
        [DisplayName("Failed")]
        Failed,
        [DisplayName("Skipped")]
        Skipped,
        [DisplayName("Aborted")]
        Aborted, //task abnormally terminated by OS, UI, or user (not bythe subsystem)
        /// <summary>
        /// Unit status derivation produces the two partial values, and ExecutionStep.Status rejects
        /// them when assigned.
        /// </summary>
        [DisplayName("Partially Complete")]
        PartiallyComplete,
        [DisplayName("Partially Failed")]
        PartiallyFailed
    }

}
