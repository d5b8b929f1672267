using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using EVRIVIK.Common;
using EVRIVIK.Reflection;
using EVRIVIK.Instrumentation;
using EVRIVIK.Logging;
using System.IO.Compression;

namespace EVRIVIK.Progress
{
    /// <summary>
    /// Interface reacting on cancelation requests
    /// </summary>
    public class Cancellable : ICancellable
    {
        public event Notify StatusChangedEvent;
        public event Notify CancelRequestedEvent;

        private bool m_bCanBeCanceled = true;
        private bool m_bCancelRequested = false;
        private object m_lockObject = new object();

        /// <summary>
        /// Returns or sets if send operation could be canceled right now. Set it to FALSE
        /// as soon as some action cancelable action accomplished and process goes to non-cancelable state
        /// </summary>
        public virtual bool IsCancellable
        {
            get
            {
                lock (m_lockObject) return m_bCanBeCanceled;
            }
            set
            {
                lock (m_lockObject)
                {
                    m_bCanBeCanceled = value;
                    // The event is raised while the lock is held. A handler calling back into
                    // another Cancellable can deadlock across threads.
                    if (StatusChangedEvent != null) StatusChangedEvent();
                }
            }
        }
        /// <summary>
        /// Method called by controller when user would like to cancel operation.
        /// Should set m_CancelRequested to true so we _check_ during operation if
        /// cancling is requested at a point
        /// </summary>
        public virtual void Cancel()
        {
            lock (m_lockObject)
            {
                // The flag is sticky until ClearCancelRequestedStatus; a Controller never clears
                // its own, so a later Execute stops after the first unit.
                m_bCancelRequested = true;
                if (CancelRequestedEvent != null)
                    CancelRequestedEvent();
            }
        }
        /// <summary>
        /// Returns if operation has been canceled to abort proccess (according to cancelability of current stage)
        /// </summary>
        public virtual bool IsCancelRequested
        {
            get { lock (m_lockObject)return m_bCancelRequested; }
        }
        public virtual void ClearCancelRequestedStatus()
        {
            lock (m_lockObject)
                m_bCancelRequested = false;
        }
    }
    /// <summary>
    /// Structure returned after executios - indicates execution result
    /// </summary>
    public class RunResult
    {
        /// <summary>
        /// Constructs empty run result with undefined state
        /// </summary>
        public RunResult()
        {
            type = RunResultType.Undefined;
            errorList = new List<string>();
        }
        private RunResultType type;
        /// <summary>
        /// Execution result. 
        /// </summary>
        public RunResultType Type { get { return type; } set { type = value; } }
        private List<string> errorList;
        /// <summary>
        /// List of error messages for all errors occured during last run
        /// </summary>
        public List<string> ErrorList { get { return errorList; } }
        private ExecutionTask failedTask;
        /// <summary>
        /// Execution task which failed during last run, or NULL if run has succeeded
        /// </summary>
        public ExecutionTask FailedTask { get { return failedTask;} set {failedTask=value;} }
        private string executionReport;
        public string ExecutionReport { get { return executionReport; } set { executionReport = value; } }

        private TimeSpan executionTime;
        /// <summary>
        /// Total execution time. Since controller could reexecute processes multiple times this is an entire 
        /// amount of time spent. Does not add up resting time end execution/progress tracking
        /// </summary>
        public TimeSpan ExecutionTime { get { return executionTime; } set { executionTime = value; } }
    }
    //========================================================================================================================
    /// <summary>
    /// Thing which controllable, executes and has progress tracking
    /// </summary>
    public abstract class Controllable : Cancellable, IDisposable
    {
        /// <summary>
        /// Run execution plan (which has not been executed before). All steps should check cancel flag
        /// as often as possible. Also process had to fill task states and error signals
        /// </summary>
        /// <param name="tskExecutionPlan">Plan for execution within process, root execution task</param>
        /// <param name="runConfiguration">Configuration parameters for the process</param>
        /// <returns>Classification of listing result</returns>
        public abstract RunResult Run(ExecutionUnit tskExecutionPlan, object runConfiguration);
        /// <summary>
        /// Fills execution plan, incorporating all the tasks and their weights. Does not execute, pure
        /// execution plan
        /// </summary>
        /// <param name="unitRoot"></param>
        /// <param name="runConfiguration"></param>
        public abstract void FillExecutionPlan(ExecutionUnit unitRoot, object runConfiguration);
        /// <summary>
        /// Event which should be fired during processing anytime any changes to process occured. 
        /// This includes both progress changes and state changes
        /// </summary>
        public event TaskUpdate TaskUpdateEvent;
        /// <summary>
        /// Raise task update event. Use it to notify controller about any changes on progress or task status
        /// </summary>
        /// <param name="args">Event arguments</param>
        protected void RaiseTaskUpdateEvent(TaskUpdateArgs args)
        {
            if (TaskUpdateEvent != null) TaskUpdateEvent(args);
        }
        /// <summary>
        /// Destroy unit of execution, release all resources and kill all running threads
        /// will never be called form a thread being aborted
        /// </summary>
        public virtual void Dispose()
        {

        }
        /// <summary>
        /// Process exception, fill execution task data and error description. Should end up
        /// with error state in the task, must never leave task executing
        /// </summary>
        /// <param name="ex">Exception details</param>
        /// <param name="task">Task which resulted in the error</param>
        /// <param name="channel">Logging channel we should output to</param>
        /// <returns></returns>
        protected RunResult ExceptionResult(Exception ex, ExecutionTask task, LoggingChannel channel = null)
        {
            // Delegates to the static helper, so every Controllable records failures the same way
            // and always marks the task Failed.
            return Controller.ExceptionResult(ex, task, channel);
        }
    }

