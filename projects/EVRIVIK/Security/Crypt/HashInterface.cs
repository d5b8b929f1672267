using System;
using EVRIVIK.Common;
using EVRIVIK.IO;
using System.IO;
using System.Text;

namespace EVRIVIK.Security.Crypt
{
    /// <summary>
    /// Uses a single interface to test different hashing algorithms.
    /// </summary>
    public class HashInterface
    {
        /// <summary>
        /// Uses the single interface to switch between compute hash types.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] Compute(HashAlgorithm a, byte[] input)
        {
            // Each member of HashAlgorithm needs a case here and in the Stream overload below. A
            // member with no case falls through to the default and throws.
            switch (a)
            {
                case HashAlgorithm.MD5:
                    return MD5Hash.Compute(input);
                case HashAlgorithm.SHA1:
                    return SHA1Hash.Compute(input);
                case HashAlgorithm.SHA256:
                    return SHA256Hash.Compute(input);
                case HashAlgorithm.SHA384:
                    return SHA384Hash.Compute(input);
                case HashAlgorithm.SHA512:
                    return SHA512Hash.Compute(input);
                // Any value without a case lands here, including an integer cast to HashAlgorithm.
                // The caller then gets an ArgumentException rather than a null digest.
                default:
                    throw new System.ArgumentException("Unsupported hashing algorithm");
            }
        }

        /// <summary>
        /// Uses the single interface to switch between compute hash types.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] Compute(HashAlgorithm a, Stream input)
        {
            // This mapping must match the byte[] overload. The stream is hashed from its current
            // position to its end. It is not rewound or disposed here, so the caller still owns
            // it.
            switch (a)
            {
                case HashAlgorithm.MD5:
                    return MD5Hash.Compute(input);
                case HashAlgorithm.SHA1:
                    return SHA1Hash.Compute(input);
                case HashAlgorithm.SHA256:
                    return SHA256Hash.Compute(input);
                case HashAlgorithm.SHA384:
                    return SHA384Hash.Compute(input);
                case HashAlgorithm.SHA512:
                    return SHA512Hash.Compute(input);
                default:
                    throw new System.ArgumentException("Unsupported hashing algorithm");
            }
        }

        /// <summary>
        /// Uses the single interface to switch between compute hash types.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] Compute(HashAlgorithm a, string input)
        {
            // The bytes come from the default encoding of TextIO.BytesFromString. The same text
            // passed with a different Encoding to the overload below gives a different digest.
            return Compute(a, TextIO.BytesFromString(input));
        }

        /// <summary>
        /// Uses the single interface to switch between compute hash types.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="input"></param>
        /// <param name="enc"></param>
        /// <returns></returns>
        public static byte[] Compute(HashAlgorithm a, string input, Encoding enc)
        {
            // The encoding decides the bytes that are hashed. For example, text outside ASCII
            // encoded as UTF-16 and as UTF-8 gives two unrelated digests.
            return Compute(a, TextIO.BytesFromString(input, enc));
        }

        /// <summary>
        /// Uses the single interface to switch between compute hash types, returned as a hex string.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns></returns>
        public static string ComputeAsHex(HashAlgorithm a, byte[] input, bool toLower = false)
        {
            // toLower only sets the case of the hex letters, so both settings describe the same
            // digest. Digest length depends only on the algorithm, from 16 bytes for MD5 to 64 for
            // SHA-512, whatever the input size.
            return ByteArray.ToHex(Compute(a, input), false, toLower);
        }

        /// <summary>
        /// Uses the single interface to switch between compute hash types, returned as a hex string.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns></returns>
        public static string ComputeAsHex(HashAlgorithm a, Stream input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(a, input), false, toLower);
        }

        /// <summary>
        /// Uses the single interface to switch between compute hash types, returned as a hex string.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="input"></param>
        /// <param name="toLower"></param>
        /// <returns></returns>
        public static string ComputeAsHex(HashAlgorithm a, string input, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(a, input), false, toLower);
        }

        /// <summary>
        /// Uses the single interface to switch between compute hash types, returned as a hex string.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="input"></param>
        /// <param name="enc"></param>
        /// <param name="toLower"></param>
        /// <returns></returns>
        public static string ComputeAsHex(HashAlgorithm a, string input, Encoding enc, bool toLower = false)
        {
            return ByteArray.ToHex(Compute(a, input, enc), false, toLower);
        }
    }
}
