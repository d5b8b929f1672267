/*
 * A request with no fields. Send writes only the RequestEula tag and flushes it, and Receive reads
 * nothing.
 */
namespace Evrivik.Net
{
    public class MessageRequestEula : IMessage
    {
        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestEula; }
        }

        public void Receive(SctpClient client)
        {
            ;
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestEula);
            client.Client.Send();
        }

        #endregion
    }
}
