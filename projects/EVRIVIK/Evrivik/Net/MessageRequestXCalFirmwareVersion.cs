/*
 * Same layout as MessageRequestXCalFirmware under the RequestXCalFirmwareVersion tag. Send writes
 * the tag and a string serial and flushes both, and Receive reads that string alone.
 */
namespace Evrivik.Net
{
    public class MessageRequestXCalFirmwareVersion : IMessage
    {
        public string Serial
        {
            get { return _serial; }
            set { _serial = value; }
        }

        /// <summary>
        /// Empty by default, so a parameterless instance sends an empty serial string.
        /// </summary>
        private string _serial = "";

        internal MessageRequestXCalFirmwareVersion()
        {
        }

        internal MessageRequestXCalFirmwareVersion(string serial)
        {
            _serial = serial;
        }

        /// <summary>
        /// Building from a client reads the serial at once.
        /// </summary>
        internal MessageRequestXCalFirmwareVersion(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestXCalFirmwareVersion; }
        }

        public void Receive(SctpClient client)
        {
            _serial = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestXCalFirmwareVersion);
            client.Client.Write(_serial);
            client.Client.Send();
        }

        #endregion
    }
}
