using System;
using System.IO;

namespace EVRIVIK.IO
{
    /// <summary>
    /// Reads consecutive parts of a segment without copying; Position counts from the segment start.
    /// </summary>
    public class ArraySegmentReader<T>
    {
        private ArraySegment<T> m_Segment;

        public ArraySegmentReader(ArraySegment<T> segment)
        {
            m_Segment = segment;
        }

        public int Position { get; set; }

        public int Count { get { return m_Segment.Count; } }

        /// <summary>
        /// count -1 (or more than is left) takes the rest.
        /// </summary>
        public ArraySegment<T> Read(int count)
        {
            int left = Math.Max(0, m_Segment.Count - Position);
            if (count < 0 || count > left) count = left;
            var ret = new ArraySegment<T>(m_Segment.Array, m_Segment.Offset + Position, count);
            Position += count;
            return ret;
        }
    }

    /// <summary>
    /// A read-only, seekable stream over a byte segment; its Reader shares the position.
    /// </summary>
    public class ArraySegmentStream : Stream
    {
        public ArraySegmentStream(ArraySegment<byte> segment)
        {
            Reader = new ArraySegmentReader<byte>(segment);
        }

        public ArraySegmentReader<byte> Reader { get; private set; }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return Reader.Count; } }
        public override long Position { get { return Reader.Position; } set { Reader.Position = (int)value; } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var part = Reader.Read(count);
            Array.Copy(part.Array, part.Offset, buffer, offset, part.Count);
            return part.Count;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            Position = (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? Position : Length) + offset;
            return Position;
        }

        public override void Flush() { }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    }
}
