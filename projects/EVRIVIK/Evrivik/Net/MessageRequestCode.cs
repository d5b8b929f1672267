/*
 * Carries one code string. Send writes the RequestCode tag followed by the code and flushes them
 * as one unit. Receive reads the code back and does not read the tag.
 */
namespace Evrivik.Net
{
    public class MessageRequestCode : IMessage
    {
        /// <summary>
        /// Null when built with the parameterless constructor, because no initializer sets it.
        /// </summary>
        private string _code;

        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }

        internal MessageRequestCode()
        {
        }

        internal MessageRequestCode(string code)
        {
            _code = code;
        }

        internal MessageRequestCode(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestCode; }
        }

        public void Receive(SctpClient client)
        {
            _code = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestCode);
            client.Client.Write(_code);
            client.Client.Send();
        }

        #endregion
    }
}
