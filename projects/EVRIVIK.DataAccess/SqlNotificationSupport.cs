using System;
using System.Collections.Generic;
using System.Data.Sql;
using System.Data.SqlClient;
using EVRIVIK.Common;
using EVRIVIK.Instrumentation;
using EVRIVIK.Logging;
using EVRIVIK.Reflection;

namespace EVRIVIK.DataAccess
{
	/// <summary>
	/// The object encapsulating access to and startup of notifications infrastructure.
	/// </summary>
	/// <remarks>
	/// The main part of the functionality is wrapping SqlDependency object APIs to offer
	/// more detailed control that currently offered by the Microsoft implementation.
	/// Translating .NET Event Handler model to object oriented and bidirectional hookup
	/// of change notifications with the appropriate listener.
	/// We are also offfering asynchronous notification processing on a predetermined
	/// thread completely independent of initially non-deterministic process that service
	/// broker invokes resolvers on.
	/// </remarks>
	public class SqlDependencyAssistant : IDisposable
	{
		internal SqlDependencyAssistant(String connectionString)
			: this(connectionString, null)
		{
		}

		internal SqlDependencyAssistant(String connectionString, String queueName)
		{
			// An empty queue name is treated like null, so the default notification queue and
			// service are used.
			if (queueName.IsNullOrEmpty())
				queueName = null;

			//If a queue name is defined, locate the query notification service bound to it
			if(!queueName.IsNullOrEmpty())
			{
				String servname = "";
				Exception err = null;

				// Any lookup failure is caught here and reported together with "not found" below,
				// so the caller always gets one exception type.
				try
				{
					const string sql =
						@"
SELECT 
    srv.name as ServiceName 
FROM 
    sys.services srv
    inner join sys.service_queues q on q.object_id=srv.service_queue_id
    inner join sys.service_contract_usages scu on scu.service_id=srv.service_id
    inner join sys.service_contracts sc on sc.service_contract_id=scu.service_contract_id
WHERE 
    sc.name = N'http://schemas.microsoft.com/SQL/Notifications/PostQueryNotification'
and	q.name = @queueName
";

					using(SqlConnectionAssistant conn = new SqlConnectionAssistant(connectionString))
						using(SqlCommand cmd = conn.CreateCommand(sql))
						{
							cmd.Parameters.AddWithValue("@queueName", queueName);
							// No matching row gives DBNull, which AssistedObjectValue turns into a
							// value the empty check below rejects.
							servname = (string) cmd.ExecuteScalar().AssistedObjectValue();
						}
				}
				catch (Exception e)
				{
					err = e;
				}

				if (servname.IsNullOrEmpty())
				{
					InstrumentedException ie = new InstrumentedException("Failed to locate service for the requested queue", err);
					ie.AddAdditionalDetailsEntry("Requested queue", queueName);
					if (err != null)
						ie.AddAdditionalDetailsEntry("Failure reason", err.Message);
					else
						ie.AddAdditionalDetailsEntry("Failure reason", "Service not found");
					throw ie;
				}

				// This options string goes to every SqlDependency made by MonitorQuery, so
				// notifications are sent to the service found above.
				m_NotificationOptionsString = String.Format("service=[{0}]", servname);
			}
			else
			{
				m_NotificationOptionsString = null;
			}

			m_ConnectionString = connectionString;
			m_QueueName = queueName;
			//Start the monitoring command against that queue.
			m_FirstListener = SqlDependency.Start(m_ConnectionString, queueName);
			m_Initialized = true;
			m_Logging.Write(LoggingLevel.Trace, "SqlDependencyAssistant() - call ended - " + (queueName ?? "NULL"));
		}

		private LoggingChannel m_Logging = LoggingChannel.Globals.Trace;
		private Boolean m_Initialized = false;
		private Boolean m_FirstListener = false;
		private String m_ConnectionString;
		private String m_NotificationOptionsString;
		private String m_QueueName;

		/// <summary>
		/// Attaches a logging channel to this object.
		/// </summary>
		/// <remarks>
		/// This function is available to allow a gradual level of control over the assistant.
		/// Since the usage of it is mostly going to be subordinated to consumers of notification
		/// mechanism, complex and systemic patterns of logging may be necessary. They are available
		/// for achievement via that call.
		/// </remarks>
		public void AttachLogging(LoggingChannel logging)
		{
			m_Logging = logging ?? LoggingChannel.Globals.Trace;
		}

