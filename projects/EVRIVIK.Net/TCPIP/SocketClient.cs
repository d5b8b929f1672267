using System;
using System.Net;
using System.Net.Sockets;

namespace EVRIVIK.Net.TCPIP {
	/// <summary>
	/// Represents a client socket that can handle multiple TCP/IP connections.
	/// </summary>
	public class SocketClient {
		/// <summary>
		/// A delegate that notifies an attached object about a new log message is being reported.
		/// </summary>
		public delegate void ReportLogEntry(string strLog);

        /// <summary>
        /// A delegate that is called when a connection is established, either as a client or server.
        /// </summary>
        public delegate void Connected(SocketSession session);

        /// <summary>
        /// A delegate that determines whether a connection should be accepted or refused.  The
        /// <see cref="Socket.Close()"/> function should be called on the specified client when the connection is refused.
        /// </summary>
        public delegate bool AcceptConnection(Socket client);

        /// <summary>
        /// A delegate that notifies an attached listener object about there's a new data received from
        /// the server.
        /// </summary>
        public delegate void DataReceived(SocketSession session, string strData);

        /// <summary>
        /// A delegate that is called when the remote client is disconnected.
        /// </summary>
        public delegate void Disconnected(SocketSession session);

        /// <summary>
        /// A delegate that notifies that the client object is started listening for new clients.
        /// </summary>
        public delegate void StartedListening();

        /// <summary>
        /// A delegate that notifies that the client object is stopped and terminates all connections.
        /// </summary>
        public delegate void Stopped();

        /// <summary>
        /// A delegate that notifies that the connection is failed (when Connect() is in use).
        /// </summary>
        public delegate void ConnectionFailed();

        /// <summary>
        /// Reports a log entry.
        /// </summary>
        public event ReportLogEntry OnReportLogEntry;

        /// <summary>
        /// Notifies that the client socket is started listening for incoming connections
        /// </summary>
        public event StartedListening OnStartedListening;

        /// <summary>
        /// A listener is requested to accept or refuse a connection.  This event doesn't apply
        /// when the socket is started using Connect()
        /// </summary>
        public event AcceptConnection OnAcceptConnection;

        /// <summary>
        /// A remote connection is established to this client (as a listener) or this client
        /// has successfully connected to a server (when Connect() is in use)
        /// </summary>
        public event Connected OnConnected;

        /// <summary>
        /// The socket client fails to connect with the server
        /// </summary>
        public event ConnectionFailed OnConnectionFailed;

        /// <summary>
        /// An incoming data has just been received from the server.
        /// </summary>
        public event DataReceived OnDataReceived;

        /// <summary>
        /// The user has been disconnected from the server.
        /// </summary>
        public event Disconnected OnDisconnected;

        /// <summary>
        /// Notifies that the client socket is stopped, either when the user
        /// specifies so or due to exceptions.  After this event is posted,
        /// Connect() or Listen() is not valid and will throw an exception.
        /// </summary>
        public event Stopped OnStopped;

		/// <summary>
		/// The socket server handles all connections.
		/// </summary>
		private Socket m_server = null;

		/// <summary>
		/// The session established between the client and remote machine.
		/// </summary>
		private SocketSession m_session = null;

        private SocketSession.DataReceived m_delDataReceived = null;
        private SocketSession.Disconnected m_delDisconnected = null;
        private SocketSession.ReportLogEntry m_delReport = null;

        /// <summary>
        /// The echoing mode when transmitting/receiving the data
        /// </summary>
        private SocketSession.EchoMode m_echo = SocketSession.EchoMode.Default;

