/*
 * Carries one application string under the RequestStrategyList tag. Send writes the tag and the
 * string and flushes them as one unit, and Receive reads the string alone.
 */
namespace Evrivik.Net
{
    public class MessageRequestStrategyList : IMessage
    {
        public string Application
        {
            get { return _application; }
            set { _application = value; }
        }

        /// <summary>
        /// Empty by default, so an instance built without an argument sends an empty application
        /// string.
        /// </summary>
        private string _application = "";

        internal MessageRequestStrategyList()
        {
        }

        internal MessageRequestStrategyList(string application)
        {
            _application = application;
        }

        /// <summary>
        /// Reads the application string during construction.
        /// </summary>
        internal MessageRequestStrategyList(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestStrategyList; }
        }

        public void Receive(SctpClient client)
        {
            _application = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestStrategyList);
            client.Client.Write(_application);
            client.Client.Send();
        }

        #endregion
    }
}
