/*
 * Carries a single uint serial. Send writes the RequestDongleInfo tag and the serial and flushes
 * them together. Receive reads the serial back with ReadUInt32.
 */
namespace Evrivik.Net
{
    public sealed class MessageRequestDongleInfo : IMessage
    {
        /// <summary>
        /// Zero until assigned by the serial constructor, the setter or Receive.
        /// </summary>
        private uint _serial;

        public uint Serial
        {
            get { return _serial; }
            set { _serial = value; }
        }

        internal MessageRequestDongleInfo()
        {
        }

        internal MessageRequestDongleInfo(uint serial)
        {
            _serial = serial;
        }

        /// <summary>
        /// Reads the serial from the client during construction.
        /// </summary>
        internal MessageRequestDongleInfo(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestDongleInfo; }
        }

        public void Receive(SctpClient client)
        {
            _serial = client.Client.ReadUInt32();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestDongleInfo);
            client.Client.Write(_serial);
            client.Client.Send();
        }

        #endregion
    }
}
