/*
 * Sends one application string. Send writes the RequestApplicationList tag and the string and
 * flushes them. Receive reads just the string back, because the tag was written ahead of it.
 */
namespace Evrivik.Net
{
    public class MessageRequestApplicationList : IMessage
    {
        public string Application
        {
            get { return _application; }
            set { _application = value; }
        }

        /// <summary>
        /// Empty by default, so a request built with no argument sends an empty application string.
        /// </summary>
        private string _application = "";

        internal MessageRequestApplicationList()
        {
        }

        internal MessageRequestApplicationList(string application)
        {
            _application = application;
        }

        /// <summary>
        /// Reads the string during construction.
        /// </summary>
        internal MessageRequestApplicationList(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestApplicationList; }
        }

        public void Receive(SctpClient client)
        {
            _application = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestApplicationList);
            client.Client.Write(_application);
            client.Client.Send();
        }

        #endregion
    }
}
