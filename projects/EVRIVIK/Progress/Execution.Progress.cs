using System;
using System.Collections.Generic;
using System.Linq;
using EVRIVIK.Reflection;
using EVRIVIK.Common;

namespace EVRIVIK.Progress
{
    /// <summary>
    /// Error structure. In most cases application does not have to log error to occure
    /// when catching erorr - scheduler will do it later on error state change event occurence
    /// </summary>
    public class TaskError
    {
        public Exception Exception;
        public string Message = "";
        public string Description = "";
        public object Tag;
    }

    /// <summary>
    /// Execution unit, could either be single task (File transmission, file retrieval...) 
    /// or multi-stepped task, which consist of several queins or steps which itself contain
    /// either other tasks/steps or individual tasks
    /// </summary>
    public abstract class ExecutionTask
    {
        /// <summary>
        /// ID of the task to create GUI controls linking to them
        /// </summary>
        protected string m_ID;
        /// <summary>
        /// Description of the task (should not include progress specifications
        /// </summary>
        protected string m_Description;
        /// <summary>
        /// Overall weight of all task, jobs and subtaks, used for calculating overall progress.
        /// For example if 3 tasks are scheduled and first one have weigh 2 and other 1, and first one
        /// is complete - you've got 66% ready
        /// </summary>
        protected int    m_Weight=1;
        /// <summary>
        /// Status of the task
        /// </summary>
        private ProgressStatus m_Status=ProgressStatus.NotStarted;
        /// <summary>
        /// Dictates if this task is cancellable
        /// </summary>
        protected bool   m_Cancellable;
        /// <summary>
        /// Tags kept for each item, filled both when task finishes with error or succesfully.
        /// Could be used by either controller or awaiter
        /// </summary>
        protected object     m_Tag;

        /// <summary>
        /// Display options of the display the progress. Default is none, which will not
        /// cause the task to display on the UI - only for intermediate tasks. For leaf tasks,
        /// at least GaugeWhileExecuting, RunningNumberNotExecuted should be displayed. 
        /// 
        /// Error information should always be displayed on the UI (none results in error)
        /// when it has failed, should be updated while executing when in error state,
        /// string displayed should be parsable to retrieve actual error code.
        /// </summary>
        protected StatusDisplayOption m_DisplayOptions;
        /// <summary>
        /// Parent task, null for the root of the execution plan
        /// </summary>
        internal ExecutionTask m_Parent;
        /// <summary>
        /// The counter is static and unsynchronised. IDs are unique per process only while tasks
        /// are created on one thread, and differ between runs.
        /// </summary>
        private static int m_NextTaskID;
        protected bool m_IsStatusAssigned;
        private bool _skipStatusChangedEvent;
        /// <summary>
        /// Generic constructor
        /// </summary>
        public ExecutionTask()
        {
            // Pre-increment, so the first task gets ID "1".
            m_NextTaskID++;
            m_ID = m_NextTaskID.ToString();
        }
        public ExecutionTask(string id)
        {
            m_ID = id;
        }
        public string ID { get { return m_ID; } }
        /// <summary>
        /// Parent task of this task
        /// </summary>
        public ExecutionTask Parent { get { return m_Parent; } }
        /// <summary>
        /// Display name of the task
        /// </summary>
        public string Description { get { return m_Description; } set { m_Description = value; } }
        /// <summary>
        /// Task execution weight in the queue
        /// </summary>
        public int Weight { get { return m_Weight; } set { m_Weight = value; } }

