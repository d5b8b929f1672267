/*
 * Carries one uint serial under the RequestDongleInfoEx tag. Send writes the tag, then the serial,
 * and flushes once. Receive reads the serial with ReadUInt32 and leaves the tag to whatever read
 * it first.
 */
namespace Evrivik.Net
{
    public sealed class MessageRequestDongleInfoEx : IMessage
    {
        private uint _serial;

        public uint Serial
        {
            get { return _serial; }
            set { _serial = value; }
        }

        internal MessageRequestDongleInfoEx()
        {
        }

        internal MessageRequestDongleInfoEx(uint serial)
        {
            _serial = serial;
        }

        internal MessageRequestDongleInfoEx(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestDongleInfoEx; }
        }

        public void Receive(SctpClient client)
        {
            // Must read a UInt32 to match the uint that Send writes; a different width would
            // misalign whatever follows on the stream.
            _serial = client.Client.ReadUInt32();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RequestDongleInfoEx);
            client.Client.Write(_serial);
            client.Client.Send();
        }

        #endregion
    }
}
