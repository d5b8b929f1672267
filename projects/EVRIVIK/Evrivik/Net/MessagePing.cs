/*
 * A message with no body. Send writes only the Ping tag and flushes it, and Receive reads nothing
 * because no fields follow the tag.
 */
namespace Evrivik.Net
{
    public sealed class MessagePing : IMessage
    {
        internal MessagePing()
        {
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.Ping; }
        }

        public void Receive(SctpClient client)
        {
            ;
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.Ping);
            client.Client.Send();
        }

        #endregion
    }
}
