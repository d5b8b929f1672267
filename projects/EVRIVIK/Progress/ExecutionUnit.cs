/*
 * ExecutionUnit groups child tasks and builds its progress from them. Its percentage is a weighted
 * average of the children's percentages, while its units and elapsed time are plain sums. Its
 * status comes from the children's statuses unless the base class has marked a status as assigned.
 * _ApplyStatus sends a status down to every child, or sets the unit's own status when it has no
 * children. _ResetStatus clears the assigned flag and then applies the status.
 */
using System;
using System.Collections.Generic;

namespace EVRIVIK.Progress
{
    public class ExecutionUnit: ExecutionTask
    {
        private bool m_CanBePartial = true;
        private List<ExecutionTask> m_Subtasks = new List<ExecutionTask>();
        #region Constructors
        public ExecutionUnit() 
        {
        }
        public ExecutionUnit(string id): base(id)
        {
        }
        #endregion Constructors

        #region Methods

        public void AddSubtask(ExecutionTask task)
        {
            m_Subtasks.Add(task);
            // Nothing checks for duplicates, so a task added twice is counted twice in every sum.
            task.m_Parent = this;
        }
        #endregion Methods

        public override List<ExecutionTask> Subtasks
        {
            get { return m_Subtasks; }
        }
        /// <summary>
        /// Searches in order, returns the first task whose ID matches, and returns null when none
        /// does.
        /// </summary>
        public ExecutionTask GetSubtask(string id)
        {
            foreach (ExecutionTask t in Subtasks)
            {
                if (t.ID == id)
                    return t;
            }
            return null;
        }
        /// <summary>
        /// If set to true, Partial Successfull or Partial failure set to satatus of exexcution unit
        /// If False, if partial success or failure occurs status is set to executing 
        /// </summary>
        public bool CanBePartial
        {
            get { return m_CanBePartial; }
            set { m_CanBePartial = value; }
        }

        #region Progress Bar
        private int TotalWeight()
        {
            int totalWeight = 0;
            foreach (ExecutionTask task in m_Subtasks)
            {
                totalWeight += task.Weight;
            }
            return totalWeight;
        }
        public override int PercentageOfCompletion
        {
            get
            {
                int totalWeight = TotalWeight();
                // Example: weights 1 and 3 with percentages 100 and 20 give 0.25×100 + 0.75×20 =
                // 40. With no subtasks the result is 0.
                double total = 0;
                foreach (ExecutionTask task in m_Subtasks)
                {
                    double weight = (double)task.Weight / (double)totalWeight;
                    total += (weight * (double)task.PercentageOfCompletion);
                }
                return Convert.ToInt32(total);
            }
        }

        public override int UnitsComplete
        {
            get
            {
                int totalUnits = 0;
                foreach(ExecutionTask task in m_Subtasks )
                {
                    // Adds up the children's counts, and a child unit supplies its own sum, so
                    // nested units roll up recursively.
                    totalUnits += task.UnitsComplete;
                }
                return totalUnits;
            }
        }

        public override int TotalUnits
        {
            get
            {
                int totalUnits = 0;
                foreach (ExecutionTask task in m_Subtasks)
                {
                    totalUnits += task.TotalUnits;
                }
                return totalUnits;
            }
        }
        #endregion Progress Bar

        #region Status
        public override ProgressStatus Status
        {
            get 
            {
                // A directly assigned status takes priority, and a unit with no children uses its
                // own stored status.
                if (m_IsStatusAssigned)
                    return base.Status;
                if (m_Subtasks.Count == 0)
                    return base.Status;

                bool isScheduled = false;
                bool isExecuting = false;
                bool isCompleted = false;
                bool isFailed = false;
                bool isCanceled = false;

                // Each child sets flags: PartiallyComplete counts as executing and completed, and
                // PartiallyFailed as completed and failed. NotScheduled, NotStarted, Incomplete,
                // Skipped and Aborted set no flag.
                foreach (ExecutionTask subtask in m_Subtasks)
                {
                    switch (subtask.Status)
                    {
                        case ProgressStatus.Scheduled:
                            isScheduled = true;
                            break;
                        case ProgressStatus.Executing:
                        case ProgressStatus.PreparingExecution:
                        case ProgressStatus.WrapUp:
                        case ProgressStatus.Canceling:
                            isExecuting = true;
                            break;
                        case ProgressStatus.Complete:
                            isCompleted = true;
                            break;
                        case ProgressStatus.Canceled:
                            isCanceled = true;
                            break;
                        case ProgressStatus.Failed:
                            isFailed = true;
                            break;
                        case ProgressStatus.PartiallyComplete:
                            isExecuting = true;
                            isCompleted = true;
                            break;
                        case ProgressStatus.PartiallyFailed:
                            isCompleted = true;
                            isFailed = true;
                            break;

                    }
                }

                // Priority runs canceled, then failed, then idle, then executing, then scheduled,
                // then complete. Example: one Complete child and one Failed child give
                // PartiallyFailed when CanBePartial is true, and Failed when it is false.
                if (isCanceled)
                    return ProgressStatus.Canceled;
                if (isFailed)
                {
                    if (isCompleted && m_CanBePartial)
                        return ProgressStatus.PartiallyFailed;

                    return ProgressStatus.Failed;
                }
                // Example: if every child is NotStarted, no flag is set, so the unit reports
                // NotStarted.
                if (!isExecuting && !isCompleted)
                {
                    if (isScheduled)
                        return ProgressStatus.Scheduled;

                    return ProgressStatus.NotStarted;
                }
                if (isExecuting)
                {
                    if (isCompleted && m_CanBePartial)
                        return ProgressStatus.PartiallyComplete;
                    return ProgressStatus.Executing;
                }
                // Example: one Complete child and one Scheduled child give PartiallyComplete when
                // CanBePartial is true.
                if (isScheduled)
                {
                    if (isCompleted && m_CanBePartial)
                        return ProgressStatus.PartiallyComplete;
                    return ProgressStatus.Scheduled;
                }
                return ProgressStatus.Complete;
            }
            set 
            {
                base.Status = value;
            }
        }

        #region Internals
        protected override void _ApplyStatus(ProgressStatus status, Dictionary<string, ExecutionTask> tasks)
        {
            //if it is an execution unit, all the tasks are set to the speicfied status
            if (m_Subtasks.Count > 0)
            {
                //this is an Execution Unit
                foreach(ExecutionTask task in m_Subtasks)
                {
                    // Uses the base overload that takes the child task, so the status reaches
                    // every level below.
                    _ApplyStatus(task, status, tasks);
                }
            }
            else
            {
                Status = status;//applies to Execution Steps
            }
            // Adds this unit to the dictionary after its children have been handled.
            CollectTaskForStatusUpdate(tasks);
        }
        protected override void _ResetStatus(ProgressStatus status, Dictionary<string, ExecutionTask> tasks)
        {
            // Cleared before the status is applied again, so that the getter can derive the status
            // from the children.
            m_IsStatusAssigned = false;
            _ApplyStatus (status, tasks);
        }
        #endregion Internals
        #endregion Status

        #region ElapsedTime
        public override TimeSpan ElapsedExecutionTime
        {
            get 
            {
                // Adds up the children's times rather than measuring wall-clock time, so children
                // that run at the same time are each counted in full.
                long elapsed = 0;
                foreach (ExecutionTask task in m_Subtasks)
                {
                    TimeSpan taskSpan = task.ElapsedExecutionTime;
                    elapsed += taskSpan.Ticks;
                }
                return new TimeSpan(elapsed);
            }
        }
        #endregion ElapsedTime
    }
}
