/*
 * Same layout as MessageRequestFile under the RequestFileDate tag. Send writes the tag and a file
 * name and flushes them, and Receive reads the name back.
 */
namespace Evrivik.Net
{
    public sealed class MessageRequestFileDate : IMessage
    {
        public string File
        {
            get { return _file; }
            set { _file = value; }
        }

        /// <summary>
        /// Empty by default; the string constructor, the setter or Receive replace it.
        /// </summary>
        private string _file = "";

        internal MessageRequestFileDate()
        {
        }

        internal MessageRequestFileDate(string file)
        {
            _file = file;
        }

        /// <summary>
        /// Building from a client reads the name at once.
        /// </summary>
        internal MessageRequestFileDate(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestFileDate; }
        }

        public void Receive(SctpClient client)
        {
            _file = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestFileDate);
            client.Client.Write(_file);
            client.Client.Send();
        }

        #endregion
    }
}
