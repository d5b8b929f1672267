/*
 * A marker message with no body. Send writes only the ListComplete tag and flushes it. Receive
 * reads nothing, because nothing follows the tag.
 */
namespace Evrivik.Net
{
    public class MessageListComplete : IMessage
    {
        internal MessageListComplete()
        {
        }

        /// <summary>
        /// Calling Receive here consumes no bytes from the client.
        /// </summary>
        internal MessageListComplete(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.ListComplete; }
        }

        public void Receive(SctpClient client)
        {
            ;
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.ListComplete);
            client.Client.Send();
        }

        #endregion
    }
}