        /// <summary>
        /// Controls how task would be represented in the GUI, if at all
        /// </summary>
        public StatusDisplayOption StatusDisplay
        {
            get { return m_DisplayOptions; }
            set { m_DisplayOptions = value; }
        }
        /// <summary>
        /// Based on display option selected and task state, indicating actual desired
        /// display option of the status. Should be used by GUI to indicate desired format
        /// </summary>
        public StatusDisplayOption EffectiveStatusDisplayOption
        {
            get
            {
                StatusDisplayOption effectiveDisplayOption = StatusDisplay;


                if( effectiveDisplayOption == StatusDisplayOption.GaugeWhileExecuting
                    || effectiveDisplayOption == StatusDisplayOption.ProgressBarWhileExecuting
                    || effectiveDisplayOption == StatusDisplayOption.ExecutionTime
                    || effectiveDisplayOption == StatusDisplayOption.RunningNumberWhileExecuting
                    || effectiveDisplayOption == StatusDisplayOption.RunningNumberWithTotalUnitsWhileExecuting
                  )
                {
                    // "While executing" options fall back to a plain status description once the
                    // task is not running.
                    if( this.IsExecuting == false )
                        effectiveDisplayOption = StatusDisplayOption.StatusDescription;
                    else
                    {
                        switch (effectiveDisplayOption)
                        {
                            case StatusDisplayOption.GaugeWhileExecuting:
                                effectiveDisplayOption = StatusDisplayOption.Gauge;
                                break;
                            case StatusDisplayOption.ProgressBarWhileExecuting:
                                effectiveDisplayOption = StatusDisplayOption.ProgressBar;
                                break;
                            case StatusDisplayOption.RunningNumberWhileExecuting:
                                effectiveDisplayOption = StatusDisplayOption.RunningNumber;
                                break;
                            case StatusDisplayOption.RunningNumberWithTotalUnitsWhileExecuting:
                                effectiveDisplayOption = StatusDisplayOption.RunningNumberOfTotalUnits;
                                break;
                            case StatusDisplayOption.ExecutionTime:
                                // ExecutionTime shows only in Executing itself, not in
                                // PreparingExecution, WrapUp or PartiallyComplete.
                                if( this.Status != ProgressStatus.Executing )
                                    effectiveDisplayOption = StatusDisplayOption.StatusDescription;
                                break;
                        }
                    }
                }
                return effectiveDisplayOption;
            }
        }
        /// <summary>
        /// Gives task input if it is cancellable or not. If task is not cancelable,
        /// child items could be cancellable
        /// </summary>
        public bool Cancellable { get { return m_Cancellable; } set { m_Cancellable = value; } }
        /// <summary>
        /// Some tasks are executed with some on top of tsk attached. This could be 
        /// any referece to an abject used by application
        /// </summary>
        public object Tag { get { return m_Tag; } set { m_Tag = value; } }
        /// <summary>
        /// Actual status of the task
        /// </summary>
        public virtual ProgressStatus Status
        {
            get 
            {
                return m_Status; 
            }
            set 
            {
                m_Status = value; 
                m_IsStatusAssigned = true;
                // Every assignment notifies this task and all its ancestors, even if the value is
                // unchanged.
                StatusChangedEvent();
            }
        }

        /// <summary>
        /// Instructs task (even not it it is executing) to go into provided state. This
        /// should be used for remaining tasks when process is canceled or terminate - in
        /// order to make all provide feedback. Should apply changes to all its subtasks
        /// as well.
        /// 
        /// This command also disregards any validation/non-executing stuff, because
        /// basically it stands for requested execution. 
        /// </summary>
        /// <param name="status">Target status of the task</param>
        public virtual void ApplyStatus(ProgressStatus status)
        {
            System.Collections.Generic.Dictionary<string, ExecutionTask> tasks
                = new System.Collections.Generic.Dictionary<string, ExecutionTask>();
            // Events are muted while the subtree changes, and each changed task adds itself to the
            // dictionary. One batched notification then goes out, so listeners never see a
            // half-updated tree.
            _skipStatusChangedEvent = true;
            _ApplyStatus(status, tasks);
            _skipStatusChangedEvent = false;
            // Must run after the flag is cleared, or StatusChangedEvent returns at once and
            // nothing is reported.
            StatusChangedEvent(tasks);
        }

        protected abstract void _ApplyStatus(ProgressStatus status, 
            System.Collections.Generic.Dictionary<string, ExecutionTask> tasks);

        protected abstract void _ResetStatus(ProgressStatus status,
            System.Collections.Generic.Dictionary<string, ExecutionTask> tasks);

