using System.Net;
using System.Net.Sockets;

namespace Evrivik.Net
{
   /// <summary>
   /// SctpListener defines the EVRIVIK socket listener functionality.
   /// </summary>
   public sealed class SctpListener
   {
      /// <summary>
      /// All listening is delegated to a TcpListener; this class adds no protocol of its own.
      /// </summary>
      TcpListener _listener;

      /// <summary>
      /// Gets the underlying network endpoint.
      /// </summary>
      public EndPoint LocalEndPoint
      {
         // With port 0, this shows the system-assigned port once Start has run.
         get { return _listener.LocalEndpoint; }
      }

      /// <summary>
      /// Creates an instance of SctpListener.
      /// </summary>
      /// <param name="localaddr">The IPAddress the SctpListener will listen on.</param>
      /// <param name="port">The port number the SctpListener will listen on.</param>
      public SctpListener(IPAddress localaddr, int port)
      {
         _listener = new TcpListener(localaddr, port);
      }

      /// <summary>
      /// Creates an instance of SctpListener.
      /// </summary>
      /// <param name="localEp">The IPEndPoint of the SctpListener.</param>
      public SctpListener(IPEndPoint localEp)
      {
         _listener = new TcpListener(localEp);
      }

      /// <summary>
      /// Starts to listen for incoming connection requests.
      /// </summary>
      public void Start()
      {
         _listener.Start();
      }

      /// <summary>
      /// Closes the SctpListener.
      /// </summary>
      public void Stop()
      {
         _listener.Stop();
      }

      /// <summary>
      /// Determines if there are any pending connection requests.
      /// </summary>
      /// <returns>True if there is a connection pending otherwise false.</returns>
      public bool Pending()
      {
         // Lets a caller poll instead of blocking in AcceptSctpClient.
         return _listener.Pending();
      }

      /// <summary>
      /// Accepts a pending connection request.
      /// </summary>
      /// <returns>The newly created SctpClient instance.</returns>
      public SctpClient AcceptSctpClient()
      {
         // Blocks until a connection arrives, then wraps the accepted socket in a new SctpClient.
         return new SctpClient(_listener.AcceptSocket());
      }
   }
}
