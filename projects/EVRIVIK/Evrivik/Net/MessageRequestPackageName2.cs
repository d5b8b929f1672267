using System;

namespace Evrivik.Net
{
    /// <summary>
    /// Wire layout after the type tag: four Int64 values in the order Lower, Upper, HigherLower,
    /// HigherUpper. Receive and Send must keep this same order.
    /// </summary>
    public class MessageRequestPackageName2 : IMessage
    {
        private PackageId _package = new PackageId(0, 0, 0, 0);

        /// <summary>
        /// Package id
        /// </summary>
        public PackageId Package
        {
            get { return _package; }
            set { _package = value; }
        }

        /// <summary>
        /// Internal default constructor
        /// </summary>
        internal MessageRequestPackageName2()
        {
        }

        /// <summary>
        /// Internal constructor with paramaters
        /// </summary>
        internal MessageRequestPackageName2(PackageId package)
        {
            _package = package;
        }

        /// <summary>
        /// Internal constructor with client object
        /// </summary>
        /// <param name="client">Client object</param>
        internal MessageRequestPackageName2(SctpClient client)
        {
            // Reads the payload at once, so the caller must already have consumed the type tag
            // that Send writes first.
            Receive(client);
        }

        /// <summary>
        /// Message Type
        /// </summary>
        public MessageType MessageType
        {
            get { return MessageType.RequestPackageName2; }
        }

        /// <summary>
        /// Receive message
        /// </summary>
        /// <param name="client">Client from which to receive message</param>
        public void Receive(SctpClient client)
        {
            _package.Lower = client.Client.ReadInt64();
            _package.Upper = client.Client.ReadInt64();
            _package.HigherLower = client.Client.ReadInt64();
            _package.HigherUpper = client.Client.ReadInt64();
        }

        /// <summary>
        /// Send message
        /// </summary>
        /// <param name="client">Client to which the message is sent</param>
        public void Send(SctpClient client)
        {
            // Receive never reads this tag; the receiver uses it to choose this class before the
            // payload is read.
            client.Client.Write(MessageType.RequestPackageName2);
            client.Client.Write(_package.Lower);
            client.Client.Write(_package.Upper);
            client.Client.Write(_package.HigherLower);
            client.Client.Write(_package.HigherUpper);
            client.Client.Send();
        }
    }
}
