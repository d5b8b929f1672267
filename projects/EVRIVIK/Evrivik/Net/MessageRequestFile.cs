/*
 * Carries one file name. Send writes the RequestFile tag and the name and flushes both. Receive
 * reads the name alone, because the tag comes before it on the wire.
 */
namespace Evrivik.Net
{
    public sealed class MessageRequestFile : IMessage
    {
        public string File
        {
            get { return _file; }
            set { _file = value; }
        }

        /// <summary>
        /// Starts as an empty string, which is what a parameterless instance sends.
        /// </summary>
        private string _file = "";

        internal MessageRequestFile()
        {
        }

        internal MessageRequestFile(string file)
        {
            _file = file;
        }

        /// <summary>
        /// Reads the name from the client during construction.
        /// </summary>
        internal MessageRequestFile(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestFile; }
        }

        public void Receive(SctpClient client)
        {
            _file = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestFile);
            client.Client.Write(_file);
            client.Client.Send();
        }

        #endregion
    }
}
