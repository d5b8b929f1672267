using System.IO;
using System.Text;
using System.Security.Cryptography;
using EVRIVIK.Common;
using EVRIVIK.IO;

namespace EVRIVIK.Security.Crypt
{
    /// <summary>
    /// Contains static methods to compute SHA512 hashes from different types.
    /// </summary>
    public class SHA512Hash
    {
        /// <summary>
        /// Computes an SHA512 hash from a byte array
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(byte[] input)
        {
            // Each call creates and disposes its own instance, so concurrent callers never share
            // hash state. The digest is ready before disposal.
            using (SHA512 hd = SHA512.Create())
            {
                // The digest is always 64 bytes, whatever the input length, including an empty
                // array. A null array makes ComputeHash throw ArgumentNullException.
                return hd.ComputeHash(input);
            }
        }

        /// <summary>
        /// Computes an SHA512 hash from a stream object.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(Stream input)
        {
            // Reading starts at the current position and continues until the stream's end. The
            // caller must seek back to hash the whole content again, and must close the stream.
            using (SHA512 hd = SHA512.Create())
            {
                return hd.ComputeHash(input);
            }
        }

        /// <summary>
        /// Computes an SHA512 hash from a string ( default encoding UTF8).
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(string input)
        {
            // The bytes come from the default encoding of TextIO.BytesFromString. The same text
            // hashed through the encoding overload matches only when the encodings are equal.
            return Compute(TextIO.BytesFromString(input));
        }

        /// <summary>
        /// Computes an SHA512 hash from a string using alternative encoding.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="enc"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(string input, Encoding enc)
        {
            return Compute(TextIO.BytesFromString(input, enc));
        }

        /// <summary>
        /// Computes an SHA512 hash from a byte array(hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(byte[] input, bool toLower = false)
        {
            // toLower selects only the hex letter case. Both settings describe the same 64-byte
            // digest.
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an SHA512 hash from a stream object(hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(Stream input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an SHA512 hash from a string (hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(string input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an SHA512 hash from a string using alternative encoding(hex encoded).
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
