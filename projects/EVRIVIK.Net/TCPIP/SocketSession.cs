using System;
using System.Net.Sockets;
using System.Net;
using System.Text;

namespace EVRIVIK.Net.TCPIP {
	/// <summary>
	/// The exception thrown by SocketClient class only.  You can use it to determine,
	/// what this class throws.
	/// </summary>
	public class SocketClientException : Exception {
		/// <summary>
		/// Constructs a new exception with a message.
		/// </summary>
		/// <param name="strMessage">The message that describes the error.</param>
		public SocketClientException(string strMessage) : base(strMessage) {}
	}

	/// <summary>
	/// Represents a single active session of the socket connection.
	/// </summary>
	public class SocketSession {
		/// <summary>
		/// This delegate notifies subscriber when some data is received.
		/// </summary>
		public delegate void DataReceived(SocketSession This, string strData);

		/// <summary>
		/// This delegate occurs when the client is disconnected from the server.
		/// </summary>
		public delegate void Disconnected(SocketSession This);

		/// <summary>
		/// This delegate notifies subscriber when the client reports a log entry.
		/// </summary>
		public delegate void ReportLogEntry(SocketSession This, string strEntry);

		/// <summary>
		/// The way incoming data is sent back to the remote machine.
		/// </summary>
		public enum EchoMode : int {
			/// <summary>
			/// The mode is chosen by the consumer of the session.
			/// </summary>
			Default = 0,
			/// <summary>
			/// Nothing is sent back.
			/// </summary>
			NoEcho = 1,
			/// <summary>
			/// A short acknowledgement with the number of received chars is sent back.
			/// </summary>
			Acknowledgement = 2,
			/// <summary>
			/// The received data is sent back as it is.
			/// </summary>
			FullEcho = 3,
		}

		/// <summary>
		/// This event notifies an attached client object when data is received from the server.
		/// </summary>
		public event DataReceived OnDataReceived;
		/// <summary>
		/// This event is posted when a client object is disconnected from the server.
		/// </summary>
		public event Disconnected OnDisconnected;
		/// <summary>
		/// This event notifies an attached client object that is trace the
		/// activity of the TCP/IP socket components.
		/// </summary>
		public event ReportLogEntry OnReportLogEntry;

		/// <summary>
		/// The consumer of this session, such as SocketClient.
		/// </summary>
		private object m_consumer = null;

		/// <summary>
		/// The network interface.
		/// </summary>
		private Socket m_remote = null;

		/// <summary>
		/// The default buffer to store received chars.
		/// </summary>
		private const int constBufferSize = 2048;

		/// <summary>
		/// The buffer created by the user
		/// </summary>
		private byte[] m_buffer = new byte[constBufferSize];

        /// <summary>
        /// The echo mode used to send incoming data back
        /// </summary>
        private EchoMode m_echo = EchoMode.Default;

        public EchoMode Echo {
            get {
                return m_echo;
            }
            set {
                m_echo = value;
            }
        }

		/// <summary>
		/// Constructs a new <see cref="SocketSession"/> for a <see cref="Socket"/>,
		/// usually received from <see cref="SocketClient"/>.
		/// </summary>
		/// <param name="remote">The connection to listen to.</param>
		/// <param name="consumer">The consumer that uses this session.</param>
		/// <param name="mode">The echoing mode that is used, not <see cref="EchoMode.Default"/>.</param>
		public SocketSession(Socket remote, object consumer, EchoMode mode) {
			// The consumer is used as the lock object by every method, so a null consumer makes
			// Start, SendData and Disconnect fail through their catch blocks.
			m_consumer = consumer;
			m_remote = remote;

            m_echo = mode;
		}

		/// <summary>
		/// Returns the IP end point of the remote machine.
		/// </summary>
		public IPEndPoint RemotePointRaw {
			get {
				if (m_remote == null)
					return null;

				try {
					// Throws once the socket is closed or not connected; the catch turns that into
					// null, and RemotePoint then gives an empty string.
					return (IPEndPoint) m_remote.RemoteEndPoint;
				} catch (Exception) {
					return null;
				}
			}
		}

		/// <summary>
		/// Returns the IP string of the remote machine.
		/// </summary>
		public string RemotePoint {
			get {
				IPEndPoint point = RemotePointRaw;
				if (point != null)
					return String.Format("{0}:{1}", point.Address.ToString(), point.Port);
				else
					return "";
			}
		}

