/*
 * Exchanges a name for a package identifier, where the identifier is a PackageId made of four
 * Int64 parts. Send writes the PackageName2 tag, then Lower, Upper, HigherLower, HigherUpper and
 * the name, and flushes once. Receive reads the four parts and then the name, in that same order,
 * into the existing _package.
 */
namespace Evrivik.Net
{
    public class MessagePackageName2 : IMessage
    {
        /// <summary>
        /// Starts with all four parts zero, so a default instance sends four zeros before the name.
        /// </summary>
        private PackageId _package = new PackageId(0, 0, 0, 0);
        private string _name;

        public PackageId Package
        {
            get { return _package; }
            set { _package = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        internal MessagePackageName2()
        {
        }

        internal MessagePackageName2(PackageId package, string name)
        {
            _package = package;
            _name = name;
        }

        internal MessagePackageName2(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.PackageName2; }
        }

        public void Receive(SctpClient client)
        {
            // These four reads must stay in Send's order; swapping two would assign each value to
            // the wrong part.
            _package.Lower = client.Client.ReadInt64();
            _package.Upper = client.Client.ReadInt64();
            _package.HigherLower = client.Client.ReadInt64();
            _package.HigherUpper = client.Client.ReadInt64();
            _name = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.PackageName2);
            client.Client.Write(_package.Lower);
            client.Client.Write(_package.Upper);
            client.Client.Write(_package.HigherLower);
            client.Client.Write(_package.HigherUpper);
            client.Client.Write(_name);
            client.Client.Send();
        }

        #endregion
    }
}
