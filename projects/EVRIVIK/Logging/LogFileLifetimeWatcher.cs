namespace EVRIVIK.Logging
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    
    using EVRIVIK.Common;
    using EVRIVIK.Logging.Output;
    using EVRIVIK.Reflection;
    
    /// <summary>
    /// Type defining monitoring on log files lifetime
    /// </summary>
    public abstract class LogFileLifetimeWatcher : IDisposable
    {
        /// <summary>
        /// Returns watcher's holder
        /// </summary>
        internal LogFileLifetimeController.MonitoringUnit Holder;

        /// <summary>
        /// Do start watching
        /// </summary>
        protected abstract void _Start();

        /// <summary>
        /// Do stop watching
        /// </summary>
        protected abstract void _Stop();

        /// <summary>
        /// Do execute watcher
        /// </summary>
        /// <param name="state">Provided state value. May be null</param>
        protected abstract void _Execute(object state);

        /// <summary>
        /// Do refresh watcher
        /// </summary>
        protected abstract void _Refresh();

        /// <summary>
        /// Holding winatcher's monitoring folder
        /// </summary>
        private string m_MonitoringPath = "";
        
        /// <summary>
        /// Holding watcher's monitoring files mask
        /// </summary>
        private string m_FileMask = "";
        
        /// <summary>
        /// Holding watcher running status
        /// </summary>
        private bool m_bRunning = false;
        
        /// <summary>
        /// Holding object for start/stop synchronization
        /// </summary>
        private object m_StartStopLock = new object();

        /// <summary>
        /// Creating lifetime wathcher
        /// </summary>
        /// <param name="strMonitoringPath">Watching folder. May not exist</param>
        /// <param name="strFiles">Watching files</param>
        protected LogFileLifetimeWatcher(string strMonitoringPath, string strFiles)
        {
            // An empty or null folder falls back to the current directory ".", so a watcher is
            // always bound to some folder.
            m_MonitoringPath = strMonitoringPath;
            if (m_MonitoringPath.IsNullOrEmpty())
                m_MonitoringPath = ".";

            // we need correct middle-slashes for comparing
            m_MonitoringPath = FileWriter.NormalizeFileName(m_MonitoringPath);
            
            // The mask is required. There is no default pattern, and construction fails with
            // LoggingException rather than watching every file.
            m_FileMask = strFiles;
            if (m_FileMask.IsNullOrEmpty())
                throw new LoggingException("Missing files mask for lifetime watching");                
        }

        /// <summary>
        /// Start watching
        /// </summary>
        public void Start()
        {
            // _Start runs before the flag is set, so a failure inside _Start leaves the watcher
            // marked as not running and Start can be retried.
            lock (m_StartStopLock)
            {
                if (IsRunning)
                    return;

                // starting watching            
                _Start();
                m_bRunning = true;
            }
            
            // execute once after start
            Execute();            
        }

        /// <summary>
        /// Stop watching
        /// </summary>
        public void Stop()
        {
            // Stopping an idle watcher is a no-op and skips the final pass.
            if (!IsRunning)
                return;
            
            // execute once before stop
            Execute();
            
            lock (m_StartStopLock)
            {
                _Stop();
                m_bRunning = false;
            }
        }
        
        /// <summary>
        /// Execute monitoring logic
        /// </summary>
        protected void Execute()
        {
            Execute(null);
        }

        /// <summary>
        /// Execute monitoring logic
        /// </summary>
        /// <param name="state">Provided state value. May be null</param>
        protected void Execute(object state)
        {
            // Every pass, whether from the timer, the file watcher or Start/Stop, runs inside the
            // holder's execution scope.
            using (Holder.EnterExecution())
            {
                try
                {
                    // Exceptions never escape, because this runs on timer and file-watcher
                    // threads. A failed pass drops cached state through _Refresh so the next pass
                    // starts from a fresh scan.
                    _Execute(state);
                }
                catch
                {
                    try
                    {
                        _Refresh();
                    }
                    catch
                    {}
                }
            }
        }
        
        /// <summary>
        /// Refresh watcher
        /// </summary>
        public void Refresh()
        {
            // Refresh failures are swallowed the same way, so a holder-driven refresh cannot throw
            // into its caller.
            using (Holder.EnterExecution())
            {
                try
                {
                    _Refresh();
                }
                catch
                {}
            }
        }
        
        /// <summary>
        /// Check Watcher running state
        /// </summary>
        public bool IsRunning
        {
            get
            {
                lock (m_StartStopLock)
                {
                    return m_bRunning;                
                }
            }
        }
        
        /// <summary>
        /// Stops watcher 
        /// </summary>
        public void Dispose()
        {
            Stop();
            // The holder is cleared only after Stop's final pass, which still needs it.
            Holder = null;
        }

        #region Some properties
        /// <summary>
        /// Gets watching folder
        /// </summary>
        public string Folder
        {
            get { return m_MonitoringPath; }
        }
        
        /// <summary>
        /// Gets watching file masks
        /// </summary>
        public string FileMask
        {
            get { return m_FileMask; }
        }
        
        /// <summary>
        /// Gets monitoring path, where files can be found
        /// </summary>
        public string MonitoringPath
        {
            // Folder and mask are combined, e.g. "logs" + "*.log" gives "logs\*.log".
            get {return Path.Combine(m_MonitoringPath, m_FileMask);}
        }
        
        /// <summary>
        /// Enumerate watching files
        /// </summary>
        protected FileInfo[] Files
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(Folder);
                // A missing folder is created, so GetFiles returns an empty array instead of
                // throwing DirectoryNotFoundException.
                if (!dir.Exists)
                    dir.Create();
                
                return dir.GetFiles(FileMask);
            }
        }
        #endregion
        
        /// <summary>
        /// Delete Files
        /// </summary>
        /// <param name="lstToDelete">List of files to delete</param>
        protected void DeleteFiles(List<FileInfo> lstToDelete)
        {
            foreach (FileInfo fi in lstToDelete)
            {
                try
                {
                    // A file that is locked or already gone is skipped. The remaining files are
                    // still attempted.
                    fi.Delete();
                }
                catch
                {}
            }
            
            // The holder is notified whenever anything was attempted, even if every delete failed.
            if (lstToDelete.Count > 0)
                Holder.Refresh();
        }
    }
}
