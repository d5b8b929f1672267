/*
 * Carries one strategy string. Send writes the RequestStrategy tag and the string and flushes them
 * in one call, and Receive reads only the string.
 */
namespace Evrivik.Net
{
    public class MessageRequestStrategy : IMessage
    {
        public string Strategy
        {
            get { return _strategy; }
            set { _strategy = value; }
        }

        /// <summary>
        /// Empty by default, so a parameterless instance sends an empty strategy string.
        /// </summary>
        private string _strategy = "";

        internal MessageRequestStrategy()
        {
        }

        internal MessageRequestStrategy(string strategy)
        {
            _strategy = strategy;
        }

        /// <summary>
        /// Reads the strategy string off the client in the constructor.
        /// </summary>
        internal MessageRequestStrategy(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestStrategy; }
        }

        public void Receive(SctpClient client)
        {
            _strategy = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestStrategy);
            client.Client.Write(_strategy);
            client.Client.Send();
        }

        #endregion
    }
}