		public void DetachLogging()
		{
			AttachLogging(null);
		}

		/// <summary>
		/// Create a monitored query against the dependency infrastructure.
		/// </summary>
		/// <param name="query">
		/// Query expression based on guidelines outlined in the SQL Server documentation.
		/// </param>
		/// <returns>
		/// An object encapsulating setup and maintenance of notification handling.
		/// </returns>
		public SqlNotificationAssistant MonitorQuery(String query, int timeOut = SqlNotificationAssistant.constDefaultTimeout)
		{
			return new SqlNotificationAssistant(m_ConnectionString, query, m_NotificationOptionsString, timeOut, m_Logging);
		}

		public void Dispose()
		{
			// The flag makes Dispose idempotent, so Stop is called once per successful start.
			if (m_Initialized)
			{
				m_Logging.Write(LoggingLevel.Trace, "SqlDependencyAssistant.Dispose");
				SqlDependency.Stop(m_ConnectionString, m_QueueName);
				m_Initialized = false;
				GC.SuppressFinalize(this);
			}
		}
	}

	/// <summary>
	/// Manages a monitored query on its own connection and command object, keeps the
	/// notification registered and hands the received change notifications to the
	/// handler either inline or on a thread pool.
	/// </summary>
	public class SqlNotificationAssistant : IDisposable
    {
        /// <summary>
        /// 31536000 seconds is 365 days, the default subscription lifetime.
        /// </summary>
        internal const int constDefaultTimeout = 31536000;
        internal const int constDefaultAsyncThreads = 1;

        public delegate void DataChangeHandler(SqlNotificationEventArgs e);

        public event DataChangeHandler OnDataChange = null;

        public delegate SqlCommand NotificationCommandProvider(SqlConnectionAssistant conn, String query);

        public event NotificationCommandProvider OnProvideCommand = null;

		private int m_Timeout = constDefaultTimeout;

		private InstrumentedThreadPool m_TP = null;
		private int m_AsyncThreads = constDefaultAsyncThreads;
        private Boolean m_Async = true;

        //We serialize management of notifications
        private object m_Lock = new object();

		private SqlConnectionAssistant m_Conn = null;
        private SqlCommand m_Cmd = null;
        private SqlDependency m_Dependency = null;

        private DataChangeHandler m_delHandler = null;
        private String m_Query;
        private String m_Options;

		private LoggingChannel m_Logging = LoggingChannel.Globals.Trace;

		/// <summary>
		/// Every assistant has its own connection, so each monitored query runs and stays
		/// registered on its own session.
		/// </summary>
		internal SqlNotificationAssistant(
			String connectionString,
			String query,
			String options,
			int timeOut = SqlNotificationAssistant.constDefaultTimeout,
			LoggingChannel logging = null)
        {
            m_Conn = new SqlConnectionAssistant(connectionString);
            m_Query = query;
            m_Options = options;
            this.m_Timeout = timeOut;
			if (logging != null)
				m_Logging = logging;
			m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant() - '" + query + "' ("+(options??"NULL")+")");
		}

		/// <summary>
		/// Subscription to the notifications that set up by default asynchronous
		/// event processing inside of a thread pool for the constDefaultAsyncThreads
		/// degree of concurrency.
		/// </summary>
		/// <param name="async">
		/// Indicates whether we want to start a background thread pool for processing.
		/// The Service Broker promises to have a pre-allocated pool for processing anyway. However
		/// at the period of development ADO doesn't answer to the Microsoft's promise.
		/// </param>
		public void Subscribe(Boolean async = true)
		{
			Subscribe(_OnDataChangeHandler, async);
		}

