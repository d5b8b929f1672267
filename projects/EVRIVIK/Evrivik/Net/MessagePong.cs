/*
 * Same shape as MessagePing but tagged Pong. Send writes only the tag and flushes it, and Receive
 * consumes no bytes.
 */
namespace Evrivik.Net
{
    public sealed class MessagePong : IMessage
    {
        internal MessagePong()
        {
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.Pong; }
        }

        public void Receive(SctpClient client)
        {
            ;
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.Pong);
            client.Client.Send();
        }

        #endregion
    }
}
