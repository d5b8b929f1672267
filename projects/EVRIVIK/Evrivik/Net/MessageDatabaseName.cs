namespace Evrivik.Net
{
    /// <summary>
    /// Carries a database name; the body is a single string.
    /// </summary>
    public class MessageDatabaseName : IMessage
    {
        public string Name { get; set; }

        internal MessageDatabaseName(string name)
        {
            Name = name;
        }

        internal MessageDatabaseName(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.DatabaseName; }
        }

        public void Receive(SctpClient client)
        {
            Name = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.DatabaseName);
            client.Client.Write(Name);
            client.Client.Send();
        }

        #endregion
    }
}