        /// <summary>
        /// Instructs task (even not it it is executing) to reset it's status after any failed or canceled
        /// execution or in case execution stopped as a whole,
        /// and allow re-execution of failed subtasks or reset individual statuses. Also is useful
        /// if execution unit was omittied, so tasks wont't be stuck in PreparingExecution or 
        /// Validating states forever
        /// </summary>
        /// <param name="status"></param>
        public virtual void ResetStatus(ProgressStatus status)
        {
            System.Collections.Generic.Dictionary<string, ExecutionTask> tasks 
                = new System.Collections.Generic.Dictionary<string, ExecutionTask>();
            _skipStatusChangedEvent = true;
            _ResetStatus(status, tasks);
            _skipStatusChangedEvent = false;
            StatusChangedEvent(tasks);
        }
        protected void _ApplyStatus(ExecutionTask toTask, ProgressStatus status, 
            System.Collections.Generic.Dictionary<string, ExecutionTask> tasks)
        {
            toTask._ApplyStatus(status, tasks);
        }

        /// <summary>
        /// On some stage execution might launce different processes, in order to 
        /// eliminate some random states
        /// </summary>
        public bool IsExecuting
        {
            get
            {
                ProgressStatus st = Status;
                return
                    (                       // internal safety in order of execution
                        st == ProgressStatus.PreparingExecution || st == ProgressStatus.WrapUp ||
                        // scheduling due to current status or dependancies
                        st == ProgressStatus.Executing || st == ProgressStatus.PartiallyComplete);
            }
        }
        public bool IsComplete
        {
            get
            {
                ProgressStatus st = Status;
                return st == ProgressStatus.Complete ||
                    st == ProgressStatus.Failed ||
                    st == ProgressStatus.Canceled ||
                    st == ProgressStatus.Aborted ||
                    st == ProgressStatus.Skipped ||
                    st == ProgressStatus.PartiallyFailed;
            }
        }

        /// <summary>
        /// Event fired when within progress tracking object was changed. Valid only in 
        /// asyncornous progress
        /// </summary>
        public event TaskEvent ProgressTrackingUpdate;
        /// <summary>
        /// Status of the task or one of it's subtasks has changed. Lets task to poll actual
        /// progress status update.
        /// Note: task would firece this event if one of it's subtasks was changed
        /// </summary>
        public event TaskEvent StatusChanged;
        public event EventHandler BeginUpdating;
        public event EventHandler EndUpdating;

