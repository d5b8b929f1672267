using System;
using System.Text;

namespace EVRIVIK.Common
{
    public static class ByteArray
    {
        public static string ToHex(this byte[] input)
        {
            // Null or empty input yields an empty string rather than null.
            if (input.IsNullOrEmpty())
                return "";
            
            var sb = new StringBuilder();

            // Each byte becomes two uppercase hex digits, so 0x0A turns into "0A".
            for (var i = 0; i < input.Length; i++)
                sb.Append(input[i].ToString("X2"));

            return sb.ToString();
        }

        public static byte[] FromHex(this string input)
        {
            // Null or empty text returns null, unlike ToHex, which returns an empty string.
            if (input.IsNullOrEmpty())
                return null;

            if (input.Length % 2 > 0)
                throw new ArgumentException("Number of characters in the string should be even.");

            var dst = new byte[input.Length / 2];

            for (var i = 0; i < dst.Length; i++)
                dst[i] = Convert.ToByte(input.Substring(i * 2, 2), 16);

            return dst;
        }

        public static bool EqualSimple(byte[] left, byte[] right)
        {
            // Both arrays must be non-null, since Length is read directly.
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

            fixed (byte* pLeft = left, pRight = right)
            {
                var ll = (long*)pLeft;
                var rr = (long*)pRight;

                // Compares eight bytes per step; a 13-byte array takes one long compare and five
                // byte compares.
                while (len >= 8)
                {
                    if (*ll != *rr)
                        return false;
                    ll += 1;
                    rr += 1;
                    len -= 8;
                }

                var l = (byte*)ll;
                var r = (byte*)rr;

                // Handles the tail of fewer than eight bytes left over from the loop above.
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
