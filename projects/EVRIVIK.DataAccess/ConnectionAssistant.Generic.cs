/*
 * Wraps one open database connection and an optional transaction for a specific ADO.NET provider,
 * given as type parameters, and builds commands bound to both. A constructor opens the connection
 * at once and may start a transaction. BeginTransaction, Commit, Rollback and AbortTransaction
 * then replace or end the single current transaction, and CreateCommand attaches each new command
 * to the current connection and transaction. Dispose releases the transaction and then the
 * connection, unless UseCount shows that other holders still share the instance. The nested cache
 * keeps objects per connection string, built or replaced by caller-supplied delegates under one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using EVRIVIK.Configuration;
using EVRIVIK.Common;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.DataAccess
{
    public abstract class ConnectionAssistant<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand> : ConnectionAssistant
        where TConnectionProvider : ConnectionProvider<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>
        where TConnectionAssistant : ConnectionAssistant<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>
        where TDbConnection : DbConnection
        where TDbTransaction : DbTransaction
        where TDbCommand : DbCommand
    {
        /// <summary>
        /// The open connection owned by this instance; it is null once disposed, and then
        /// CreateCommand and GetSchema return null.
        /// </summary>
        private DbConnection m_Conn;
        /// <summary>
        /// The current transaction, or null when none is open; only one exists at a time, and each
        /// way of ending it disposes and clears it.
        /// </summary>
        private DbTransaction m_Trans;

        /// <summary>
        /// Counts extra holders sharing this instance: Dispose decrements it and returns while it
        /// is above zero, so with UseCount at 2 only the third Dispose call closes the connection.
        /// </summary>
        internal int UseCount = 0;

        /// <summary>
        /// Called by CreateCommand(string, Dictionary) after the command already has its
        /// connection, transaction and timeout, to add the given values as parameters.
        /// </summary>
        protected abstract void BindParameters(TDbCommand cmd, Dictionary<string, object> parms);

        /// <summary>
        /// This is a helper function to get around some technical issues with generics.
        /// This function allows you to construct a specific type of connection-assistant
        /// based on the type that is available.  You get around this by simply passing in 
        /// an object type to this object, rather than trying to call the generic constructor
        /// directly.
        /// </summary>
        /// <param name="strConnection"></param>
        /// <returns></returns>
        public static TConnectionAssistant _ConstructAssistant(string strConnection)
        {
            // The argument array must match a constructor of TConnectionAssistant: one string
            // here, and string plus bool or string plus IsolationLevel in the overloads below; the
            // result is cast with as, so an object of another type comes back as null.
            return ConnectionAssistant._ConstructAssistant(typeof(TConnectionAssistant), new object[] { strConnection }) as TConnectionAssistant;
        }

        public static TConnectionAssistant _ConstructAssistant(string strConnection, bool bTrasnaction)
        {
            return ConnectionAssistant._ConstructAssistant(typeof(TConnectionAssistant), new object[] { strConnection, bTrasnaction }) as TConnectionAssistant;
        }

        public static TConnectionAssistant _ConstructAssistant(string strConnection, IsolationLevel isoLevel)
        {
            return ConnectionAssistant._ConstructAssistant(typeof(TConnectionAssistant), new object[] { strConnection, isoLevel }) as TConnectionAssistant;
        }

        public ConnectionAssistant(String strConnection)
        {
            try
            {
                m_ConnectionString = strConnection;
                // The connection is opened here, so a constructed assistant always starts with an
                // open connection; if opening fails, the half-built connection is disposed before
                // the exception propagates.
                m_Conn = ConnectionProvider<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>._ConstructConnection(strConnection);
                m_Conn.Open();

                // No Transactions here...
            }
            catch (Exception e)
            {
                if (m_Conn != null)
                {
                    m_Conn.Dispose();
                    m_Conn = null;
                }
                throw e;
            }
        }

        public ConnectionAssistant(String strConnection, bool bTransaction)
            : this(strConnection)
        {
            // With false only the connection is opened, the same as with the one-argument
            // constructor.
            if (bTransaction == true)
                _BeginTransactionFromConstructor();
        }

        public ConnectionAssistant(String strConnection, IsolationLevel isoLevel)
            : this(strConnection)
        {
            // This constructor always starts a transaction, at the given level.
            _BeginTransactionFromConstructor(isoLevel);
        }

        /// <summary>
        /// If starting the transaction throws, the connection opened by the chained constructor is
        /// disposed before rethrowing, because the caller never receives an object it could
        /// dispose.
        /// </summary>
        private void _BeginTransactionFromConstructor()
        {
            try
            {
                _BeginTransaction();
            }
            catch (Exception)
            {
                if (m_Conn != null)
                {
                    m_Conn.Dispose();
                    m_Conn = null;
                }
                throw;
            }
        }

        private void _BeginTransactionFromConstructor(IsolationLevel iso)
        {
            try
            {
                _BeginTransaction(iso);
            }
            catch (Exception)
            {
                if (m_Conn != null)
                {
                    m_Conn.Dispose();
                    m_Conn = null;
                }
                throw;
            }
        }

        public override string ConnectionStringFromConnection
        {
            get
            {
                // Returns an empty string rather than null after the connection has been disposed.
                if (m_Conn != null)
                    return m_Conn.ConnectionString;
                else
                    return "";
            }
        }

        /// <summary>
        /// Hook for provider-specific cleanup; it runs after base.Dispose and before the
        /// transaction and connection are released.
        /// </summary>
        protected virtual void ExecuteDbSpecificDispose()
        { }

        public override void Dispose()
        {
            if (UseCount > 0)
            {
                UseCount--;
                return;
            }
            base.Dispose();
            ExecuteDbSpecificDispose();
            // The transaction is disposed before its connection, and no commit is issued, so any
            // work still uncommitted at this point is not committed.
            if (m_Trans != null)
            {
                m_Trans.Dispose();
                m_Trans = null;
            }

            if (m_Conn != null)
            {
                m_Conn.Dispose();
                m_Conn = null;
            }
            GC.SuppressFinalize(this);
        }

        public TDbConnection Connection
        {
            get { return m_Conn as TDbConnection; }
        }

        /// <summary>
        /// Both GetSchema overloads return null instead of throwing when the connection is disposed
        /// or not open.
        /// </summary>
        public DataTable GetSchema()
        {
            if (m_Conn == null)
                return null;

            if (m_Conn.State != ConnectionState.Open)
                return null;

            return m_Conn.GetSchema();
        }

        public DataTable GetSchema(string strCollectionName)
        {
            if (m_Conn == null)
                return null;
            if (m_Conn.State != ConnectionState.Open)
                return null;
            return m_Conn.GetSchema(strCollectionName);
        }

        public void BeginTransaction()
        {
            // Any open transaction is discarded without a commit before the new one starts, so the
            // field is null when the check below runs.
            AbortTransaction();
            if (m_Trans == null)
                _BeginTransaction();
        }

        /// <summary>
        /// Overwrites m_Trans without disposing an existing transaction; the constructors call it
        /// only when none is open.
        /// </summary>
        public void _BeginTransaction()
        {
            m_Trans = m_Conn.BeginTransaction();
        }

        public void BeginTransaction(IsolationLevel iso)
        {
            AbortTransaction();
            if (m_Trans == null)
                _BeginTransaction(iso);
        }

        public void _BeginTransaction(IsolationLevel iso)
        {
            // For Snapshot the subclass hook runs first so it can prepare the connection before
            // the transaction begins; all other levels go straight to the provider.
            if (iso == IsolationLevel.Snapshot)
                _ActivateSnapshotIsolation();
            m_Trans = m_Conn.BeginTransaction(iso);
        }

        /// <summary>
        /// Empty by default; it is invoked only from _BeginTransaction(IsolationLevel) when
        /// Snapshot is requested.
        /// </summary>
        protected virtual void _ActivateSnapshotIsolation()
        { }

        /// <summary>
        /// Commit, Rollback and AbortTransaction each do nothing when no transaction is open.
        /// </summary>
        public void Commit()
        {
            if (m_Trans != null)
            {
                // In dry-run mode the commit is skipped and the transaction is only disposed, so
                // its work is not committed.
                if (m_DryRun == false)
                    m_Trans.Commit();
                m_Trans.Dispose();
                m_Trans = null;
            }
        }

        public void Rollback()
        {
            if (m_Trans != null)
            {
                m_Trans.Rollback();
                m_Trans.Dispose();
                m_Trans = null;
            }
        }

        public void AbortTransaction()
        {
            // This will not abort the transaction at a transaction level,
            // rather it will simply set the transaction object to null
            if (m_Trans != null)
            {
                m_Trans.Dispose();
                m_Trans = null;
            }
        }

        public TDbTransaction Transaction
        {
            get { return m_Trans as TDbTransaction; }
        }

        private static TDbCommand _ConstructCommand()
        {
            // TDbCommand needs a public parameterless constructor; otherwise GetConstructor
            // returns null and the Invoke call throws.
            return typeof(TDbCommand).GetConstructor(new System.Type[] { }).Invoke(new object[] { }) as TDbCommand;
        }

        /// <summary>
        /// Copies the connection, transaction and timeout from the source command but not its
        /// parameters, so the new statement runs in the same transaction with an empty parameter
        /// list.
        /// </summary>
        public static TDbCommand CloneCommand(TDbCommand cmdSrc, string strCommandText)
        {
            DbCommand cmd = _ConstructCommand() as DbCommand;
            cmd.CommandText = strCommandText;
            cmd.Connection = cmdSrc.Connection;
            cmd.Transaction = cmdSrc.Transaction;
            cmd.CommandTimeout = cmdSrc.CommandTimeout;
            return cmd as TDbCommand;
        }

        public virtual TDbCommand CreateCommand(String strCommandText)
        {
            if (m_Conn == null)
                return null;

            DbCommand cmd = _ConstructCommand() as DbCommand;
            cmd.CommandText = strCommandText;
            cmd.Connection = m_Conn;
            cmd.Transaction = m_Trans;
            // A value of zero or less leaves the provider's default timeout on the command; an
            // m_CommandTimeout of 120 sets 120 seconds.
            if (m_CommandTimeout > 0)
                cmd.CommandTimeout = m_CommandTimeout;

            return cmd as TDbCommand;
        }

        public virtual TDbCommand CreateCommand(String strCommandText, Dictionary<string, object> parms)
        {
            // If the connection has been disposed, cmd is null here and is still passed to
            // BindParameters.
            TDbCommand cmd = CreateCommand(strCommandText);
            BindParameters(cmd, parms);
            return cmd;
        }

        /// <summary>
        /// Rebinds an existing command to this instance's connection and current transaction,
        /// replacing whatever it was bound to before.
        /// </summary>
        public void AttachToCommand(DbCommand cmd)
        {
            cmd.Connection = m_Conn;
            cmd.Transaction = m_Trans;
        }

        public void AttachToCommand(DbDataAdapter da)
        {
            // Commands the adapter lacks are skipped, so a select-only adapter has just its
            // SelectCommand rebound.
            if (da.SelectCommand != null)
                AttachToCommand(da.SelectCommand);
            if (da.InsertCommand != null)
                AttachToCommand(da.InsertCommand);
            if (da.UpdateCommand != null)
                AttachToCommand(da.UpdateCommand);
            if (da.DeleteCommand != null)
                AttachToCommand(da.DeleteCommand);
        }

        /// <summary>
        /// A two-level cache keyed first by connection string and then by a caller key, guarded by
        /// m_Lock. Every lookup resolves to a connection and uses that connection's
        /// ConnectionString, so providers, assistants and commands that yield the same string share
        /// entries.
        /// </summary>
        public class DbConnecionBaseCache<TCacheObject>
        {
            /// <summary>
            /// Builds the object for a key that is not yet cached.
            /// </summary>
            public delegate TCacheObject CacheObjectDelegate(DbConnection conn);
            /// <summary>
            /// Receives the cached object and returns the value that replaces it.
            /// </summary>
            public delegate TCacheObject CacheObjectDelegateOverride(DbConnection conn, TCacheObject objExisting);
            private object m_Lock = new object();
            /// <summary>
            /// ConnectionString -> "key" -> Object
            /// </summary>
            private Dictionary<string, Dictionary<string, TCacheObject>> m_Cache =
                                                                    new Dictionary<string, Dictionary<string, TCacheObject>>();

            /// <summary>
            /// Every Register overload passes two handlers that both return obj, so obj is stored
            /// whether the key is new or already present.
            /// </summary>
            public void Register(string connectionString, string key, TCacheObject obj)
            {
                this.Get(connectionString, key, delegate(DbConnection conn) { return obj; },
                    delegate(DbConnection c, TCacheObject o) { return obj; });
            }

            public void Register(TConnectionProvider provider, string key, TCacheObject obj)
            {
                this.Get(provider, key, delegate(DbConnection conn) { return obj; },
                    delegate(DbConnection c, TCacheObject o) { return obj; });
            }

            public void Register(TConnectionAssistant assistant, string key, TCacheObject obj)
            {
                this.Get(assistant, key, delegate(DbConnection conn) { return obj; },
                    delegate(DbConnection c, TCacheObject o) { return obj; });
            }

            public void Register(TDbCommand cmd, string key, TCacheObject obj)
            {
                this.Get(cmd, key, delegate(DbConnection conn) { return obj; },
                    delegate(DbConnection c, TCacheObject o) { return obj; });
            }

            public void Register(TDbConnection conn, string key, TCacheObject obj)
            {
                this.Get(conn, key, delegate(DbConnection c) { return obj; },
                    delegate(DbConnection c, TCacheObject o) { return obj; });
            }

            public TCacheObject Get(string connectionString, string key,
                                    CacheObjectDelegate newHandler = null,
                                    CacheObjectDelegateOverride ovrHandler = null)
            {
                // A temporary provider is built only to reach a connection, and it is disposed in
                // finally even if the lookup throws.
                TConnectionProvider provider = ConnectionProvider<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>._ConstructProvider(connectionString);
                try
                {
                    return this.Get(provider, key, newHandler, ovrHandler);
                }
                finally
                {
                    if (provider != null)
                        ((IDisposable)provider).Dispose();
                }
            }

            public TCacheObject Get(TConnectionProvider provider, string key,
                                    CacheObjectDelegate newHandler = null,
                                    CacheObjectDelegateOverride ovrHandler = null)
            {
                // The connection serves only as the source of the cache key and as the handlers'
                // argument; afterwards it is disposed and ReleaseConnection is called, so handlers
                // must not keep it.
                TDbConnection conn = provider.CreateConnection(false);
                try
                {
                    return this.Get(conn, key, newHandler, ovrHandler);
                }
                finally
                {
                    if (conn != null)
                        conn.Dispose();
                    provider.ReleaseConnection();
                }
            }

            public TCacheObject Get(TConnectionAssistant assistant, string key,
                                    CacheObjectDelegate newHandler = null,
                                    CacheObjectDelegateOverride ovrHandler = null)
            {
                // Uses the assistant's connection, which is null after the assistant is disposed,
                // and then the lookup throws when it reads the connection string.
                return this.Get(assistant.Connection, key, newHandler, ovrHandler);
            }

            public TCacheObject Get(TDbCommand cmd, string key,
                                    CacheObjectDelegate newHandler = null,
                                    CacheObjectDelegateOverride ovrHandler = null)
            {
                // If the command's connection is not a TDbConnection, the as cast yields null and
                // the lookup throws when it reads the connection string.
                return this.Get(cmd.Connection as TDbConnection, key, newHandler, ovrHandler);
            }

            public TCacheObject Get(TDbConnection conn, string key,
                                    CacheObjectDelegate newHandler = null,
                                    CacheObjectDelegateOverride ovrHandler = null)
            {
                // The handlers run inside this lock, so a slow newHandler or ovrHandler blocks
                // every other lookup on the same cache instance.
                lock (m_Lock)
                {
                    string connectionString = conn.ConnectionString;
                    Dictionary<string, TCacheObject> objsConnection = null;
                    if (!m_Cache.TryGetValue(connectionString, out objsConnection))
                    {
                        // A per-connection-string dictionary is created on first use, even when
                        // nothing ends up stored in it.
                        objsConnection = new Dictionary<string, TCacheObject>();
                        m_Cache.Add(connectionString, objsConnection);
                    }

                    TCacheObject cachedObject;
                    cachedObject = default(TCacheObject);
                    // There are four cases. A missing key with a newHandler is built and stored. A
                    // missing key without one returns default(TCacheObject) and stores nothing. A
                    // present key with an ovrHandler is replaced by that handler's result. A
                    // present key without one returns the cached value unchanged.
                    if (!objsConnection.TryGetValue(key, out cachedObject))
                    {
                        if (newHandler != null)
                        {
                            cachedObject = newHandler(conn);
                            objsConnection[key] = cachedObject;
                        }
                    }
                    else
                        if (ovrHandler != null)
                        {
                            cachedObject = ovrHandler(conn, cachedObject);
                            objsConnection[key] = cachedObject;
                        }
                    return cachedObject;
                } // lock
            }
        }
    }
}
