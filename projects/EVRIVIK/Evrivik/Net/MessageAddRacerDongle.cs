namespace Evrivik.Net
{
    /// <summary>
    /// Links a dongle serial and its code to a user; the server answers Accepted or Denied.
    /// </summary>
    public class MessageAddRacerDongle : IMessage
    {
        public string Username { get; set; }

        public uint Serial { get; set; }

        public string Code { get; set; }

        internal MessageAddRacerDongle(string username, uint serial, string code)
        {
            Username = username;
            Serial = serial;
            Code = code;
        }

        internal MessageAddRacerDongle(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.AddRacerDongle; }
        }

        public void Receive(SctpClient client)
        {
            Username = client.Client.ReadString();
            Serial = client.Client.ReadUInt32();
            Code = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.AddRacerDongle);
            client.Client.Write(Username);
            client.Client.Write(Serial);
            client.Client.Write(Code);
            client.Client.Send();
        }

        #endregion
    }
}
