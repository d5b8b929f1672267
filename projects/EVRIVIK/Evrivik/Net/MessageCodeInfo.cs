namespace Evrivik.Net
{
    /// <summary>
    /// Answer to RequestCodeInfo: what is known of a processor code, without its image.
    /// </summary>
    public class MessageCodeInfo : IMessage
    {
        public string Code { get; set; }

        public string Package { get; set; }

        public int Version { get; set; }

        public string Strategy { get; set; }

        public int Size { get; set; }

        public string HexName { get; set; }

        public string UseCodeImage { get; set; }

        public string UseTm { get; set; }

        public int Checksum1 { get; set; }

        internal MessageCodeInfo(string code, string package, int version, string strategy, int size, string hexName, string useCodeImage, string useTm, int checksum1)
        {
            Code = code;
            Package = package;
            Version = version;
            Strategy = strategy;
            Size = size;
            HexName = hexName;
            UseCodeImage = useCodeImage;
            UseTm = useTm;
            Checksum1 = checksum1;
        }

        internal MessageCodeInfo(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.CodeInfo; }
        }

        public void Receive(SctpClient client)
        {
            Code = client.Client.ReadString();
            Package = client.Client.ReadString();
            Version = client.Client.ReadInt32();
            Strategy = client.Client.ReadString();
            Size = client.Client.ReadInt32();
            HexName = client.Client.ReadString();
            UseCodeImage = client.Client.ReadString();
            UseTm = client.Client.ReadString();
            Checksum1 = client.Client.ReadInt32();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.CodeInfo);
            client.Client.Write(Code);
            client.Client.Write(Package);
            client.Client.Write(Version);
            client.Client.Write(Strategy);
            client.Client.Write(Size);
            client.Client.Write(HexName);
            client.Client.Write(UseCodeImage);
            client.Client.Write(UseTm);
            client.Client.Write(Checksum1);
            client.Client.Send();
        }

        #endregion
    }
}
