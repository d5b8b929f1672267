namespace EVRIVIK.Logging
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    
    using EVRIVIK.Reflection;
    
    /// <summary>
    /// Type defining watching on log files lifetime by files&folder size
    /// </summary>
    public class LogFileLifetimeSizeWatcher : LogFileLifetimeWatcher
    {
        /// <summary>
        /// Holding files watcher system object.
        /// </summary>
        FileSystemWatcher m_WatchFiles;
        
        /// <summary>
        /// Maximum size monitoring folder can reach
        /// </summary>
        long m_MaxSize = -1;
        
        /// <summary>
        /// Holding object for synchronizing files watching operations
        /// </summary>
        object m_FilesLock = new object();
        
        /// <summary>
        /// Holding current actual monitoring files
        /// </summary>
        Dictionary<string,FileInfo> m_Files = null;
        
        /// <summary>
        /// Do start watching
        /// </summary>
        protected override void _Start()
        {
            Directory.CreateDirectory(Folder);
            m_WatchFiles = new FileSystemWatcher(Folder, FileMask);
            // Only size changes and creations trigger a pass. Renames and deletions made elsewhere
            // are picked up only after the cache is dropped.
            m_WatchFiles.NotifyFilter = NotifyFilters.Size;
            m_WatchFiles.Changed += new FileSystemEventHandler(m_WatchFiles_Changed);
            m_WatchFiles.Created += new FileSystemEventHandler(m_WatchFiles_Created);
            m_WatchFiles.EnableRaisingEvents = true;
        }
        
        /// <summary>
        /// Do stop watching
        /// </summary>
        protected override void _Stop()
        {
            if (m_WatchFiles == null)
                return;
            
            // Events are disabled before the handlers are removed, so no pass starts while the
            // watcher is being torn down.
            m_WatchFiles.EnableRaisingEvents = false;
            
            // deregister events
            m_WatchFiles.Unbind("Changed");
            m_WatchFiles.Unbind("Created");            
            
            m_WatchFiles.Dispose();
            m_WatchFiles = null;
        }
        
        /// <summary>
        /// Do execute watcher
        /// </summary>
        /// <param name="state">Provided state value. May be null</param>
        protected override void _Execute(object state)
        {
            // State is the full path of the changed file. A null state, as passed from Start and
            // Stop, forces a full rescan.
            HandleExecutionLogic((string)state);
        }
        
        /// <summary>
        /// Reset files collection, so it will be get the next time
        /// </summary>
        protected override void _Refresh()
        {
            lock (m_FilesLock)
            {                
                // A null cache makes the next pass rebuild the whole file list from disk.
                m_Files = null;
            }
        }
        
        /// <summary>
        /// Even hook from files watcher
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Arguments coming with event</param>
        void m_WatchFiles_Created(object sender, FileSystemEventArgs e)
        {
            Execute(e.FullPath);
        }
        
        /// <summary>
        /// Even hook from files watcher
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Arguments coming with event</param>
        void m_WatchFiles_Changed(object sender, FileSystemEventArgs e)
        {
            Execute(e.FullPath);
        }
        
        /// <summary>
        /// Handle folder size with regard of files changed
        /// </summary>
        /// <param name="strChangedFile">Name of file being changed - affection on folder size</param>
        void HandleExecutionLogic(string strChangedFile)
        {
            // utilize files structures
            ICollection<FileInfo> files = null;
            lock (m_FilesLock)
            {
                // A full rescan happens on a null path or an empty cache. Otherwise only the
                // changed file's entry is refreshed, which keeps event-driven passes cheap.
                if (strChangedFile == null || m_Files == null)
                {
                    m_Files = new Dictionary<string, FileInfo>();
                    
                    FileInfo[] files_cache = Files;

                    foreach (FileInfo fi in files_cache)
                        m_Files.Add(fi.FullName, fi);
                }
                else
                {
                    FileInfo fi = new FileInfo(strChangedFile);
                    // The indexer replaces an existing entry or adds a new one, so repeated events
                    // for the same file never duplicate a key.
                    m_Files[fi.FullName] = fi;
                }

                // A snapshot is taken under the lock, so the size sum and the sort below run
                // without holding it.
                files = new List<FileInfo>(m_Files.Values);
            }

            long lFilesSize = 0;
            foreach (FileInfo fi in files)
                lFilesSize += fi.Length;
            
            // A total exactly at the limit is still allowed.
            if (lFilesSize <= m_MaxSize)
                return;
                            
            // remove old files till size permitted
            DateTime dtDateLimit = DateTime.Now.AddDays(-1.0).Date;
            
            List<FileInfo> sortedFiles = new List<FileInfo>();
            foreach (FileInfo fi in files)
                sortedFiles.Add(fi);
            
            // Sorted oldest first, so the oldest eligible files are removed first.
            sortedFiles.Sort(new SortFilesByDate());
            
            List<FileInfo> lstToDelete = new List<FileInfo>();
            foreach (FileInfo fi in sortedFiles)
            {
                if (fi.LastWriteTime < dtDateLimit)
                {
                    lstToDelete.Add(fi);
                    lFilesSize -= fi.Length;
                    
                    // Selection stops once the total is strictly below the limit. For a 100 MB
                    // limit and 130 MB total, removing 10, 15 and then 8 MB files stops at 97 MB.
                    // If too few old files exist, all eligible files are taken.
                    if (lFilesSize < m_MaxSize)
                        break;
                }
            }
            
            // next, delete the files
            DeleteFiles(lstToDelete);
        }
        
        /// <summary>
        /// Constructor with number days and lifetime size specified
        /// </summary>
        /// <param name="strFolder">Monitoring logging folder</param>
        /// <param name="strFiles">Monitoring logging files</param>
        /// <param name="lMaxSize">Maximum size monitoring folder can reach</param>
        internal LogFileLifetimeSizeWatcher(string strFolder, string strFiles, long lMaxSize) : base(strFolder, strFiles)
        {
            m_MaxSize = lMaxSize;
        }
        
        /// <summary>
        /// Type for comparing files by last-write-date attribute
        /// </summary>
        private class SortFilesByDate : IComparer<FileInfo>
        {
            #region IComparer<FileInfo> Members

            /// <summary>
            /// Compare to file attribute
            /// </summary>
            /// <param name="x">First file info</param>
            /// <param name="y">Second file Info</param>
            /// <returns>
            /// Less than zero - if x is less than y, 
            /// Zero – if x equals y, 
            /// Greater than zero – if x is greater than y.
            /// </returns>
            public int Compare(FileInfo x, FileInfo y)
            {
                // Ordering is ascending by last write time, with the earliest file first.
                return x.LastWriteTime.CompareTo(y.LastWriteTime);
            }

            #endregion
        }

    }
}