		/// <summary>
		/// Zero or fewer threads means handlers run inline on the notification callback.
		/// </summary>
		public void Subscribe(int asyncThreads)
		{
			m_AsyncThreads = asyncThreads;
			Subscribe(asyncThreads > 0);
		}
		/// <summary>
		/// Fully parametrized override to the Subscribe() method.
		/// Further to the method above allows detailed control over the behaviour
		/// of the notification and thread pool management.
		/// </summary>
		/// <param name="handler">
		/// Client supplied handler invoked upon receipt of the notification and processed
		/// in accordance with the async setting - we either invoke the user supplied method
		/// inline or outline.
		/// </param>
		/// <param name="asyncThreads">
		/// Number of threads in the pool processing queued up notifications; zero processes them inline.
		/// </param>
		public void Subscribe(DataChangeHandler handler, int asyncThreads)
		{
			m_AsyncThreads = asyncThreads;
			Subscribe(handler, asyncThreads > 0);
		}
		/// <summary>
		/// Fully parametrized override to the Subscribe() method.
		/// Further to the method above allows detailed control over the behaviour
		/// of the notification and thread pool management.
		/// </summary>
		/// <param name="handler">
		/// Client supplied handler invoked upon receipt of the notification and processed
		/// in accordance with the async setting - we either invoke the user supplied method
		/// inline or outline.
		/// </param>
		/// <param name="async">
		/// Whether thread pool should be used for processing queued up notifications.
		/// </param>
		public void Subscribe(DataChangeHandler handler, Boolean async = true)
		{
			m_delHandler = handler;
			m_Async = async;
			_Subscribe();
		}

		private void _Unsubscribe()
		{
			m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Unsubscribe - called");
			// m_Lock serializes this with resubscribe and subscribe, which run on notification
			// callbacks.
			lock (m_Lock)
			{
				if (m_Dependency == null)
				{
					m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Unsubscribe - already unsubscribed");
					return;
				}

				// The handler is removed with a new delegate instance; delegate equality matches
				// on target and method, so removal still works.
				m_Dependency.OnChange -= new OnChangeEventHandler(_OnDataChange);
				if (m_Cmd != null)
				{
					m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Unsubscribe - detaching command");
					m_Cmd.Notification = null;
				}
				m_Dependency = null;

				if (m_TP != null)
				{
					m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Unsubscribe - process events remaining in the thread pool");
					// It waits while holding m_Lock, so queued handlers must not call back into
					// subscribe or unsubscribe on this object, or they deadlock.
					m_TP.WaitUntilAllServed();
				}
			}
			m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Unsubscibe - call ended");
		}

		/// <summary>
		/// Unsubscribe using the async supplied event processor given earlier.
		/// </summary>
		public void Unsubscribe()
		{
			_Unsubscribe();
        }

        public void Dispose()
        {
			// Unsubscribe runs first so no new work is queued while the pool and the connection
			// are being torn down.
			Unsubscribe();

			if (OnProvideCommand != null)
				Events.Unbind(this, "OnProvideCommand");
			if (OnDataChange != null)
				Events.Unbind(this, "OnDataChange");

			lock (m_Lock)
			{
				if (m_TP != null)
				{
					m_TP.Dispose();
					m_TP = null;
				}

				if (m_Cmd != null)
				{
					m_Cmd.Notification = null;
					m_Cmd.Dispose();
					m_Cmd = null;
				}

				if (m_Conn != null)
				{
					m_Conn.Dispose();
					m_Conn = null;
				}
				m_Dependency = null;
			}
			GC.SuppressFinalize(this);
		}


        private void _OnDataChangeHandler(SqlNotificationEventArgs e)
        {
            if (OnDataChange != null)
                OnDataChange(e);
        }

        /// <summary>
        /// A notification fires only once, so every re-registration needs a new command. The old
        /// one is detached and disposed first.
        /// </summary>
        private void CreateCommand()
        {
            if (m_Cmd != null)
            {
                m_Cmd.Notification = null;
                m_Cmd.Dispose();
            }
            if (OnProvideCommand != null)
                m_Cmd = OnProvideCommand(m_Conn, m_Query);
            else
                m_Cmd = m_Conn.CreateCommand(m_Query);
        }

		/// <summary>
		/// Re-registers after a notification. It does nothing after Dispose has cleared m_Conn.
		/// </summary>
		private void _Resubscribe()
		{
			m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Resubscribe - called");
			lock (m_Lock)
			{
				if (m_Conn == null)
				{
					return;
				}

				if (m_Dependency != null)
				{
					m_Dependency.OnChange -= new OnChangeEventHandler(_OnDataChange);
					if (m_Cmd != null)
					{
						m_Cmd.Notification = null;
					}
					m_Dependency = null;
				}

				CreateCommand();

				m_Dependency = new SqlDependency(m_Cmd, m_Options, m_Timeout);
				m_Dependency.OnChange += new OnChangeEventHandler(_OnDataChange);
				// The reader has to be executed to register the notification with the server; its
				// rows are not needed.
				SqlDataReader rdr = m_Cmd.ExecuteReader();
				rdr.Dispose();
			}
		}

