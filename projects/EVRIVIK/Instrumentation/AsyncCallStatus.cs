using NodaTime;
using EVRIVIK.Common;

namespace EVRIVIK.Instrumentation
{
  /// <summary>
  /// Controls the status of an asynchronous call
  /// </summary>
  public enum AsyncCallStatus
  {
    /// <summary>
    /// Just after construction
    /// </summary>
    New, 

    /// <summary>
    /// The call has been scheduled
    /// </summary>
    Scheduled, 

    /// <summary>
    /// The call is running
    /// </summary>
    Running,   

    /// <summary>
    /// The call has completed
    /// </summary>
    Complete,  

    /// <summary>
    /// The call has been cancelled
    /// </summary>
    Cancelled,

    /// <summary>
    /// The call has failed
    /// </summary>
    Failed   
  }
}
