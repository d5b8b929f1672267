using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using EVRIVIK.Common;
using EVRIVIK.Configuration;
using EVRIVIK.Security.Crypt;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Provider of System.Data.SqlClient.SqlConnection
    /// </summary>
    public class SqlConnectionProvider :
            ConnectionProvider<
                SqlConnectionProvider,
                SqlConnectionAssistant,
                SqlConnection,
                SqlTransaction,
                SqlCommand>
    {
        #region Fields
        // server attributes
        private string m_Server = "";
        private string m_Database = "";

        // authentication
        private string m_User = "";
        private string m_Password = "";

        // advanced attributes
        private bool m_Async;
        private string m_ApplicationName = "";
        private string m_WorkstationID = "";
        private bool m_MultipleActiveResultSets;
        private int m_ConnectionLifeTime;
        private int m_ConnectionMinPoolSize;
        private int m_ConnectionMaxPoolSize;
        private bool m_DisablePooling;
        private bool m_PersistSecurityInfo;

        #endregion

        #region Constructors

        public SqlConnectionProvider(
            string server,
            string database,
            string user,
            string password)
        {
            m_Server = server;
            m_Database = database;
            m_User = user;
            m_Password = password;

            Init();
        }

        public SqlConnectionProvider(string server, string database)
        {
            m_Server = server;
            m_Database = database;
            Init();
        }

        public SqlConnectionProvider(ConfigurationNode cfgConnection) : base(cfgConnection)
        {
            Init();
        }

        public SqlConnectionProvider(string connectionString) : base(connectionString)
        {
            Init();
        }

        public SqlConnectionProvider(NameValueCollection nvc) : base(nvc)
        {
            Init();
        }

        public SqlConnectionProvider(Dictionary<string, string> props) : base(props)
        {
            Init();
        }

        public SqlConnectionProvider(SqlConnectionProvider prov) : base(prov)
        {
            // replicate all attributes
            m_Server = prov.m_Server;
            m_Database = prov.m_Database;
            m_User = prov.m_User;
            m_Password = prov.m_Password;

            m_Async = prov.m_Async;
            m_ApplicationName = prov.m_ApplicationName;
            m_WorkstationID = prov.m_WorkstationID;
            m_MultipleActiveResultSets = prov.m_MultipleActiveResultSets;
            m_ConnectionLifeTime = prov.m_ConnectionLifeTime;
            m_ConnectionMinPoolSize = prov.m_ConnectionMinPoolSize;
            m_ConnectionMaxPoolSize = prov.m_ConnectionMaxPoolSize;
            m_DisablePooling = prov.m_DisablePooling;
            m_PersistSecurityInfo = prov.m_PersistSecurityInfo;
            Init();
        }

        /// <summary>
        /// Every constructor ends here, after its own fields are set, so that AdjustValues sees the
        /// final values.
        /// </summary>
        private void Init()
        {
            AdjustValues(null, null);
        }

        #endregion

        #region Properties
        #region Server Segment
        /// <summary>
        /// Gets or sets the server.
        /// </summary>
        /// <value><b>Server</b></value>
        public string Server
        {
            get
            {
                // server attribute contains the server name for named instances
                // the attribute can also contain the server name with port 
                // using comma or colon as delimiter
                return m_Server;
            }
            set
            {
                m_Server = value;
            }
        }

        /// <summary>
        /// Gets or sets the database.
        /// </summary>
        /// <value><b>Initial Catalog</b></value>
        public string Database
        {
            get { return m_Database; }
            set
            {
                m_Database = value;
            }
        }
        #endregion
        #region Authentication
        /// <summary>
        /// Gets or sets the user id for non-trusted connections.
        /// </summary>
        /// <value>User Id</value>
        public string User
        {
            get
            {
                return m_User;
            }
            set
            {
                m_User = value;
            }
        }

        /// <summary>
        /// Gets or sets the password for non-trusted connections.
        /// </summary>
        /// <value>Password</value>
        public string Password
        {
            get
            {
                return m_Password;
            }
            set
            {
                m_Password = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="SqlConnectionProvider"/> is trusted.
        /// </summary>
        /// <value><c>true</c> if trusted; otherwise, <c>false</c>.</value>
        public bool Trusted
        {
            // Trusted is derived from the user alone: a blank user means Windows authentication,
            // and any password is ignored.
            get
            {
                return m_User.IsNullOrEmpty();
            }
        }
        #endregion
        #region Advanced Settings

        /// <summary>
        /// Gets or sets a value indicating whether queries shoudl be made in asyncroious mode.
        /// </summary>
        /// <value><b>Asynchronous Processing:</b> true/false</value>
        public bool Async
        {
            get
            {
                return m_Async;
            }
            set
            {
                m_Async = value;
            }
        }


        /// <summary>
        /// Gets or sets the name of the application.
        /// </summary>
        /// <value>Application Name</value>
        public string ApplicationName
        {
            get
            {
                return m_ApplicationName;
            }
            set
            {
                m_ApplicationName = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the station making the connection.
        /// </summary>
        /// <value>Workstation ID</value>
        public string WorkstationID
        {
            get
            {
                return m_WorkstationID;
            }
            set
            {
                m_WorkstationID = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum pool size.
        /// </summary>
        /// <value>Min Pool Size</value>
        public int ConnectionMinPoolSize
        {
            get
            {
                return m_ConnectionMinPoolSize;
            }
            set
            {
                m_ConnectionMinPoolSize = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum pool size.
        /// </summary>
        /// <value>Max Pool Size</value>
        public int ConnectionMaxPoolSize
        {
            get
            {
                return m_ConnectionMaxPoolSize;
            }
            set
            {
                m_ConnectionMaxPoolSize = value;
            }
        }

        /// <summary>
        /// Gets or sets the connection life time.
        /// </summary>
        /// <value>Connection Lifetime</value>
        public int ConnectionLifeTime
        {
            get
            {
                return m_ConnectionLifeTime;
            }
            set
            {
                m_ConnectionLifeTime = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether pooling mode is enabled
        /// </summary>
        /// <value><b>Pooling:&lt;false&gt; </b></value>
        public bool Pooling
        {
            get
            {
                return !m_DisablePooling;
            }
            set
            {
                m_DisablePooling = !value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether pooling is disabled.
        /// </summary>
        /// <value><b>Pooling:</b> true/false</value>
        public bool DisablePooling
        {
            get { return m_DisablePooling; }
            set { m_DisablePooling = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="SqlConnectionProvider"/> persists security info.
        /// </summary>
        /// <value><see langword="true"/> if persist security info; otherwise, <see langword="false"/>.</value>
        public bool PersistSecurityInfo
        {
            get
            {
                return m_PersistSecurityInfo;
            }
            set
            {
                m_PersistSecurityInfo = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [multiple active result sets].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [multiple active result sets]; otherwise, <c>false</c>.
        /// </value>
        public bool MultipleActiveResultSets
        {
            get
            {
                return m_MultipleActiveResultSets;
            }
            set
            {
                m_MultipleActiveResultSets = value;
            }
        }

        protected override string InitConnectionTimeoutProperty()
        {
            return "Connect Timeout";
        }
        #endregion
        #endregion

        #region Implementation

        /// <summary>
        /// Elements are added only when they differ from the defaults. Unset numbers (0) and empty
        /// names are left out.
        /// </summary>
        protected override NameValueCollection BuildConnectionStringElements(bool bSecure)
        {
            NameValueCollection nvcConnectionElements = new NameValueCollection();
            // server sciton
            nvcConnectionElements.Add("Data Source", m_Server);
            nvcConnectionElements.Add("Initial Catalog", m_Database);
            // authentication
            if (Trusted)
            {
                nvcConnectionElements.Add("Integrated Security", "SSPI");
            }
            else
            {
                nvcConnectionElements.Add("User", m_User);
                // In secure form, the password is written only as asterisks of the same length,
                // and only when PersistSecurityInfo is set. Otherwise it is left out.
                if (bSecure)
                {
                    string strPassword;
                    if (m_PersistSecurityInfo)
                    {
                        strPassword = new String('*', m_Password.Length);
                        nvcConnectionElements.Add("Password", strPassword);
                    }
                }
                else
                {
                    nvcConnectionElements.Add("Password", m_Password);
                }
            }
            // advanced settings sciton
            if (m_Async)
                nvcConnectionElements.Add("Asynchronous Processing", "true");

            if (!m_ApplicationName.IsNullOrEmpty())
                nvcConnectionElements.Add("Application Name", m_ApplicationName);
            if (!m_WorkstationID.IsNullOrEmpty())
                nvcConnectionElements.Add("Workstation ID", m_WorkstationID);

            // pooling
            if (m_DisablePooling == false)
            {
                if (m_ConnectionMinPoolSize > 0 || m_ConnectionMaxPoolSize > 0)
                    nvcConnectionElements.Add("Pooling", "true");
            }
            else
            {
                nvcConnectionElements.Add("Pooling", "false");
            }

            if (m_ConnectionMinPoolSize > 0)
                nvcConnectionElements.Add("Min Pool Size", m_ConnectionMinPoolSize.ToString());
            if (m_ConnectionMaxPoolSize > 0)
                nvcConnectionElements.Add("Max Pool Size", m_ConnectionMaxPoolSize.ToString());
            if (m_ConnectionLifeTime > 0)
            {
                nvcConnectionElements.Add("Connection Lifetime", m_ConnectionLifeTime.ToString());
            }

            if (m_MultipleActiveResultSets)
                nvcConnectionElements.Add("MultipleActiveResultSets", "true");

            if (m_PersistSecurityInfo)
                nvcConnectionElements.Add("PersistSecurityInfo", "true");
            return nvcConnectionElements;
        }

        /// <summary>
        /// Each setting accepts several key spellings; the first alias found in the collection
        /// wins.
        /// </summary>
        protected override void ProcessParsedConnection(NameValueCollectionAssistant nvca)
        {
            m_Server = nvca.GetByAliases(new[] { "Server", "Data Source" }, false);
            m_Database = nvca.GetByAliases(new[] { "Database", "Initial Catalog" }, false);
            m_User = nvca.GetByAliases(new[] { "UserName", "User", "Uid", "Usr Id", "User Id", "Login", "User Name" }, false);
            m_Password = nvca.GetByAliases(new[] { "Password", "Pwd" }, false);
            m_ApplicationName = nvca.GetByAliases(new[] { "Application", "ApplicationName", "Application name" }, false);
            m_WorkstationID = nvca.GetByAliases(new[] { "Workstation", "WorkstationID", "Workstation ID" }, false);
            m_Async = nvca.GetByAliases(new[] { "Async", "AsynchronousProcessing", "Asynchronous Processing" }, false);
            m_ConnectionMinPoolSize = nvca.GetByAliases(new[] { "MinPoolSize", "Min Pool Size" }, false);
            m_ConnectionMaxPoolSize = nvca.GetByAliases(new[] { "MaxPoolSize", "Max Pool Size" }, false);
            m_ConnectionLifeTime = nvca.GetByAliases(new[] { "Connection Lifetime", "ConnectionLifetime" }, false);
            // Only an explicit Pooling=false disables pooling here. A later DisablePooling key, if
            // present, overrides that in either direction.
            var sv = nvca.GetByAliases(new[] { "Pooling" }, false);
            if (!sv.IsBlank && (bool)sv == false)
                m_DisablePooling = true;
            var svDisable = nvca.GetByAliases(new[] { "DisablePooling" }, false);
            if (!svDisable.IsBlank)
                m_DisablePooling = svDisable;
            m_MultipleActiveResultSets = nvca.GetByAliases(new[] { "MultipleActiveResultSets" }, false);
            m_PersistSecurityInfo = nvca.GetByAliases(new[] { "PersistSecurityInfo", "Persist Security Info" }, false);
            // UseMachineName replaces any Workstation ID read above with the local machine name.
            if ((bool)nvca["UseMachineName"])
                WorkstationID = System.Environment.MachineName;
        }
        #endregion

        #region Dependency aspect

        /// <summary>
        /// Uses the broker.
        /// </summary>
        /// <returns></returns>
        public SqlBrokerSupport UseBroker()
        {
            return UseBroker(null);
        }

        /// <summary>
        /// Uses the broker.
        /// </summary>
        /// <param name="queueName">Name of the queue.</param>
        /// <returns></returns>
        public SqlBrokerSupport UseBroker(string queueName)
        {
            // The helper receives the connection string as it is at call time; later changes to
            // this provider do not reach it.
            return new SqlBrokerSupport(ConnectionString, queueName);
        }

        /// <summary>
        /// Uses the SQL dependency.
        /// </summary>
        /// <returns></returns>
        public SqlDependencyAssistant UseSQLDependency()
        {
            return UseSQLDependency(null);
        }

        /// <summary>
        /// Uses the SQL dependency.
        /// </summary>
        /// <param name="queueName">Name of the queue.</param>
        /// <returns></returns>
        public SqlDependencyAssistant UseSQLDependency(string queueName)
        {
            return new SqlDependencyAssistant(ConnectionString, queueName);
        }

        #endregion

        #region Encryption features

        /// <summary>
        /// Registration happens only when an encryption profile name is set; otherwise nothing is
        /// linked.
        /// </summary>
        public void LinkToEncryptionImplementation()
        {
            if (m_DataEncryptionProfile.IsNotEmpty())
            {
                SqlDataPersistenceAssistant.RegisterEncryption(this, m_DataEncryptionProfile);
            }
        }

        public EncryptionImplementation DataEncryption
        {
            get { return SqlDataPersistenceAssistant.LoadEncryption(this); }
        }
        #endregion
    }
}
