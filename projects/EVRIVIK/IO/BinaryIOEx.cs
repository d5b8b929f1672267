using EVRIVIK.Common;
using System;
using System.IO;

namespace EVRIVIK.IO
{
    /// <summary>
    /// Static class to deal with using binary streams
    /// </summary>
    public static class BinaryIOEx
    {
        /// <summary>
        /// Returns the bytes without a copy for MemoryStream and ArraySegmentStream; other streams
        /// are read into a new array. count -1 means up to the end. Position is restored on the
        /// seekable paths.
        /// </summary>
        public static ArraySegment<byte> ReadStreamReadonly(this Stream inStream, bool fromCurrentPosition=true, int offset = 0, int count = -1)
        {
            if (BinaryIO.IsNullOrEmpty(inStream)) return default;

            ArraySegment<byte> ret = new ArraySegment<byte>();
            if (inStream is MemoryStream msInFile)
            {
                // will access the memory stream buffer directly, try to use the internal buffer of the stream to avoid extra data copy
                if (!msInFile.TryGetBuffer(out ret)) ret = new ArraySegment<byte>(msInFile.ToArray());
                // Skips to the current position so offset counts from there; a stream without an
                // exposed buffer is copied out first.
                ret = ret.Mid(fromCurrentPosition ? (int)msInFile.Position : 0);
                ret = ret.Mid(offset, count);
            }
            else if (inStream is ArraySegmentStream segFile)
            {
                long lpos = inStream.Position;
                if (!fromCurrentPosition) inStream.Seek(0, SeekOrigin.Begin);

                // -1 reads all remaining bytes from the reader position.
                ret = ((ArraySegmentReader<byte>)segFile.Reader).Read(-1);
                inStream.Position = lpos;
                ret = ret.Mid(offset, count);
            }
            else if (offset==0 && count==-1 || !inStream.CanSeek)
            {
                ret = BinaryIO.ReadStream(inStream, readAll: true, fromCurrentPosition: fromCurrentPosition).ToSegment(offset, count);
            }
            else
            {
                long lpos = inStream.Position;
                if (!fromCurrentPosition && inStream.CanSeek) inStream.Seek(0, SeekOrigin.Begin);

                // we can seek, better direct access
                if (offset>0) inStream.Seek(offset, SeekOrigin.Current);
                // A negative count becomes the bytes left after the offset, never below 0.
                if (count < 0) count = (int)Math.Max(0, inStream.Length - inStream.Position);
                byte[] b = new byte[count];
                // A single Read may return fewer bytes than asked, so the segment is cut to the
                // count actually read.
                int cnt = inStream.Read(b, 0, count); // there can be less bytes read, thus, b can be larger than expected
                ret = b.ToSegment(0, cnt);
                if (inStream.CanSeek) inStream.Seek(lpos, SeekOrigin.Begin);
            }

            return ret;
        }
        /// <summary>
        /// The blob may share the stream's buffer, so later writes to a MemoryStream can change the
        /// blob's bytes.
        /// </summary>
        public static SerializableBlob SetStreamReadOnly(this SerializableBlob blob, Stream inStream, bool fromCurrentPosition=true, int offset = 0, int count = -1)
        {
            blob.Buffer = inStream.ReadStreamReadonly(fromCurrentPosition, offset, count);
            return blob;
        }
    }
}
