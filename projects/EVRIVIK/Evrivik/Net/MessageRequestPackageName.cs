/*
 * Carries one long package identifier under the RequestPackageName tag. Send writes the tag and
 * the identifier and flushes them together, and Receive reads the identifier with ReadInt64.
 */
namespace Evrivik.Net
{
    public class MessageRequestPackageName : IMessage
    {
        /// <summary>
        /// Zero until set by the long constructor, the setter or Receive.
        /// </summary>
        private long _package;

        public long Package
        {
            get { return _package; }
            set { _package = value; }
        }

        internal MessageRequestPackageName()
        {
        }

        internal MessageRequestPackageName(long package)
        {
            _package = package;
        }

        internal MessageRequestPackageName(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestPackageName; }
        }

        public void Receive(SctpClient client)
        {
            // ReadInt64 matches the long overload that Send uses for this field.
            _package = client.Client.ReadInt64();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestPackageName);
            client.Client.Write(_package);
            client.Client.Send();
        }

        #endregion
    }
}
