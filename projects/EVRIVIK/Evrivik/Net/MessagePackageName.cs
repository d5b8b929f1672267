/*
 * Pairs a numeric package identifier with a name. Send writes the PackageName tag, the identifier
 * as a long, then the name, and flushes them as one unit. Receive reads the long first and the
 * string second, matching that order exactly.
 */
namespace Evrivik.Net
{
    public class MessagePackageName : IMessage
    {
        private long _package;
        private string _name;

        public long Package
        {
            get { return _package; }
            set { _package = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        internal MessagePackageName()
        {
        }

        internal MessagePackageName(long package, string name)
        {
            _package = package;
            _name = name;
        }

        internal MessagePackageName(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.PackageName; }
        }

        public void Receive(SctpClient client)
        {
            // Order matters here: reading the string before the Int64 would misread the bytes Send
            // produced.
            _package = client.Client.ReadInt64();
            _name = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.PackageName);
            client.Client.Write(_package);
            client.Client.Write(_name);
            client.Client.Send();
        }

        #endregion
    }
}