		/// <summary>
		/// A static function that is used to retrieve an IP from a host name or retrieve
		/// a host name from an IP address.
		/// </summary>
		/// <param name="strIP">Leave this string empty if you provide a host name.  If you provide an IP (strHost will be ignored in this case),
		/// this funcion will retrieve a host name matched with this IP address.</param>
		/// <param name="strHost">Provide the host name only if you leave strIP empty.  Normally you provide a host name and this function
		/// will retrieve an IP address associated with the host name.</param>
		/// <param name="strResolvedIP">The result IP address.</param>
		/// <param name="strResolvedHost">The result host name.</param>
		/// <returns>Return false if any error, otherwise true.</returns>
		public static bool ResolveHost(string strIP, string strHost, out string strResolvedIP, out string strResolvedHost) {
			// Defaults returned when resolution fails partly: IP stays empty and host stays
			// "Unresolved" unless overwritten.
			strResolvedIP = "";
			strResolvedHost = "Unresolved";

            // A non-empty IP always wins and strHost is ignored; a null strIP throws here before
            // the try block.
            if (strIP.Length > 0) {
                strResolvedIP = strIP;

                try {
                    IPHostEntry entry = Dns.GetHostByAddress(strIP);

                    if (entry.HostName.Length > 0)
                        strResolvedHost = entry.HostName;
                } catch (Exception) {
                    return false;
                }
            } else {
                strResolvedHost = strHost;

                try {
                    IPAddress[] ips = Dns.GetHostByName(strHost).AddressList;
                    // Only the first address is returned; an entry with no addresses counts as a
                    // failure.
                    if (ips.Length > 0)
                        strResolvedIP = ips[0].ToString();
                    else
                        return false;
                } catch (Exception) {
                    return false;
                }
            }
			return true;
		}

        /// <summary>
        /// Constructs a new instance using the default socket server
        /// </summary>
        public SocketClient() {
            // The delegates are kept in fields so the very same instances can be removed from each
            // session's events later.
            m_delDataReceived = new SocketSession.DataReceived(OnSessionDataReceived);
            m_delDisconnected = new SocketSession.Disconnected(OnSessionDisconnected);
            m_delReport = new SocketSession.ReportLogEntry(OnSessionReportLogEntry);
        }

		/// <summary>
		/// Returns true if the socket is active.
		/// </summary>
        public bool IsActive {
			get {
				return m_server != null;
			}
		}

		/// <summary>
		/// Returns true if the socket is connected with a remote machine.
		/// </summary>
        public bool IsConnected {
			get {
				return m_session != null;
			}
		}

        /// <summary>
        /// Returns the local point in string format
        /// </summary>
        public string LocalPoint {
            get {
                IPEndPoint point = LocalPointRaw;
                if (point == null)
                    return "";

                return String.Format("{0}:{1}", point.Address.ToString(), point.Port);
            }
        }

		/// <summary>
		/// Returns end point of this socket.  Return null if this socket is not active.
		/// </summary>
        public IPEndPoint LocalPointRaw {
			get {
				if (m_server == null)
					return null;

				try {
					return (IPEndPoint) m_server.LocalEndPoint;
				} catch (Exception) {
					return null;
				}
			}
		}

        /// <summary>
        /// The echo mode that is used when transmitting and receiving data
        /// </summary>
        public SocketSession.EchoMode EchoMode {
            get {
                return m_echo;
            }
            set {
                m_echo = value;

                // Pushes the new mode into a live session, resolving Default by the current role.
                lock (this) {
                    if (IsConnected)
                        m_session.Echo = DefaultEcho;
                }
            }
        }

        private SocketSession.EchoMode DefaultEcho {
            get {
                SocketSession.EchoMode mode = m_echo;
                if (mode == SocketSession.EchoMode.Default)
                    mode = (IsListener ? SocketSession.EchoMode.FullEcho : SocketSession.EchoMode.NoEcho);
                return mode;
            }
        }

        private bool m_bListener = false;
        /// <summary>
        /// Returns true if this socket is started as a listener
        /// </summary>
        public bool IsListener {
            get {
                return m_bListener;
            }
        }

		/// <summary>
		/// Starts to listen on the specified port &amp; address.  Only one connection
		/// is accepted through this method.
		/// </summary>
		/// <param name="strIP">The IP address of the local machine.</param>
		/// <param name="nPort">The port to listen on.</param>
		/// <param name="nLimit">The maximum number of clients allowed for this connection.</param>
		/// <returns>Return false if any error.</returns>
        public bool Listen(string strIP, int nPort, int nLimit, SocketSession.EchoMode mode) {
            m_echo = mode;
			return Listen(strIP, nPort, nLimit);
		}

