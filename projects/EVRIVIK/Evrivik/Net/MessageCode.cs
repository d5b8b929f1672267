using System.IO;

namespace Evrivik.Net
{
    /// <summary>
    /// Answer to RequestCode: a processor code's details and its image; the image goes in chunks,
    /// as in MessageStrategy, with progress events.
    /// </summary>
    public class MessageCode : IMessage
    {
        public event BinaryDataReceivedEventHandler DataReceived;
        public event BinaryDataSentEventHandler DataSent;

        public string Code { get; set; }

        public string HexName { get; set; }

        public string UseCode { get; set; }

        public string Strategy { get; set; }

        public string Package { get; set; }

        public int Version { get; set; }

        public byte[] Data { get; set; } = new byte[0];

        public string UseTm { get; set; }

        public int Checksum1 { get; set; }

        private int _packetSize = 16384;

        internal MessageCode()
        {
        }

        internal MessageCode(string code, string hexName, string useCode, string strategy, string package, int version, byte[] data, string useTm, int checksum1)
        {
            Code = code;
            HexName = hexName;
            UseCode = useCode;
            Strategy = strategy;
            Package = package;
            Version = version;
            Data = data;
            UseTm = useTm;
            Checksum1 = checksum1;
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.Code; }
        }

        public void Receive(SctpClient client)
        {
            Code = client.Client.ReadString();
            HexName = client.Client.ReadString();
            UseCode = client.Client.ReadString();
            Strategy = client.Client.ReadString();
            Package = client.Client.ReadString();
            Version = client.Client.ReadInt32();
            UseTm = client.Client.ReadString();
            Checksum1 = client.Client.ReadInt32();

            int size = client.Client.ReadInt32();
            if (size < 0)
                throw new InvalidDataException("Invalid code size.");

            using (MemoryStream stream = new MemoryStream())
            {
                int offset = 0;
                while (offset < size)
                {
                    byte[] buf = client.Client.ReadBytes(System.Math.Min(_packetSize, size - offset));
                    stream.Write(buf, 0, buf.Length);
                    offset += buf.Length;
                    OnDataReceived(offset, size);
                }

                Data = stream.ToArray();
            }
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.Code);
            client.Client.Write(Code);
            client.Client.Write(HexName);
            client.Client.Write(UseCode);
            client.Client.Write(Strategy);
            client.Client.Write(Package);
            client.Client.Write(Version);
            client.Client.Write(UseTm);
            client.Client.Write(Checksum1);
            client.Client.Write(Data.Length);
            client.Client.Send();

            int offset = 0;
            while (offset < Data.Length)
            {
                int count = System.Math.Min(_packetSize, Data.Length - offset);
                client.Client.Write(Data, offset, count);
                client.Client.Send();
                offset += count;
                OnDataSent(offset, Data.Length);
            }
        }

        #endregion

        private void OnDataReceived(int bytes, int total)
        {
            if (DataReceived != null)
                DataReceived(this, bytes, total);
        }

        private void OnDataSent(int bytes, int total)
        {
            if (DataSent != null)
                DataSent(this, bytes, total);
        }
    }
}
