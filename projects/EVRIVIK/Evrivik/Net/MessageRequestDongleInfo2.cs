/*
 * Same wire shape as MessageRequestDongleInfo under the RequestDongleInfo2 tag. Send writes the
 * tag and a uint serial and flushes them, and Receive reads that uint back.
 */
namespace Evrivik.Net
{
    public sealed class MessageRequestDongleInfo2 : IMessage
    {
        /// <summary>
        /// Defaults to zero, so an instance built without a serial sends 0.
        /// </summary>
        private uint _serial;

        public uint Serial
        {
            get { return _serial; }
            set { _serial = value; }
        }

        internal MessageRequestDongleInfo2()
        {
        }

        internal MessageRequestDongleInfo2(uint serial)
        {
            _serial = serial;
        }

        /// <summary>
        /// The read happens inside the constructor, so the serial is set when it returns.
        /// </summary>
        internal MessageRequestDongleInfo2(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestDongleInfo2; }
        }

        public void Receive(SctpClient client)
        {
            _serial = client.Client.ReadUInt32();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestDongleInfo2);
            client.Client.Write(_serial);
            client.Client.Send();
        }

        #endregion
    }
}
