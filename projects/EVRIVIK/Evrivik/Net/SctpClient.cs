/*
 * Wraps a Sctp connection object with a request/reply protocol built from the message classes in
 * this namespace. Send* methods build one message and have it write itself through the Client
 * property. Request* methods send a request, block in WaitForMessage, check the reply's type, and
 * turn timeouts, not-found replies and unexpected types into exceptions or failure values.
 * WaitForMessage polls the stream, reads a message type and builds the matching message from the
 * stream. Connect and ConnectLogin open the socket, call Initialize and run a handshake, and the
 * _timeout field is shared by WaitForMessage and Connected.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;

using Evrivik.IO;

namespace Evrivik.Net
{
   /// <summary>
   /// SctpClient defines the EVRIVIK client side functionality.
   /// </summary>
   public sealed class SctpClient
   {
      /// <summary>
      /// The wrapped connection does all reading, writing and queuing. Every constructor creates it
      /// and hooks its two progress events.
      /// </summary>
      private Sctp _client;
      /// <summary>
      /// Default wait used by WaitForMessage(), and the limit Connected compares the connection's
      /// LastActivity against. A value of 0 makes WaitForMessage wait without limit.
      /// </summary>
      private int _timeout = 1000;

      /// <summary>
      /// The BinaryDataReceived event is invoked to indicate the progress of sending/receiving a binary data.
      /// </summary>
      public event BinaryDataReceivedEventHandler BinaryDataReceived;
      /// <summary>
      /// The BinaryDataSent event is invoked to indicate the progress of sending/receiving a binary data.
      /// </summary>
      public event BinaryDataSentEventHandler BinaryDataSent;

      /// <summary>
      /// Defines the seconds this client instance is allowed to block during sending.
      /// </summary>
      public int SendTimeout
      {
         get { return _client.SendTimeout; }
         set { _client.SendTimeout = value; }
      }

      /// <summary>
      /// Defines the seconds this client instance is allowed to block during receiving.
      /// </summary>
      public int ReceiveTimeout
      {
         get { return _client.ReceiveTimeout; }
         set { _client.ReceiveTimeout = value; }
      }

      /// <summary>
      /// Gets the remote endpoint.
      /// </summary>
      /// <value>The remote endpoint.</value>
      public EndPoint RemoteEndPoint
      {
         get { return Client.RemoteEndPoint; }
      }

      /// <summary>
      /// Gets the connection status of the client.
      /// </summary>
      /// <value>The value will be true if the client is connected to a remote host otherwise false.</value>
      public bool Connected
      {
         get {
             // True only if the wrapped connection reports itself connected and its LastActivity
             // is at most Timeout. A connection that has been idle longer than Timeout therefore
             // reads as not connected, even if the socket is still open.
             return _client.LastActivity <= _timeout && _client.Connected;
         }
      }

      public bool DataAvailable
      {
         get
         {
            // Checks for waiting bytes without reading them; WaitForMessage polls with the same
            // test.
            return _client.GetStream().DataAvailable;
         }
      }

      /// <summary>
      /// Gets or sets the queued status of the client, set to true to queue data, false to send immediately.
      /// </summary>
      /// <value>True to queue data, false to send immediately.</value>
      public bool Queued
      {
         get { return _client.Queued; }
         set { _client.Queued = value; }
      }

      public bool DataQueued
      {
         // Passes through the wrapped connection's report of data held back while Queued is set.
         get { return _client.DataQueued; }
      }

      public int Timeout
      {
         get { return _timeout; }
         set
         {
            // Negative values are rejected. Zero is allowed and makes WaitForMessage poll until a
            // message arrives.
            if (value < 0)
               throw new ArgumentOutOfRangeException();

            _timeout = value;
         }
      }

      /// <summary>
      /// Message classes read and write their fields through this, for example
      /// MessageDbResource.Send writes via client.Client.
      /// </summary>
      internal Sctp Client
      {
          get { return _client; }
      }

      /// <summary>
      /// Creates an instance of SctpClient.
      /// </summary>
      /// <param name="socket">Contains the details of the Socket object.</param>
      internal SctpClient(Socket socket)
      {
          // Wraps a socket that is already connected, such as one returned by a listener's accept.
          // No Initialize call is made on this path.
          _client = new Sctp(socket);
          // Forwards the connection's own progress events, so subscribers see this SctpClient as
          // sender. Every constructor repeats these two hooks.
          _client.BinaryDataReceived += new BinaryDataReceivedEventHandler(client_BinaryDataReceived);
          _client.BinaryDataSent += new BinaryDataSentEventHandler(client_BinaryDataSent);
      }

      /// <summary>
      /// Creates an instance of SctpClient.
      /// </summary>
      public SctpClient()
      {
         // Starts unconnected; a Connect or ConnectLogin overload has to run before any message
         // can be exchanged.
         _client = new Sctp();
         _client.BinaryDataReceived += new BinaryDataReceivedEventHandler(client_BinaryDataReceived);
         _client.BinaryDataSent += new BinaryDataSentEventHandler(client_BinaryDataSent);
      }

      /// <summary>
      /// Creates an instance of SctpClient.
      /// </summary>
      /// <param name="hostname">Contains the name of the remote host.</param>
      /// <param name="port">Contains the port number to connect to.</param>
      public SctpClient(string hostname, int port)
      {
         _client = new Sctp(hostname, port);
         _client.BinaryDataReceived += new BinaryDataReceivedEventHandler(client_BinaryDataReceived);
         _client.BinaryDataSent += new BinaryDataSentEventHandler(client_BinaryDataSent);
      }

      /// <summary>
      /// Creates an instance of SctpClient.
      /// </summary>
      /// <param name="family">The AddressFamily of the client.</param>
      public SctpClient(AddressFamily family)
      {
         _client = new Sctp(family);
         _client.BinaryDataReceived += new BinaryDataReceivedEventHandler(client_BinaryDataReceived);
         _client.BinaryDataSent += new BinaryDataSentEventHandler(client_BinaryDataSent);
      }

      /// <summary>
      /// Creates an instance of SctpClient.
      /// </summary>
      /// <param name="localEp">The local endpoint to associate the client.</param>
      public SctpClient(IPEndPoint localEp)
      {
         _client = new Sctp(localEp);
         _client.BinaryDataReceived += new BinaryDataReceivedEventHandler(client_BinaryDataReceived);
         _client.BinaryDataSent += new BinaryDataSentEventHandler(client_BinaryDataSent);
      }

      /// <summary>
      /// Sends a connection requests.
      /// </summary>
      /// <param name="version">The version number of the requestor.</param>
      /// <returns>A boolean indicating the request result.</returns>
      private bool Connect(uint version)
      {
         // Send Connect Message
         MessageConnect connect = new MessageConnect(version);
         // The handshake sends Connect carrying the version, then waits up to Timeout for the
         // reply.
         connect.Send(this);

         // Wait for response
         IMessage message = WaitForMessage();
         // null means WaitForMessage ran out of time. That is reported as false, the same as a
         // refusal, not as an error.
         if (message == null)
            return false;

         // Only Accepted or Denied are valid replies. Whatever message arrives first is judged, so
         // any other type throws instead of being skipped.
         if ((message.MessageType != Evrivik.Net.MessageType.Accepted) &&
             (message.MessageType != Evrivik.Net.MessageType.Denied))
            throw new Exception("Invalid response.");

         return (message.MessageType == Evrivik.Net.MessageType.Accepted);
      }

      /// <summary>
      /// Connects to a remote endpoint.
      /// </summary>
      /// <param name="remoteEp">The remote end point to connect to.</param>
      /// <param name="version">The version of the client.</param>
      public bool Connect(IPEndPoint remoteEp, uint version)
      {
         // The order matters: the socket connects, Initialize prepares the wrapped connection, and
         // only then is the handshake sent. A false result leaves the socket connected.
         _client.Connect(remoteEp);
         _client.Initialize();
         return Connect(version);
      }

      /// <summary>
      /// Connects to a remote endpoint.
      /// </summary>
      /// <param name="address">The IP address of the remote host.</param>
      /// <param name="port">The port number of the remote host.</param>
      /// <param name="version">The version of the client.</param>
      public bool Connect(IPAddress address, int port, uint version)
      {
         // Same sequence as the endpoint overload, with the address and port passed to the wrapped
         // connection.
         _client.Connect(address, port);
         _client.Initialize();
         return Connect(version);
      }

      /// <summary>
      /// Connects to a remote endpoint.
      /// </summary>
      /// <param name="hostname">The name of the remote host.</param>
      /// <param name="port">The port number of the remote host.</param>
      /// <param name="version">The version of the client.</param>
      public bool Connect(string hostname, int port, uint version)
      {
         // Same sequence again, with host name resolution left to the wrapped connection.
         _client.Connect(hostname, port);
         _client.Initialize();
         return Connect(version);
      }

      /// <summary>
      /// Sends a login connection request.
      /// </summary>
      /// <param name="user">The 16 byte user name of the requestor.</param>
      /// <param name="password">The 16 byte password of the requestor.</param>
      /// <returns>A boolean indicating the request result.</returns>
      private bool ConnectLogin(byte[] user, byte[] password)
      {
         // Both credentials must be exactly 16 bytes. The public overloads have already connected
         // and initialized the socket by this point, so a wrong length throws while the connection
         // is open.
         if (user.Length != 16)
            throw new Exception("Username has to be 16 bytes.");

         if (password.Length != 16)
            throw new Exception("Password has to be 16 bytes.");

         // Send Connect Message
         MessageConnectLogin connect = new MessageConnectLogin(user, password);
         connect.Send(this);

         // Wait for response
         IMessage message = WaitForMessage();
         // Reply handling matches the version handshake: a timeout gives false, Accepted gives
         // true, Denied gives false, and other types throw.
         if (message == null)
            return false;

         if ((message.MessageType != Evrivik.Net.MessageType.Accepted) &&
             (message.MessageType != Evrivik.Net.MessageType.Denied))
            throw new Exception("Invalid response.");

         return (message.MessageType == Evrivik.Net.MessageType.Accepted);
      }

      /// <summary>
      /// Connects to a remote endpoint.
      /// </summary>
      /// <param name="remoteEp">The remote end point to connect to.</param>
      /// <param name="user">The 16 byte user name of the client.</param>
      /// <param name="password">The 16 byte password of the client.</param>
      public bool ConnectLogin(IPEndPoint remoteEp, byte[] user, byte[] password)
      {
         // Connect, Initialize, then the login handshake, the same order as in Connect.
         _client.Connect(remoteEp);
         _client.Initialize();
         return ConnectLogin(user, password);
      }

      /// <summary>
      /// Connects to a remote endpoint.
      /// </summary>
      /// <param name="address">The IP address of the remote host.</param>
      /// <param name="port">The port number of the remote host.</param>
      /// <param name="user">The 16 byte user name of the client.</param>
      /// <param name="password">The 16 byte password of the client.</param>
      public bool ConnectLogin(IPAddress address, int port, byte[] user, byte[] password)
      {
         _client.Connect(address, port);
         _client.Initialize();
         return ConnectLogin(user, password);
      }

      /// <summary>
      /// Connects to a remote endpoint.
      /// </summary>
      /// <param name="hostname">The name of the remote host.</param>
      /// <param name="port">The port number of the remote host.</param>
      /// <param name="user">The 16 byte user name of the client.</param>
      /// <param name="password">The 16 byte password of the client.</param>
      public bool ConnectLogin(string hostname, int port, byte[] user, byte[] password)
      {
         _client.Connect(hostname, port);
         _client.Initialize();
         return ConnectLogin(user, password);
      }

      /// <summary>
      /// Disconnects from the remote host and closes the network stream.
      /// </summary>
      public void Close()
      {
         // The Disconnect message is sent while the socket is still open, and only then is the
         // wrapped connection closed.
         MessageDisconnect disconnect = new MessageDisconnect();
         disconnect.Send(this);
         _client.Close();
      }

      /// <summary>
      /// Accepts a requestor.
      /// </summary>
      public void Accept()
      {
         // Writes only the Accepted type with no body, and Send flushes it. The peer's
         // WaitForMessage builds a MessageAccepted from the type alone.
         _client.Write(Evrivik.Net.MessageType.Accepted);
         _client.Send();
      }

      /// <summary>
      /// Denies a requestor.
      /// </summary>
      public void Deny()
      {
         (new MessageDenied()).Send(this);
      }

      /// <summary>
      /// Sends a ping request.
      /// </summary>
      /// <returns>The time required for ping to return, if the time was idle will return -1.</returns>
      public int Ping()
      {
          // The timer is initialized only after the Ping has been sent, so the result measures the
          // wait for the reply, not the send.
          CpuTimer timer = new CpuTimer();
         // Send Ping
         (new MessagePing()).Send(this);

         // Wait for Pong
         timer.Init();

         IMessage message = WaitForMessage();
         // Returns -1 when no reply arrives within Timeout or the reply is not a Pong. Otherwise
         // it returns the timer reading converted to int.
         return (message == null || message.MessageType != Evrivik.Net.MessageType.Pong) ? -1 : (int)timer.QueryMs();
      }

      /// <summary>
      /// Sends a pong response
      /// </summary>
      public void Pong()
      {
         // Send Pong
         (new MessagePong()).Send(this);
      }

      /// <summary>
      /// One-way, like the other Send* methods: the message is written and nothing is awaited.
      /// </summary>
      public void SendDatabaseName(string name)
      {
         MessageDatabaseName dbName = new MessageDatabaseName(name);
         dbName.Send(this);
      }

      /// <summary>
      /// Shows the pattern shared by the Request* methods. Send the request, wait up to Timeout,
      /// throw "No Response." on a timeout, throw on an unexpected type, otherwise cast the reply
      /// to its class.
      /// </summary>
      public MessageDongleInfo RequestDongleInfo(uint serial)
      {
          MessageRequestDongleInfo rDongleInfo = new MessageRequestDongleInfo(serial);
          rDongleInfo.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          if (message.MessageType != Net.MessageType.DongleInfo)
              throw new Exception("Invalid response.");

          return (MessageDongleInfo) message;
      }

      public MessageDongleInfoEx RequestDongleInfoEx(uint serial)
      {
          // Same pattern for the extended info. The reply must be DongleInfoEx; a plain DongleInfo
          // reply throws.
          MessageRequestDongleInfoEx rDongleInfo = new MessageRequestDongleInfoEx(serial);
          rDongleInfo.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          if (message.MessageType != Net.MessageType.DongleInfoEx)
              throw new Exception("Invalid response.");

          return (MessageDongleInfoEx) message;
      }

      public MessageDongleInfo2 RequestDongleInfo2(uint serial)
      {
          // Same pattern again; only a DongleInfo2 reply is accepted.
          MessageRequestDongleInfo2 r = new MessageRequestDongleInfo2(serial);
          r.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          if (message.MessageType != Net.MessageType.DongleInfo2)
              throw new Exception("Invalid response.");

          return (MessageDongleInfo2) message;
      }

      public void SendDongleInfo(int flags, long packages, int userLevel, ushort burns)
      {
         MessageDongleInfo info = new MessageDongleInfo(flags, packages, userLevel, burns);
         info.Send(this);
      }

      /// <summary>
      /// Reply side of RequestDongleInfoEx. The arguments are handed unchanged, in this order, to
      /// the MessageDongleInfoEx constructor.
      /// </summary>
      public void SendDongleInfoEx(int flags, long packages, int userLevel, ushort burns, DateTime lastUpdate, DateTime usage, int allowedSoftwareOpens, int numberSoftwareOpens, int allowedSoftwareUsage, int usageNumber, int totalNumberFlashes, int creditReflashes)
      {
         MessageDongleInfoEx info = new MessageDongleInfoEx(flags, packages, userLevel, burns, lastUpdate, usage, allowedSoftwareOpens, numberSoftwareOpens, allowedSoftwareUsage, usageNumber, totalNumberFlashes, creditReflashes);
         info.Send(this);
      }

      /// <summary>
      /// Reply side of RequestDongleInfo2. It takes the same arguments as SendDongleInfoEx except
      /// that packages is a PackageId rather than a long.
      /// </summary>
      public void SendDongleInfo2(int flags, PackageId packages, int userLevel, ushort burns, DateTime lastUpdate, DateTime usage, int allowedSoftwareOpens, int numberSoftwareOpens, int allowedSoftwareUsage, int usageNumber, int totalNumberFlashes, int creditReflashes)
      {
          MessageDongleInfo2 rDongleInfo = new MessageDongleInfo2(flags, packages, userLevel, burns, lastUpdate, usage, allowedSoftwareOpens, numberSoftwareOpens, allowedSoftwareUsage, usageNumber, totalNumberFlashes, creditReflashes);
          rDongleInfo.Send(this);
      }

      public DateTime RequestFileDate(string file)
      {
          MessageRequestFileDate rfDate = new MessageRequestFileDate(file);
          rfDate.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          // FileNotFound is tested before the general type check, so a missing file gets its own
          // exception text.
          if (message.MessageType == Net.MessageType.FileNotFound)
              throw new Exception("File not found.");

          if (message.MessageType != Net.MessageType.FileDate)
              throw new Exception("Invalid response.");

          MessageFileDate resp = (MessageFileDate) message;
          // The reply must name the file that was requested; a date for any other file throws.
          if (resp.File != file)
              throw new Exception("Invalid file.");

          return resp.Date;
      }

      /// <summary>
      /// The reply is read as MessageUpdateOffRoad. If Worked is true the method returns true;
      /// otherwise it throws "Update Failed", so it never returns false.
      /// </summary>
      public bool UpdateOffRoad(string serialNumber)
      {
          MessageUpdateOffRoad update = new MessageUpdateOffRoad(serialNumber);
          update.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          if (((MessageUpdateOffRoad) message).Worked)
              return true;

          throw new Exception("Update Failed");
      }

      public void SendUpdateOffRoadWorked(string serialNumber, bool worked)
      {
         // Reply side of UpdateOffRoad: echoes the serial number together with the outcome flag.
         MessageUpdateOffRoad update = new MessageUpdateOffRoad(serialNumber, worked);
         update.Send(this);
      }

      public void SendFileDate(string file, DateTime date)
      {
          // Send file date
          MessageFileDate fDate = new MessageFileDate(file, date);
          fDate.Send(this);
      }

      /// <summary>
      /// Used as the negative reply to both RequestFileDate and RequestFile, which each check for
      /// FileNotFound.
      /// </summary>
      public void SendFileNotFound(string file)
      {
          // Send file not found
          MessageFileNotFound fNotFound = new MessageFileNotFound(file);
          fNotFound.Send(this);
      }

      /// <summary>
      /// A File reply is read by WaitForMessage's File case, which raises BinaryDataReceived from
      /// this client while the body arrives.
      /// </summary>
      public MessageFile RequestFile(string file)
      {
          MessageRequestFile rFile = new MessageRequestFile(file);
          rFile.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          if (message.MessageType == Net.MessageType.FileNotFound)
              throw new Exception("File not found.");

          if (message.MessageType != Net.MessageType.File)
              throw new Exception("Invalid response.");

          return (MessageFile) message;
      }

      public void SendFile(string file, DateTime created, DateTime modified, byte[] data)
      {
          // Reply to RequestFile, carrying both timestamps and the full content in one message.
          MessageFile dbFile = new MessageFile(file, created, modified, data);
          dbFile.Send(this);
      }

      public MessageCodeInfo RequestCodeInfo(string code)
      {
          MessageRequestCodeInfo rProc = new MessageRequestCodeInfo(code);
          rProc.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          // A missing code throws the dedicated CodeNotFoundException here, so callers can catch
          // it apart from other failures.
          if (message.MessageType == Net.MessageType.CodeNotFound)
              throw new CodeNotFoundException("Processor code not found.");

          if (message.MessageType != Net.MessageType.CodeInfo)
              throw new Exception("Invalid response.");

          return (MessageCodeInfo) message;
      }

      public void SendCodeInfo(string code, string package, int version, string strategy, int size, string hexName, string useCodeImage, string useTm, int checksum1)
      {
         MessageCodeInfo info = new MessageCodeInfo(code, package, version, strategy, size, hexName, useCodeImage, useTm, checksum1);
         info.Send(this);
      }

      public MessageStrategyInfo RequestStrategyInfo(string strategy)
      {
          MessageRequestStrategyInfo rIo = new MessageRequestStrategyInfo(strategy);
          rIo.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          // A missing strategy throws StrategyNotFoundException. The text for any other unexpected
          // reply includes the type name.
          if (message.MessageType == Net.MessageType.StrategyNotFound)
              throw new StrategyNotFoundException("Strategy not found.");

          if (message.MessageType != Net.MessageType.StrategyInfo)
              throw new Exception("Invalid response: " + message.MessageType.ToString());

          return (MessageStrategyInfo) message;
      }

      public void SendStrategyInfo(string strategy, int version, int size)
      {
          MessageStrategyInfo info = new MessageStrategyInfo(strategy, version, size);
          info.Send(this);
      }

      public void SendStrategyNotFound(string strategy)
      {
          MessageStrategyNotFound rIo = new MessageStrategyNotFound(strategy);
          rIo.Send(this);
      }

      public MessageCode RequestCode(string code)
      {
          MessageRequestCode rImage = new MessageRequestCode(code);
          rImage.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          // Unlike RequestCodeInfo, a missing code here throws a plain Exception.
          if (message.MessageType == Net.MessageType.CodeNotFound)
              throw new Exception("Code not found.");

          if (message.MessageType != Net.MessageType.Code)
              throw new Exception("Invalid response.");

          return (MessageCode) message;
      }

      public void SendCode(string code, string hexName, string useCode, string strategy, string package, int version, byte[] data, string useTm, int checksum1)
      {
          MessageCode code1 = new MessageCode(code, hexName, useCode, strategy, package, version, data, useTm, checksum1);
          
          // Takes the current BinaryDataSent subscribers, attaches them to the message only for
          // this send, and detaches them afterwards. Handlers receive the MessageCode as sender,
          // and handlers added to this client after this line are not called. With no subscribers
          // val is null, and both += and -= then do nothing.
          BinaryDataSentEventHandler val = BinaryDataSent;
          code1.DataSent += val;

          code1.Send(this);

          code1.DataSent -= val;
      }

      /// <summary>
      /// Negative reply to both RequestCode and RequestCodeInfo.
      /// </summary>
      public void SendCodeNotFound(string code)
      {
          MessageCodeNotFound rImg = new MessageCodeNotFound(code);
          rImg.Send(this);
      }

      public MessageStrategy RequestStrategy(string strategy)
      {
          MessageRequestStrategy rProc = new MessageRequestStrategy(strategy);
          rProc.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          // Unlike RequestStrategyInfo, a missing strategy here throws a plain Exception.
          if (message.MessageType == Net.MessageType.StrategyNotFound)
              throw new Exception("Strategy not found.");

          if (message.MessageType != Net.MessageType.Strategy)
              throw new Exception("Invalid response.");

          return (MessageStrategy) message;
      }

      public void SendStrategy(string strategy, int version, byte[] data)
      {
          MessageStrategy strat = new MessageStrategy(strategy, version, data);

          // Same snapshot, attach and detach handling of BinaryDataSent as in SendCode.
          BinaryDataSentEventHandler val = BinaryDataSent;
          strat.DataSent += val;
            
          strat.Send(this);

          strat.DataSent -= val;
      }

      /// <summary>
      /// Only sends the list request; any replies are left for the caller to read with
      /// WaitForMessage. The same holds for the other list requests below, except
      /// RequestValueFileListEx.
      /// </summary>
      public void RequestApplicationList(string application)
      {
          MessageRequestApplicationList rAppList = new MessageRequestApplicationList(application);
          rAppList.Send(this);
      }

      public void SendListComplete()
      {
          // Carries no arguments; the peer's WaitForMessage builds it through the ListComplete
          // case.
          MessageListComplete lComplete = new MessageListComplete();
          lComplete.Send(this);
      }

      public void SendFileInfo(string name, DateTime created, DateTime modified, long size)
      {
          MessageFileInfo dbFileInfo = new MessageFileInfo(name, created, modified, size);
          dbFileInfo.Send(this);
      }

      public void RequestCodeList(string application)
      {
          MessageRequestCodeList rImgList = new MessageRequestCodeList(application);
          rImgList.Send(this);
      }

      public void RequestDbResourceList(string application)
      {
          MessageRequestDbResourceList rResList = new MessageRequestDbResourceList(application);
          rResList.Send(this);
      }

      public void RequestStrategyList(string application)
      {
          MessageRequestStrategyList rIoList = new MessageRequestStrategyList(application);
          rIoList.Send(this);
      }

      /// <summary>
      /// Package ids are longs here; RequestPackageName2 runs the same exchange with a PackageId.
      /// </summary>
      public MessagePackageName RequestPackageName(long package)
      {
          MessageRequestPackageName rPkName = new MessageRequestPackageName(package);
          rPkName.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          // PackageNotFound is tested first, so a missing package gets its own exception text.
          if (message.MessageType == Net.MessageType.PackageNotFound)
              throw new Exception("Package not found.");

          if (message.MessageType != Net.MessageType.PackageName)
              throw new Exception("Invalid response.");

          return (MessagePackageName) message;
      }

      public void SendPackageName(long package, string name)
      {
          MessagePackageName pName = new MessagePackageName(package, name);
          pName.Send(this);
      }

      public void SendPackageNotFound(long package)
      {
          MessagePackageNotFound pNotFound = new MessagePackageNotFound(package);
          pNotFound.Send(this);
      }

      public MessagePackageName2 RequestPackageName2(PackageId package)
      {
          MessageRequestPackageName2 r = new MessageRequestPackageName2(package);
          r.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response.");

          // The not-found check uses the same PackageNotFound type as the long-id version.
          if (message.MessageType == Net.MessageType.PackageNotFound)
              throw new Exception("Package not found.");

          if (message.MessageType != Net.MessageType.PackageName2)
              throw new Exception("Invalid response.");

          return (MessagePackageName2) message;
      }

      public void SendPackageName2(PackageId package, string name)
      {
          MessagePackageName2 pName = new MessagePackageName2(package, name);
          pName.Send(this);
      }

      public void SendPackageNotFound2(PackageId package)
      {
          MessagePackageNotFound2 pNotFound = new MessagePackageNotFound2(package);
          pNotFound.Send(this);
      }

      public void RequestValueFileList(string application)
      {
          MessageRequestValueFileList rValList = new MessageRequestValueFileList(application);
          rValList.Send(this);
      }

      /// <summary>
      /// Unlike RequestValueFileList, this waits for a reply. The reply must be DirectoryName, and
      /// its Name is returned.
      /// </summary>
      public string RequestValueFileListEx(string application)
      {
          MessageRequestValueFileListEx rValList = new MessageRequestValueFileListEx(application);
          rValList.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No response.");

          if (message.MessageType != Net.MessageType.DirectoryName)
              throw new Exception("Invalid response.");

          return ((MessageDirectoryName) message).Name;
      }

      /// <summary>
      /// Same request/reply pattern; only an XCalFirmwareVersion reply is accepted.
      /// </summary>
      public MessageXCalFirmwareVersion RequestXCalFirmwareVersion(string serial)
      {
          MessageRequestXCalFirmwareVersion r = new MessageRequestXCalFirmwareVersion(serial);
          r.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No response.");

          if (message.MessageType != Net.MessageType.XCalFirmwareVersion)
              throw new Exception("Invalid response.");

          return (MessageXCalFirmwareVersion) message;
      }

      public void SendXCalFirmwareVersion(int major, int minor)
      {
          MessageXCalFirmwareVersion response = new MessageXCalFirmwareVersion(major, minor);
          response.Send(this);
      }

      /// <summary>
      /// The firmware reply is read in its constructor inside WaitForMessage, so no receive
      /// progress is raised for it.
      /// </summary>
      public MessageXCalFirmware RequestXCalFirmware(string serial)
      {
          MessageRequestXCalFirmware r = new MessageRequestXCalFirmware(serial);
          r.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No response.");

          if (message.MessageType != Net.MessageType.XCalFirmware)
              throw new Exception("Invalid response.");

          return (MessageXCalFirmware) message;
      }

      public void SendXCalFirmware(byte[] firmware)
      {
          MessageXCalFirmware response = new MessageXCalFirmware(firmware);
          response.Send(this);
      }

      /// <summary>
      /// One-way report; nothing is awaited.
      /// </summary>
      public void SendBugReport(BugType bugType, string description, uint dongle, Application application)
      {
          MessageBugReport bug = new MessageBugReport(bugType, description, dongle, application);
          bug.Send(this);
      }

      public string RequestEula()
      {
          MessageRequestEula r = new MessageRequestEula();
          r.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No response.");

          if (message.MessageType != Net.MessageType.Eula)
              throw new Exception("Invalid Response.");

          return ((MessageEula) message).Eula;
      }

      public void SendEula(string eula)
      {
          MessageEula response = new MessageEula(eula);
          response.Send(this);
      }

      /// <summary>
      /// Accepted means the name exists and gives true, Denied gives false, and any other reply
      /// throws.
      /// </summary>
      public bool UsernameExists(string username)
      {
          MessageQueryUser r = new MessageQueryUser(username);
          r.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No response.");

          if (message.MessageType == Net.MessageType.Accepted)
              return true;
          else if (message.MessageType == Net.MessageType.Denied)
              return false;
          else
              throw new Exception("Invalid response.");
      }

      /// <summary>
      /// The Accepted and Denied replies map to true and false, as in UsernameExists.
      /// </summary>
      public bool VerifyUserLogin(string username, string password)
      {
          MessageVerifyLogin verify = new MessageVerifyLogin(username, password);
          verify.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response");

          if (message.MessageType == Net.MessageType.Accepted)
              return true;
          else if (message.MessageType == Net.MessageType.Denied)
              return false;
          else
              throw new Exception("Invalid response.");
      }

      /// <summary>
      /// All fifteen fields travel in one MessageAddRacer. The server's Accepted or Denied reply
      /// becomes true or false.
      /// </summary>
      public bool AddRacer(string firstName, string lastName, string company, string address1, string address2, string city, string state, string zipCode, string country, string phone, string fax, string email, string website, string username, string password)
      {
          MessageAddRacer user = new MessageAddRacer(firstName, lastName, company, address1, address2, city, state, zipCode, country, phone, fax, email, website, username, password);
          user.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response");

          if (message.MessageType == Net.MessageType.Accepted)
              return true;
          else if (message.MessageType == Net.MessageType.Denied)
              return false;
          else
              throw new Exception("Invalid response.");
      }

      /// <summary>
      /// Links a dongle serial and code to a user name, with the same Accepted/Denied mapping.
      /// </summary>
      public bool AddRacerDongle(string username, uint serial, string code)
      {
          MessageAddRacerDongle dongle = new MessageAddRacerDongle(username, serial, code);
          dongle.Send(this);

          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response");

          if (message.MessageType == Net.MessageType.Accepted)
              return true;
          else if (message.MessageType == Net.MessageType.Denied)
              return false;
          else
              throw new Exception("Invalid response.");
      }

      /// <summary>
      /// Reply side of RequestValueFileListEx.
      /// </summary>
      public void SendDirectoryName(string name)
      {
          MessageDirectoryName dName = new MessageDirectoryName(name);
          dName.Send(this);
      }

      /// <summary>
      /// One-way: registers a login with its source and serial, and no reply is awaited.
      /// </summary>
      public void RegisterLogin(LoginSource source, uint serial)
      {
          MessageRegisterLogin register = new MessageRegisterLogin(source, serial);
          register.Send(this);
      }

      public void SendProgramInfo(uint serial, Device device, string processorCode, byte[] image)
      {
          MessageProgramInfo info = new MessageProgramInfo(serial, device, processorCode, image);
          info.Send(this);
      }

      public void SendDbResource(string name, byte[] data)
      {
          MessageDbResource res = new MessageDbResource(name, data);

          // Same snapshot, attach and detach of BinaryDataSent as in SendCode. MessageDbResource
          // raises DataSent after every chunk, passing itself as sender with running and total
          // byte counts.
          BinaryDataSentEventHandler val = BinaryDataSent;
          res.DataSent += val;
            
          res.Send(this);

          res.DataSent -= val;
      }

      public void SendDbResourceInfo(string resourceName)
      {
          MessageDbResourceInfo resInfo = new MessageDbResourceInfo(resourceName);
          resInfo.Send(this);
      }

      public MessageDbResource RequestDbResource(string resourceName)
      {
          MessageRequestDbResource r = new MessageRequestDbResource(resourceName);
          r.Send(this);

          // The DbResource reply is read inside MessageDbResource's constructor in WaitForMessage,
          // so no receive progress is raised for it.
          IMessage message = WaitForMessage();
          if (message == null)
              throw new Exception("No Response");

          if (message.MessageType != Net.MessageType.DbResource)
              throw new Exception("Invalid Response");

          return (MessageDbResource) message;
      }

      // The following are Message Interface methods that provide external functionality without exposing the internal objects
      public IMessage WaitForMessage()
      {
         // Uses the current Timeout, where 0 means wait until any message arrives.
         return WaitForMessage(_timeout);
      }

      public IMessage WaitForMessage(int timeout)
      {
         // Polls instead of blocking on a read. Each pass checks DataAvailable, sleeps for about a
         // millisecond when nothing is there, and adds timer.QueryMs() to i. The loop ends once i
         // reaches timeout, except when timeout is 0, where only an arriving message ends it.
         CpuTimer timer = new CpuTimer();
         timer.Init();
          for (double i = 0.0; timeout == 0 || i < timeout; i += timer.QueryMs()) {
            if (_client.GetStream().DataAvailable)
            {
               // Only the type is read here. The constructor or Receive call chosen below reads
               // the body from the stream before the message is returned.
               Evrivik.Net.MessageType type = _client.ReadMessageType();

               switch (type)
               {
                  // Return Procedures
                  case Evrivik.Net.MessageType.Connect:
                     return new MessageConnect(this);
                  case Evrivik.Net.MessageType.Disconnect:
                     // Disconnect, Accepted, Denied, Ping, Pong and RequestEula are built without
                     // reading anything further, which matches senders such as Accept that write
                     // the type alone.
                     return new MessageDisconnect();
                  case Evrivik.Net.MessageType.Accepted:
                     return new MessageAccepted();
                  case Evrivik.Net.MessageType.Denied:
                     return new MessageDenied();
                  case Evrivik.Net.MessageType.Ping:
                     return new MessagePing();
                  case Evrivik.Net.MessageType.Pong:
                     return new MessagePong();
                  case Evrivik.Net.MessageType.DatabaseName:
                     return new MessageDatabaseName(this);
                  case Evrivik.Net.MessageType.RequestDongleInfo:
                     return new MessageRequestDongleInfo(this);
                  case Evrivik.Net.MessageType.DongleInfo:
                     return new MessageDongleInfo(this);
                  case Evrivik.Net.MessageType.RequestFileDate:
                     return new MessageRequestFileDate(this);
                  case Evrivik.Net.MessageType.FileDate:
                     return new MessageFileDate(this);
                  case Evrivik.Net.MessageType.FileNotFound:
                     return new MessageFileNotFound(this);
                  case Evrivik.Net.MessageType.RequestFile:
                     return new MessageRequestFile(this);

                  case Evrivik.Net.MessageType.File:
                     // File, Code and Strategy messages are received with a progress handler
                     // attached. The handler re-raises chunk progress as BinaryDataReceived from
                     // this client and is removed after Receive returns.
                     MessageFile file = new MessageFile();
                     file.DataReceived += new BinaryDataReceivedEventHandler(file_DataReceived);
                     file.Receive(this);
                     // Removing with a new delegate instance still works, because delegates to the
                     // same method on the same target compare equal.
                     file.DataReceived -= new BinaryDataReceivedEventHandler(file_DataReceived);
                     return file;

                  case Evrivik.Net.MessageType.RequestCodeInfo:
                     return new MessageRequestCodeInfo(this);
                  case Evrivik.Net.MessageType.CodeInfo:
                     return new MessageCodeInfo(this);

                  case Evrivik.Net.MessageType.RequestStrategyInfo:
                     return new MessageRequestStrategyInfo(this);
                  case Evrivik.Net.MessageType.StrategyInfo:
                     return new MessageStrategyInfo(this);

                  case Evrivik.Net.MessageType.RequestCode:
                     return new MessageRequestCode(this);
                  case Evrivik.Net.MessageType.Code:
                     MessageCode code = new MessageCode();
                     code.DataReceived += new BinaryDataReceivedEventHandler(code_DataReceived);
                     code.Receive(this);
                     code.DataReceived -= new BinaryDataReceivedEventHandler(code_DataReceived);
                     return code;

                  case Evrivik.Net.MessageType.RequestStrategy:
                     return new MessageRequestStrategy(this);
                  case Evrivik.Net.MessageType.Strategy:
                     MessageStrategy strategy = new MessageStrategy();
                     strategy.DataReceived += new BinaryDataReceivedEventHandler(strategy_DataReceived);
                     strategy.Receive(this);
                     strategy.DataReceived -= new BinaryDataReceivedEventHandler(strategy_DataReceived);
                     return strategy;

                  case Evrivik.Net.MessageType.CodeNotFound:
                     return new MessageCodeNotFound(this);
                  case Evrivik.Net.MessageType.StrategyNotFound:
                     return new MessageStrategyNotFound(this);
                  case Evrivik.Net.MessageType.RequestApplicationList:
                     return new MessageRequestApplicationList(this);
                  case Evrivik.Net.MessageType.RequestCodeList:
                     return new MessageRequestCodeList(this);
                  case Evrivik.Net.MessageType.ListComplete:
                     return new MessageListComplete(this);
                  case Evrivik.Net.MessageType.FileInfo:
                     return new MessageFileInfo(this);
                  case Evrivik.Net.MessageType.RequestStrategyList:
                     return new MessageRequestStrategyList(this);

                  case Evrivik.Net.MessageType.RequestPackageName:
                     return new MessageRequestPackageName(this);
                  case Evrivik.Net.MessageType.PackageName:
                     return new MessagePackageName(this);
                  case Evrivik.Net.MessageType.PackageNotFound:
                     return new MessagePackageNotFound(this);
                  case Evrivik.Net.MessageType.RequestValueFileList:
                     return new MessageRequestValueFileList(this);
                     
                  case Evrivik.Net.MessageType.RequestXCalFirmwareVersion:
                     return new MessageRequestXCalFirmwareVersion(this);
                  case Evrivik.Net.MessageType.XCalFirmwareVersion:
                     return new MessageXCalFirmwareVersion(this);
                  case Evrivik.Net.MessageType.RequestXCalFirmware:
                     return new MessageRequestXCalFirmware(this);
                  case Evrivik.Net.MessageType.XCalFirmware:
                     return new MessageXCalFirmware(this);
                  case Evrivik.Net.MessageType.BugReport:
                     return new MessageBugReport(this);
                  case Evrivik.Net.MessageType.ConnectLogin:
                     return new MessageConnectLogin(this);
                  case Evrivik.Net.MessageType.RequestEula:
                     return new MessageRequestEula();
                  case Evrivik.Net.MessageType.Eula:
                     return new MessageEula(this);
                  case Evrivik.Net.MessageType.VerifyLogin:
                     return new MessageVerifyLogin(this);
                  case Evrivik.Net.MessageType.QueryUser:
                     return new MessageQueryUser(this);
                  case Evrivik.Net.MessageType.AddRacer:
                     return new MessageAddRacer(this);
                  case Evrivik.Net.MessageType.AddRacerDongle:
                     return new MessageAddRacerDongle(this);
                  case Evrivik.Net.MessageType.DirectoryName:
                     return new MessageDirectoryName(this);
                  case Evrivik.Net.MessageType.RequestValueFileListEx:
                     return new MessageRequestValueFileListEx(this);
                  case Evrivik.Net.MessageType.RegisterLogin:
                     return new MessageRegisterLogin(this);
                  case Evrivik.Net.MessageType.ProgramInfo:
                     return new MessageProgramInfo(this);
                  case Evrivik.Net.MessageType.RequestDongleInfoEx:
                     return new MessageRequestDongleInfoEx(this);
                  case Evrivik.Net.MessageType.DongleInfoEx:
                     return new MessageDongleInfoEx(this);
                  case Evrivik.Net.MessageType.DongleInfo2:
                     return new MessageDongleInfo2(this);
                  case Evrivik.Net.MessageType.RequestDongleInfo2:
                     return new MessageRequestDongleInfo2(this);
                  case Evrivik.Net.MessageType.PackageName2:
                     return new MessagePackageName2(this);
                  case Evrivik.Net.MessageType.RequestPackageName2:
                     return new MessageRequestPackageName2(this);
                  case Evrivik.Net.MessageType.PackageNotFound2:
                     return new MessagePackageNotFound2(this);
                  case Evrivik.Net.MessageType.UpdateOffRoad:
                     return new MessageUpdateOffRoad(this);
                  case Evrivik.Net.MessageType.RequestDbResourceList:
                     return new MessageRequestDbResourceList(this);
                  case Evrivik.Net.MessageType.DbResource:
                     // Reads through the constructor, so there is no point at which a progress
                     // handler could be attached.
                     return new MessageDbResource(this);
                  case Evrivik.Net.MessageType.DbResourceInfo:
                     return new MessageDbResourceInfo(this);
                  case Evrivik.Net.MessageType.RequestDbResource:
                     return new MessageRequestDbResource(this);
                  case Evrivik.Net.MessageType.RequestDbResourceInfo:
                     return new MessageRequestDbResourceInfo(this);


                  default:
                     // An unrecognised type throws after the type has been read, and any body that
                     // follows is left unread in the stream.
                     throw new Exception("Unknown Message: " + type.ToString());
               }
            }

            // The short sleep keeps the poll from spinning the CPU while the stream is empty.
            Thread.Sleep(1);
         }

         // A timeout yields null; callers turn it into false, -1 or a "No Response" exception.
         return null;
      }

      public bool SendQueuePacket()
      {
         // Passes through to the wrapped connection and returns its result.
         return _client.SendQueuePacket();
      }

      private void client_BinaryDataReceived(object sender, int bytes, int total)
      {
          // Re-raises with this SctpClient as sender instead of the wrapped connection; the three
          // message handlers below do the same.
          if (BinaryDataReceived != null)
              BinaryDataReceived(this, bytes, total);
      }

      private void client_BinaryDataSent(object sender, int bytes, int total)
      {
          // Connection-level send progress, re-raised from this client.
          if (BinaryDataSent != null)
              BinaryDataSent(this, bytes, total);
      }

      /// <summary>
      /// File chunk progress during WaitForMessage, passed on with the same bytes and total.
      /// </summary>
      private void file_DataReceived(object sender, int bytes, int total)
      {
          if (BinaryDataReceived != null)
              BinaryDataReceived(this, bytes, total);
      }

      private void code_DataReceived(object sender, int bytes, int total)
      {
          // Code chunk progress during WaitForMessage.
          if (BinaryDataReceived != null)
              BinaryDataReceived(this, bytes, total);
      }

      private void strategy_DataReceived(object sender, int bytes, int total)
      {
          // Strategy chunk progress during WaitForMessage.
          if (BinaryDataReceived != null)
              BinaryDataReceived(this, bytes, total);
      }
   }
}
