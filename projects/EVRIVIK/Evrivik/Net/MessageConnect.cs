namespace Evrivik.Net
{
    /// <summary>
    /// Opens a session with the requestor's version; the server answers Accepted or Denied.
    /// </summary>
    public sealed class MessageConnect : IMessage
    {
        public uint Version { get; set; }

        internal MessageConnect(uint version)
        {
            Version = version;
        }

        internal MessageConnect(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.Connect; }
        }

        public void Receive(SctpClient client)
        {
            Version = client.Client.ReadUInt32();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.Connect);
            client.Client.Write(Version);
            client.Client.Send();
        }

        #endregion
    }
}
