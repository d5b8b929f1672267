namespace Evrivik.Net
{
    /// <summary>
    /// Opens a session with a 16 byte user and a 16 byte password; the server answers Accepted or Denied.
    /// </summary>
    public sealed class MessageConnectLogin : IMessage
    {
        public byte[] User { get; set; }

        public byte[] Password { get; set; }

        internal MessageConnectLogin(byte[] user, byte[] password)
        {
            User = user;
            Password = password;
        }

        internal MessageConnectLogin(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.ConnectLogin; }
        }

        public void Receive(SctpClient client)
        {
            User = client.Client.ReadBytes(16);
            Password = client.Client.ReadBytes(16);
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.ConnectLogin);
            client.Client.Write(User);
            client.Client.Write(Password);
            client.Client.Send();
        }

        #endregion
    }
}