    /// <summary>
    /// Controller class is an agent which executes complex tasks having execution plan and Controllable
    /// interface. It executes actual opration itself, where controllable could be some functional object.
    /// 
    /// Controller could be used both in GUI and non-GUI applicaitons, in applications with and without
    /// Application.Run module (non-GUI thread, if one exists). It could be synchronous as well,
    /// in which case execution happens on the calling thread.
    /// </summary>
    public class Controller : Cancellable, IDisposable
    {
        /// <summary>
        /// Initializes new controller
        /// </summary>
        public Controller()
        {
            Singleton<ThreadInstrumentation>.AddSubsystemUsage();
        }

        public class ControllableUnit
        {
            public Controllable UnitOfExecution;
            public ExecutionUnit ExecutionPlan;
            public Object Params;
            public class _Options
            {
                /// <summary>
                /// If controller owns this object (takes ownership), should Dispose it on destroy.
                /// Warning: might be actual problem if viwer owns some controllable item and than ownership
                /// was passed from viewer to controller (when execution was asked)
                /// </summary>
                public bool TakeOwnership;
                /// <summary>
                /// If attemted to start Executable Unit from not started state (not in validation), would
                /// controller schedule execution or asume it has been scheduled by external module
                /// (one which was responsible for validation) before passing to controller?
                /// </summary>
                public bool ScheduleBeforeStart = true;
            }

            _Options m_Options = new _Options();
            public _Options Options { get { return m_Options; } }

            /// <summary>
            /// Returns total time the process has been executing. IS NOT the same as time 
            /// from first task start till last task end since time from validation/preparation
            /// till run start is not being counted.
            /// </summary>
            public TimeSpan ExecutionTime
            {
                get
                {
                    // Reads the plan's own elapsed time, so a null ExecutionPlan makes this throw.
                    return ExecutionPlan.ElapsedExecutionTime;
                }
            }
        }
        public event TaskUpdate TaskUpdateEvent;
        public event Notify    ExecutionCompleteEvent;

        List<ControllableUnit> m_Units = new List<ControllableUnit>();

        private RunResult m_LastExecution;
        private Thread m_ExecutionThread;
        private bool m_Executing;
        protected ThreadPriority m_ThreadPriority = ThreadPriority.Normal;
        private object m_lockObject = new object();

        private TaskUpdate m_delTaskUpdate;
        private Notify m_delCancellableStatusChanged;

