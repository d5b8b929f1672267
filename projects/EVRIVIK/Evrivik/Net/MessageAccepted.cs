namespace Evrivik.Net
{
    /// <summary>
    /// Answer that grants a request (SctpClient.Accept writes the same tag); it has no body.
    /// </summary>
    public sealed class MessageAccepted : IMessage
    {
        internal MessageAccepted()
        {
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.Accepted; }
        }

        public void Receive(SctpClient client)
        {
            ;
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.Accepted);
            client.Client.Send();
        }

        #endregion
    }
}
