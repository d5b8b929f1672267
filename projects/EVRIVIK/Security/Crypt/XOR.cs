using System;
using System.Linq;
using System.Text;

using EVRIVIK.Common;
using EVRIVIK.IO;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.Security.Crypt
{
    public class XOR
    {
  
        /// <summary>
        /// Performs very simple XOR encryption on specified byte buffer using XOR key.
        /// </summary>
        /// <param name="keyXOR">The xor.</param>
        /// <param name="src">The SRC.</param>
        /// <param name="start">The start.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static byte[] Encrypt(Byte[] keyXOR, Byte[] src, int start = 0, int length = -1)
        {
            return Encrypt(keyXOR, src.ToSegment(start, length));
        }

        /// <summary>
        /// Performs very simple XOR encryption on specified byte buffer using XOR key.
        /// </summary>
        /// <param name="keyXOR">The xor.</param>
        /// <param name="src">The SRC.</param>
        /// <returns></returns>
        public static byte[] Encrypt(Byte[] keyXOR, ArraySegment<byte> src)
        {
            return Process(keyXOR, src);
        }

        /// <summary>
        /// Performs very simple XOR decryption on specified byte buffer using XOR key.
        /// </summary>
        /// <param name="keyXOR">The xor.</param>
        /// <param name="src">The SRC.</param>
        /// <param name="start">The start.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static byte[] Decrypt(Byte[] keyXOR, Byte[] src, int start = 0, int length = -1)
        {
            return Decrypt(keyXOR, src.ToSegment(start, length));
        }

        /// <summary>
        /// Performs very simple XOR decryption on specified byte buffer using XOR key.
        /// </summary>
        /// <param name="keyXOR">The xor.</param>
        /// <param name="src">The SRC.</param>
        /// <returns></returns>
        public static byte[] Decrypt(Byte[] keyXOR, ArraySegment<byte> src)
        {
            return Process(keyXOR, src);
        }


        private static byte[] Process(Byte[] keyXOR, ArraySegment<byte> src)
        {
            if (keyXOR.IsNullOrEmpty(false)) return null;
            if (src.IsNullOrEmpty()) return null;


            Byte[] result = new Byte[src.Count];

            int k;
            for (int i = 0; i < src.Count; i++)
            {
                k = i % keyXOR.Length;
                result[i] = (Byte)(src.Array[src.Offset + i] ^ keyXOR[k]);
            }
            return result;
        }


        /// <summary>
        /// Implementation specific to XOR
        /// </summary>
        public class Implementation : EncryptionImplementation 
        {
            private byte[] m_keyXOR;

            public Implementation() { }
            public Implementation(byte[] keyXOR)
            {
                Load(keyXOR);
            }

            public Implementation(string keyXOR)
            {
                Load(keyXOR, (Encoding)null);
            }

            public Implementation(string keyXOR, bool base64)
            {
                Load(keyXOR, base64);
            }

            public void Load(byte[] keyXOR)
            {
                this.m_keyXOR = keyXOR;
            }


            /// <summary>
            /// Loads the xor key from the string
            /// </summary>
            /// <param name="keyXOR">The xor.</param>
            /// <param name="enc">The enc.</param>
            public void Load(string keyXOR, Encoding enc = null)
            {
                enc = enc ?? EVRIVIK.IO.TextIO.DefaultEncoding;
                this.Load(EVRIVIK.IO.TextIO.BytesFromString(keyXOR, enc));
            }

            public void Load(string keyXOR, bool base64)
            {
                if (base64)
                {
                    m_keyXOR = Base64.StringToBuffer(keyXOR);
                }
                else Load(keyXOR, (Encoding)null);
            }


            /// <summary>
            /// Attempts to encrypt using xor encryption algorithm.  We do not use a queue or a list rather a direct buffer since
            /// the input data stream is requested
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            protected override byte[] ExecuteEncrypt(ArraySegment<byte> data)
            {
                return XOR.Encrypt(m_keyXOR, data);
            }

            /// <summary>
            /// Attempts to decrypt using xor decryption algorithm.  We do not use a queue or a list rather a direct buffer since
            /// the input data stream is requested
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            protected override byte[] ExecuteDecrypt(ArraySegment<byte> data)
            {
                return XOR.Decrypt(m_keyXOR, data);
            }


            public override void Dispose()
            {
                m_keyXOR = null;
                base.Dispose();
            }
        }
    }
}
