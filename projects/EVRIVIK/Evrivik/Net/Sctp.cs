/*
 * Wraps a TCP connection so each outgoing message is built in an in-memory writer and put on the
 * network in one write when Send is called. With Queued set, Send stores each finished message in
 * a locked queue instead, and SendQueuePacket later writes them out, joining small ones together.
 * Reads go straight to a reader over the network stream. Every read resets an activity timer, as
 * does every network write from SendQueuePacket and every Send, so LastActivity reports the
 * milliseconds since the last read or send.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Evrivik.IO;

namespace Evrivik.Net
{
    /// <summary>
    /// Protocol for transfering Sc Tool Data.
    /// </summary>
    internal class Sctp : TcpClient
    {
        private MemoryStream _stream = new MemoryStream();
        private BinaryWriter _writer;
        private BinaryReader _reader;
        private Queue _sendQueue = new Queue();
        private CpuTimer _timer = new CpuTimer();
        private Int64 _bytesSent;
        private Boolean _queued;

        public Int32 LastActivity
        {
            get
            {
                return (Int32)_timer.QueryMs();
            }
        }

        public Boolean Queued
        {
            get { return _queued; }
            set
            {
                // Queueing cannot be switched off while messages are still waiting, because Send
                // would then write new data ahead of them.
                if (!value && DataQueued) throw new Exception("Data queue not empty.");
                _queued = value;
            }
        }

        public Boolean DataQueued
        {
            get { return _sendQueue.Count > 0; }
        }

        public EndPoint RemoteEndPoint
        {
            get { return Client.RemoteEndPoint; }
        }

        public event BinaryDataReceivedEventHandler BinaryDataReceived;
        public event BinaryDataSentEventHandler BinaryDataSent;

        /// <summary>
        /// Only this constructor and the hostname/port one call Initialize and create the reader.
        /// The AddressFamily and local-endpoint ones set up only the writer, and the default one
        /// sets up neither.
        /// </summary>
        public Sctp(Socket socket)
        {
            Client = socket;
            Initialize();
        }

        public Sctp(String hostname, Int32 port) :
            base(hostname, port)
        {
            Initialize();
        }

        public Sctp(AddressFamily family) :
            base(family)
        {
            InitializeStream();
        }

        public Sctp() : base()
        {
        }

        public Sctp(IPEndPoint localEp) :
            base(localEp)
        {
            InitializeStream();
        }

        internal void Initialize()
        {
            InitializeStream();
            // GetStream needs a connected socket, so the reader can only be created once the
            // connection exists.
            _reader = new BinaryReader(GetStream());

            _timer.Init();
        }

        private void InitializeStream()
        {
            _stream = new MemoryStream();
            _writer = new BinaryWriter(_stream);
        }

        private void CloseStream()
        {
            _writer.Close();
            _stream.Close();
        }

        private void ResetStream()
        {
            CloseStream();
            InitializeStream();
            _timer.Reset();
        }

        public void Send()
        {
            if (_queued)
            {
                // GetBuffer returns the stream's whole backing array, which may be longer than the
                // data written, so only Length bytes are copied. The copy also keeps the queued
                // bytes separate from the stream that ResetStream closes.
                Byte[] buffer = new Byte[_stream.Length];
                Array.Copy(_stream.GetBuffer(), 0, buffer, 0, buffer.Length);

                lock (_sendQueue.SyncRoot)
                {
                    _sendQueue.Enqueue(buffer);
                }

                // Both branches reset the stream so the next message starts from an empty buffer.
                ResetStream();
            }
            else
            {
                GetStream().Write(_stream.GetBuffer(), 0, (Int32)_stream.Length);
                _bytesSent += _stream.Length;
                ResetStream();
            }
        }

        /// <summary>
        /// Dequeues a packet and sends it.
        /// </summary>
        public Boolean SendQueuePacket()
        {
            lock (_sendQueue.SyncRoot)
            {
                if (_sendQueue.Count == 0) return false;

                Byte[] buffer = (Byte[])_sendQueue.Dequeue();
                // Small packets are merged until the buffer reaches 16384 bytes or the queue
                // empties. With queued sizes 10000, 8000 and 3000, the first two are joined into
                // 18000 bytes and written, and true is returned because 3000 are left.
                while (buffer.Length < 16384 && _sendQueue.Count > 0)
                {
                    Byte[] next = (Byte[])_sendQueue.Dequeue();
                    Byte[] combined = new Byte[buffer.Length + next.Length];

                    Array.Copy(buffer, 0, combined, 0, buffer.Length);
                    Array.Copy(next, 0, combined, buffer.Length, next.Length);

                    buffer = combined;
                }

                GetStream().Write(buffer, 0, buffer.Length);
                _bytesSent += buffer.Length;
                _timer.Reset();

                // Returns true while packets remain, so a caller can keep calling until it gets
                // false.
                return DataQueued;
            }
        }

        public void Write(Int32 value)
        {
            _writer.Write(value);
        }

        public void Write(Int64 value)
        {
            _writer.Write(value);
        }

        public void Write(String value)
        {
            _writer.Write(value);
        }

        public void Write(UInt16 value)
        {
            _writer.Write(value);
        }

        public void Write(UInt32 value)
        {
            _writer.Write(value);
        }

        public void Write(MessageType type)
        {
            // The message type is written as two bytes, which ReadMessageType reads back with
            // ReadUInt16.
            _writer.Write((UInt16)type);
        }

        public void Write(DateTime date)
        {
            // Dates travel as their Int64 tick count and are rebuilt by ReadDate.
            _writer.Write(date.Ticks);
        }

        public void Write(Byte[] buffer)
        {
            _writer.Write(buffer);
        }

        public void Write(Byte[] buffer, Int32 index, Int32 count)
        {
            _writer.Write(buffer, index, count);
        }

        public Int32 ReadInt32()
        {
            // The timer is reset before the read blocks, so LastActivity counts from when the read
            // started.
            _timer.Reset();
            return _reader.ReadInt32();
        }

        public Int64 ReadInt64()
        {
            _timer.Reset();
            return _reader.ReadInt64();
        }

        public String ReadString()
        {
            _timer.Reset();
            return _reader.ReadString();
        }

        public UInt16 ReadUInt16()
        {
            _timer.Reset();
            return _reader.ReadUInt16();
        }

        public UInt32 ReadUInt32()
        {
            _timer.Reset();
            return _reader.ReadUInt32();
        }

        public Byte[] ReadBytes(Int32 count)
        {
            _timer.Reset();
            return _reader.ReadBytes(count);
        }

        public MessageType ReadMessageType()
        {
            _timer.Reset();
            return (MessageType)_reader.ReadUInt16();
        }

        public DateTime ReadDate()
        {
            _timer.Reset();
            return new DateTime(_reader.ReadInt64());
        }

        /// <summary>
        /// Raises BinaryDataSent with the bytes handled so far and the total. Nothing happens when
        /// no handler is attached.
        /// </summary>
        protected virtual void OnBinaryDataSent(Int32 bytes, Int32 total)
        {
            if (BinaryDataSent == null) return;

            BinaryDataSent(this, bytes, total);
        }

        protected virtual void OnBinaryDataReceived(Int32 bytes, Int32 total)
        {
            if (BinaryDataReceived == null) return;

            BinaryDataReceived(this, bytes, total);
        }
    }
}
