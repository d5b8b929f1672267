/*
 * Carries a LoginSource and a serial number. Send writes the RegisterLogin tag, the source as an
 * int and the serial as a uint, and flushes once. Receive reads an Int32 and casts it back to
 * LoginSource, then reads a UInt32 for the serial.
 */
namespace Evrivik.Net
{
    public class MessageRegisterLogin : IMessage
    {
        private LoginSource _source;
        private uint _serial;

        public LoginSource Source
        {
            get { return _source; }
            set { _source = value; }
        }

        public uint Serial
        {
            get { return _serial; }
            set { _serial = value; }
        }

        internal MessageRegisterLogin()
        {
        }

        internal MessageRegisterLogin(LoginSource source, uint serial)
        {
            _source = source;
            _serial = serial;
        }

        internal MessageRegisterLogin(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RegisterLogin; }
        }

        public void Receive(SctpClient client)
        {
            // The cast accepts any int from the wire, including values LoginSource does not name,
            // so code that switches on Source may meet unlisted values.
            _source = (LoginSource)client.Client.ReadInt32();
            _serial = client.Client.ReadUInt32();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.RegisterLogin);
            client.Client.Write((int)_source);
            client.Client.Write(_serial);
            client.Client.Send();
        }

        #endregion
    }
}
