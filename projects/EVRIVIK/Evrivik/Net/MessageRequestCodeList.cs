/*
 * Carries one application string under the RequestCodeList tag. Send writes the tag and the string
 * and flushes them. Receive reads the string alone, so the tag must be read off the stream before
 * Receive runs.
 */
namespace Evrivik.Net
{
    public class MessageRequestCodeList : IMessage
    {
        public string Application
        {
            get { return _application; }
            set { _application = value; }
        }

        /// <summary>
        /// Empty rather than null by default, so a bare instance sends an empty application string.
        /// </summary>
        private string _application = "";

        internal MessageRequestCodeList()
        {
        }

        internal MessageRequestCodeList(string application)
        {
            _application = application;
        }

        internal MessageRequestCodeList(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestCodeList; }
        }

        public void Receive(SctpClient client)
        {
            _application = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestCodeList);
            client.Client.Write(_application);
            client.Client.Send();
        }

        #endregion
    }
}
