namespace Evrivik.Net
{
    /// <summary>
    /// Answer to RequestDongleInfo: the dongle's flags, packages, user level and burns.
    /// </summary>
    public class MessageDongleInfo : IMessage
    {
        public int Flags { get; set; }

        public long Packages { get; set; }

        public int UserLevel { get; set; }

        public ushort Burns { get; set; }

        internal MessageDongleInfo(int flags, long packages, int userLevel, ushort burns)
        {
            Flags = flags;
            Packages = packages;
            UserLevel = userLevel;
            Burns = burns;
        }

        internal MessageDongleInfo(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.DongleInfo; }
        }

        public void Receive(SctpClient client)
        {
            Flags = client.Client.ReadInt32();
            Packages = client.Client.ReadInt64();
            UserLevel = client.Client.ReadInt32();
            Burns = client.Client.ReadUInt16();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.DongleInfo);
            client.Client.Write(Flags);
            client.Client.Write(Packages);
            client.Client.Write(UserLevel);
            client.Client.Write(Burns);
            client.Client.Send();
        }

        #endregion
    }
}
