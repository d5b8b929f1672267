/*
 * Carries a single long package identifier. Send writes the PackageNotFound tag and the identifier
 * and flushes them. Receive reads the identifier back as an Int64.
 */
namespace Evrivik.Net
{
    public class MessagePackageNotFound : IMessage
    {
        /// <summary>
        /// Zero until assigned, because the parameterless constructor leaves the default long
        /// value.
        /// </summary>
        private long _package;

        public long Package
        {
            get { return _package; }
            set { _package = value; }
        }

        internal MessagePackageNotFound()
        {
        }

        internal MessagePackageNotFound(long package)
        {
            _package = package;
        }

        /// <summary>
        /// Reads the identifier from the client during construction.
        /// </summary>
        internal MessagePackageNotFound(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.PackageNotFound; }
        }

        public void Receive(SctpClient client)
        {
            _package = client.Client.ReadInt64();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.PackageNotFound);
            client.Client.Write(_package);
            client.Client.Send();
        }

        #endregion
    }
}
