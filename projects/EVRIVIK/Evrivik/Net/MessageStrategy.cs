/*
 * Carries a named strategy, an int version and a byte payload, streaming the payload in 16384-byte
 * chunks. Send writes the Strategy tag, the name, the version and the payload length, and flushes
 * that header. It then writes and flushes each chunk and raises DataSent with the running total.
 * Receive reads the name, version and length and rejects a negative length. It then gathers chunks
 * into a memory stream, raising DataReceived after each and pausing briefly between them.
 */
using System.Threading;

namespace Evrivik.Net
{
    public class MessageStrategy : IMessage
    {
        public event BinaryDataReceivedEventHandler DataReceived;
        public event BinaryDataSentEventHandler DataSent;

        private string _strategy;
        private int _version;
        private byte[] _data;

        public string Strategy
        {
            get { return _strategy; }
            set { _strategy = value; }
        }

        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Reports 0 when no payload is set, in which case Data itself would be null.
        /// </summary>
        public int Size
        {
            get { return (_data == null ? 0 : _data.Length); }
        }

        public byte[] Data
        {
            get { return _data; }
            set { _data = value; }
        }

        /// <summary>
        /// Step size for both loops. A 20000-byte payload moves as 16384 and then 3616.
        /// </summary>
        private int _packetSize = 16384;

        internal MessageStrategy()
        {
        }

        public MessageStrategy(string strategy, int version, byte[] data)
        {
            _strategy = strategy;
            _version = version;
            _data = data;
        }

        internal MessageStrategy(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.Strategy; }
        }

        public void Receive(SctpClient client)
        {
            _strategy = client.Client.ReadString();
            _version = client.Client.ReadInt32();

            int size = client.Client.ReadInt32();

            // A negative length is rejected with InvalidDataException before any payload is read.
            // A length of 0 skips the loop and leaves Data as an empty array.
            if (size < 0)
            {
                throw new System.IO.InvalidDataException("Invalid strategy size.");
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
                        // This branch also handles a last piece of exactly 16384 bytes, because
                        // the test above is a strict less-than.
                        byte[] buf = client.Client.ReadBytes(size - offset);

                        stream.Write(buf, 0, buf.Length);

                        offset += buf.Length;
                        OnDataReceived(offset, size);
                    }

                    // Sleeps the receiving thread for about a millisecond after every chunk,
                    // including the last, so receiving takes one such pause per chunk.
                    Thread.Sleep(1);
                }

                _data = stream.ToArray();
            }
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.Strategy);
            client.Client.Write(_strategy);
            client.Client.Write(_version);
            // Data is dereferenced here, so it must be set before Send is called. The length
            // written becomes the receiver's loop bound.
            client.Client.Write(_data.Length);
            client.Client.Send();

            int offset = 0;
            int size = _data.Length;

            while (offset < size)
            {
                if ((offset + _packetSize) < size)
                {
                    client.Client.Write(_data, offset, _packetSize);
                    client.Client.Send();

                    offset += _packetSize;
                    OnDataSent(offset, size);
                }
                else
                {
                    client.Client.Write(_data, offset, size - offset);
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
