/*
 * Keeps one shared registry of log folder watchers, grouped by the folder path they watch, with at
 * most one watcher of each concrete type per folder. A watcher is built either from a
 * configuration node or from explicit arguments. WatchFolder picks the public factory method named
 * for the lifetime type and invokes it by reflection with the parameter bag. The factory then
 * registers the new watcher, disposes any watcher of the same type it displaces, and starts the
 * new one. Removal stops the watcher, unregisters it, drops the folder's unit once it is empty,
 * and disposes outside the locks.
 */
using System;


using System.Reflection;
using System.Collections.Generic;
using System.Collections.Specialized;

using EVRIVIK.Common;
using EVRIVIK.Logging.Output;
using EVRIVIK.Configuration;
using EVRIVIK.Instrumentation;
using EVRIVIK.Reflection;

namespace EVRIVIK.Logging
{
    /// <summary>
    /// Helper class which provides folder monitoring services.
    /// </summary>
    public class LogFileLifetimeController : Singleton<LogFileLifetimeController>
    {

        /// <summary>
        /// Keyed by monitoring path with the default ordinal, case-sensitive string comparer, so
        /// "C:\Logs" and "c:\logs" get separate units. This dictionary is also the lock object for
        /// every registry change.
        /// </summary>
        private Dictionary<string, MonitoringUnit> m_MonitoringScope = new Dictionary<string, MonitoringUnit>();

        /// <summary>
        /// Private, so no code outside this class can construct an instance.
        /// </summary>
        private LogFileLifetimeController()
        {
        }

        protected override void ExecuteDispose()
        {
            // The null check makes a second dispose a no-op. After disposal, any method that locks
            // m_MonitoringScope fails, because locking a null reference throws
            // ArgumentNullException.
            if (m_MonitoringScope != null)
            {
                FinishWatching();
                m_MonitoringScope = null;
            }
        }

        /// <summary>
        /// Adds the watcher.
        /// </summary>
        /// <param name="watcher">The watcher.</param>
        private void AddWatcher(LogFileLifetimeWatcher watcher)
        {
            if (watcher == null) return;

            LogFileLifetimeWatcher disposalCandidate = null;

            // Lock order is the registry first, then the unit's monitoring lock. RemoveWatcher
            // takes them in the same order.
            lock (m_MonitoringScope)
            {
                MonitoringUnit monitoringUnit = null;

                m_MonitoringScope.TryGetValue(watcher.MonitoringPath, out monitoringUnit);
                // TryGetValue leaves the unit null when the path is absent, so the first watcher
                // on a path creates and registers its unit.
                if (monitoringUnit == null)
                {
                    monitoringUnit = new MonitoringUnit();
                    monitoringUnit.MonitoringPath = watcher.MonitoringPath;
                    m_MonitoringScope.Add(monitoringUnit.MonitoringPath, monitoringUnit);
                }

                using (monitoringUnit.EnterMonitoring())
                {
                    // The key is the runtime type's full name. Adding a second age watcher for the
                    // same path replaces the first rather than running both.
                    monitoringUnit.Watchers.TryGetValue(watcher.GetType().FullName, out disposalCandidate);

                    if (disposalCandidate != null)
                    {
                        monitoringUnit.Watchers[watcher.GetType().FullName] = watcher;
                    }
                    else
                    {
                        monitoringUnit.Watchers.Add(watcher.GetType().FullName, watcher);
                    }
                }

                // Holder marks the watcher as registered. RemoveWatcher ignores watchers whose
                // Holder is still null.
                watcher.Holder = monitoringUnit;
            }

            // The displaced watcher is disposed only after both locks are released, and the new
            // watcher starts last.
            if (disposalCandidate != null)
                disposalCandidate.Dispose();

            watcher.Start();
        }