        protected void BeginUpdateEvents()
        {
            if (BeginUpdating != null)
                BeginUpdating(this, null);
        }
        protected void EndUpdateEvents()
        {
            if (EndUpdating != null)
                EndUpdating(this, null);
        }
        /// <summary>
        /// Collect task for status update event recursively. Detect that task
        /// no id exists
        /// </summary>
        /// <param name="tasks"></param>
        protected void CollectTaskForStatusUpdate(System.Collections.Generic.Dictionary<string, ExecutionTask> tasks)
        {
            // Keyed by ID: tasks sharing an ID, possible with the string constructor, are notified
            // only once, and the climb to ancestors stops there.
            if (tasks.ContainsKey(ID)) return;
            tasks.Add(ID, this);
            if (m_Parent != null )
                m_Parent.CollectTaskForStatusUpdate(tasks);
        }
        /// <summary>
        /// Event notifies about status change. 
        /// 
        /// NOTE: all events are STILL working only from the
        /// execution thread. there is a special notifier needed for this
        /// </summary>
        protected void StatusChangedEvent(System.Collections.Generic.Dictionary<string, ExecutionTask> tasks = null)
        {
            if (_skipStatusChangedEvent)
                return;
            if (tasks == null)
            {
                tasks = new System.Collections.Generic.Dictionary<string, ExecutionTask>();
                CollectTaskForStatusUpdate(tasks);
            }
            BeginUpdateEvents();
            // BeginUpdating and EndUpdating are raised on this task only and bracket the whole
            // batch, so a UI can suspend redraw once.
            foreach (ExecutionTask task in tasks.Values)
                if (task.StatusChanged != null) task.StatusChanged(task);
            EndUpdateEvents();
        }
        protected void ProgressTrackingEvent()
        {
            if (ProgressTrackingUpdate != null)
                ProgressTrackingUpdate(this);
            // Progress bubbles to every ancestor, so the root sees each leaf change and its whole
            // percentage can be recomputed.
            if (m_Parent != null)
                m_Parent.ProgressTrackingEvent();
        }
		/// <summary>
		/// Sets error code for the task, also causing ststus to change to failed. Task itself
		/// might ix specific error code and message. Also displays end error message for 
		/// all worker tasks asking if they have any exact error condition to report. Uses
		/// ErrorCondition in order to generate error description. Overriden to provide actual
		/// error code in case it is a product of OCProcessTask on-failure method
		/// </summary>
		/// <param name="err">Executing exception thrown</param>
		public void SetError(TaskError err)
		{
            // ErrorInfo is set before the status changes, so StatusChanged handlers already see
            // the error.
            ErrorInfo = err;
            Status = ProgressStatus.Failed;
        }
        /// <summary>
        /// Task has failed, however we need to reset individual fields - first clearing
        /// status of task (status being attempted to set to), and also removing
        /// error info from the task
        /// </summary>
        public void ResetError(ProgressStatus newStatus)
        {
            ErrorInfo = null;
            ClearStatus(newStatus);
        }
        /// <summary>
        /// Optioal error info. Started to be used by OC controller asyncronously generated
        /// events. Tasks are kept inside the executing scheduler and returned at the
        /// end of execution and attached to progress messages. At this point messages describing
        /// error status of the task... So error description should contain an error, code
        /// error message preferably. 
        /// 
        /// This information allows application to proceed error conditions from actual unopened task
        /// parameters
        /// </summary>
        public TaskError ErrorInfo;
        public virtual List<ExecutionTask> Subtasks { get { return null; } }
        /// <summary>
        /// Resets task status before beginning with execution - reinitializes task to the 
        /// executing state. Should be passed to all individual tasks which didn't fail
        /// </summary>
        /// <param name="status">Target execution status</param>
        public virtual void ClearStatus(ProgressStatus status)
        {
            // Writes the field directly, not through Status, so m_IsStatusAssigned ends up cleared
            // on this task and all ancestors. Exactly one notification is raised afterwards.
            m_Status = status;
            for (ExecutionTask tsk = this; tsk != null; tsk = tsk.m_Parent)
                tsk.m_IsStatusAssigned = false;
            StatusChangedEvent();
        }
        static Dictionary<ProgressStatus, EnumElement> s_StatusesElements;

        static ExecutionTask() {
            s_StatusesElements = new Dictionary<ProgressStatus, EnumElement>();
            // The map is built once per process in the static constructor. A duplicate key would
            // throw TypeInitializationException on first use of any task.
            foreach (KeyValuePair<object, EnumElement> p in EnumElement.ConstructMap(typeof(ProgressStatus)))
            {
                s_StatusesElements.Add((ProgressStatus)p.Key, p.Value);
            }
        }
        /// <summary>
        /// Must overwrite default ToString method for description purposes
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Description + " {" + Status.ToString() + "}";
        }
        /// <summary>
        /// Returns amount of itmes to be processed as a percentage.
        /// Composite execution types are:
        /// 
        /// MultiStep - calculate weight of execution plan (should be presubscribed), then
        /// sums weight of all execution items from complete to plan (both completed steps and
        /// individual tasks).
        /// 
        /// SingleStep - calculate completed weight from weight of the step being executing
        /// (last step in completed weight above) and summ it up with completed tasks weight
        /// </summary>
        public abstract int PercentageOfCompletion { get; }
        /// <summary>
        /// Units of tasks maintaining progress bar within. Useful for tasks maintaining progress
        /// bar
        /// </summary>
        public abstract int UnitsComplete { get;}
        /// <summary>
        /// Total number of tasks this task contains. Useful for tasks maintaining guage output.
        /// Should be consistent with PercentageOfCompletion
        /// </summary>
        public abstract int TotalUnits { get;}
        /// <summary>
        /// Actual execution time, of recorded after finish for running number of total tasks output,
        /// does not record resting time
        /// </summary>
        public abstract TimeSpan ElapsedExecutionTime { get; }

        /// <summary>
        /// General event on tasks status and progress tests. Currently won't find a use
        /// </summary>
        /// <param name="tsk">Task being notified</param>
        public delegate void TaskEvent(ExecutionTask tsk);
    }
}