		private void _Subscribe()
		{
			m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Subscribe - called");
			lock (m_Lock)
			{
                // This is the condition for command execution
                Boolean bNewNotification = m_Cmd == null || m_Dependency == null;
				if (m_Async && m_TP == null)
				{
					m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Subscribe - creating thread pool");
					m_TP = new InstrumentedThreadPool(m_AsyncThreads);
				}

				if (m_Cmd == null)
				{
					m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Subscribe - creating command");
					CreateCommand();
				}

				if (m_Dependency == null)
				{
					m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Subscibe - creating SqlDependency");
					m_Dependency = new SqlDependency(m_Cmd, m_Options, m_Timeout);
				}
				m_Dependency.OnChange += new OnChangeEventHandler(_OnDataChange);
                if (bNewNotification)
                {
					m_Cmd.ExecuteScalar();
					m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Subscribe - executing command");
				}
            }
			m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._Subscribe - call ended");
		}

		private void _OnDataChange(object sender, SqlNotificationEventArgs e)
		{
			m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._OnDataChange - called: S=" + e.Source + ",I=" + e.Info + ",T=" + e.Type);
			// In async mode, registration is renewed before the handler is queued, so changes made
			// while the handler runs are not missed.
			if (m_Async)
			{
				_Resubscribe();
			}

			if (m_Async && m_TP != null)
			{
				m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant._OnDataChange - queuing processing thread");
				m_TP.QueueWorkItem(EventProcessingThread, e);
			}
			else
			{
				// In inline mode the subscription is dropped while the handler runs and restored
				// afterwards, so changes made during that time raise no notification.
				_Unsubscribe();
				EventProcessingThread(e);
				_Resubscribe();
			}
        }


        /// <summary>
        /// Handler exceptions are logged and swallowed, so one failing handler does not stop later
        /// notifications or the pool.
        /// </summary>
        void EventProcessingThread(object objParam)
        {
            m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant.EventProcessingThread - called");
            SqlNotificationEventArgs type = (SqlNotificationEventArgs)objParam;
            if (m_delHandler != null)
            {
                m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant.EventProcessingThread - calling processing handler");
                try
                {
                    m_delHandler(type);
                }
                catch (Exception e)
                {
                    m_Logging.WriteException(e, "SqlNotificationAssistant.EventProcessingThread - exception in he handler");
                }
            }
            m_Logging.Write(LoggingLevel.Trace, "SqlNotificationAssistant.EventProcessingThread - call ended");
		}
	}

    /// <summary>
    /// Manages a set of query notification subscriptions that share a single dependency
    /// listener. Each subscription is identified by a cookie handed out on subscription.
    /// </summary>
    public class SqlBrokerSupport : IDisposable
    {
		private SqlDependencyAssistant m_Dependency = null;
		private Dictionary<int, SqlNotificationAssistant> m_Notifications = new Dictionary<int, SqlNotificationAssistant>();
		private int m_NextCookie = 1;

		private LoggingChannel m_Logging = LoggingChannel.Globals.Trace;

        internal SqlBrokerSupport(string connectionString)
            : this(connectionString, null)
        {
        }

        internal SqlBrokerSupport(string connectionString, string queueName)
        {
            if (queueName.IsNullOrEmpty())
                queueName = null;

            m_Dependency = new SqlDependencyAssistant(connectionString, queueName);
        }

		/// <summary>
		/// Attach a particular logging channel to this object.
		/// </summary>
		/// <param name="logging">
		/// Multiple channels allow focusing on distinct aspects of the process or the application
		/// or the infrastructure without breaking the system.
		/// </param>
		public void AttachLogging(LoggingChannel logging)
		{
			m_Logging = logging ?? LoggingChannel.Globals.Trace;
			if (m_Dependency != null)
			{
				m_Dependency.AttachLogging(logging);
			}
		}

		/// <summary>
		/// Detach the current logging channel attached to this object and attach the
		/// default trace logging channel there.
		/// </summary>
		public void DetachLogging()
		{
			AttachLogging(null);
		}