        /// <summary>
        /// Adds unit of execution with configured process options
        /// </summary>
        /// <param name="process">Cancelable item to be executed</param>
        /// <param name="tsk">Execution task queue for it (could be filled with FillExecutionPlan)</param>
        /// <param name="pars">Run parameters which we be sent to process</param>
        /// <returns>Unit added to controller</returns>
        public ControllableUnit AddExecutionUnit(Controllable process, ExecutionUnit tsk, object pars)
        {
            lock (m_lockObject)
            {
                // Units may not be added during an async run because ExecutionImpl enumerates
                // m_Units without the lock.
                if (m_Executing)
                    throw new ApplicationException("Controller is in executing state.");
                ControllableUnit unit = new ControllableUnit();
                unit.UnitOfExecution = process;
                unit.ExecutionPlan = tsk;
                unit.Params = pars;
                // Calls the overload while holding the lock. This works because Monitor locks are
                // reentrant.
                AddExecutionUnit(unit);
                return unit;
            }
        }
        /// <summary>
        /// Add unit of execution with customized execution options. To prepare
        /// configuration object, create ControllableUnit and initialize ConfugurationOptions
        /// structure with proper parameters
        /// </summary>
        /// <param name="unit"></param>
        public void AddExecutionUnit(ControllableUnit unit)
        {
            lock (m_lockObject)
            {
                if (m_Executing)
                    throw new ApplicationException("Controller is in executing state.");
                m_Units.Add(unit);
            }
        }
        /// <summary>
        /// WARNING: Could take time! Calls filling execution plan (FillExecutionPlan)
        /// for all processes
        /// </summary>
        public void FillExecutionPlan()
        {
            foreach (ControllableUnit unit in m_Units)
            {
                unit.UnitOfExecution.FillExecutionPlan(unit.ExecutionPlan, unit.Params);
            }
        }

        /// <summary>
        /// Execute proccess either in sync or async mode
        /// </summary>
        /// <param name="async">If process is executed in sync or async mode</param>
        public void Execute(bool async)
        {
            lock (m_lockObject)
            {
                if (m_Executing)
                    throw new ApplicationException("Controller is already in executing state.");
                // A synchronous run executes on the caller's thread inside the lock and never sets
                // m_Executing. Progress handlers that call lock-guarded members run while that
                // lock is held.
                if (!async)
                {
                    ExecutionImpl();
                    return;
                }
                // Set before the thread starts so a second Execute or AddExecutionUnit is rejected
                // immediately.
                m_Executing = true;
                m_ExecutionThread = Singleton<ThreadInstrumentation>.Instance.GetLinkedThread(ExecutionImplAsync);
                m_ExecutionThread.Priority = this.Priority;
                m_ExecutionThread.Start();

            }
        }

        protected virtual ThreadPriority Priority
        {
            get
            {
                return m_ThreadPriority;
            }
        }
        /// <summary>
        /// This function called before execution start for all processes
        /// executed. You could either use this function or extend Execute class
        /// in order to add tasks for execution
        /// </summary>
        protected virtual void BeforeExecutionStart() { }
        /// <summary>
        /// This function called after entire execution complete (sync or async, doesn't mathter), 
        /// passing result of execution value. useful to ovveride this function
        /// and catch post-execution  values. Execution result available inside this function as 
        /// ExecutionResult property
        /// </summary>
        protected virtual void AfterExecutionFinish() { }
        /// <summary>
        /// Returns result of last execution, if execution is not complete - returns
        /// result for last completed controllable unit. 
        /// </summary>
        public RunResult ExecutionResult
        {
            get
            {
                lock (m_lockObject) return m_LastExecution;
            }

        }
        /// <summary>
        /// Entire implementation of execution process. Put into thread container we intitialize 
        /// thread for processing 
        /// </summary>
        private void ExecutionImpl()
        {
            // In async mode this is caught by ExecutionImplAsync and recorded as an Error result.
            if (m_Units == null || m_Units.Count == 0)
                throw new InvalidOperationException("Attempt of executing controller without execution units.");
            lock (m_lockObject) m_LastExecution = null;

            // Delegates are kept in fields so the same instance can be unsubscribed after each
            // unit.
            m_delTaskUpdate = new TaskUpdate(process_TaskUpdateEvent);
            m_delCancellableStatusChanged = new Notify(process_CancellableStatusChanged);
            BeforeExecutionStart();
            TimeSpan totalTime = new TimeSpan(0);
            RunResult res = null;
            foreach (ControllableUnit unit in m_Units)
            {
                m_CurrentUnitOfExecution = unit.UnitOfExecution;
                m_CurrentUnitOfExecution.TaskUpdateEvent += m_delTaskUpdate;
                m_CurrentUnitOfExecution.StatusChangedEvent += m_delCancellableStatusChanged;
                if (unit.Options.ScheduleBeforeStart)
                    if (unit.ExecutionPlan.Status < ProgressStatus.Scheduled)  // if tsk is already running or passed validation - don't affect
                        unit.ExecutionPlan.ApplyStatus(ProgressStatus.Scheduled);
                try
                {
                    res = m_CurrentUnitOfExecution.Run(unit.ExecutionPlan, unit.Params);
                }
                catch (Exception ex)
                {
                    // Any exception becomes an Error result with the plan marked Failed, so the
                    // loop still unsubscribes and records time.
                    res = ExceptionResult(ex, unit.ExecutionPlan);
                }
                // Time is summed per unit, so idle time between units is excluded. With units of
                // 2s and 3s the total is 5s.
                totalTime = totalTime.Add(unit.ExecutionTime);
                // failed execution
                m_CurrentUnitOfExecution.StatusChangedEvent -= m_delCancellableStatusChanged;
                m_CurrentUnitOfExecution.TaskUpdateEvent -= m_delTaskUpdate;
                // The first non-success result stops the run. Later units never start and their
                // plans keep the status they had.
                if (res.Type != RunResultType.Success)
                {
                    lock (m_lockObject)
                    {
                        m_LastExecution = res;
                        break;
                    }
                }
                // canceled execution (of completed)
                if (IsCancelRequested)
                {
                    lock (m_lockObject)
                    {
                        m_LastExecution = new RunResult();
                        m_LastExecution.Type = RunResultType.Canceled;
                        m_LastExecution.ErrorList.Add("Cancelled");
                        break;
                    }
                }
                // if execution is not complete, we let cancel jobs in the meantime
                IsCancellable = true;
            }
            lock (m_lockObject)
            {
                // A result recorded by a failure or a cancel wins. Otherwise the last unit's
                // Success result is used. m_LastExecution is reset at the start of each run.
                if (m_LastExecution == null) m_LastExecution = res;
                m_LastExecution.ExecutionTime = totalTime;
                m_Executing = false;
                // AfterExecutionFinish and the completion event run under the lock, so handlers
                // can read ExecutionResult re-entrantly on the same thread.
                AfterExecutionFinish();
                if (ExecutionCompleteEvent != null)
                    ExecutionCompleteEvent();
            }
        }
        private void ExecutionImplAsync()
        {
            try
            {
                ExecutionImpl();
            }
            catch (Exception ex)
            {
                lock (m_lockObject)
                {
                    // A run that already finished keeps its result; one that broke off is
                    // reported as an Error and completed, so a waiting caller is released.
                    if (!m_Executing) return;
                    m_LastExecution = new RunResult();
                    m_LastExecution.Type = RunResultType.Error;
                    m_LastExecution.ErrorList.Add(ex.Message);
                    m_Executing = false;
                    AfterExecutionFinish();
                    if (ExecutionCompleteEvent != null)
                        ExecutionCompleteEvent();
                }
            }
        }
        Controllable m_CurrentUnitOfExecution;

