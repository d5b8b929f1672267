/*
 * Reports a PackageId across the connection using only its Lower and Upper parts. Send writes the
 * PackageNotFound2 tag followed by those two Int64 values and flushes them. Receive reads them
 * back in the same order.
 */
namespace Evrivik.Net
{
    public class MessagePackageNotFound2 : IMessage
    {
        /// <summary>
        /// Begins with all four parts zero. HigherLower and HigherUpper are neither written nor
        /// read here, so they keep whatever this instance holds.
        /// </summary>
        private PackageId _package = new PackageId(0, 0, 0, 0);

        public PackageId Package
        {
            get { return _package; }
            set { _package = value; }
        }

        internal MessagePackageNotFound2()
        {
        }

        internal MessagePackageNotFound2(PackageId package)
        {
            _package = package;
        }

        internal MessagePackageNotFound2(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.PackageNotFound2; }
        }

        public void Receive(SctpClient client)
        {
            _package.Lower = client.Client.ReadInt64();
            _package.Upper = client.Client.ReadInt64();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.PackageNotFound2);
            client.Client.Write(_package.Lower);
            client.Client.Write(_package.Upper);
            client.Client.Send();
        }

        #endregion
    }
}
