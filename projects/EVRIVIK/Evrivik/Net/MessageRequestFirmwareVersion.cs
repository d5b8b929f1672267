/*
 * Carries a device string under the RequestFirmwareVersion tag. Send writes the tag and the string
 * and flushes them, and Receive reads only the string back.
 */
namespace Evrivik.Net
{
    public class MessageRequestFirmwareVersion
    {
        public string Device
        {
            get { return _device; }
            set { _device = value; }
        }

        /// <summary>
        /// Empty by default, so an instance built without a device sends an empty string.
        /// </summary>
        private string _device = "";

        internal MessageRequestFirmwareVersion()
        {
        }

        internal MessageRequestFirmwareVersion(string device)
        {
            _device = device;
        }

        /// <summary>
        /// Reads the device string from the client during construction.
        /// </summary>
        internal MessageRequestFirmwareVersion(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestFirmwareVersion; }
        }

        public void Receive(SctpClient client)
        {
            _device = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestFirmwareVersion);
            client.Client.Write(_device);
            client.Client.Send();
        }

        #endregion
    }
}