		/// <summary>
		/// Starts to receive the data from remote connection.
		/// </summary>
		public void Start() {
			try {
				// Locks on the consumer object, so a SocketClient that passes itself as consumer
				// serializes its own calls with this session's receive, send and close.
				lock (m_consumer) {
					if (m_remote != null) {
						ReportLog("Start receiving data ...");
						// Only one receive is pending at a time; OnReceiving calls Start again
						// after handling each chunk, so the buffer is never shared by two reads.
						m_remote.BeginReceive(m_buffer, 0, m_buffer.Length, SocketFlags.None, new AsyncCallback(OnReceiving), null);
						ReportLog("Successful.");
					}
				}
			} catch (Exception e) {
				ReportException(e);
				if (OnDisconnected != null)
					OnDisconnected(this);
			}
		}

		/// <summary>
		/// Closes all the sockets and free resources.
		/// </summary>
		public void Close() {
			Disconnect();
			// Runs after Disconnect, so no new receive is started into the released buffer.
			m_buffer = null;
		}

		public void SendData(string strData) {
			try {
				lock (m_consumer) {
					if (m_remote != null) {
						ReportLog("Sending data ... ");
						byte[] bs = Encoding.ASCII.GetBytes(strData);
						m_remote.Send(bs, 0, bs.Length, SocketFlags.None);
						ReportLog("Sent");
					}
				}
			} catch (Exception e) {
				ReportException(e);
			}
		}

        /// <summary>
        /// Disconnects this session immediately.  All received data that has not been
        /// processed by the subscriber is discarded.
        /// </summary>
		public void Disconnect() {
			try {
				lock (m_consumer) {
					if (m_remote != null) {
						ReportLog("Disconnecting ... ");
						m_remote.Close();
						ReportLog("Disconnected");
						// Cleared only after Close succeeds; if Close throws, the socket reference
						// stays and a later Disconnect retries.
						m_remote = null;
					}
				}
			} catch (Exception e) {
				ReportException(e);
			}
		}

		/// <summary>
        /// Void function that handles the incoming data.
        /// </summary>
        /// <param name="ar">specified by .NET framework</param>
		private void OnReceiving(IAsyncResult ar) {
			try {
				lock (m_consumer) {
					if (m_remote != null) {
						int nCount = m_remote.EndReceive(ar);
						if (nCount > 0) {
							// ASCII decoding turns each byte above 127 into '?', so the string
							// always has exactly nCount chars; an acknowledgement for 5 bytes
							// reads "RCVD 5 chars".
							string data = Encoding.ASCII.GetString(m_buffer, 0, nCount);
							if (m_echo != EchoMode.NoEcho) {
								// With EchoMode.Default this stays empty and an empty send still
								// goes out; callers are expected to pass a resolved mode.
								string echo = "";
                                if (m_echo == EchoMode.FullEcho)
									echo = data;
                                else if (m_echo == EchoMode.Acknowledgement)
									echo = String.Format("RCVD {0} chars", data.Length);
                                // SendData re-enters the lock on the same thread, which Monitor
                                // allows, so the echo goes out before subscribers see the data.
                                SendData(echo);
							}
							if (OnDataReceived != null) {
                                OnDataReceived(this, data);
							}

							// Re-arms the next receive only after the handler has run, so a
							// handler that disconnects clears m_remote and Start then does
							// nothing.
							Start();
						}
						else {
							// A zero-byte read means the remote side closed gracefully; the socket
							// is dropped without Close, and the subscriber is told.
							m_remote = null;
							if (OnDisconnected != null) {
								OnDisconnected(this);
							}
						}
					}
				}
			} catch (Exception e) {
				// Any receive failure, including EndReceive on a socket closed by Disconnect, ends
				// the session and raises OnDisconnected.
				ReportException(e);
				lock (m_consumer) {
					m_remote = null;
				}
				// Raised outside the lock so the subscriber can take other locks without nesting
				// inside the consumer's.
				if (OnDisconnected != null) {
					OnDisconnected(this);
				}
			}
		}

		private void ReportLog(string strLog) {
			if (OnReportLogEntry != null)
				OnReportLogEntry(this, strLog);
		}

		private void ReportException(Exception e) {
			ReportLog(e.Message);
		}
	}
}