        /// <summary>
        /// Removes the watcher.
        /// </summary>
        /// <param name="watcher">The watcher.</param>
        private void RemoveWatcher(LogFileLifetimeWatcher watcher)
        {
            if (watcher == null) return;

            // A watcher that never went through AddWatcher has no Holder and leaves the registry
            // untouched.
            if (watcher.Holder == null) return;


            MonitoringUnit disposalCandidate = null;

            // Stopped before any lock is taken, so the watcher's own shutdown does not run while
            // the registry is locked.
            watcher.Stop();

            lock (m_MonitoringScope)
            {
                MonitoringUnit monitoringUnit = null;
                m_MonitoringScope.TryGetValue(watcher.MonitoringPath, out monitoringUnit);

                using (monitoringUnit.EnterMonitoring())
                {
                    LogFileLifetimeWatcher registered = null;
                    monitoringUnit.Watchers.TryGetValue(watcher.GetType().FullName, out registered);
                    // Reference equality keeps an already replaced watcher from unregistering the
                    // newer watcher that now holds its type key.
                    if (object.ReferenceEquals(registered, watcher))
                        monitoringUnit.Watchers.Remove(watcher.GetType().FullName);

                    // Once the folder has no watchers left, its unit leaves the registry and is
                    // disposed below.
                    if (monitoringUnit.Watchers.Count == 0)
                    {
                        disposalCandidate = monitoringUnit;
                        m_MonitoringScope.Remove(watcher.MonitoringPath);
                    }
                }
            }

            // dispose only after locks released.
            watcher.Dispose();

            if (disposalCandidate != null)
                disposalCandidate.Dispose();
        }

        /// <summary>
        /// Add's watching threads for the source files
        /// </summary>
        /// <param name="cfgLifetime"></param>
        public List<LogFileLifetimeWatcher> AddLifetimeWatchers(ConfigurationNode cfgLifetime)
        {
            List<LogFileLifetimeWatcher> lifetimeWatchers = new List<LogFileLifetimeWatcher>();

            // Reads every Watcher entry under the Watchers list of the lifetime node.
            ConfigurationNode[] cfgWatchers = cfgLifetime.GetList("Watchers", "Watcher");

            foreach (ConfigurationNode cfgWatcher in cfgWatchers)
            {
                LogFileLifetimeWatcher watcher = WatchFolder(cfgWatcher);
                // WatchFolder returns null on failure, so the result can hold fewer watchers than
                // the configuration lists.
                if (watcher != null) lifetimeWatchers.Add(watcher);
            }

            return lifetimeWatchers;
        }

        public LogFileLifetimeWatcher WatchFolder(ConfigurationNode cfgWatcher)
        {
            LifetimeType type = cfgWatcher["Type"].ToEnum<LifetimeType>();
            string monitoringPath = (string)(ValueAssistant)cfgWatcher["MonitoringPath"];
            string filesPattern = (string)(ValueAssistant)cfgWatcher["Files"];

            // The node's property bag carries the type-specific values, such as MaxAge or MaxSize,
            // for the factory methods.
            return WatchFolder(type, monitoringPath, filesPattern, cfgWatcher.PropertyBag);
        }

        public LogFileLifetimeWatcher WatchFolder(LifetimeType type, string strMonitoringPath, string strFiles, NameValueCollection mapParams)
        {
            try
            {
                string strMethodName = "";
                switch (type)
                {
                    case LifetimeType.ByAge:
                        {
                            strMethodName = "WatchFolderForAging";
                            break;
                        }
                    case LifetimeType.BySize:
                        {
                            strMethodName = "WatchFolderForSize";
                            break;
                        }
                }

                // These keys match the factory parameter names MonitoringPath and Files. They are
                // written into mapParams itself, overwriting any existing values.
                mapParams["MonitoringPath"] = strMonitoringPath;
                mapParams["Files"] = strFiles;

                // Looks up a public method on the runtime type by name. The names set in the
                // switch must stay in step with WatchFolderForAging and WatchFolderForSize.
                MethodInfo method = this.GetType().GetMethod(strMethodName);
                object[] parameters = Serialize.MethodCallParameters(method, mapParams, false);

                return (LogFileLifetimeWatcher)method.Invoke(this, parameters);
            }
            catch (Exception inner)
            {
                // Method.Invoke wraps any exception thrown by the factory in
                // TargetInvocationException. Unwrapping it makes the trace show the real cause.
                Exception e = (inner is TargetInvocationException) ? inner.InnerException : inner;
                LoggingException ex = new LoggingException("Failed creating log file lifetime watcher.", e);

                ExceptionInstrumentation.Trace(ex, ExceptionInstrumentation.TraceDetails.Full);

                // Failures are traced and reported as null, never thrown to the caller.
                return null;
            }
        }

        /// <summary>
        /// The parameter names are part of the reflection binding in WatchFolder, so renaming them
        /// changes which bag keys are used.
        /// </summary>
        public LogFileLifetimeWatcher WatchFolderForAging(string MonitoringPath, string Files, int MaxAge)
        {
            LogFileLifetimeWatcher watcher = new LogFileLifetimeAgeWatcher(MonitoringPath, Files, MaxAge);
            AddWatcher(watcher);

            return watcher;
        }