        public override void Cancel()
        {
            base.Cancel();
            // Forwards the cancel to the running unit so it can stop between its own checks.
            // Between units the field may point to the previous one.
            if (m_CurrentUnitOfExecution != null)
                m_CurrentUnitOfExecution.Cancel();
        }

        private void process_TaskUpdateEvent(TaskUpdateArgs args)
        {
            if (TaskUpdateEvent != null)
                TaskUpdateEvent(args);
        }
        private void process_CancellableStatusChanged()
        {
            if (m_CurrentUnitOfExecution != null)
                this.IsCancellable = m_CurrentUnitOfExecution.IsCancellable;
        }

        public void Dispose()
        {
            if (m_Units != null)
            {
                foreach (ControllableUnit unit in m_Units)
                {
                    if (unit.Options.TakeOwnership)
                    {
                        // Only owned units are disposed. The params are disposed only when they
                        // implement IDisposable, and only for owned units.
                        unit.UnitOfExecution.Dispose();
                        if (unit.Params != null)
                        {
                            IDisposable disp = unit.Params as IDisposable;
                            if (disp != null)
                                disp.Dispose();
                        }

                    }
                }
                m_Units.Clear();
                // Nulling the list makes a second Dispose do nothing, so the subsystem usage count
                // is released only once.
                m_Units = null;
                Singleton<ThreadInstrumentation>.RemoveSubsystemUsage();
            }

        }

        /// <summary>
        /// Fills run result structure on exception. Guaranties no task is lost in executing status
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="task"></param>
        public static RunResult ExceptionResult(Exception ex, ExecutionTask task, LoggingChannel channel = null)
        {
            TaskError err = new TaskError();
            err.Message = ex.Message;
            err.Description = ex.ToString();
            err.Exception = ex;
            // The failure is recorded on the task first, so it never stays in an executing state
            // even if logging throws.
            task.SetError(err);
            if (channel != null)
                ExceptionInstrumentation.Trace(channel, ex, ExceptionInstrumentation.TraceDetails.Full);
            RunResult res = new RunResult();
            res.Type = RunResultType.Error;
            res.FailedTask = task;
            return res;
        }

    }
}
