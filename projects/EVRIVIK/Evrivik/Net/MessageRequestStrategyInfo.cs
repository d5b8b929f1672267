/*
 * Same layout as MessageRequestStrategy under the RequestStrategyInfo tag. Send writes the tag and
 * a strategy string and flushes them. Receive reads the string back without reading the tag.
 */
namespace Evrivik.Net
{
    public class MessageRequestStrategyInfo : IMessage
    {
        public string Strategy
        {
            get { return _strategy; }
            set { _strategy = value; }
        }

        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        private string _strategy = "";

        internal MessageRequestStrategyInfo()
        {
        }

        internal MessageRequestStrategyInfo(string strategy)
        {
            _strategy = strategy;
        }

        /// <summary>
        /// The string is read from the client before the constructor returns.
        /// </summary>
        internal MessageRequestStrategyInfo(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestStrategyInfo; }
        }

        public void Receive(SctpClient client)
        {
            _strategy = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestStrategyInfo);
            client.Client.Write(_strategy);
            client.Client.Send();
        }

        #endregion
    }
}
