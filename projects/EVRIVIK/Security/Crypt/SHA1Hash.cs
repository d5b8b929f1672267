using System.IO;
using System.Text;
using System.Security.Cryptography;
using EVRIVIK.Common;
using EVRIVIK.IO;

namespace EVRIVIK.Security.Crypt
{
    /// <summary>
    /// Contains static methods for generating SHA1 hashes from different types.
    /// </summary>
    public class SHA1Hash
    {
        /// <summary>
        /// Produce a SHA1 hash from a byte array.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns a byte hash.</returns>
        public static byte[] Compute(byte[] input)
        {
            // A new instance per call keeps concurrent callers from sharing hash state. The digest
            // is produced before the using block disposes the instance.
            using (SHA1 hd = SHA1.Create())
            {
                // The digest is always 20 bytes, even for an empty array. A null array makes
                // ComputeHash throw ArgumentNullException.
                return hd.ComputeHash(input);
            }
        }

        /// <summary>
        /// Produce a SHA1 hash from a stream.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns a byte hash.</returns>
        public static byte[] Compute(Stream input)
        {
            // The stream is read from its current position until Read returns zero, and it is not
            // closed. To hash the same stream twice, the caller must seek back first.
            using (SHA1 hd = SHA1.Create())
            {
                return hd.ComputeHash(input);
            }
        }

        /// <summary>
        /// Produce a SHA1 hash from a string (default encoding UTF8).
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns a byte hash</returns>
        public static byte[] Compute(string input)
        {
            // This uses the default encoding of TextIO.BytesFromString. The same text with another
            // Encoding in the overload below gives a different 20-byte digest.
            return Compute(TextIO.BytesFromString(input));
        }

        /// <summary>
        /// Produce a SHA1 hash from a string using alternative encoding.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="enc"></param>
        /// <returns>returns a byte hash</returns>
        public static byte[] Compute(string input, Encoding enc)
        {
            return Compute(TextIO.BytesFromString(input, enc));
        }

        /// <summary>
        /// Produce a SHA1 hash from a byte array (hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns a hex hash string.</returns>
        public static string ComputeAsHex(byte[] input, bool toLower = false)
        {
            // toLower picks only the hex letter case, and the digest is unchanged.
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Produce a SHA1 hash from a stream (hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns a hex hash string.</returns>
        public static string ComputeAsHex(Stream input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Produce a SHA1 hash from a string (hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns a hex hash string.</returns>
        public static string ComputeAsHex(string input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Produce a SHA1 hash from a string using alternative encoding (hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="enc"></param>
        /// <param name="toLower"></param>
        /// <returns>returns a hex hash string.</returns>
        public static string ComputeAsHex(string input, Encoding enc, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input, enc), false, toLower);
        }
    }
}
