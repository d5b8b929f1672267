/*
 * Carries one application string under the RequestValueFileList tag. Send writes the tag and the
 * string and flushes both at once. Receive reads only the string, because the tag comes before it.
 */
namespace Evrivik.Net
{
    public class MessageRequestValueFileList : IMessage
    {
        public string Application
        {
            get { return _application; }
            set { _application = value; }
        }

        /// <summary>
        /// Empty until replaced by the string constructor, the setter or Receive.
        /// </summary>
        private string _application = "";

        internal MessageRequestValueFileList()
        {
        }

        internal MessageRequestValueFileList(string application)
        {
            _application = application;
        }

        /// <summary>
        /// Fills the field by reading from the client during construction.
        /// </summary>
        internal MessageRequestValueFileList(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestValueFileList; }
        }

        public void Receive(SctpClient client)
        {
            _application = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestValueFileList);
            client.Client.Write(_application);
            client.Client.Send();
        }

        #endregion
    }
}
