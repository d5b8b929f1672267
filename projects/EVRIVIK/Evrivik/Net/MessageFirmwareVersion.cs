/*
 * Carries one version string. Send writes the FirmwareVersion tag, then the string, and flushes
 * both. Receive reads just the string back.
 */
namespace Evrivik.Net
{
    public class MessageFirmwareVersion
    {
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Starts as an empty string, so an instance built with the parameterless constructor sends
        /// an empty version.
        /// </summary>
        private string _version = "";

        internal MessageFirmwareVersion()
        {
        }

        internal MessageFirmwareVersion(string version)
        {
            _version = version;
        }

        /// <summary>
        /// Fills the version by reading it from the client as part of construction.
        /// </summary>
        internal MessageFirmwareVersion(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.FirmwareVersion; }
        }

        public void Receive(SctpClient client)
        {
            _version = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.FirmwareVersion);
            client.Client.Write(_version);
            client.Client.Send();
        }

        #endregion
    }
}
