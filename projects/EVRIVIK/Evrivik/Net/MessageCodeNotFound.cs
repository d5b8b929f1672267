namespace Evrivik.Net
{
    /// <summary>
    /// Sent in place of a code or its info when the code is unknown; carries only the code.
    /// </summary>
    public class MessageCodeNotFound : IMessage
    {
        public string Code { get; set; }

        internal MessageCodeNotFound(string code)
        {
            Code = code;
        }

        internal MessageCodeNotFound(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.CodeNotFound; }
        }

        public void Receive(SctpClient client)
        {
            Code = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.CodeNotFound);
            client.Client.Write(Code);
            client.Client.Send();
        }

        #endregion
    }
}
