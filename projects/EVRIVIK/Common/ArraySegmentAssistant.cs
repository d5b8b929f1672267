using System;
using System.Collections.Generic;
using System.IO;

namespace EVRIVIK.Common
{
    /// <summary>
    /// Slicing and copying of array segments without copying the underlying array. A segment over a
    /// null array (default) counts as empty.
    /// </summary>
    public static class ArraySegmentAssistant
    {
        /// <summary>
        /// length -1 takes the rest of the array; a null array gives the default segment.
        /// </summary>
        public static ArraySegment<T> ToSegment<T>(this T[] array, int start = 0, int length = -1)
        {
            if (array == null) return default(ArraySegment<T>);
            return new ArraySegment<T>(array, start, length < 0 ? array.Length - start : length);
        }

        /// <summary>
        /// The items as an array; without bAlwaysCopy a segment that spans its whole array gives
        /// that array itself.
        /// </summary>
        public static T[] FromSegment<T>(this ArraySegment<T> segment, bool bAlwaysCopy)
        {
            if (segment.Array == null) return null;
            if (!bAlwaysCopy && segment.Offset == 0 && segment.Count == segment.Array.Length) return segment.Array;
            var ret = new T[segment.Count];
            Array.Copy(segment.Array, segment.Offset, ret, 0, segment.Count);
            return ret;
        }

        public static bool IsNullOrEmpty<T>(this ArraySegment<T> segment) { return segment.Array == null || segment.Count == 0; }

        public static bool StartsWith(this ArraySegment<byte> segment, byte[] prefix)
        {
            return segment.Count >= prefix.Length && ByteArray.Equal(segment.Array, segment.Offset, prefix, 0, prefix.Length);
        }

        /// <summary>
        /// length -1 takes the rest of the segment.
        /// </summary>
        public static ArraySegment<T> Mid<T>(this ArraySegment<T> segment, int start, int length = -1)
        {
            return new ArraySegment<T>(segment.Array, segment.Offset + start, length < 0 ? segment.Count - start : length);
        }

        public static ArraySegment<T> Right<T>(this ArraySegment<T> segment, int length) { return segment.Mid(segment.Count - length); }

        /// <summary>
        /// Two parts: the first length items and the rest.
        /// </summary>
        public static List<ArraySegment<T>> Split<T>(this ArraySegment<T> segment, int length)
        {
            return new List<ArraySegment<T>> { segment.Mid(0, length), segment.Mid(length) };
        }

        /// <summary>
        /// Consecutive parts of size items each; the last may be shorter.
        /// </summary>
        public static List<ArraySegment<T>> SplitInBuffers<T>(this ArraySegment<T> segment, int size)
        {
            var ret = new List<ArraySegment<T>>();
            for (int pos = 0; pos < segment.Count; pos += size)
                ret.Add(segment.Mid(pos, Math.Min(size, segment.Count - pos)));
            return ret;
        }

        public static T ToStruct<T>(this ArraySegment<byte> segment) where T : struct { return ByteArray.ToStruct<T>(segment.FromSegment(true)); }

        /// <summary>
        /// The segments' bytes one after another, in a new array.
        /// </summary>
        public static byte[] Combine(params ArraySegment<byte>[] segments)
        {
            using (var ms = new MemoryStream())
            {
                foreach (var s in segments)
                    if (s.Array != null) ms.Write(s.Array, s.Offset, s.Count);
                return ms.ToArray();
            }
        }
    }
}