        public LogFileLifetimeWatcher WatchFolderForSize(string MonitoringPath, string Files, long MaxSize)
        {
            LogFileLifetimeWatcher watcher = new LogFileLifetimeSizeWatcher(MonitoringPath, Files, MaxSize);
            AddWatcher(watcher);

            return watcher;
        }

        /// <summary>
        /// Stops watching with the specified watcher.
        /// </summary>
        public void FinishWatching(LogFileLifetimeWatcher watcher)
        {
            RemoveWatcher(watcher);
        }

        public void FinishWatching()
        {
            ICollection<MonitoringUnit> unitsToBeReleased = null;

            // Snapshots the units and clears the registry under the lock, then disposes each unit
            // after the lock is released.
            lock (m_MonitoringScope)
            {
                unitsToBeReleased = new List<MonitoringUnit>(m_MonitoringScope.Values);
                m_MonitoringScope.Clear();
            }

            if (unitsToBeReleased != null)
            {
                foreach (MonitoringUnit unit in unitsToBeReleased)
                {
                    unit.Dispose();
                }
            }
        }

        /// <summary>
        /// Holds the watchers of one folder. Its monitoring lock guards Watchers, and a null
        /// Watchers marks the unit as disposed.
        /// </summary>
        public class MonitoringUnit : IDisposable
        {
            public Dictionary<string, LogFileLifetimeWatcher> Watchers = new Dictionary<string, LogFileLifetimeWatcher>();
            public string MonitoringPath = "";

            // Private

            private object m_ExecutionLock = new object();
            /// <summary>
            /// Guards Watchers. The separate execution lock is only handed out through
            /// EnterExecution.
            /// </summary>
            private object m_MonitoringLock = new object();

            public void Start()
            {
                CheckDisposed();
                ICollection<LogFileLifetimeWatcher> watchers = null;

                using (EnterMonitoring())
                {
                    watchers = Watchers.Values;
                }

                foreach (LogFileLifetimeWatcher watcher in watchers)
                {
                    watcher.Start();
                }
            }

            public void Stop()
            {
                CheckDisposed();

                ICollection<LogFileLifetimeWatcher> watchers = null;

                using (EnterMonitoring())
                {
                    watchers = Watchers.Values;
                }

                foreach (LogFileLifetimeWatcher watcher in watchers)
                {
                    watcher.Stop();
                }
            }

            public void Refresh()
            {
                Refresh(null);
            }

            public void Refresh(LogFileLifetimeWatcher source)
            {
                CheckDisposed();

                // Copies the watchers under the lock, so each watcher's Refresh runs without the
                // monitoring lock held.
                List<LogFileLifetimeWatcher> refreshingWatchers = new List<LogFileLifetimeWatcher>();

                using (EnterMonitoring())
                {
                    foreach (LogFileLifetimeWatcher watcher in Watchers.Values)
                    {
                        // The watcher that asked for the refresh is skipped, matched with Equals.
                        // A null source refreshes all of them.
                        if (source == null || !source.Equals(watcher))
                            refreshingWatchers.Add(watcher);
                    }
                }

                foreach (LogFileLifetimeWatcher watcher in refreshingWatchers)
                    watcher.Refresh();
            }

            public void Dispose()
            {
                ICollection<LogFileLifetimeWatcher> watchers = null;

                using (EnterMonitoring())
                {
                    // Nulling Watchers makes a later Dispose a no-op. It also makes Start, Stop
                    // and Refresh throw through CheckDisposed.
                    if (Watchers != null)
                    {
                        watchers = Watchers.Values;
                        Watchers = null;
                    }
                }

                if (watchers != null)
                {
                    foreach (LogFileLifetimeWatcher watcher in watchers)
                    {
                        watcher.Dispose();
                    }
                }
            }

            private void CheckDisposed()
            {
                using (EnterMonitoring())
                {
                    if (Watchers == null)
                    {
                        throw new ApplicationException("Folder monitor is disposed");
                    }
                }
            }

            /// <summary>
            /// Callers wrap the returned MonitorLock in using, so the lock scope ends with the
            /// block.
            /// </summary>
            internal MonitorLock EnterMonitoring()
            {
                return new MonitorLock(m_MonitoringLock);
            }

            internal MonitorLock EnterExecution()
            {
                return new MonitorLock(m_ExecutionLock);
            }
        }

        /// <summary>
        /// Parsed from the configuration's Type value. It selects which factory method WatchFolder
        /// invokes.
        /// </summary>
        public enum LifetimeType
        {
            ByAge,
            BySize
        }
    }



}
