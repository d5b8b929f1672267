/*
 * Sends and receives the firmware image as a length prefix followed by the raw bytes in chunks of
 * at most 1024. The sender flushes each chunk as it goes and raises DataSent with the running byte
 * count. The receiver rebuilds the image in a memory stream and raises DataReceived the same way,
 * so a handler can show progress against the total size.
 */
using System;
using System.IO;

namespace Evrivik.Net
{
    public class MessageXCalFirmware : IMessage
    {
        /// <summary>
        /// Starts as an empty array, so Size reads 0 before any data is set or received.
        /// </summary>
        private byte[] _data = new byte[0];

        public byte[] Data
        {
            get { return _data; }
            set { _data = value; }
        }

        public int Size
        {
            get { return _data.Length; }
        }

        public event BinaryDataReceivedEventHandler DataReceived;
        public event BinaryDataSentEventHandler DataSent;

        /// <summary>
        /// Internal default constructor
        /// </summary>
        internal MessageXCalFirmware()
        {
        }

        /// <summary>
        /// Internal constructor with paramters
        /// </summary>
        /// <param name="data">An array of bytes representing the latest firmware.</param>
        internal MessageXCalFirmware(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// Internal constructor with parameters
        /// </summary>
        /// <param name="client">Client object</param>
        internal MessageXCalFirmware(SctpClient client)
        {
            Receive(client);
        }

        /// <summary>
        /// Message Type
        /// </summary>
        public MessageType MessageType
        {
            get { return MessageType.XCalFirmware; }
        }

        /// <summary>
        /// Receive message
        /// </summary>
        /// <param name="client">The client from which to receive the message.</param>
        public void Receive(SctpClient client)
        {
            // A size of zero skips the loop, raises no DataReceived event and leaves Data as an
            // empty array.
            Int32 size = client.Client.ReadInt32();
            if (size < 0) throw new InvalidDataException("Invalid firmware size.");

            using (MemoryStream received = new MemoryStream())
            {
                Int32 x = 0;
                while (x < size)
                {
                    Int32 count = Math.Min(1024, size - x);
                    Byte[] buffer = client.Client.ReadBytes(count);
                    // ReadBytes returns fewer bytes than asked for when the stream ends, so a
                    // short buffer means the message was cut off and is treated as an error rather
                    // than padded.
                    if (buffer.Length < count) throw new EndOfStreamException();

                    received.Write(buffer, 0, buffer.Length);
                    x += buffer.Length;
                    // The count passed is cumulative, not per chunk: for 2500 bytes the handler
                    // sees 1024, 2048 and then 2500 against a total of 2500.
                    OnDataReceived(x, size);
                }

                _data = received.ToArray();
            }
        }

        /// <summary>
        /// Send message
        /// </summary>
        /// <param name="client">The client to which the message is sent.</param>
        public void Send(SctpClient client)
        {
            client.Client.Write(MessageType.XCalFirmware);
            client.Client.Write(_data.Length);
            // The header goes out in its own flush before any data, so the peer can read the size
            // before the chunks arrive.
            client.Client.Send();

            Int32 x = 0;
            Int32 count = _data.Length;
            while (x < count)
            {
                // Full 1024-byte chunks are sent while more than 1024 bytes remain. The else
                // branch sends the remainder, which may also be exactly 1024, and ends the loop
                // because x then equals count.
                if (x + 1024 < count)
                {
                    client.Client.Write(_data, x, 1024);
                    client.Client.Send();
                    x += 1024;
                    OnDataSent(x, count);
                }
                else
                {
                    client.Client.Write(_data, x, count - x);
                    client.Client.Send();
                    x += count - x;
                    OnDataSent(x, count);
                }
            }
        }

        private void OnDataReceived(Int32 bytes, Int32 total)
        {
            if (DataReceived == null) return;

            DataReceived(this, bytes, total);
        }

        private void OnDataSent(Int32 bytes, Int32 total)
        {
            if (DataSent == null) return;

            DataSent(this, bytes, total);
        }
    }
}
