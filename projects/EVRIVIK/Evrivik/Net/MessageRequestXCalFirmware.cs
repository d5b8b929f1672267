/*
 * Carries a serial as a string rather than a number, under the RequestXCalFirmware tag. Send
 * writes the tag and the string and flushes them, and Receive reads the string back with
 * ReadString.
 */
namespace Evrivik.Net
{
    public class MessageRequestXCalFirmware : IMessage
    {
        public string Serial
        {
            get { return _serial; }
            set { _serial = value; }
        }

        /// <summary>
        /// Empty by default; the string constructor, the setter or Receive replace it.
        /// </summary>
        private string _serial = "";

        internal MessageRequestXCalFirmware()
        {
        }

        internal MessageRequestXCalFirmware(string serial)
        {
            _serial = serial;
        }

        /// <summary>
        /// Reads the serial string from the client in the constructor.
        /// </summary>
        internal MessageRequestXCalFirmware(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestXCalFirmware; }
        }

        public void Receive(SctpClient client)
        {
            _serial = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestXCalFirmware);
            client.Client.Write(_serial);
            client.Client.Send();
        }

        #endregion
    }
}
