using System.IO;

namespace EVRIVIK.Net.Internet
{
    /// <summary>
    /// A stream that hands every call on to the stream it wraps; subclasses override Close
    /// to release what belongs to that stream.
    /// </summary>
    public class PassThroughStream : Stream
    {
        protected Stream m_Stream;

        public PassThroughStream(Stream stream)
        {
            m_Stream = stream;
        }

        public override bool CanRead { get { return m_Stream.CanRead; } }
        public override bool CanSeek { get { return m_Stream.CanSeek; } }
        public override bool CanWrite { get { return m_Stream.CanWrite; } }
        public override long Length { get { return m_Stream.Length; } }

        public override long Position
        {
            get { return m_Stream.Position; }
            set { m_Stream.Position = value; }
        }

        public override void Flush() { m_Stream.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return m_Stream.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return m_Stream.Seek(offset, origin); }
        public override void SetLength(long value) { m_Stream.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { m_Stream.Write(buffer, offset, count); }

        public override void Close()
        {
            m_Stream.Close();
            base.Close();
        }
    }
}
