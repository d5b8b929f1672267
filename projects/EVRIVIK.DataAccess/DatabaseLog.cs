/*
 * Writes buffered log entries into a SQL Server table and prunes that table on a schedule.
 * DatabaseLog resolves a connection, binds its in-memory table to the database schema in Start,
 * and on each flush appends the rows under an application lock named after the table.
 * DatabaseLogging tells the logging framework to build a DatabaseLog from seven strings.
 * DatabaseLoggerCleanupWatcher is a reloadable singleton holding watchers keyed by connection,
 * table and extra-target tag. On each reload every watcher runs its delete statement at most once
 * a day, taking the same lock as the flush.
 */
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using EVRIVIK.Instrumentation;
using EVRIVIK.Logging.Output;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Its lifetime is tied to the cleanup singleton through the keys it registers, and
    /// DisconnectFromLifetime releases them.
    /// </summary>
    internal class DatabaseLog : ThreadSafeDataSetLog, ILifeTimeSupport
    {
        internal SqlConnectionProvider m_ConnectionProvider = null;
        SqlDataAdapter m_AppendAdapter = null;
        internal string m_TableName = null;
        internal string m_ExtraTargets = null;
        bool m_AssignExtraTargets = false;

        internal const string DB_LOCK_NAME = "LogEntries";

        /// <summary>
        /// A named connection string takes precedence. Otherwise a user name selects the server,
        /// database, user and password provider, and without one only server and database are
        /// passed. The timeout is set high (10800) because flushes and cleanup deletes can touch
        /// large tables. A non-empty ExtraTargets turns on default tagging of requests.
        /// </summary>
        public DatabaseLog(string ConnectionStringName, string Server, string Database, string User, string Password, string TableName, string ExtraTargets)
            : base(true)
        {
            if (ConnectionStringName.IsNotEmpty())
            {
                m_ConnectionProvider = SqlDataAccessObject.ResolveConnectionStringReference(null, ConnectionStringName, null);
            }
            else
            {
                if (User.IsNotEmpty())
                {
                    m_ConnectionProvider = new SqlConnectionProvider(Server, Database, User, Password);
                }
                else
                {
                    m_ConnectionProvider = new SqlConnectionProvider(Server, Database);
                }
            }
            m_ConnectionProvider.CommandTimeout = 10800;
            m_TableName = TableName;
            m_ExtraTargets = ExtraTargets;
            m_AssignExtraTargets = m_ExtraTargets.IsNotEmpty();
            AttachFlushHandler();
        }

        
        /// <summary>
        /// Links the in-memory Data table to the live table's schema and builds the append
        /// adapter's commands. It runs before base.Start so the adapter exists when flushing
        /// begins; until then _HandleFlush returns without writing.
        /// </summary>
        public override void Start()
        {
            using (SqlConnectionAssistant conn = m_ConnectionProvider.ResilientConnect(false))
            {
                SqlDataPersistenceAssistant.TableReference tableRef = new SqlDataPersistenceAssistant.TableReference(m_TableName);
                SqlDataPersistenceAssistant.LinkToDBSchema(SqlDataPersistenceAssistant.LoadDBSchema(conn), Data, tableRef);

                m_AppendAdapter = new SqlDataAdapter();
                SqlDataPersistenceAssistant.BuildAdapterCommands(m_AppendAdapter, Data, tableRef);
            }
            
            base.Start();
        }

        /// <summary>
        /// Fills in the configured ExtraTargets only for requests that arrive with no tag of their
        /// own, so explicit tags win.
        /// </summary>
        protected override void ResolveExtraTargets(WriteRequest req)
        {
            if(m_AssignExtraTargets && req.Tag.IsNullOrEmpty())
            {
                req.Tag = m_ExtraTargets;
            }
        }

        /// <summary>
        /// The application lock name, for example "LogEntries_AppLog" for table AppLog, is shared
        /// with the cleanup watchers so inserts and deletes on one table do not overlap. More than
        /// 100 rows, for example 150, are written with a bulk copy of dt, while 100 or fewer go
        /// through the adapter's Update of Data. Any exception is swallowed and bCanClean is still
        /// set to true, so the buffer is cleared whether or not the write succeeded.
        /// </summary>
        protected override void _HandleFlush(EVRIVIK.Logging.Output.LogData.LogEntryDataTable dt, ref bool bCanClean)
        {
            if (m_AppendAdapter == null || m_ConnectionProvider == null) return;

            try
            {
                using (SqlConnectionAssistant conn = m_ConnectionProvider.ResilientConnect(true))
                {
                    conn.ApplyApplicationLock(DB_LOCK_NAME + "_" + m_TableName);
                    if (dt.Count > 100)
                    {
                        using (SqlBulkCopyAssistant copyAssistant = conn.CreateBulkCopy(m_TableName))
                        {
                            copyAssistant.Object.WriteToServer(dt);
                        }
                    }
                    else
                    {
                        m_AppendAdapter.AttachConnection(conn);
                        m_AppendAdapter.Update(this.Data);
                    }
                    conn.Commit();
                }
            }
            catch
            {
            }
            bCanClean = true;
        }

        /// <summary>
        /// The adapter and provider are nulled after disposal, which makes any later _HandleFlush
        /// return early instead of using disposed objects.
        /// </summary>
        protected override void _Dispose()
        {
            base._Dispose();
            if (m_AppendAdapter != null)
            {
                m_AppendAdapter.Dispose();
                m_AppendAdapter = null;
            }

            if (m_ConnectionProvider != null)
            {
                m_ConnectionProvider.Dispose();
                m_ConnectionProvider = null;
            }
            DisconnectFromLifetime();
        }

        /// <summary>
        /// Used as a set of the keys this log registered with the cleanup singleton. The bool
        /// values carry no meaning.
        /// </summary>
        Dictionary<DatabaseLoggerCleanupWatcher.Watcher.LogKey, bool> m_WatcherKeys = new Dictionary<DatabaseLoggerCleanupWatcher.Watcher.LogKey, bool>();

        /// <summary>
        /// Registers usage of the singleton first, then adds one group of watchers per configured
        /// Watcher node while holding single-user mode. A threshold of zero or less adds no watcher
        /// of that kind, and a node with all three at or below zero returns a null key. Each add
        /// passes reload=false so the batch triggers a single reload at the end, and only if
        /// something was added.
        /// </summary>
        public void AddLifeTimeWatchers(EVRIVIK.Configuration.ConfigurationNode cfgLifetime)
        {
            Singleton<DatabaseLoggerCleanupWatcher>.AddSubsystemUsage();

            using (Singleton<DatabaseLoggerCleanupWatcher>.Instance.EnterSingleUserMode())
            {
                bool bFoundLifetimes = false;

                foreach (var watcherInfo in cfgLifetime.GetList("Watchers", "Watcher"))
                {
                    int nMinRows = watcherInfo["RowsToKeep"];
                    int nMinAgeStart = watcherInfo["DeleteWithStartDateOlderThan"];
                    int nMinAgeRequest = watcherInfo["DaysToKeep"];
                    DatabaseLoggerCleanupWatcher.Watcher.LogKey key = Singleton<DatabaseLoggerCleanupWatcher>.Instance.AddLogToWatch(this, nMinRows, nMinAgeStart, nMinAgeRequest, false);
                    if (key != null)
                    {
                        bFoundLifetimes = true;
                        m_WatcherKeys[key] = true;
                    }
                }

                if (bFoundLifetimes) Singleton<DatabaseLoggerCleanupWatcher>.Instance.BatchAddingComplete();
            }
        }

        /// <summary>
        /// The first call removes every registered key and drops the usage count once. Setting the
        /// dictionary to null makes every later call, such as a second dispose, do nothing.
        /// </summary>
        public void DisconnectFromLifetime()
        {
            if (m_WatcherKeys != null)
            {
                foreach (DatabaseLoggerCleanupWatcher.Watcher.LogKey key in m_WatcherKeys.Keys)
                {
                    Singleton<DatabaseLoggerCleanupWatcher>.Instance.RemoveLogFromWatching(key);
                }
                m_WatcherKeys.Clear();
                m_WatcherKeys = null;

                Singleton<DatabaseLoggerCleanupWatcher>.RemoveSubsystemUsage();
            }
        }
    }

    /// <summary>
    /// Reports the DatabaseLog type and its seven string constructor parameters in constructor
    /// order. The reference name and parameter map are not consulted.
    /// </summary>
    internal class DatabaseLogging : ILogImplementation
    {
        public void ActivationInstructions(string logReference, NameValueCollection mapConstructorParameters, out Type logClassType, out Type[] constructorParameters)
        {
            logClassType = typeof(DatabaseLog);
            constructorParameters = new Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string) };
        }

    }

    internal class DatabaseLoggerCleanupWatcher : ReloadableSingleton<DatabaseLoggerCleanupWatcher>
    {
        /// <summary>
        /// Base for one cleanup rule on one log table. Subclasses supply only the SQL command, and
        /// this class handles connection, locking, commit and the once-a-day limit.
        /// </summary>
        internal abstract class Watcher : IDisposable
        {
            /// <summary>
            /// Identity of a watched log. Equals compares the three strings, and the hash of the
            /// joined strings follows from them, so equal keys always hash alike.
            /// </summary>
            public class LogKey
            {
                public override int GetHashCode()
                {
                    return (this.ConnectionString + "_" + this.TableName + "_" + this.ExtraTargets).GetHashCode();
                }

                public override bool Equals(object obj)
                {
                    LogKey a = this;
                    LogKey b = obj as LogKey;
                    
                    if (b == null) return false;

                    return a.ConnectionString == b.ConnectionString
                        && a.TableName == b.TableName
                        && a.ExtraTargets == b.ExtraTargets;
                }

                public string ConnectionString { get; set; }
                public string TableName { get; set; }
                public string ExtraTargets { get; set; }
            }

            protected SqlConnectionProvider m_Provider;
            protected string m_TableName;
            protected string m_ExtraTargets;

            /// <summary>
            /// Builds its own SqlConnectionProvider from the log's one, which this watcher's
            /// Dispose releases independently of the log.
            /// </summary>
            protected Watcher(SqlConnectionProvider prov, string tableName, string extra)
            {
                m_Provider = new SqlConnectionProvider(prov);
                m_Provider.CommandTimeout = 10800;
                m_TableName = tableName;
                m_ExtraTargets = extra;
            }

            protected abstract System.Data.SqlClient.SqlCommand CleanUpCommand(SqlConnectionAssistant conn);
            DateTime m_LastExecution;

            /// <summary>
            /// Returns a new key on every read. Callers rely on value equality, not reference
            /// identity.
            /// </summary>
            public LogKey Key
            {
                get
                {
                    return new LogKey { ConnectionString = this.m_Provider.ConnectionString, TableName = this.m_TableName, ExtraTargets = this.m_ExtraTargets };
                }
            }
            
            /// <summary>
            /// m_LastExecution starts at DateTime.MinValue, so the first call always runs. It is
            /// recorded only after a successful commit, so a failure, which is swallowed, is
            /// retried on the next reload the same day.
            /// </summary>
            public virtual void ExecuteCleanup()
            {
                if (this.m_LastExecution.Date == DateTime.Today)
                {
                    return;
                }

                try
                {
                    using (SqlConnectionAssistant conn = m_Provider.Connect(true))
                    {
                        using (SqlCommand command = CleanUpCommand(conn))
                        {
                            conn.LockConnection(DatabaseLog.DB_LOCK_NAME + "_" + m_TableName);
                            command.ExecuteNonQuery();
                            conn.Commit();
                        }
                    }
                    this.m_LastExecution = DateTime.Now;
                }
                catch
                {
                }
            }

            public void Dispose()
            {
                if (m_Provider != null)
                {
                    m_Provider.Dispose();
                    m_Provider = null;
                }
            }
        }

        class WatchByNumberOrRows : Watcher
        {
            int m_NoRowsToKeep;

            internal WatchByNumberOrRows(SqlConnectionProvider prov, string tableName, string extra, int noRows)
                : base(prov, tableName, extra)
            {
                m_NoRowsToKeep = noRows;
            }

            protected override SqlCommand CleanUpCommand(SqlConnectionAssistant conn)
            {
                string strCommand = string.Format(@"
--declare @extra nvarchar(50)
--declare @rowsToKeep int
--set @rowsToKeep = 800

select 
    ExtraTargets,
    RequestDateTime
into
    #deletion_request
from
    (
    select 
        ROW_NUMBER() over (partition by ExtraTargets order by RequestDateTime desc) RowNo, 
        RequestDateTime,
        ExtraTargets
    from 
        {0}
    where
        (@extra is null or ExtraTargets = @extra)	
    ) data
where
    data.RowNo = @rowsToKeep + 1
group by
    ExtraTargets,
    RequestDateTime
;

delete l
from 
    {0} l
    join #deletion_request dr on l.ExtraTargets = dr.ExtraTargets
where
    l.RequestDateTime < dr.RequestDateTime
;

drop table #deletion_request;
", m_TableName);
                SqlCommand cmd = conn.CreateCommand(strCommand);
                SqlParameterAssistant.StringParam extraParam = new SqlParameterAssistant.StringParam { BlankAsNull = true, TreatAsVarchar = false, Value = m_ExtraTargets };
                cmd.Parameters.AddWithStringValue("@extra", extraParam);
                cmd.Parameters.AddWithValue("@rowsToKeep", m_NoRowsToKeep);
                return cmd;
            }
        }

        abstract class WatchByDate : Watcher
        {
            int m_NoDays;
            protected string m_Field;

            protected WatchByDate(SqlConnectionProvider prov, string tableName, string extra, string field, int noDays)
                : base(prov, tableName, extra)
            {
                m_NoDays = noDays;
                m_Field = field;
            }

            protected override SqlCommand CleanUpCommand(SqlConnectionAssistant conn)
            {
                string queryCode = Query;
                SqlCommand cmd = conn.CreateCommand(queryCode);
                SqlParameterAssistant.StringParam extraParam = new SqlParameterAssistant.StringParam { BlankAsNull = true, TreatAsVarchar = false, Value = m_ExtraTargets };
                cmd.Parameters.AddWithStringValue("@extra", extraParam);
                cmd.Parameters.AddWithValue("@ageToKeep", m_NoDays);
                return cmd;
            }

            protected abstract string Query { get; }
        }

        /// <summary>
        /// Deletes whole log runs. It finds the earliest LogStartDateTime among rows requested
        /// since the cut-off, taken across all ExtraTargets, and deletes rows that started before
        /// it, so a run straddling the cut-off is kept entire. If nothing was requested since the
        /// cut-off, the minimum is null and the comparison deletes no rows.
        /// </summary>
        class WatchByLogStartDateTime : WatchByDate
        {
            internal WatchByLogStartDateTime(SqlConnectionProvider prov, string tableName, string extra, int noDays)
                : base(prov, tableName, extra, "LogStartDateTime", noDays)
            {
            }

            protected override string Query
            {
                get
                {
                    return string.Format(@"
-- declare @extra nvarchar(50)
-- declare @ageToKeep int
-- set @ageToKeep = 0

declare @today datetime
set @today = convert(date, getdate());
declare @oldestDateToKeep datetime
set @oldestDateToKeep = dateadd(d,-1 * @ageToKeep, @today);

declare @lastStartDateToKeep datetime
select @lastStartDateToKeep = min(LogStartDateTime) from {0} where RequestDateTime >= @oldestDateToKeep;

delete 
from 
    {0} 
where
    LogStartDateTime < @lastStartDateToKeep
and (@extra is null or ExtraTargets = @extra)
", m_TableName, m_Field);
                }
            }
        }

        class WatchByRequestDateTime : WatchByDate
        {
            internal WatchByRequestDateTime(SqlConnectionProvider prov, string tableName, string extra, int noDays)
                : base(prov, tableName, extra, "RequestDateTime", noDays)
            {
            }

            protected override string Query
            {
                get
                {
                    return string.Format(@"
-- declare @extra nvarchar(50)
-- declare @ageToKeep int
-- set @ageToKeep = 0

declare @today datetime
set @today = convert(date, getdate());
declare @oldestDateToKeep datetime
set @oldestDateToKeep = dateadd(d,-1 * @ageToKeep, @today);

delete 
from 
    {0} 
where
    RequestDateTime < @today     -- just protection to avoid deleting today's records
and	RequestDateTime < @oldestDateToKeep
and (@extra is null or ExtraTargets = @extra)
", m_TableName, m_Field);
                }
            }
        }

        /// <summary>
        /// Watchers grouped by log key. Logs with equal connection, table and tag share one list.
        /// </summary>
        Dictionary<Watcher.LogKey, List<Watcher>> m_Watchers = new Dictionary<Watcher.LogKey, List<Watcher>>();

        private DatabaseLoggerCleanupWatcher()
        {
            
        }

        /// <summary>
        /// Runs every watcher under multi-user mode, and each one skips itself if it already ran
        /// today.
        /// </summary>
        protected override void _Reload(object state)
        {
            using (EnterMultiUserMode())
            {
                foreach (List<Watcher> list in m_Watchers.Values)
                {
                    foreach (Watcher watcher in list)
                    {
                        watcher.ExecuteCleanup();
                    }
                }
            }
        }

        /// <summary>
        /// All watchers built in one call share the same connection, table and tag, so the key of
        /// the first stands for all. An existing list for that key is extended, not replaced.
        /// </summary>
        internal Watcher.LogKey AddLogToWatch(DatabaseLog log, int nRows, int nDaysSinceStart, int nDaysSinceRequest, bool reload=false)
        {
            using (EnterSingleUserMode())
            {
                List<Watcher> checks = new List<Watcher>();
                if (nRows > 0)
                {
                    checks.Add(new WatchByNumberOrRows(log.m_ConnectionProvider, log.m_TableName, log.m_ExtraTargets, nRows));
                }
                if (nDaysSinceStart > 0)
                {
                    checks.Add(new WatchByLogStartDateTime(log.m_ConnectionProvider, log.m_TableName, log.m_ExtraTargets, nDaysSinceStart));
                }
                if (nDaysSinceRequest > 0)
                {
                    checks.Add(new WatchByRequestDateTime(log.m_ConnectionProvider, log.m_TableName, log.m_ExtraTargets, nDaysSinceRequest));
                }
                
                if (checks.Count > 0)
                {
                    Watcher.LogKey key = checks[0].Key;

                    List<Watcher> list = null;
                    if (!m_Watchers.TryGetValue(key, out list))
                    {
                        list = new List<Watcher>();
                        m_Watchers.Add(key, list);
                    }
                    list.AddRange(checks);

                    if (reload)
                    {
                        base.ReloadSignal(null);
                    }

                    return key;
                }
                return null;
            }
        }

        internal void BatchAddingComplete()
        {
            ReloadSignal(null);  
        }

        /// <summary>
        /// Removes and disposes the whole list for the key, including watchers added for any other
        /// log with an equal key.
        /// </summary>
        internal void RemoveLogFromWatching(Watcher.LogKey key)
        {
            using (EnterSingleUserMode())
            {
                List<Watcher> watchers = null;
                if(m_Watchers.TryGetValue(key, out watchers)) 
                {
                    m_Watchers.Remove(key);
                    foreach(Watcher watcher in watchers)
                    {
                        watcher.Dispose();
                    }
                }
            }
        }
        
    }
}
