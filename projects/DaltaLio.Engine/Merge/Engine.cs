/*
 * Provides the abstract base for merge engines, built on Controllable. FillExecutionPlan stores
 * the run's MergeContext and root ExecutionUnit, marks the root cancellable, then lets the
 * subclass add its steps through FillExecutionPlanImpl. Run executes the subclass's RunImpl and
 * turns any exception into the shared m_RunResult. A lock-guarded flag tells a user cancel from a
 * failure. Subclasses call CheckCancelStatus between steps; it throws, so a cancel travels the
 * same exception path back to Run.
 */
namespace DaltaLio.Engine.Merge
{
    using System;
    using System.Threading;
    using System.Windows.Forms;

    using EVRIVIK.Progress;
    using EVRIVIK.Logging;

    public abstract class Engine : Controllable
    {
        protected ExecutionUnit m_UnitRoot = null;
        private bool bOperationHasBeenCanceled = false;

        /// <summary>
        /// Assigned by FillExecutionPlan with an 'as' cast, so it is null when the run
        /// configuration is not a MergeContext.
        /// </summary>
        protected MergeContext m_Context;

        /// <summary>
        /// Step in progress. Run's exception handler marks this step and, on cancel, its Parent, so
        /// subclasses set it before any work that can throw.
        /// </summary>
        protected ExecutionStep m_CurrentStep;

        protected LoggingChannel m_LogChannel = null;

        /// <summary>
        /// One result object per engine. Run returns it and CheckCancelStatus also writes to it.
        /// </summary>
        protected RunResult m_RunResult = new RunResult();


        private object lockObject = new object();

        public Engine()
        {
            OperationHasBeenCanceled = false;
        }

        protected abstract void RunImpl();
        protected abstract void FillExecutionPlanImpl();

        public void SetLogChannel(LoggingChannel logChannel)
        {
            this.m_LogChannel = logChannel;
        }

        public override void FillExecutionPlan(ExecutionUnit unitRoot, object runConfiguration)
        {
            this.m_Context = runConfiguration as MergeContext;

            this.m_UnitRoot = unitRoot;
            this.m_UnitRoot.Cancellable = true;

            this.FillExecutionPlanImpl();
        }

        public override RunResult Run(ExecutionUnit tskExecutionPlan,
            object runConfiguration)
        {
            // Lowers the priority of whichever thread calls Run, so the merge gives way to other
            // work on that thread's process.
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;
            try
            {
                this.RunImpl();
            }
            catch (Exception x)
            {
                DaltaLio.Support.Instrumentation.Exception(x, "");              

                // Only CheckCancelStatus sets the flag, and it does so just before throwing. A
                // true value therefore means this exception is the cancel signal and not a
                // failure.
                if (this.OperationHasBeenCanceled)
                {
                    this.m_CurrentStep.Status = ProgressStatus.Canceled;
                    this.m_CurrentStep.Parent.Status = ProgressStatus.Canceled;
                    this.m_RunResult.Type = RunResultType.Canceled;
                    this.m_RunResult.FailedTask = this.m_CurrentStep;
                }
                else
                {
                    this.m_CurrentStep.Status = ProgressStatus.Failed;
                    this.m_RunResult.Type = RunResultType.Error;
                    this.m_RunResult.FailedTask = this.m_CurrentStep;
                    // Walks the InnerException chain from the outermost exception inward. An
                    // exception wrapping one inner exception adds two messages, outer first.
                    for (Exception e = x; e != null; e = e.InnerException)
                    {
                        this.m_RunResult.ErrorList.Add(e.Message);
                    }
                }
            }
            return this.m_RunResult;
        }

        /// <summary>
        /// Read and written under lockObject, so the value is seen consistently across threads.
        /// </summary>
        protected bool OperationHasBeenCanceled
        {
            get
            {
                lock (lockObject)
                {
                    return bOperationHasBeenCanceled;
                }
            }
            set
            {
                lock (lockObject)
                {
                    this.bOperationHasBeenCanceled = value;
                }
            }
        }

        /// <summary>
        /// Turns a pending cancel request from the base class into an EngineException. Run's cancel
        /// branch then sets the same result type and parent status again.
        /// </summary>
        public void CheckCancelStatus(ExecutionStep currentStep)
        {
            if (this.IsCancelRequested)
            {
                OperationHasBeenCanceled = true;
                m_RunResult.Type = RunResultType.Canceled;
                currentStep.Parent.Status = ProgressStatus.Canceled;
                throw new EngineException("Operation has been canceled by user request.", null);
            }
        }



    }
}