		/// <summary>
		/// Starts to listen on the specified port &amp; address.  Only one connection
		/// is accepted through this method.
		/// </summary>
		/// <param name="strIP">The IP address of the local machine.</param>
		/// <param name="nPort">The port to listen on.</param>
		/// <param name="nLimit">The maximum number of clients allowed for this connection.</param>
		/// <returns>Return false if any error.</returns>
        public bool Listen(string strIP, int nPort, int nLimit) {
			try {
				lock (this) {
					if (m_server != null) {
						if (!IsListener)
							throw new SocketClientException("Socket is in use");
						// Calling Listen again on an active listener succeeds without rebinding;
						// Connect on a listener throws instead.
						return true;
					}

                    m_bListener = true;

                    m_server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					
					// IPAddress.Parse accepts only a literal address, so a host name must be
					// resolved first, for example with ResolveHost.
					m_server.Bind(new IPEndPoint(IPAddress.Parse(strIP), nPort));
					m_server.Listen(nLimit);

                    // Listen only sets up the backlog; this starts the single pending accept.
                    ListenIfListener();
                }
            }
            catch (Exception e) {
                ReportException(e);

                // Close resets m_server and the listener flag so the next Listen or Connect starts
                // from scratch.
                Close();
                return false;
            }
            return true;
        }

		/// <summary>
		/// Connects to another machine which is in listening mode.
		/// </summary>
		/// <param name="strIP">The IP address of the remote machine containing a listener.</param>
		/// <param name="nPort">The port number.</param>
		/// <returns>Return false if any error.</returns>
		public bool Connect(string strIP, int nPort) {
			try {
				lock (this) {
                    if (m_server != null) {
                        if (IsListener)
							throw new SocketClientException("Socket is in use");
						return true;
					}

                    m_bListener = false;
                    m_server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    // The connecting socket itself becomes the session socket in
                    // OnSessionConnected, so m_server and the session share one socket in client
                    // mode.
                    m_server.BeginConnect(new IPEndPoint(IPAddress.Parse(strIP), nPort), new AsyncCallback(OnSessionConnected), null);
                }
			} catch (Exception e) {
				ReportException(e);

				Close();
				return false;
			}

			return true;
		}

		public bool Send(string strData) {
			lock (this) {
				// Sending with no session is not an error and returns true.
				if (IsActive && IsConnected) {
                    try {
                        m_session.SendData(strData);
                    } catch (Exception e) {
                        ReportException(e);
                        return false;
                    }
                }
            }
			return true;
		}

		/// <summary>
		/// Stops accepting any connection (if listening) and disconnect the current connection(s)
		/// if any.
		/// </summary>
		public void Close() {
			// The session goes first so OnDisconnected is raised while the listening or connected
			// socket still exists.
			Disconnect();

			try {
				lock (this) {
					if (m_server == null)
						return;

					ReportLog("Cleaning up ...");

					// Only a connected client-mode socket gets a Shutdown; a listening socket is
					// never Connected.
					if (m_server.Connected) {
						ReportLog("Disconnecting if connected");
						m_server.Shutdown(SocketShutdown.Both);
					}

					m_server.Close();

					m_server = null;
                    m_bListener = false;

                    ReportLog("Socket is disposed");

                    if (OnStopped != null)
                        OnStopped();
                }
            }
            catch (Exception e) {
                ReportException(e);
            }
        }

        /// <summary>
        /// Disconnects all sessions &amp; sockets.
        /// </summary>
        public void Disconnect() {
            try {
                lock (this) {
                    if (m_session != null) {
                        // Subscribers are told before the session is closed, so RemotePoint is
                        // still available to them.
                        if (OnDisconnected != null)
                            OnDisconnected(m_session);

                        // Unsubscribing before Close stops the session's own disconnect path from
                        // calling back into OnSessionDisconnected; accept is re-armed here instead.
                        m_session.OnDisconnected -= m_delDisconnected;
                        m_session.OnDataReceived -= m_delDataReceived;
                        m_session.OnReportLogEntry -= m_delReport;

                        m_session.Close();
                        m_session = null;
                        ListenIfListener();
                    }
                }
            } catch (Exception e) {
                ReportException(e);
            }
        }

