namespace Evrivik.Net
{
    /// <summary>
    /// Reports a bug with its kind, text, dongle serial and application; the enums go as int.
    /// </summary>
    public class MessageBugReport : IMessage
    {
        public BugType BugType { get; set; }

        public string Description { get; set; }

        public uint Dongle { get; set; }

        public Application Application { get; set; }

        internal MessageBugReport(BugType bugType, string description, uint dongle, Application application)
        {
            BugType = bugType;
            Description = description;
            Dongle = dongle;
            Application = application;
        }

        internal MessageBugReport(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.BugReport; }
        }

        public void Receive(SctpClient client)
        {
            BugType = (BugType)client.Client.ReadInt32();
            Description = client.Client.ReadString();
            Dongle = client.Client.ReadUInt32();
            Application = (Application)client.Client.ReadInt32();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.BugReport);
            client.Client.Write((int)BugType);
            client.Client.Write(Description);
            client.Client.Write(Dongle);
            client.Client.Write((int)Application);
            client.Client.Send();
        }

        #endregion
    }
}
