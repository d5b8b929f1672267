using System;

namespace Evrivik.Net
{
    /// <summary>
    /// Carries a single string after the type tag: the strategy serial number that was not found.
    /// </summary>
    public class MessageStrategyNotFound : IMessage
    {
        private String _strategy;

        /// <summary>
        /// Strategy serial number
        /// </summary>
        public String Strategy
        {
            get { return _strategy; }
            set { _strategy = value; }
        }

        /// <summary>
        /// Internal default constructor
        /// </summary>
        internal MessageStrategyNotFound()
        {
        }


        /// <summary>
        /// Internal constructor with paramaters
        /// </summary>
        /// <param name="strategy">Strategy serial number</param>
        internal MessageStrategyNotFound(String strategy)
        {
            _strategy = strategy;
        }

        /// <summary>
        /// Internal constructor with client object
        /// </summary>
        /// <param name="client">Client object</param>
        internal MessageStrategyNotFound(SctpClient client)
        {
            // Reads the string at once, so the caller must already have read the type tag.
            Receive(client);
        }

        /// <summary>
        /// Message Type
        /// </summary>
        public MessageType MessageType
        {
            get { return MessageType.StrategyNotFound; }
        }

        /// <summary>
        /// Receive message
        /// </summary>
        /// <param name="client">Client from which to receive message</param>
        public void Receive(SctpClient client)
        {
            _strategy = client.Client.ReadString();
        }

        /// <summary>
        /// Send message
        /// </summary>
        /// <param name="client">Client to which the message is sent</param>
        public void Send(SctpClient client)
        {
            // The type tag goes first so the receiving side can choose this class before reading
            // the string.
            client.Client.Write(MessageType.StrategyNotFound);
            client.Client.Write(_strategy);
            client.Client.Send();
        }
    }
}
