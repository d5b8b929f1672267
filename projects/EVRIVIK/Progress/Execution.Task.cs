using System;
using EVRIVIK.Reflection;


namespace EVRIVIK.Progress
{
    /// <summary>
    /// Arguments of task update events for long-running OpenConnect execution controller driven
    /// processes
    /// </summary>
    public class TaskUpdateArgs
    {
        /// <summary>
        /// Task which has been updated
        /// </summary>
        public ExecutionTask Task;
        /// <summary>
        /// Returns if any status update were observed
        /// </summary>
        public bool StatusUpdated;
        /// <summary>
        /// Returns if there were any progress updates
        /// </summary>
        public bool ProgressUpdate;
        /// <summary>
        /// Returns if there were any message updates
        /// </summary>
        public bool MessageUpdate;
        /// <summary>
        /// New status of the task
        /// </summary>
        public ProgressStatus Status;
        /// <summary>
        /// Current value for progress bar
        /// </summary>
        public int CurrentValue;
        /// <summary>
        /// Total value for progress bar
        /// </summary>
        public int TotalValue;
        /// <summary>
        /// Returns error information for failed tasks. Also task status is set to failed and 
        /// error information added to task for later investigation. ErrorInfo will always be null
        /// if status does not indicate an error occured
        /// </summary>
        public TaskError ErrorInfo;
        /// <summary>
        /// Identifier (GUID by default) of task within Execution Plan (unique only within
        /// single execution plan only)
        /// </summary>
        public string TaskID = "";

        /// <summary>
        /// Additional status message to be displayed in case Status does not provide enough 
        /// information
        /// </summary>
        public string StatusMessage = "";
    }
}