		/// <summary>
		/// Refined method for the same purpose above method that starts off the notification.
		/// Provides user with more elaborate control to be plugged into the notification
		/// handler - very helpful for monitoring the state of the system.
		/// </summary>
		/// <param name="query">
		/// Text command that we are supposed to execute with notifications and restrictions on
		/// operations we can subscribe to.
		/// </param>
		/// <param name="handler">
		/// Handler invoked when a change notification is received.
		/// </param>
		/// <param name="async">
		/// Consumer effectively instructs the object to create an asynchronous thread of execution
		/// that will be executing the notification.
		/// </param>
		/// <param name="commandProvider">
		/// Typically we need to give a notification the correct command object that we can execute a
		/// query on. However we may skip that and opt to get the thing executed on our own btw after 
		/// creating a correct object for ourself.
		/// </param>
		/// <param name="timeOut">
		/// Maximum period of time we want to wait for event.
		/// </param>
		/// <returns>
		/// Cookie which is unique identification over the object for subscription & unsubscription.
		/// </returns>
        public int Subscribe(
            string query,
            SqlNotificationAssistant.DataChangeHandler handler,
            bool async,
            SqlNotificationAssistant.NotificationCommandProvider commandProvider = null,
            Int32 timeOut = SqlNotificationAssistant.constDefaultTimeout)
        {
            return Subscribe(query, handler, async ? 1 : 0, commandProvider, timeOut);
        }

        /// <summary>
        /// This is an extra level for dynamic and partial access and control over the purposes of the object.
        /// </summary>
        public int Subscribe(
            string query,
            SqlNotificationAssistant.DataChangeHandler handler,
            int asyncThreads = SqlNotificationAssistant.constDefaultAsyncThreads,
            SqlNotificationAssistant.NotificationCommandProvider commandProvider = null,
            Int32 timeOut = SqlNotificationAssistant.constDefaultTimeout)
        {
			m_Logging.Write(LoggingLevel.Trace, "SqlBrokerSupport.Subscribe - called");
			lock (m_Notifications)
            {
                // The cookie is taken before the subscription is made, so a failed Subscribe uses
                // up its number without adding an entry.
                int returnValue = m_NextCookie;
                m_NextCookie++;

                SqlNotificationAssistant a = m_Dependency.MonitorQuery(query, timeOut);
                if (commandProvider != null)
                    a.OnProvideCommand += commandProvider;

                a.Subscribe(handler, asyncThreads);

                m_Notifications.Add(returnValue, a);
				m_Logging.Write(LoggingLevel.Trace, "SqlBrokerSupport.Subscribe - call ended - " + m_Notifications.Count);
				return returnValue;
            }
        }
		//Removes the dependency that we've inserted into the command execution path
		//using the cookie mechanism over the active notification list.
		/// <summary>
		/// Unique identification over the object for subscription & unsubscription.
		/// </summary>
		/// <param name="cookie">
		/// Identical parameter that lets us distinguish between simultaneous or still-ordered
		/// notifications in system.
		/// </param>
        public void Unsubscribe(int cookie)
        {
			lock(m_Notifications)
			{
				m_Logging.Write(LoggingLevel.Trace, "SqlBrokerSupport.Unsubscribe - called - " + m_Notifications.Count);
				SqlNotificationAssistant a = null;
				// An unknown or already removed cookie is ignored.
				if (m_Notifications.TryGetValue(cookie, out a))
				{
					m_Logging.Write(LoggingLevel.Trace, "SqlBrokerSupport.Unsubscribe - disposing requested notification object");
					a.Dispose();
					m_Notifications.Remove(cookie);
				}
			}
			m_Logging.Write(LoggingLevel.Trace, "SqlBrokerSupport.Unsubscribe - call ended");
		}

		//Upon destruction we need to cleanup the environment
		//and the dependency object.
		public void Dispose()
		{
			m_Logging.Write(LoggingLevel.Trace, "SqlBrokerSupport.Dispose");
			if (m_Notifications != null)
			{
				// Every notification assistant is disposed before Stop, because Stop ends the
				// listener those assistants use.
				foreach(var a in m_Notifications.Values)
				{
					a.Dispose();
				}
				m_Notifications.Clear();
				m_Notifications = null;
			}

			if (m_Dependency != null)
			{
				m_Dependency.Dispose();
				m_Dependency = null;
			}

            GC.SuppressFinalize(this);
        }
    }
}
