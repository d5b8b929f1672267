/*
 * Carries a serial number, a Device value, a processor code string and a binary image, with the
 * image streamed in 16384-byte chunks. Send writes the ProgramInfo tag, the serial, the device as
 * an int, the processor code and the image length, then flushes that header. It then writes and
 * flushes each chunk, raising DataSent after every one. Receive reads the same header without the
 * tag, checks the length, then collects chunks into a memory stream and raises DataReceived after
 * each. Both events pass the cumulative byte count and the total.
 */
namespace Evrivik.Net
{
    public class MessageProgramInfo : IMessage
    {
        public event BinaryDataReceivedEventHandler DataReceived;
        public event BinaryDataSentEventHandler DataSent;

        private uint _serial;
        private Device _device;
        private string _processorCode;
        private byte[] _image;

        public uint Serial
        {
            get { return _serial; }
            set { _serial = value; }
        }

        public Device Device
        {
            get { return _device; }
            set { _device = value; }
        }

        public string ProcessorCode
        {
            get { return _processorCode; }
            set { _processorCode = value; }
        }

        public byte[] Image
        {
            get { return _image; }
            set { _image = value; }
        }

        /// <summary>
        /// Step size for both chunk loops. With 16384, a 50000-byte image is handled as 16384,
        /// 16384, 16384 and a final 848.
        /// </summary>
        private int _packetSize = 16384;

        internal MessageProgramInfo()
        {
        }

        internal MessageProgramInfo(uint serial, Device device, string processorCode, byte[] image)
        {
            _serial = serial;
            _device = device;
            _processorCode = processorCode;
            _image = image;
        }

        internal MessageProgramInfo(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.ProgramInfo; }
        }

        public void Receive(SctpClient client)
        {
            _serial = client.Client.ReadUInt32();
            // The enum travels as its int value, matching the (int) cast in Send. Any int is
            // accepted and cast, whether or not Device names it.
            _device = (Device)client.Client.ReadInt32();
            _processorCode = client.Client.ReadString();

            int size = client.Client.ReadInt32();

            // A negative length is rejected with InvalidDataException before any image bytes are
            // read. A length of zero skips the loop and leaves an empty image.
            if (size < 0)
            {
                throw new System.IO.InvalidDataException("Invalid image size.");
            }

            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                int offset = 0;

                while (offset < size)
                {
                    if ((offset + _packetSize) < size)
                    {
                        stream.Write(client.Client.ReadBytes(_packetSize), 0, _packetSize);
                        offset += _packetSize;
                        OnDataReceived(offset, size);
                    }
                    else
                    {
                        // The final piece is requested by its exact remaining count, and the
                        // offset then advances by the length actually returned.
                        byte[] buf = client.Client.ReadBytes(size - offset);

                        stream.Write(buf, 0, buf.Length);

                        offset += buf.Length;
                        OnDataReceived(offset, size);
                    }
                }

                _image = stream.ToArray();
            }
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.ProgramInfo);
            client.Client.Write(_serial);
            client.Client.Write((int)_device);
            client.Client.Write(_processorCode);
            // The length is sent as an int, so the receiver's ReadInt32 gives the bound for its
            // loop.
            client.Client.Write(_image.Length);
            client.Client.Send();

            int offset = 0;
            int size = _image.Length;

            while (offset < size)
            {
                if ((offset + _packetSize) < size)
                {
                    client.Client.Write(_image, offset, _packetSize);
                    client.Client.Send();

                    offset += _packetSize;
                    OnDataSent(offset, size);
                }
                else
                {
                    client.Client.Write(_image, offset, size - offset);
                    client.Client.Send();

                    offset += size - offset;
                    OnDataSent(offset, size);
                }
            }
        }

        #endregion

        private void OnDataReceived(int bytes, int total)
        {
            if (DataReceived != null)
            {
                DataReceived(this, bytes, total);
            }
        }

        private void OnDataSent(int bytes, int total)
        {
            if (DataSent != null)
            {
                DataSent(this, bytes, total);
            }
        }
    }
}
