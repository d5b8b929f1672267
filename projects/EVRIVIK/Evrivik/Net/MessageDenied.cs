namespace Evrivik.Net
{
    /// <summary>
    /// Answer that refuses a request; it has no body.
    /// </summary>
    public sealed class MessageDenied : IMessage
    {
        internal MessageDenied()
        {
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.Denied; }
        }

        public void Receive(SctpClient client)
        {
            ;
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.Denied);
            client.Client.Send();
        }

        #endregion
    }
}
