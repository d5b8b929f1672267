using System.IO;
using System.Text;
using System.Security.Cryptography;
using EVRIVIK.Common;
using EVRIVIK.IO;

namespace EVRIVIK.Security.Crypt
{
    /// <summary>
    /// Contains static methods to compute SHA256 hashes from different types.
    /// </summary>
    public class SHA256Hash
    {
        /// <summary>
        /// Computes an SHA256 hash from a byte array
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(byte[] input)
        {
            // Each call gets its own instance, so threads never share hash state. The value is
            // computed before the using block disposes the instance.
            using (SHA256 hd = SHA256.Create())
            {
                // The digest is always 32 bytes. An empty array gives a full 32-byte digest. A
                // null array makes ComputeHash throw ArgumentNullException.
                return hd.ComputeHash(input);
            }
        }

        /// <summary>
        /// Computes an SHA256 hash from a stream object.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(Stream input)
        {
            // Hashing starts at the stream's current position and runs to the end. A stream
            // already read to its end gives the digest of empty input. The stream stays open.
            using (SHA256 hd = SHA256.Create())
            {
                return hd.ComputeHash(input);
            }
        }

        /// <summary>
        /// Computes an SHA256 hash from a string ( default encoding UTF8).
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(string input)
        {
            // The bytes come from the default encoding of TextIO.BytesFromString. Digests of equal
            // text agree with the encoding overload only when both use the same encoding.
            return Compute(TextIO.BytesFromString(input));
        }

        /// <summary>
        /// Computes an SHA256 hash from a string using alternative encoding.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="enc"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(string input, Encoding enc)
        {
            return Compute(TextIO.BytesFromString(input, enc));
        }

        /// <summary>
        /// Computes an SHA256 hash from a byte array(hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(byte[] input, bool toLower = false)
        {
            // toLower affects only the case of the hex letters. Compare results case-insensitively
            // if callers may differ in this setting.
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an SHA256 hash from a stream object(hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(Stream input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an SHA256 hash from a string (hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(string input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an SHA256 hash from a string using alternative encoding(hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="enc"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(string input, Encoding enc, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input, enc), false, toLower);
        }
    }
}
