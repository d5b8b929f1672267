using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

using EVRIVIK.Common;
using EVRIVIK.Configuration;

namespace EVRIVIK.DataAccess
    {
    /// <summary>
    /// Cluster that accepts only SqlConnectionProvider members and hands out SqlConnectionAssistant
    /// objects. The base cluster decides which provider serves each Connect call.
    /// </summary>
    public class SqlConnectionCluster: ConnectionCluster
        {

        public SqlConnectionCluster(List<ConnectionProvider> lstProviders): base(lstProviders)
            {}

        public SqlConnectionCluster(ConfigurationNode cfgNode): base(cfgNode)
            {}

        protected override bool VerifyProviderType(ConnectionProvider provider)
            {
            return (provider is SqlConnectionProvider);
            }

        protected override ConnectionProvider ConstructProvider(ConfigurationNode cfgProvieder)
            {
            return new SqlConnectionProvider(cfgProvieder);
            }

        /// <summary>
        /// Each 'new' overload narrows the base result by cast, so it holds only while every
        /// provider in the cluster is a SqlConnectionProvider.
        /// </summary>
        public new SqlConnectionAssistant Connect()
            {
            return (SqlConnectionAssistant) base.Connect();
            }

        public new SqlConnectionAssistant Connect(bool bTransaction)
            {
            return (SqlConnectionAssistant) base.Connect(bTransaction);
            }

        public new SqlConnectionAssistant Connect(IsolationLevel iso)
            {
            return (SqlConnectionAssistant) base.Connect(iso);
            }

        protected override ConnectionAssistant Connect(ConnectionProvider prov, Predicate pred)
            {
            // Connection options are picked by priority: a required transaction wins, then an
            // explicit isolation level, and only then a plain connection. A predicate asking for
            // both gets a transaction with the provider's default isolation.
            SqlConnectionProvider sql_prov = (SqlConnectionProvider)prov;
            if(pred.TransactionRequired)
                return sql_prov.Connect(pred.TransactionRequired);
            if(pred.IsolationLevelRequired)
                return sql_prov.Connect(pred.IsolationLevel);
            return sql_prov.Connect();
            }
        }

    public class SqlConnectionAssistant :
                    ConnectionAssistant
                            <   SqlConnectionProvider,
                                SqlConnectionAssistant,
                                SqlConnection, SqlTransaction, SqlCommand
                            >
        {
        public SqlConnectionAssistant(string strConnection) : base(strConnection)
            {}

        public SqlConnectionAssistant(string strConnection, bool bTransaction) : base(strConnection, bTransaction)
            {}

        public SqlConnectionAssistant(string strConnection, IsolationLevel iso) : base(strConnection, iso)
            {}

        /// <summary>
        /// A session-owned application lock taken through LockConnection is released here, before
        /// the assistant is gone, because the release statement has to run on this same session.
        /// </summary>
        protected override void ExecuteDbSpecificDispose()
            {
            base.ExecuteDbSpecificDispose();
            if(m_LockProxy != null)
                {
                m_LockProxy.Dispose();
                m_LockProxy = null;
                }
            }

        /// <summary>
        /// Returns <see cref="EVRIVIK.Security.Crypt.EncryptionImplementation"/> object which encapsulates
        /// encryption keys and algorithm setup with the database
        /// </summary>
        public EVRIVIK.Security.Crypt.EncryptionImplementation DataEncryption
            {
            get { return SqlDataPersistenceAssistant.LoadEncryption(this); }
            }

        protected override void _ActivateSnapshotIsolation()
            {
            using (SqlCommand cmd_transiso = CreateCommand("SET TRANSACTION ISOLATION LEVEL SNAPSHOT"))
                {
                cmd_transiso.ExecuteNonQuery();
                }
            }

        /// <summary>
        /// Only nulls, value types, strings, DateTime, byte arrays and the three
        /// SqlParameterAssistant list and string types are bound. Any other reference type is
        /// skipped silently, so the command gets no parameter with that name.
        /// </summary>
        protected override void BindParameters(SqlCommand cmd, Dictionary<string, object> parms)
            {
            if (parms != null)
                {
                //For security purposes we need to make sure the sql command gets its
                //  proper typing instead of leaving it open to aut-detection
                foreach (string sKey in parms.Keys)
                    {
                    // Keys are normalized by FixSqlParamName, so two keys that normalize to the
                    // same name add two parameters with one name.
                    string sName = sKey;
                    sName = sName.FixSqlParamName();

                    object objVal = parms[sKey];

                    // Null and DBNull both bind as DBNull.Value, so a parameter is always added
                    // even when no value is known.
                    if (objVal == null || objVal is DBNull)
                        {
                        //Specific Check for null / DBNull
                        cmd.Parameters.AddWithValue(sName, DBNull.Value);
                        continue;
                        }

                    Type type = objVal.GetType();
                    //Support value types
                    if ((type.IsValueType==false) &&  //Value types
                        type.Equals(typeof(string))==false &&  //string type
                        type.Equals(typeof(DateTime)) == false &&  //dateTime type
                        type.Equals(typeof(byte[])) == false &&  //byte array type
                        type.Equals(typeof(SqlParameterAssistant.StringList)) == false && //AD.NET SqlCommand List of things variant
                        type.Equals(typeof(SqlParameterAssistant.StringParam)) == false && //AD.NET SqlCommand Nullable character data variant
                        type.Equals(typeof(SqlParameterAssistant.IntList)) == false //AD.NET SqlCommand Nullable Integer data variant
                       )
                        continue;

                    // Each known type goes to its own typed helper, so SQL Server does not have to
                    // infer the type. Everything else that passed the filter above (value types,
                    // byte arrays) falls through to AddWithValue.
                    if (type.Equals(typeof(DateTime)))
                        cmd.Parameters.AddWithDateTimeValue(sName, ((DateTime)objVal.AssistedObjectValue()));
                    else
                        if (type.Equals(typeof(string)))
                            cmd.Parameters.AddWithVarCharValue(sName, ((string)objVal.AssistedObjectValue()));
                        else
                            if (type.Equals(typeof(SqlParameterAssistant.StringParam)))
                                cmd.Parameters.AddWithStringValue(sName, (SqlParameterAssistant.StringParam)objVal);
                            else
                                if (type.Equals(typeof(SqlParameterAssistant.StringList)))
                                    cmd.Parameters.AddWithListValue(sName, (SqlParameterAssistant.StringList)objVal);
                                else
                                    if (type.Equals(typeof(SqlParameterAssistant.IntList)))
                                        cmd.Parameters.AddWithListValue(sName, (SqlParameterAssistant.IntList)objVal);
                                    else
                                        cmd.Parameters.AddWithValue(sName, objVal);
                    }
                }
            }

        /// <summary>
        /// The defaults keep source identity values and nulls and take a table lock for the whole
        /// copy.
        /// </summary>
        public SqlBulkCopyAssistant CreateBulkCopy(string strDestinationTable)
            {
            return CreateBulkCopy(	strDestinationTable,
                                    SqlBulkCopyOptions.KeepIdentity |
                                    SqlBulkCopyOptions.TableLock |
                                    SqlBulkCopyOptions.KeepNulls
                                    );
            }

        public SqlBulkCopyAssistant CreateBulkCopy(	string strDestinationTable,
                                                    SqlBulkCopyOptions options
                                                    )
            {
            // Without an open connection no bulk copy can be built, so callers must handle a null
            // result.
            if (this.Connection == null)
                return null;

            SqlBulkCopy bc = new SqlBulkCopy(this.Connection, options, this.Transaction);
            // Rows go to the server in batches of 10000, so a failure part way through affects
            // only the current batch unless a transaction covers the copy.
            bc.BatchSize = 10000;
            //CommandTimeout is prevalent over BulkCopyTimeout(can't be specified at the same time) 
            //  unless user specified further (non-default) BulkCopyTimeout
            if (m_CommandTimeout > 0)
                bc.BulkCopyTimeout = m_CommandTimeout;
            // A command timeout of zero or less leaves SqlBulkCopy's own default timeout in place.
            bc.DestinationTableName = strDestinationTable;
            return new SqlBulkCopyAssistant(bc);
            }

        //Application locking support.
        //	Once the lock is acquired, normally it is not necessary to release it
        //	However, if it is supposed to be acquired for durations smaller than the
        //		connection's lifetime when the lock policy is Session, then it may be
        //		useful to acquire the lock in smaller increments then, to facilitate
        //		that, we do some automation here. The said automation will normally release the
        //		lock at the dispose of the assistant object taking it out.
        private class SessionAppLockProxy : IDisposable
            {
            internal SqlConnectionAssistant Parent;
            public string LockName;
            internal SessionAppLockProxy Previous;
            public void Dispose()
                {
                if(Parent != null)
                    {
                    Parent.ReleaseLock(LockName, "Session");
                    Parent = null;
                    }
                if(Previous != null)
                    {
                    Previous.Dispose();
                    Previous = null;
                    }
                }
            }

        private SessionAppLockProxy m_LockProxy = null;

        public void ApplyApplicationLock(string strLockName)
            {
            this.LockTransaction(strLockName);
            }

        /// <summary>
        /// sp_getapplock runs first and the proxy is set only after it returns, so a failed acquire
        /// never schedules a release.
        /// </summary>
        public void LockConnection(string strLockName)
            {
            Lock(strLockName, "Session");
            m_LockProxy = new SessionAppLockProxy(){Parent=this, LockName=strLockName, Previous=m_LockProxy};
            }


        /// <summary>
        /// Inside a transaction the lock goes away at commit or rollback. Without one it falls back
        /// to a session lock, which is released when the assistant is disposed.
        /// </summary>
        public void LockTransaction(string strLockName)
            {
            if (this.Transaction != null)
                Lock(strLockName, "Transaction");
            else
                LockConnection(strLockName);
            }

        private void Lock(string strLockName, string strOwner)
            {
            //ApplicationLock support.
            string sql = "exec sp_getapplock @Resource = @Resource, @LockMode = 'Exclusive', @LockOwner = @LockOwner";
            using (SqlCommand cmd = this.CreateCommand(sql))
                {
                // A null name or owner is sent as an empty string rather than as NULL.
                cmd.Parameters.AddWithValue("@Resource", strLockName ?? string.Empty);
                cmd.Parameters.AddWithValue("@LockOwner", strOwner ?? string.Empty);
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                }
            }

        private void ReleaseLock(string strLockName, string strOwner)
            {
            //ApplicationLock support.
            string sql = "exec sp_releaseapplock @Resource = @Resource, @LockOwner = @LockOwner";
            using (SqlCommand cmd = this.CreateCommand(sql))
                {
                cmd.Parameters.AddWithValue("@Resource", strLockName ?? string.Empty);
                cmd.Parameters.AddWithValue("@LockOwner", strOwner ?? string.Empty);
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                }
            }

        /// <summary>
        /// Retrieves current value for an id from a given sequence.
        /// Combines it with the requested amount and executes the increment - returning
        /// the assumingly allocated range to the caller.
        /// </summary>
        public Int64 ExecuteSequence(string sequenceTable, string sequence, int count, Int64 seedValue = 1)
            {
            // The allocation runs on its own connection built from ConnectionString, not on this
            // connection or its transaction.
            return IDServer.AllocateIDs(ConnectionString, sequenceTable, sequence, count, seedValue);
            }

        /// <summary>
        /// SQL 2012+. Executes SQL NEXT VALUE FOR function. It takes more significant
        /// locks than the sequence table technique (via IDServer) as the latter uses
        /// very partical update locks. However this method is supposed to be used
        /// in thouroughly orchestrated situations (a well designed home grown orchestration,
        /// or adequately brutal architectural components like SSIS). A stored procedure
        /// based in-database master orchestration seem to be the optimal scenario.
        /// </summary>
        public Int64 ExecuteSequence(string sequence)
            {
            // The sequence name is joined straight into the SQL text, so it has to be a valid and
            // properly quoted object name.
            string sql = "SELECT NEXT VALUE FOR "+sequence+" AS Sequence";
            using (SqlCommand cmd = this.CreateCommand(sql))
                {
                // NEXT VALUE FOR returns the sequence's own type, so the unboxing cast works only
                // for bigint sequences.
                return (Int64)(cmd.ExecuteScalar().AssistedObjectValue());
                }
            }

        /// <summary>
        /// Executes a batch of SQL commands (a script) on a given connection and 
        /// optional transaction.
        /// </summary>
        public static void ExecuteScript(string script, SqlConnection con, SqlTransaction trans)
            {
            // The whole script goes as one command, so GO separators are not understood here;
            // ExecuteBatch is for those.
            using(SqlCommand cmd = new SqlCommand(script, con))
                {
                if (trans != null)
                    cmd.Transaction = trans;

                cmd.ExecuteNonQuery();
                }
            }

        public static void ExecuteScript(string script, SqlConnection con)
            {
            SqlConnectionAssistant.ExecuteScript(script, con, null);
            }

        /// <summary>
        /// Executes a batch (T-SQL command separator GO separated batches) of
        /// SQL commands via the Server object
        /// Because we don't add assemblies at installation time, we want to make it not
        /// dependent on compile time knowledge of SMO. The solution is to load the
        /// assemblies at runtime. In that case the types won't be known at compile time 
        /// and we need to use reflection
        /// </summary>
        public static void ExecuteBatch(string batch, SqlConnection con)
            {
            //Load the SMO assemblies
            Assembly smoc =	Assembly.Load(
            "Microsoft.SqlServer.ConnectionInfo, Version=9.0.242.0, Culture=neutral, PublicKeyToken=89845DCD8080CC91"
            );
            Assembly smo =	Assembly.Load(
            "Microsoft.SqlServer.Smo, Version=9.0.242.0, Culture=neutral, PublicKeyToken=89845DCD8080CC91"
            );

            // The SMO types are resolved by name at run time. A missing assembly or type fails
            // here, or with a null reference on the calls that follow.
            Type srvcty = smo.GetType("Microsoft.SqlServer.Management.Smo.Server");
            Type srvctyc = smoc.GetType("Microsoft.SqlServer.Management.Common.ServerConnection");

            object servc = srvctyc.GetConstructor(new Type[1]{con.GetType()}).Invoke(new object[1]{con});
            object server = srvcty.GetConstructor(new Type[1]{servc.GetType()}).Invoke(new object[1]{servc});

            object servconn = srvcty.GetProperty("ConnectionContext").GetValue(server, null);

            // ServerConnection.ExecuteNonQuery splits the text on GO and runs each batch on the
            // given connection.
            System.Reflection.MethodInfo mi = servconn.GetType().GetMethod("ExecuteNonQuery", new Type[1]{batch.GetType()});
            mi.Invoke(servconn, new object[1]{batch});
            }

        }

    /// <summary>
    /// Owns the SqlBulkCopy. Dispose closes and releases it once; after that, Object returns null.
    /// </summary>
    public class SqlBulkCopyAssistant : IDisposable
        {
        private SqlBulkCopy m_BC;

        internal SqlBulkCopyAssistant(SqlBulkCopy bc)
            {
            this.m_BC = bc;
            }

        public SqlBulkCopy Object
            {
            get { return this.m_BC; }
            }

        public void Dispose()
            {
            if(this.m_BC != null)
                {
                this.m_BC.Close();
                ((IDisposable)this.m_BC).Dispose();
                this.m_BC = null;
                }
            }
        }
    }
