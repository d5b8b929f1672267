/*
 * Builds database connection settings from configuration entries, connection strings,
 * configuration nodes or key/value sets, and hands out connections and connection assistants under
 * an optional limit on concurrent requests. Each parsing constructor passes its input to
 * ParseConnectionProperties. That method takes out the shared options (timeouts, dry run,
 * encryption profile, connection code, request limit) and gives the remaining keys to the derived
 * ProcessParsedConnection. ConnectionString later rebuilds text from BuildConnectionStringElements
 * plus the connection timeout. The generic subclass binds a provider to its assistant, connection,
 * transaction and command types, and when a limit is set each successful CreateConnection or
 * Connect holds one semaphore slot until ReleaseConnection.
 */
namespace EVRIVIK.DataAccess
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Configuration;
	using System.Data.Common;
	using System.Reflection;
	using System.Threading;

	using EVRIVIK.Common;
	using EVRIVIK.Configuration;
	using EVRIVIK.Security.Crypt;

	/// <summary>
	/// Derived classes must implement ProcessParsedConnection and override
	/// BuildConnectionStringElements, whose base version throws NotSupportedException, before
	/// ConnectionString or MaskedConnectionString can be read.
	/// </summary>
	public abstract class ConnectionProvider :
		IDisposable
	{
		//
		// The encrypted properties are hard-coded to avoid expensive reflection usage.
		//
		private static readonly string[] s_DefaultEncryptableFields = new string[]
		{
			"UserName",
			"User",
			"Usr",
			"Uid",
			"Usr Id",
			"User Id",
			"Login",
			"User Name",
			"Password",
			"Pwd",
			"Server",
			"Data Source",
			"Port",
			"Database",
			"Initial Catalog",
		};

		/// <summary>
		/// Returns null when the name is empty, has no entry in the configuration file, or maps to
		/// an empty connection string; otherwise builds the provider through its string
		/// constructor. The configuration name then becomes the connection code, replacing any CODE
		/// key parsed from the string: name "Main" with "CODE=X" inside yields ConnectionCode
		/// "Main".
		/// </summary>
		public static ConnectionProvider FromConfiguration(Type tpProvider, string strConnectionStringName)
		{
			if (strConnectionStringName.IsNullOrEmpty())
				return null;
			ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings[strConnectionStringName];
			if (cs == null)
				return null;
            string strConnection = cs.ConnectionString;
			if (strConnection.IsNullOrEmpty())
				return null;

			ConnectionProvider provider = _ConstructProvider(tpProvider, strConnection);
			provider.m_ConnectionCode = strConnectionStringName;
			return provider;
		}

		/// <summary>
		/// Picks a public constructor taking one argument of obj's runtime type, so a string
		/// reaches the string constructor and a ConfigurationNode the node constructor; returns
		/// null when no such constructor exists or the result is not a ConnectionProvider.
		/// </summary>
		public static ConnectionProvider _ConstructProvider(Type tpProvider, object obj)
		{
			if (obj == null)
				return null;

			Type tpConnectionArg = obj.GetType();
			Type[] args = new Type[] { tpConnectionArg };

			ConstructorInfo ci = tpProvider.GetConstructor(args);
			if (ci == null)
				return null;

			return ci.Invoke(new object[] { obj }) as ConnectionProvider;
		}

		/// <summary>
		/// Same constructor lookup as _ConstructProvider, applied to a DbConnection type; callers
		/// pass the built connection string as the token.
		/// </summary>
		public static DbConnection _ConstructConnection(Type tpConnection, object objConnectionToken)
		{
			if (objConnectionToken == null)
				return null;

			Type tpCS = objConnectionToken.GetType();
			Type[] args = new Type[] { tpCS };

			// Mono has no OLE DB: a connection made there, even one whose constructor throws, is
			// finalised later and its finaliser ends the process, so none is made.
			if ((tpConnection == typeof(System.Data.OleDb.OleDbConnection)) && (Type.GetType("Mono.Runtime") != null))
				throw new NotSupportedException("OLE DB is not available on this runtime.");

			ConstructorInfo ci = tpConnection.GetConstructor(args);
			if (ci == null)
				return null;

			return ci.Invoke(new object[] { objConnectionToken }) as DbConnection;
		}

		/// <summary>
		/// Written into the built string under m_ConnectionTimeoutProperty only when greater than
		/// zero.
		/// </summary>
		protected int m_ConnectionTimeout;
		protected int m_CommandTimeout;
		/// <summary>
		/// Driver-specific key for the connection timeout; empty until a ConnectionTimeoutProperty
		/// entry sets it or InitConnectionTimeoutProperty fills it lazily.
		/// </summary>
		protected string m_ConnectionTimeoutProperty = "";
		protected bool m_DryRun;
		protected string m_ConnectionCode = "";
		protected string m_DataEncryptionProfile = "";

		//
		// Simple concurrent connection requests limiter
		//
		private int m_ConnectionRequestsLimit;
		private object m_ConnectionRequestsLock = new object();
		private Semaphore m_ConnectionRequestsSemaphore;
		/// <summary>
		/// -1 makes WaitOne wait indefinitely; any other value is the milliseconds WaitSemaphore
		/// waits before throwing ClusterNodeBusyException.
		/// </summary>
		internal int m_ConnectionSemaphoreTimeout = -1;

		protected ConnectionProvider()
		{
		}

		/// <summary>
		/// Copies settings rather than sharing state: assigning ConnectionRequestsLimit through the
		/// property gives the copy its own semaphore with the same limit.
		/// </summary>
		protected ConnectionProvider(ConnectionProvider provSrc)
		{
			CommandTimeout = provSrc.m_CommandTimeout;
			ConnectionTimeout = provSrc.m_ConnectionTimeout;
			m_ConnectionTimeoutProperty = provSrc.m_ConnectionTimeoutProperty;
			m_DryRun = provSrc.m_DryRun;
			m_ConnectionCode = provSrc.m_ConnectionCode;
			m_DataEncryptionProfile = provSrc.m_DataEncryptionProfile;
			ConnectionRequestsLimit = provSrc.m_ConnectionRequestsLimit;
		}

		protected ConnectionProvider(string connectionString)
		{
			ParseConnectionString(connectionString);
		}

		protected ConnectionProvider(ConfigurationNode cfg)
		{
			ParseConfigurationNode(cfg);
		}

		protected ConnectionProvider(NameValueCollection nvc)
		{
			ParseConnectionProperties(new NameValueCollectionAssistant(nvc));
		}

		/// <summary>
		/// Copies the pairs into a NameValueCollection so dictionary input follows the same parsing
		/// path as the NameValueCollection constructor.
		/// </summary>
		protected ConnectionProvider(Dictionary<string, string> props)
		{
			NameValueCollection nvc = new NameValueCollection();
			foreach (KeyValuePair<string, string> pair in props)
				nvc[pair.Key] = pair.Value;
			ParseConnectionProperties(new NameValueCollectionAssistant(nvc));
		}

		public int ConnectionTimeout
		{
			get
			{
				return m_ConnectionTimeout;
			}
			set
			{
				m_ConnectionTimeout = value;
			}
		}

		/// <summary>
		/// Derived classes return their driver's timeout key name; the empty default means no
		/// timeout is written unless configuration names a key.
		/// </summary>
		protected virtual string InitConnectionTimeoutProperty()
		{
			return "";
		}

		public int CommandTimeout
		{
			get
			{
				return m_CommandTimeout;
			}
			set
			{
				m_CommandTimeout = value;
			}
		}

		public delegate string AdjustmentHandler(string currentValue);

		public int ConnectionRequestsLimit
		{
			get
			{
				return m_ConnectionRequestsLimit;
			}
			set
			{
				// An unchanged value keeps the existing semaphore. Otherwise the old one is closed
				// and a new one is created with all slots free; zero or a negative limit leaves no
				// semaphore, so waits and releases become no-ops. Limit 3: a fourth concurrent
				// request blocks in WaitSemaphore.
				if (m_ConnectionRequestsLimit != value)
				{
					m_ConnectionRequestsLimit = value;
					lock (m_ConnectionRequestsLock)
					{
						if (m_ConnectionRequestsSemaphore != null)
							m_ConnectionRequestsSemaphore.Close();
						m_ConnectionRequestsSemaphore = m_ConnectionRequestsLimit > 0 ? new Semaphore(m_ConnectionRequestsLimit, m_ConnectionRequestsLimit) : null;
					}
				}
			}
		}

		public string ConnectionString
		{
			get
			{
				return BuildConnectionString(false);
			}
		}

		public string MaskedConnectionString
		{
			get
			{
				return BuildConnectionString(true);
			}
		}

		/// <summary>
		/// Validation runs first, so an invalid configuration throws ArgumentException carrying the
		/// reason from IsConnectionStringValid. The timeout is added after the derived elements and
		/// overwrites any element with the same key.
		/// </summary>
		protected virtual string BuildConnectionString(bool bSecure)
		{
			string strReason = "";
			if (!IsConnectionStringValid(ref strReason))
				throw new ArgumentException("Connection string is invalid: " + strReason);

			NameValueCollection nvc = BuildConnectionStringElements(bSecure);
			if (m_ConnectionTimeoutProperty.IsNullOrEmpty())
				m_ConnectionTimeoutProperty = InitConnectionTimeoutProperty();
			if (!m_ConnectionTimeoutProperty.IsNullOrEmpty() && m_ConnectionTimeout > 0)
				nvc[m_ConnectionTimeoutProperty] = m_ConnectionTimeout.ToString();

			// Elements are joined as key=value pairs separated by semicolons.
			string strResult = ((NameValueCollectionAssistant)nvc).BuildText(";", "=");

			return strResult;
		}

		protected virtual NameValueCollection BuildConnectionStringElements(bool bSecure)
		{
			throw new NotSupportedException("Must be overridden by the derived class.");
		}

		protected virtual bool IsConnectionStringValid(ref string reason)
		{
			return true;
		}

		protected virtual void ParseConfigurationNode(ConfigurationNode cfg)
		{
			ParseConnectionProperties(new NameValueCollectionAssistant(cfg.PropertyBag));
		}

		protected virtual void ParseConnectionString(string strConnectionString)
		{
			ParseConnectionProperties(new NameValueCollectionAssistant(strConnectionString));
		}

		/// <summary>
		/// Keys are compared case-sensitively, except the encryption profile names, which are
		/// upper-cased first. Recognised keys are stored on this instance and removed, so
		/// ProcessParsedConnection sees only the remaining driver properties.
		/// </summary>
		protected virtual void ParseConnectionProperties(NameValueCollectionAssistant nvca)
		{
			if (m_ConnectionTimeoutProperty.IsNullOrEmpty())
				m_ConnectionTimeoutProperty = InitConnectionTimeoutProperty();
			List<string> lstNamesToRemove = new List<string>();
			foreach (string strName in nvca.Collection)
			{
				// m_ConnectionTimeoutProperty is tested as each key is reached, so a
				// ConnectionTimeoutProperty entry only affects keys that come after it in the
				// collection.
				if (strName == "ConnectionTimeout" ||
					strName == "Connection Timeout" ||
					strName == "ConnectTimeout" ||
					strName == "Connect Timeout" ||
					strName == "Timeout" ||
					!m_ConnectionTimeoutProperty.IsNullOrEmpty() && strName == m_ConnectionTimeoutProperty
					)
				{
					m_ConnectionTimeout = nvca[strName];
					lstNamesToRemove.Add(strName);
				}
				else if (strName == "ConnectionTimeoutProperty")
				{
					m_ConnectionTimeoutProperty = nvca[strName];
					lstNamesToRemove.Add(strName);
				}
				else if (
					strName == "CommandTimeout" ||
					strName == "DefaultCommandTimeout" ||
					strName == "Default Command Timeout" ||
					strName == "Command Timeout"
					)
				{
					m_CommandTimeout = nvca[strName];
					lstNamesToRemove.Add(strName);
				}
				else if (strName == "ConnectionRequestsLimit")
				{
					// Goes through the property setter so the semaphore is created along with the
					// limit.
					ConnectionRequestsLimit = nvca[strName];
					lstNamesToRemove.Add(strName);
				}
				else if (strName == "DRY_RUN" || strName == "DRYRUN")
				{
					m_DryRun = nvca[strName];
					lstNamesToRemove.Add(strName);
				}
				else if (
					strName.ToUpper() == "ENCRYPTION" ||
					strName.ToUpper() == "ENCRYPTIONPROFILE" ||
					strName.ToUpper() == "ENCRYPTION_PROFILE" ||
					strName.ToUpper() == "DATAENCRYPTION" ||
					strName.ToUpper() == "DATA_ENCRYPTION" ||
					strName.ToUpper() == "DATAENCRYPTIONPROFILE" ||
					strName.ToUpper() == "DATA_ENCRYPTION_PROFILE"
					)
				{
					m_DataEncryptionProfile = nvca[strName];
					lstNamesToRemove.Add(strName);
				}
				else if (strName == "ConnectionCode" || strName == "CODE")
				{
					m_ConnectionCode = nvca[strName];
					lstNamesToRemove.Add(strName);
				}
			}
			// Removal happens after the loop because changing a NameValueCollection while
			// enumerating it throws InvalidOperationException.
			foreach (string strName in lstNamesToRemove)
				nvca.Collection.Remove(strName);

			nvca.ResetCache();
			// Called after ResetCache, so the derived class works on the reduced collection.
			ProcessParsedConnection(nvca);
		}

		public string ConnectionCode
		{
			get
			{
				return m_ConnectionCode;
			}
		}

		public string DataEncryptionProfile
		{
			get
			{
				return m_DataEncryptionProfile;
			}
		}

		protected abstract void ProcessParsedConnection(NameValueCollectionAssistant nvca);

		/// <summary>
		/// AdjustValues resolves these names as public members of the concrete type; names
		/// containing spaces, such as "User Id", can never match a member and are skipped.
		/// </summary>
		protected virtual string[] EncryprtableFields
		{
			get
			{
				//
				// Must be overridden by the derived class to explicitly specify the encryptable fields.
				//
				return s_DefaultEncryptableFields;
			}
		}

		/// <summary>
		/// Runs each named public string property or field through the handler and writes the
		/// result back; with no arguments, every EncryprtableFields member is decrypted with
		/// DefaultAdjustment. For example, a public string Password property holding ciphertext is
		/// replaced by its plain text.
		/// </summary>
		public void AdjustValues(string[] properties = null, AdjustmentHandler handler = null)
		{
			Type tpThis = this.GetType();
			if (handler == null)
				handler = new AdjustmentHandler(DefaultAdjustment);

			if (properties == null)
				properties = EncryprtableFields;
			//
			// Reflect properties
			//
			foreach (string strProperty in properties)
			{
				// A property wins over a field of the same name; members that are missing or not
				// of type string are skipped.
				PropertyInfo pi = tpThis.GetProperty(strProperty);
				FieldInfo fi = tpThis.GetField(strProperty);
				//
				// Skip invalid properties
				//
				if (pi != null)
				{
					if (!pi.PropertyType.Equals(typeof(string)))
						continue;
				}
				else if (fi != null)
				{
					if (!fi.FieldType.Equals(typeof(string)))
						continue;

				}
				else
					continue;
				//
				// Begin adjustment
				//
				object objValue = (pi != null) ? pi.GetValue(this, null) : fi.GetValue(this);
				// Null values are left untouched and never reach the handler.
				if (objValue != null)
				{
					string strValue = objValue.ToString();

					strValue = handler(strValue);

					if (pi != null)
						pi.SetValue(this, strValue, null);
					else if (fi != null)
						fi.SetValue(this, strValue);
				}
			}
		}

		/// <summary>
		/// Default handler for AdjustValues, decrypting with Symmetric.Decrypt.
		/// </summary>
		protected string DefaultAdjustment(string value)
		{
			return Symmetric.Decrypt(value);
		}

		protected void WaitSemaphore()
		{
			Semaphore ss = null;
			// Only the reference is read under the lock, so the wait below blocks without holding
			// m_ConnectionRequestsLock.
			lock (m_ConnectionRequestsLock)
				ss = m_ConnectionRequestsSemaphore;
			if (ss != null)
			{
				bool bRes = ss.WaitOne(m_ConnectionSemaphoreTimeout, false);
				if (!bRes)
					throw new ClusterNodeBusyException();
			}
		}

		protected void ReleaseSemaphore()
		{
			Semaphore ss = null;
			lock (m_ConnectionRequestsLock)
				ss = m_ConnectionRequestsSemaphore;
			if (ss != null)
				ss.Release();
		}

		/// <summary>
		/// Links the assistant to this provider and passes it the command timeout, dry-run flag and
		/// the masked connection string; building the string validates again and can throw.
		/// </summary>
		protected void Attach(ConnectionAssistant ca)
		{
			ca.m_Parent = this;
			ca.CommandTimeout = m_CommandTimeout;
			ca.DryRun = m_DryRun;
			ca.SecureConnectionString = BuildConnectionString(true);
		}

		/// <summary>
		/// Gives back the slot taken by CreateConnection or Connect; has no effect when no limit is
		/// set.
		/// </summary>
		public void ReleaseConnection()
		{
			ReleaseSemaphore();
		}

		#region IDisposable Members

		/// <summary>
		/// Closes the semaphore so later waits and releases find no limiter.
		/// </summary>
		public virtual void Dispose()
		{
			if (m_ConnectionRequestsSemaphore != null)
			{
				m_ConnectionRequestsSemaphore.Close();
				m_ConnectionRequestsSemaphore = null;
			}
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	/// <summary>
	/// The self-referencing constraints let the static helpers and Connect return the concrete
	/// provider, assistant and connection types without casts at the call site.
	/// </summary>
	public abstract class ConnectionProvider<
		TConnectionProvider,
		TConnectionAssistant,
		TDbConnection,
		TDbTransaction,
		TDbCommand
	>
		: ConnectionProvider
		where TConnectionProvider : ConnectionProvider<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>
		where TConnectionAssistant : ConnectionAssistant<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>
		where TDbConnection : DbConnection
		where TDbTransaction : DbTransaction
		where TDbCommand : DbCommand
	{
		/// <summary>
		/// Typed wrappers over the base helpers; the as casts return null when the constructed
		/// object is of another type.
		/// </summary>
		public static new TConnectionProvider FromConfiguration(string strConnectionStringName)
		{
			return ConnectionProvider.FromConfiguration(typeof(TConnectionProvider), strConnectionStringName) as TConnectionProvider;
		}

		public static new TConnectionProvider _ConstructProvider(object obj)
		{
			return ConnectionProvider._ConstructProvider(typeof(TConnectionProvider), obj) as TConnectionProvider;
        }

        public static new TDbConnection _ConstructConnection(object objToken)
        {
            return ConnectionProvider._ConstructConnection(typeof(TDbConnection), objToken) as TDbConnection;
        }

        protected ConnectionProvider()
        {
        }

        protected ConnectionProvider(ConnectionProvider provSrc) :
            base(provSrc)
		{
		}

		protected ConnectionProvider(string connectionString) :
			base(connectionString)
		{
		}

		protected ConnectionProvider(ConfigurationNode cfg) :
			base(cfg)
		{
		}

		protected ConnectionProvider(NameValueCollection nvc) :
			base(nvc)
		{
		}

		protected ConnectionProvider(Dictionary<string, string> props) :
			base(props)
		{
		}

		public TDbConnection CreateConnection()
        {
            return CreateConnection(true);
        }

        /// <summary>
        /// Takes a slot before building the connection. On any failure the partial connection is
        /// disposed and the slot returned before rethrowing; on success the caller owns both the
        /// connection and the slot.
        /// </summary>
        public TDbConnection CreateConnection(bool bOpen)
        {
            WaitSemaphore();
            TDbConnection conn = null;
            try
            {
                conn = _ConstructConnection(ConnectionString);
                if (bOpen)
                    conn.Open();
            }
            catch
            {
                if (conn != null)
                    conn.Dispose();
                ReleaseConnection();
                throw;
            }
            return conn;
        }

        /// <summary>
        /// The connection is always opened, because BeginTransaction needs an open connection.
        /// </summary>
        public TDbConnection CreateConnection(out TDbTransaction trans)
		{
			TDbConnection conn = CreateConnection(true);
			trans = conn.BeginTransaction() as TDbTransaction;
			return conn;
		}

		public TConnectionAssistant Connect()
		{
			return Connect(false);
        }

        /// <summary>
        /// The slot is taken before the assistant is built and returned only if construction or
        /// Attach fails.
        /// </summary>
        public TConnectionAssistant Connect(bool bTransaction)
        {
            WaitSemaphore();
            try
            {
                TConnectionAssistant db = ConnectionAssistant<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>._ConstructAssistant(ConnectionString, bTransaction);
                Attach(db);
                return db;
            }
            catch (Exception exception)
            {
                ReleaseConnection();
                throw exception;
            }
        }

		public TConnectionAssistant Connect(System.Data.IsolationLevel iso)
		{
			WaitSemaphore();
			try
			{
				TConnectionAssistant db = ConnectionAssistant<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>._ConstructAssistant(ConnectionString, iso);
				Attach(db);
				return db;
			}
			catch (Exception exception)
			{
				ReleaseConnection();
				throw exception;
			}
		}

		/// <summary>
		/// Retries once after a DbException, clearing the driver pool in between so broken pooled
		/// connections are dropped; a second failure propagates. Without a transaction,
		/// AbortTransaction is called on the new assistant before it is returned.
		/// </summary>
		public virtual TConnectionAssistant ResilientConnect(bool bTransaction)
        {
            TConnectionAssistant tca = null;
            try
            {
                tca = Connect(bTransaction);
            }
            catch (DbException)
            {
                ClearPool();
                tca = Connect(bTransaction);
            }
            if (!bTransaction)
                tca.AbortTransaction();
            return tca;
        }

		/// <summary>
		/// Same single retry as the bool overload, without the AbortTransaction step.
		/// </summary>
		public virtual TConnectionAssistant ResilientConnect(System.Data.IsolationLevel level)
		{
			TConnectionAssistant tca = null;
			try
			{
				tca = Connect(level);
			}
			catch (DbException)
			{
				ClearPool();
				tca = Connect(level);
			}
			return tca;
		}

		/// <summary>
		/// Looks for a public static ClearPool method on the connection type that takes that
		/// connection type. All exceptions are swallowed, so this is a no-op when the method is
		/// missing or any step fails.
		/// </summary>
		public virtual void ClearPool()
        {
            try
            {
                MethodInfo mi = typeof(TDbConnection).GetMethod("ClearPool", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(TDbConnection) }, null);
                if (mi != null)
                {
                    // The unopened connection takes a slot like any other; the finally returns it,
                    // and the using disposes the connection afterwards.
                    using (TDbConnection conn = CreateConnection(false))
                    {
                        try
                        {
                            mi.Invoke(null, new object[] { conn });
                        }
                        finally
                        {
                            ReleaseConnection();
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
