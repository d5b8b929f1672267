/*
 * Same layout as MessageRequestCode under the RequestCodeInfo tag. Send writes the tag and the
 * code string and flushes them, and Receive reads only the string.
 */
namespace Evrivik.Net
{
    public sealed class MessageRequestCodeInfo : IMessage
    {
        /// <summary>
        /// Has no initializer, so it stays null unless a constructor or the setter gives it a
        /// value.
        /// </summary>
        private string _code;

        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }

        internal MessageRequestCodeInfo()
        {
        }

        internal MessageRequestCodeInfo(string code)
        {
            _code = code;
        }

        /// <summary>
        /// Fills Code from the client straight away.
        /// </summary>
        internal MessageRequestCodeInfo(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestCodeInfo; }
        }

        public void Receive(SctpClient client)
        {
            _code = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestCodeInfo);
            client.Client.Write(_code);
            client.Client.Send();
        }

        #endregion
    }
}
