using System.IO;
using System.Text;
using System.Security.Cryptography;
using EVRIVIK.Common;
using EVRIVIK.IO;

namespace EVRIVIK.Security.Crypt
{
    /// <summary>
    /// Contains static methods to compute MD5 hashes from different types.
    /// </summary>
    public class MD5Hash
    {
        /// <summary>
        /// Computes an MD5 hash from a byte array
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(byte[] input)
        {
            // A fresh instance per call means no hash state is shared between threads. The result
            // is returned before the using block disposes the instance. On .NET Framework with
            // FIPS policy enforced, MD5.Create throws InvalidOperationException.
            using (MD5 hd = MD5.Create())
            {
                // The digest is always 16 bytes. An empty array still yields a full 16-byte
                // digest. A null array makes ComputeHash throw ArgumentNullException.
                return hd.ComputeHash(input);
            }
        }

        /// <summary>
        /// Computes an MD5 hash from a stream object.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(Stream input)
        {
            // Reading starts at the stream's current position, so a stream already at its end
            // hashes as empty input. The stream is left open for the caller.
            using (MD5 hd = MD5.Create())
            {
                return hd.ComputeHash(input);
            }
        }

        /// <summary>
        /// Computes an MD5 hash from a string ( default encoding UTF8).
        /// </summary>
        /// <param name="input"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(string input)
        {
            // The bytes come from the default encoding of TextIO.BytesFromString. The result
            // matches Compute(input, enc) only when enc is that same encoding.
            return Compute(TextIO.BytesFromString(input));
        }

        /// <summary>
        /// Computes an MD5 hash from a string using alternative encoding.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="enc"></param>
        /// <returns>returns the hash as a byte array.</returns>
        public static byte[] Compute(string input, Encoding enc)
        {
            return Compute(TextIO.BytesFromString(input, enc));
        }

        /// <summary>
        /// Computes an MD5 hash from a byte array(hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(byte[] input, bool toLower = false)
        {
            // toLower changes only the case of the letters, not the 16-byte digest behind them.
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an MD5 hash from a stream object(hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(Stream input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an MD5 hash from a string (hex encoded).
        /// </summary>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns>returns the hash as a hex representation.</returns>
        public static string ComputeAsHex(string input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(input), false, toLower);
        }

        /// <summary>
        /// Computes an MD5 hash from a string using alternative encoding(hex encoded).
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
