/*
 * Converts between byte arrays and hex text, compares byte ranges, and copies value types to and
 * from raw memory. The flagged ToHex and FromHexSafe wrap the basic ToHex and FromHex. EqualSimple
 * with a count hands off to Equal or to the whole-array EqualSimple. ToBytesUnsafe and
 * FromBytesUnsafe pin the array only for one marshal call and free the handle in finally. ToStruct
 * is a typed wrapper over FromBytesUnsafe.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace EVRIVIK.Common
{
    public static class ByteArray
    {
        public static string ToHex(this byte[] input)
        {
            if (input.IsNullOrEmpty())
                return "";
            
            var sb = new StringBuilder();

            // Each byte becomes exactly two upper-case digits, so {0x0A, 0xFF} gives "0AFF" and
            // the text is twice as long as the input.
            for (var i = 0; i < input.Length; i++)
                sb.Append(input[i].ToString("X2"));

            return sb.ToString();
        }

        public static byte[] FromHex(this string input)
        {
            if (input.IsNullOrEmpty())
                return null;

            // Each byte needs a pair of digits, so "ABC" throws here instead of losing its last
            // digit.
            if (input.Length % 2 > 0)
                throw new ArgumentException("Number of characters in the string should be even.");

            var dst = new byte[input.Length / 2];

            // Convert.ToByte with base 16 reads either case, so "0aff" and "0AFF" both give {0x0A,
            // 0xFF}; a pair that is not hex makes it throw.
            for (var i = 0; i < dst.Length; i++)
                dst[i] = Convert.ToByte(input.Substring(i * 2, 2), 16);

            return dst;
        }

        /// <summary>
        /// "0x" in front with with0x, lower-case digits with toLower.
        /// </summary>
        public static string ToHex(byte[] input, bool with0x, bool toLower)
        {
            string hex = input.ToHex();
            // Lower case is applied afterwards because the base ToHex always writes upper-case
            // digits.
            return (with0x ? "0x" : "") + (toLower ? hex.ToLower() : hex);
        }

        /// <summary>
        /// FromHex that takes an optional "0x" prefix and gives null for text that is not hex.
        /// </summary>
        public static byte[] FromHexSafe(string input)
        {
            // The prefix check is case-sensitive, so only "0x" is removed; the catch turns an odd
            // length or a bad pair into null.
            if (input != null && input.StartsWith("0x")) input = input.Substring(2);
            try { return input.FromHex(); }
            catch { return null; }
        }

        /// <summary>
        /// Each byte in the numeric format given: "X2" gives "0AFF".
        /// </summary>
        public static string DisplayByteArray(byte[] input, string format)
        {
            return string.Concat(input.Select(b => b.ToString(format)));
        }

        /// <summary>
        /// Concatenates the arrays in argument order, so the result length is the sum of their
        /// lengths.
        /// </summary>
        public static byte[] Combine(params byte[][] arrays) { return arrays.SelectMany(a => a).ToArray(); }

        public static byte[] Subarray(byte[] input, int start) { return input.ToSegment(start).FromSegment(true); }

        /// <summary>
        /// BitConverter writes bytes in the machine's order, as BitConverter.IsLittleEndian
        /// reports.
        /// </summary>
        public static byte[] ToBytes(this short value) { return BitConverter.GetBytes(value); }

        public static byte[] ToBytes(this long value) { return BitConverter.GetBytes(value); }

        /// <summary>
        /// The marshalled memory of a value type.
        /// </summary>
        public static byte[] ToBytesUnsafe(object value)
        {
            // Marshal.SizeOf gives the unmanaged size, which can differ from the managed one.
            // Pinning stops the collector from moving the array while its address is in use.
            var ret = new byte[Marshal.SizeOf(value)];
            var handle = GCHandle.Alloc(ret, GCHandleType.Pinned);
            try { Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false); }
            finally { handle.Free(); }
            return ret;
        }

        public static object FromBytesUnsafe(byte[] input, Type type)
        {
            var handle = GCHandle.Alloc(input, GCHandleType.Pinned);
            // Reads Marshal.SizeOf(type) bytes starting at the first element of the array.
            try { return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type); }
            finally { handle.Free(); }
        }

        public static T ToStruct<T>(byte[] input) where T : struct { return (T)FromBytesUnsafe(input, typeof(T)); }

        /// <summary>
        /// Compares length bytes from each offset; false when either array is too short.
        /// </summary>
        public static bool Equal(byte[] left, int leftOffset, byte[] right, int rightOffset, int length)
        {
            // Checked before the loop so that a short array gives false rather than an index
            // exception; for example, left length 4, offset 2 and length 3 need 5 bytes, so the
            // result is false.
            if (left.Length < leftOffset + length || right.Length < rightOffset + length)
                return false;
            for (var i = 0; i < length; i++)
            {
                if (left[leftOffset + i] != right[rightOffset + i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the first count bytes; count -1 compares the whole arrays.
        /// </summary>
        public static bool EqualSimple(byte[] left, byte[] right, int count)
        {
            // Any negative count, not only -1, compares the whole arrays.
            return count < 0 ? EqualSimple(left, right) : Equal(left, 0, right, 0, count);
        }

        public static bool EqualSimple(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
                return false;

            for (var i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                    return false;
            }

            return true;
        }

        public static unsafe bool EqualUnsafe(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
                return false;

            var len = left.Length;

            // Compares eight bytes at a time as longs, then the tail one byte at a time. For
            // length 13, one long covers 8 bytes, len drops to 5, and the byte loop checks the
            // last 5.
            fixed (byte* pLeft = left, pRight = right)
            {
                var ll = (long*)pLeft;
                var rr = (long*)pRight;

                while (len >= 8)
                {
                    if (*ll != *rr)
                        return false;
                    ll += 1;
                    rr += 1;
                    len -= 8;
                }

                // The byte pointers continue from where the long loop stopped.
                var l = (byte*)ll;
                var r = (byte*)rr;

                for (; len > 0; len--)
                {
                    if (*l != *r)
                        return false;
                    l += 1;
                    r += 1;
                }
            }
            
            return true;
        }            
    }
}
