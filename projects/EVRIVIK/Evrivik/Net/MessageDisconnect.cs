namespace Evrivik.Net
{
    /// <summary>
    /// Sent by Close before the connection is closed; it has no body.
    /// </summary>
    public sealed class MessageDisconnect : IMessage
    {
        internal MessageDisconnect()
        {
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.Disconnect; }
        }

        public void Receive(SctpClient client)
        {
            ;
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.Disconnect);
            client.Client.Send();
        }

        #endregion
    }
}
