using System.IO;
using System.Text;
using System.Security.Cryptography;
using EVRIVIK.Common;
using EVRIVIK.IO;

namespace EVRIVIK.Security.Crypt
{
    /// <summary>
    /// Contains static methods to compute SHA384 hashes from different types.
    /// </summary>
    public class SHA384Hash
    {
        /// <summary>
        /// Computes an SHA384 hash from a byte array
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(byte[] input)
        {
            // A separate instance per call avoids shared state between threads. The using block
            // disposes it only after the digest is produced.
            using (SHA384 hd = SHA384.Create())
            {
                // The digest is always 48 bytes, even for an empty array. It is not a prefix of
                // the SHA-512 digest, because SHA-384 starts from different initial values.
                return hd.ComputeHash(input);
            }
        }

        /// <summary>
        /// Computes an SHA384 hash from a stream object.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(Stream input)
        {
            // The stream is consumed from its current position to its end and is not closed. A
            // stream that is already at its end hashes as empty input.
            using (SHA384 hd = SHA384.Create())
            {
                return hd.ComputeHash(input);
            }
        }

        /// <summary>
        /// Computes an SHA384 hash from a string ( default encoding UTF8).
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(string input)
        {
            // This relies on the default encoding of TextIO.BytesFromString. Passing a different
            // Encoding to the overload below changes the bytes and therefore the 48-byte digest.
            return Compute(TextIO.BytesFromString(input));
        }

        /// <summary>
        /// Computes an SHA384 hash from a string using alternative encoding.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="enc"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(string input, Encoding enc)
        {
            return Compute(TextIO.BytesFromString(input, enc));
        }

        /// <summary>
        /// Computes an SHA384 hash from a byte array(hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(byte[] input, bool toLower = false)
        {
            // toLower changes only the case of the hex letters. A null array makes ComputeHash
            // throw before any formatting happens.
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an SHA384 hash from a stream object(hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(Stream input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an SHA384 hash from a string (hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(string input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an SHA384 hash from a string using alternative encoding(hex encoded).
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
