/*
 * Reports a file name back across the connection. Send writes the FileNotFound tag and the name
 * and flushes them. Receive reads only the name, because the tag comes before it on the wire and
 * is not read here.
 */
namespace Evrivik.Net
{
    public sealed class MessageFileNotFound : IMessage
    {
        public string File
        {
            get { return _file; }
            set { _file = value; }
        }

        /// <summary>
        /// Empty until set, so the default instance sends an empty name.
        /// </summary>
        private string _file = "";

        internal MessageFileNotFound()
        {
        }

        internal MessageFileNotFound(string file)
        {
            _file = file;
        }

        internal MessageFileNotFound(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.FileNotFound; }
        }

        public void Receive(SctpClient client)
        {
            _file = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.FileNotFound);
            client.Client.Write(_file);
            client.Client.Send();
        }

        #endregion
    }
}
