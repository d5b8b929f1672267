namespace EVRIVIK.Instrumentation
{
    using System;
    using System.Collections.Generic;
    
    /// <summary>
    /// A simple class for measuring timing of a section of code and quick debugging purposes
    /// </summary>
    public class ElapsedTime
    {
        private DateTime m_Start;
        private DateTime m_Stop;
        private List<long> m_Periods = new List<long>();

        public ElapsedTime() : this(true)
        { }

        /// <param name="bStarted">if the flag is set, the timer will be started as soon as the class
        /// instance is constructed</param>
        public ElapsedTime(bool bStarted)
        {
            if (bStarted)
                Start();
        }

        public void Start()
        {
            m_Start = DateTime.Now;
            m_Stop = DateTime.MinValue;
        }

        public void Stop()
        {
            m_Stop = DateTime.Now;

            // Without a prior Start, a Stop adds no period. Stop also ends the running period,
            // which is why Pause is the same as Stop.
            if (m_Start != DateTime.MinValue)
            {
                // Periods are stored in ticks of 100 ns. For example, 1.5 s gives 15,000,000.
                long lTime = m_Stop.Ticks - m_Start.Ticks;
                m_Periods.Add(lTime);
            }

            Reset();
        }

        public void Pause()
        {
            Stop();
        }

        public void Reset()
        {
            m_Start = DateTime.MinValue;
            m_Stop = DateTime.MinValue;
        }

        public void Clear()
        {
            Reset();
            m_Periods.Clear() ;
        }

        public TimeSpan Time
        {
            get
            {
                long lTimeToDate = 0 ;

                foreach (long lItem in m_Periods)
                    lTimeToDate += lItem;

                if (m_Start != DateTime.MinValue)
                {
                    // A running period is included up to now without being stored.
                    lTimeToDate += DateTime.Now.Ticks - m_Start.Ticks;
                }

                return new TimeSpan(lTimeToDate);
            }
        }
    }

    /// <summary>
    /// The class can be used with <see cref="EVRIVIK.Common.UsingBlock.Execute"/> to start
    /// and stop the elapsed time measurements
    /// </summary>
    public class ElapsedTimeScope : IDisposable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="timer">The timer to be started/stopped</param>
        public ElapsedTimeScope(ElapsedTime timer)
        {
            m_Timer = timer;
            // Start discards any period that is running but not stored. Periods already stored are
            // kept.
            m_Timer.Start();
        }

        /// <summary>
        /// <see cref="IDisposable.Dispose"/>
        /// </summary>
        public void Dispose()
        {
            if (m_Timer != null)
            {
                m_Timer.Stop();
                m_Timer = null;
            }
        }

        private ElapsedTime m_Timer;
    }
}
