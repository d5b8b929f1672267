using System;

namespace EVRIVIK.Progress
{
    /// <summary>
    /// Implemented by tasks that can be stopped at a user's request.
    /// </summary>
    public interface ICancellable
    {
        //the program which knows how to cancel certain task has to assing the IsCancellable property to true
        event Notify StatusChangedEvent;//status can be set to Canceled prpgraammaticaly but the task cannot be Cancellable so the cancelation event is not be initiated
        //internal check this property first to present the cancellable UI
        bool IsCancellable { get; set; }
        event Notify CancelRequestedEvent;// called before cancel if user click Cancel

        bool IsCancelRequested { get; }
        /// <summary>
        /// Raising a cancel request comes before the task enters the canceled state.
        /// </summary>
        void Cancel();
    }
}
