/*
 * Same layout as MessageRequestValueFileList under the RequestValueFileListEx tag. Send writes the
 * tag and an application string and flushes them, and Receive reads that string back.
 */
namespace Evrivik.Net
{
    public class MessageRequestValueFileListEx : IMessage
    {
        public string Application
        {
            get { return _application; }
            set { _application = value; }
        }

        /// <summary>
        /// Empty by default, so an instance built with no argument sends an empty string.
        /// </summary>
        private string _application = "";

        internal MessageRequestValueFileListEx()
        {
        }

        internal MessageRequestValueFileListEx(string application)
        {
            _application = application;
        }

        /// <summary>
        /// Reads the application string before the constructor returns.
        /// </summary>
        internal MessageRequestValueFileListEx(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestValueFileListEx; }
        }

        public void Receive(SctpClient client)
        {
            _application = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestValueFileListEx);
            client.Client.Write(_application);
            client.Client.Send();
        }

        #endregion
    }
}
