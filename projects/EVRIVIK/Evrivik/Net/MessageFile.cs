/*
 * Moves a whole file over an SctpClient: its name, its two timestamps and its contents, with the
 * contents split into 16384-byte chunks. Send writes a header of type tag, name, creation date,
 * modification date and byte count, and flushes it. It then writes and flushes each chunk in turn,
 * raising DataSent after every one. Receive reads the same header without the tag, then pulls
 * chunks up to the announced length into a memory stream and raises DataReceived as it goes. Both
 * events pass the running byte total and the full size, not the size of the last chunk.
 */
using System;
using System.IO;

namespace Evrivik.Net
{
    public sealed class MessageFile : IMessage
    {
        public event BinaryDataReceivedEventHandler DataReceived;
        public event BinaryDataSentEventHandler DataSent;

        public string File
        {
            get { return _file; }
            set { _file = value; }
        }

        public DateTime Created
        {
            get { return _created; }
            set { _created = value; }
        }

        public DateTime Modified
        {
            get { return _modified; }
            set { _modified = value; }
        }

        public byte[] Data
        {
            get { return _data; }
            set { _data = value; }
        }

        private string _file = "";
        private DateTime _created = DateTime.Now;
        private DateTime _modified = DateTime.Now;
        private byte[] _data = new byte[0];
        /// <summary>
        /// Chunk size shared by Send and Receive. Both loops step by it, so changing it changes how
        /// many chunks are flushed and how many progress events fire.
        /// </summary>
        private int _packetSize = 16384;

        internal MessageFile()
        {
        }

        internal MessageFile(string file, DateTime created, DateTime modified, byte[] data)
        {
            _file = file;
            _created = created;
            _modified = modified;
            _data = data;
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.File; }
        }

        public void Receive(SctpClient client)
        {
            _file = client.Client.ReadString();
            _created = client.Client.ReadDate();
            _modified = client.Client.ReadDate();

            int size = client.Client.ReadInt32();

            // A negative count cannot be a length, so it is rejected before any body bytes are
            // read.
            if (size < 0)
            {
                throw new InvalidDataException("Invalid file size.");
            }

            using (MemoryStream stream = new MemoryStream())
            {
                int offset = 0;

                // For 40000 bytes the loop reads 16384 twice, reaching 32768. Then 32768 + 16384
                // is not below 40000, so the else branch reads the last 7232. A size of 0 skips
                // the loop entirely, raises no event and leaves an empty array.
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
                        // This branch also handles a remainder of exactly one full chunk, because
                        // the test above is a strict less-than. For 32768 bytes, the second chunk
                        // comes through here.
                        byte[] buf = client.Client.ReadBytes(size - offset);

                        stream.Write(buf, 0, buf.Length);

                        offset += buf.Length;
                        OnDataReceived(offset, size);
                    }
                }

                _data = stream.ToArray();
            }
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.File);
            client.Client.Write(_file);
            client.Client.Write(_created);
            client.Client.Write(_modified);
            // The count goes out as an int, and Receive reads it back with ReadInt32 to use as its
            // loop bound.
            client.Client.Write(_data.Length);
            client.Client.Send();

            int offset = 0;
            int size = _data.Length;

            // Mirrors the receive loop: the last piece, full or partial, takes the else branch. An
            // empty array sends only the header.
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
