using System.IO;

namespace EVRIVIK.Common
{
    public static class StreamExtender
    {
        public static bool IsNullOrEmpty(this Stream stream)
        {
            // Null, unreadable and zero-length streams all count as empty; Length can throw on
            // streams that cannot seek.
            return stream == null || !stream.CanRead || stream.Length <= 0;
        }

        public static byte[] ReadStream(this Stream stream, bool readAll = true, bool fromCurrentPosition = false)
        {
            return EVRIVIK.IO.BinaryIO.ReadStream(stream, readAll, fromCurrentPosition);
        }

        /// <summary>
        /// Copies the whole stream, from its start where it can seek, into target
        /// </summary>
        public static void TransferEntireStream(this Stream stream, Stream target)
        {
            if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);
            stream.CopyTo(target);
        }

        /// <summary>
        /// A memory copy of the whole stream, positioned at its start
        /// </summary>
        public static Stream CloneStream(this Stream stream)
        {
            MemoryStream clone = new MemoryStream();
            stream.TransferEntireStream(clone);
            clone.Position = 0;
            return clone;
        }
    }
}
