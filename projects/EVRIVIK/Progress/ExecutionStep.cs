/*
 * ExecutionStep tracks progress for a task with no subtasks by keeping a thread-safe counter of
 * completed units against a total, and it fires the base class's update events. Forced updates
 * always fire the events; ordinary increments fire them only when the count reaches a multiple of
 * the tracking precision or reaches the total. SetExecution and SetTrackingPrecisionPercentage
 * each recompute the precision, so a percentage becomes a unit count once both values are known.
 * Setting Status also starts and stops the execution timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace EVRIVIK.Progress
{
    public class ExecutionStep : ExecutionTask
    {
        #region Members
        /// <summary>
        /// Kept as a long so that Interlocked can update it from several threads; UnitsComplete
        /// casts it down to int when it is read.
        /// </summary>
        long m_CurrentProgress = 0;
        double m_TrackingPrecisionSetting = 0; //percentage
        int m_TrackingPrecision = 0; //units
        /// <summary>
        /// Starts at 1 so the percentage calculation never divides by zero before SetExecution is
        /// called, and a total of 1 or less lets every increment fire an event.
        /// </summary>
        int m_TotalUnits = 1;
        string m_Message = "";

        //for performance measurment
        ElapsedTime m_ExecutionElapsedTime = new ElapsedTime();
        #endregion Members

        #region Constructors
        public ExecutionStep() 
        {
        }
        public ExecutionStep(string id): base(id)
        {
        }

        #endregion Constructors

        #region ExecutionProgress
        /// <summary>
        /// If the totaUnits is set the percentage of completion is calculated 
        /// if total units is set to 0 no pecentage can be calcualted
        /// </summary>
        public void SetExecution(int totalUnits)
        {
            // A total of 0 makes PercentageOfCompletion report 0 for as long as the step is
            // executing.
            m_TotalUnits = totalUnits;
            UpdateTrackingPrecision();
        }
        /// <returns>
        /// The any error 0 is returned
        /// </returns>
        public override int PercentageOfCompletion
        {
            get
            {
                if (IsComplete)
                    return 100;
                if (!IsExecuting)
                    return 0;
                if (m_TotalUnits == 0)
                    return 0;
                // Example: 37 of 200 units gives 18.5, and Convert.ToInt32 rounds half to even, so
                // it returns 18.
                return (Convert.ToInt32(((double)UnitsComplete / m_TotalUnits)*100.0));
            }
        }
        /// <summary>
        /// This method is used to udpate tracking the last current progress (units complete)
        /// if the step is >= TrackingPrecision the event is initiated
        /// </summary>
        public void UpdateProgressTracking(int currentProgress)
        {
            Interlocked.Exchange(ref m_CurrentProgress, currentProgress);
            // Forced, so the event fires whatever the tracking precision is.
            ExecuteProgressTrackingEvent(true);
        }
        public void IncrementCurrentProgress()
        {
            Interlocked.Increment(ref m_CurrentProgress);
            // Not forced, so the precision filter in ExecuteProgressTrackingEvent can suppress
            // this event.
            ExecuteProgressTrackingEvent();
        }
        public void AddProgressUnits(int units)
        {
            Interlocked.Add(ref m_CurrentProgress, units);
            ExecuteProgressTrackingEvent(true);
        }
        public override int UnitsComplete
        {
            get { return (int)Interlocked.Read(ref m_CurrentProgress); }
        }
        public override int TotalUnits
        {
            get { return m_TotalUnits; }
        }
        /// <summary>
        /// specifies the number of units that our program reports the change of status every N units complete 
        /// </summary>
        public void SetTrackingPrecisionUnits(int units)
        {
            m_TrackingPrecision = units;
        }
        /// <summary>
        /// specifies the percentage of change that our program reports the change of status every N percentage of complete 
        /// </summary>
        public void SetTrackingPrecisionPercentage(double percentage)
        {
            m_TrackingPrecisionSetting = percentage;
            UpdateTrackingPrecision();
        }
        void UpdateTrackingPrecision()
        {
            // Runs only while no unit precision is set, so the first precision computed, or one
            // set through SetTrackingPrecisionUnits, is kept. Example: 5% of 200 gives 10 units.
            // 5% of 10 gives 0.5, which truncates to 0, so every increment then fires.
            if (m_TrackingPrecision == 0 && m_TrackingPrecisionSetting > 0 && m_TotalUnits > 0)
                m_TrackingPrecision = (int)((m_TrackingPrecisionSetting / 100.0) * m_TotalUnits);
        }
        void ExecuteProgressTrackingEvent(bool force = false)
        {
            // Returns early only on an unforced update with more than one total unit, a positive
            // precision, the total not yet reached and a count that is not a multiple of the
            // precision. Example: with a precision of 10 and a total of 200, the counts 10, 20 and
            // so on up to 200 fire.
            if (!force && m_TotalUnits > 1 && m_TrackingPrecision > 0 &&  UnitsComplete < m_TotalUnits && UnitsComplete % m_TrackingPrecision > 0)
                return;
            BeginUpdateEvents();
            ProgressTrackingEvent();
            EndUpdateEvents();
        }
        public int TrackingPrecision
        {
            get { return m_TrackingPrecision; }
        }

        public string Message
        {
            get { return m_Message; }
        }
        #endregion ExecutionProgress

        #region Status
        public override ProgressStatus Status
        {
            get
            {
                return base.Status;
            }
            set
            {
                //the Status property can never be assigned ProgressStatus.PartiallyComplete value
                //this kind of status is calculated automatically over the entire hierachy
                m_Message = "";
                // m_Message is cleared above this check, so it is emptied even when the assignment
                // is rejected.
                if (value == ProgressStatus.PartiallyComplete 
                    || value == ProgressStatus.PartiallyFailed )
                    throw (new ArgumentException("These statuses cannot be assigneed"));
                base.Status = value;
                // Start records a time only once and End only once after a start, so the elapsed
                // time runs from the first executing status to the first non-executing status.
                if (IsExecuting)
                    m_ExecutionElapsedTime.Start();
                if (!IsExecuting)
                    m_ExecutionElapsedTime.End();
                // A completed step with more than one unit reports a full count; because the count
                // equals the total, the unforced event passes the filter.
                if (value == ProgressStatus.Complete && m_TotalUnits > 1)
                {
                    m_CurrentProgress = m_TotalUnits;
                    ExecuteProgressTrackingEvent();
                }
            }
        }

        #region Internals
        protected override void _ApplyStatus(ProgressStatus status, Dictionary<string, ExecutionTask> tasks)
        {
            // The dictionary goes to CollectTaskForStatusUpdate before the status is assigned.
            CollectTaskForStatusUpdate(tasks);
            Status = status;
        }
        protected override void _ResetStatus(ProgressStatus status, Dictionary<string, ExecutionTask> tasks)
        {
            CollectTaskForStatusUpdate(tasks);
            Status = status;
        }
        #endregion Internals
        #endregion Status

        #region ElapsedTimme
        /// <summary>
        /// Stores times as DateTime ticks, where 0 means not yet recorded.
        /// </summary>
        internal class ElapsedTime
        {
            public long m_ExecutionStartTime = 0; //DateTime.Ticks
            public long m_ExecutionEndTime = 0; //DateTime.Ticks
            public void Start()
            {
                if (m_ExecutionStartTime == 0)
                    m_ExecutionStartTime = DateTime.Now.Ticks;
            }
            public void End()
            {
                if (m_ExecutionStartTime != 0 && m_ExecutionEndTime == 0)
                    m_ExecutionEndTime = DateTime.Now.Ticks;
            }
            public TimeSpan Elapsed
            {
                get
                {
                    // Returns zero if the step never started, the time up to now while it is still
                    // running, and the fixed span once it has ended.
                    if (m_ExecutionStartTime == 0)
                        return new TimeSpan(0);
                    if (m_ExecutionEndTime == 0)
                        return new TimeSpan(DateTime.Now.Ticks - m_ExecutionStartTime);
                    else
                        return new TimeSpan(m_ExecutionEndTime - m_ExecutionStartTime);
                }
            }
        }
        public override TimeSpan ElapsedExecutionTime
        {
            get { return m_ExecutionElapsedTime.Elapsed; }
        }
        #endregion ElapsedTimme
    }
}
