using System;

namespace Evrivik.Net
{
    /// <summary>
    /// Payload after the type tag: the strategy string, then Version and Size as Int32. Receive
    /// reads them in the order Send writes them; changing only one side misaligns every later
    /// field.
    /// </summary>
    public class MessageStrategyInfo : IMessage
    {
        private String _strategy;
        private Int32 _version;
        private Int32 _size;

        public String Strategy
        {
            get { return _strategy; }
            set { _strategy = value; }
        }

        public Int32 Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public Int32 Size
        {
            get { return _size; }
            set { _size = value; }
        }

        /// <summary>
        /// Internal default constructor
        /// </summary>
        internal MessageStrategyInfo()
        {
        }

        /// <summary>
        /// Internal constructor with paramaters
        /// </summary>
        /// <param name="strategy">Strategy serial number</param>
        internal MessageStrategyInfo(String strategy, Int32 version, Int32 size)
        {
            _strategy = strategy;
            _version = version;
            _size = size;
        }

        /// <summary>
        /// Internal constructor with client object
        /// </summary>
        /// <param name="client">Client object</param>
        internal MessageStrategyInfo(SctpClient client)
        {
            // Reads all three fields at once, so the type tag must already have been consumed by
            // the caller.
            Receive(client);
        }

        /// <summary>
        /// Message Type
        /// </summary>
        public MessageType MessageType
        {
            get { return MessageType.StrategyInfo; }
        }

        /// <summary>
        /// Receive message
        /// </summary>
        /// <param name="client">Client from which to receive message</param>
        public void Receive(SctpClient client)
        {
            _strategy = client.Client.ReadString();
            _version = client.Client.ReadInt32();
            _size = client.Client.ReadInt32();
        }

        /// <summary>
        /// Send message
        /// </summary>
        /// <param name="client">Client to which the message is sent</param>
        public void Send(SctpClient client)
        {
            // The type tag goes first so the receiver can pick this class before reading the
            // fields.
            client.Client.Write(MessageType.StrategyInfo);
            client.Client.Write(_strategy);
            client.Client.Write(_version);
            client.Client.Write(_size);
            client.Client.Send();
        }
    }
}
