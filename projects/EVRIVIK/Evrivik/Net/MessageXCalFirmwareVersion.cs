using System;

namespace Evrivik.Net
{
    /// <summary>
    /// Payload after the type tag: Major then Minor, each an Int32. Receive reads them in the order
    /// Send writes them; changing only one side would silently swap the two numbers.
    /// </summary>
    public class MessageXCalFirmwareVersion : IMessage
    {
        private Int32 _major;
        private Int32 _minor;

        /// <summary>
        /// Major version number
        /// </summary>
        public Int32 Major
        {
            get { return _major; }
            set { _major = value; }
        }

        /// <summary>
        /// Minor version number
        /// </summary>
        public Int32 Minor
        {
            get { return _minor; }
            set { _minor = value; }
        }

        /// <summary>
        /// Internal default constructor
        /// </summary>
        internal MessageXCalFirmwareVersion()
        {
        }

        /// <summary>
        /// Internal constructor with paramters
        /// </summary>
        /// <param name="major">Major version number</param>
        /// <param name="minor">Minor version number</param>
        internal MessageXCalFirmwareVersion(Int32 major, Int32 minor)
        {
            _major = major;
            _minor = minor;
        }

        /// <summary>
        /// Internal constructor with parameters
        /// </summary>
        /// <param name="client">Client object</param>
        internal MessageXCalFirmwareVersion(SctpClient client)
        {
            // Reads both numbers at once, so the caller must already have consumed the type tag.
            Receive(client);
        }

        /// <summary>
        /// Message Type
        /// </summary>
        public MessageType MessageType
        {
            get { return MessageType.XCalFirmwareVersion; }
        }

        /// <summary>
        /// Receive message
        /// </summary>
        /// <param name="client">The client the message is received from.</param>
        public void Receive(SctpClient client)
        {
            _major = client.Client.ReadInt32();
            _minor = client.Client.ReadInt32();
        }

        /// <summary>
        /// Send message
        /// </summary>
        public void Send(SctpClient client)
        {
            // The type tag goes first so the receiving side can pick this class before reading the
            // two numbers.
            client.Client.Write(MessageType.XCalFirmwareVersion);
            client.Client.Write(_major);
            client.Client.Write(_minor);
            client.Client.Send();
        }
    }
}