		/// <summary>
		/// This function is called by the socket objects after a new session
		/// is established between the client &amp; remote machine.
		/// </summary>
		/// <param name="ar">Specified by .NET framework documentation.</param>
		private void OnSessionConnected(IAsyncResult ar) {
			try {
                lock (this) {
                    // A late accept or connect callback after Close finds m_server null and is
                    // ignored; the null check avoids ending an operation on a closed socket.
                    if (m_server == null) // Is deactivated
                        return;

                    Socket conn = null;
                    if (IsListener) {
                        // In listener mode a new socket is returned and m_server keeps listening;
                        // no further accept is armed until this session ends.
                        conn = m_server.EndAccept(ar);
                    }
                    else {
                        try {
                            m_server.EndConnect(ar);
                            conn = m_server;
                        }
                        catch (Exception e) {
                            ReportException(e);

                            if (OnConnectionFailed != null)
                                OnConnectionFailed();

                            // A failed connect releases the socket, and OnStopped follows, so
                            // Connect must be called again to retry.
                            Close();
                            return;
                        }
                    }
                    
					// Without a handler every connection is accepted; a refused socket is closed
					// here and the listener waits for the next one.
					if ((OnAcceptConnection != null) && !OnAcceptConnection(conn)) {
						conn.Close();
                        ListenIfListener();
                        return;
					}
					
                    // The client passes itself as consumer, so session and client share one lock.
                    m_session = new SocketSession(conn, this, DefaultEcho);
                    m_session.OnDataReceived += m_delDataReceived;
                    m_session.OnDisconnected += m_delDisconnected;
                    m_session.OnReportLogEntry += m_delReport;
                    // Receiving begins before OnConnected is raised; data can arrive while the
                    // connected handler is still running, but its events queue behind this lock.
                    m_session.Start();

					if (OnConnected != null)
						OnConnected(m_session);
				}
			} catch (Exception e) {
				ReportException(e);

                Close();
			}
		}

		private void OnSessionDataReceived(SocketSession session, string strData) {
			if (OnDataReceived != null)
				OnDataReceived(session, strData);
		}

		private void OnSessionDisconnected(SocketSession session) {
            lock (this) {
                if (OnDisconnected != null)
                    OnDisconnected(session);

                if (m_session != null) {
                    m_session.OnDisconnected -= m_delDisconnected;
                    m_session.OnDataReceived -= m_delDataReceived;
                    // The log subscription is left in place, so Close's own log lines still reach
                    // this client.
                    m_session.Close();

                    m_session = null;
                }

                // Accepting the next client only after the current session ends keeps at most one
                // session at a time.
                ListenIfListener();

                // In client mode the session socket is the connecting socket, so it is released too.
                if (!IsListener)
                    Close();
            }
		}

		private void OnSessionReportLogEntry(SocketSession session, string strLog) {
			ReportLog(session.RemotePoint, strLog);
		}

		private void ListenIfListener() {
			if (IsActive && IsListener) {
				try {
                    ReportLog("Waiting for a new client ... ");
                    m_server.BeginAccept(new AsyncCallback(OnSessionConnected), null);
                    ReportLog("Started");

					if (OnStartedListening != null)
						OnStartedListening();
				}
				catch (Exception e) {
					// Close runs first; the exception is then logged with an empty local point
					// because m_server is already null.
					Close();
					ReportException(e);
				}
			}

			return;
		}

		private void ReportLog(string strPoint, string strMessage) {
			string strLog = strPoint + " => " + strMessage;
			if (OnReportLogEntry != null)
				OnReportLogEntry(strLog);
		}

		private void ReportLog(string strMessage) {
			ReportLog(LocalPoint, strMessage);
		}

		private void ReportException(Exception e) {
			ReportLog("Exception:" + e.Message);
		}
	}
}
