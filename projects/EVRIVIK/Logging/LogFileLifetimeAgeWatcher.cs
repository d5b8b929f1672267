namespace EVRIVIK.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.IO;
    
    /// <summary>
    /// Type defining watching on log files lifetime by time
    /// </summary>
    public class LogFileLifetimeAgeWatcher : LogFileLifetimeWatcher
    {
        /// <summary>
        /// Watching age through the timer
        /// </summary>
        Timer m_WatchTimer;

        /// <summary>
        /// File's maximum age we deleting files after
        /// </summary>
        TimeSpan m_tsAge;
        
        /// <summary>
        /// How often monitoring files age
        /// </summary>
        TimeSpan m_tsFrequency;

        /// <summary>
        /// Do start watching
        /// </summary>
        protected override void _Start()
        {
            // Both the due time and the period are one day, so the first timer pass comes a day
            // after Start. The immediate pass comes from Start itself.
            m_WatchTimer = new Timer(MonitoringFunction, null, m_tsFrequency, m_tsFrequency);
        }
        
        /// <summary>
        /// Do stop watching
        /// </summary>
        protected override void _Stop()
        {
            if (m_WatchTimer == null)
                return;
            
            // Disposing the timer stops further callbacks. A callback already running may still
            // finish.
            m_WatchTimer.Dispose();
            m_WatchTimer = null;
        }
        
        /// <summary>
        /// Do execute watcher
        /// </summary>
        /// <param name="state">Provided state value. May be null</param>
        protected override void _Execute(object state)
        {
            FileInfo[] files = Files;
            
            List<FileInfo> deleteThem = new List<FileInfo>();
            
            foreach (FileInfo file in files)
            {
                // Age is measured against local time from LastWriteTime. The comparison is strict,
                // so with nMaxAge 7 a file written 7 days 1 minute ago is deleted and one written
                // exactly 7 days ago is kept.
                TimeSpan fileAge = new TimeSpan(DateTime.Now.Ticks - file.LastWriteTime.Ticks);
                if (fileAge.Ticks > m_tsAge.Ticks)
                    deleteThem.Add(file);
            }
            
            DeleteFiles(deleteThem);
        }
        
        /// <summary>
        /// There are no additional resources to refresh
        /// </summary>
        protected override void _Refresh()
        {}
        
        /// <summary>
        /// Hook from timer
        /// </summary>
        /// <param name="state">Provided state value. May be null</param>
        void MonitoringFunction(object state)
        {
            Execute(state);
        }
        
        
        /// <summary>
        /// Constructor with monitoring periodic and maxage specified
        /// </summary>
        /// <param name="nMaxAge">How much <u>days</u> are keeping files</param>
        /// <param name="strFolder">Monitoring folder</param>
        /// <param name="strFiles">Monitoring Files</param>
        internal LogFileLifetimeAgeWatcher(string strFolder, string strFiles, int nMaxAge) : base(strFolder, strFiles)
        {
            m_tsAge = new TimeSpan(nMaxAge,0,0,0);
            // The check frequency is fixed at one day, whatever the maximum age is.
            m_tsFrequency = new TimeSpan(1,0,0,0);
        }
    }
}
