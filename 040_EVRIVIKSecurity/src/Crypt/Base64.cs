/*
 * Converts bytes and strings to and from Base64 with .NET's ToBase64Transform and
 * FromBase64Transform, pushing data through them block by block from one MemoryStream into
 * another. The byte-array Encrypt and Decrypt do the real work. The string overloads only add
 * text-to-byte conversion through TextIO around them. CreateBase64String and EncryptToString break
 * the output into lines of 64 characters.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using EVRIVIK.IO;

namespace EVRIVIK.Security.Crypt
{
    public class Base64
    {
        /// <summary>
        /// ToBase64Transform has a 3-byte input block and a 4-byte output block, so each full block
        /// read from the source becomes exactly four Base64 characters.
        /// </summary>
        public static byte[] Encrypt(byte[] data)
        {
            using (ToBase64Transform tbt = new ToBase64Transform())
            {
                using (MemoryStream msSrc = new MemoryStream(data))
                {
                    using (MemoryStream msDst = new MemoryStream())
                    {
                        byte[] buffer = new byte[tbt.OutputBlockSize];
                        byte[] buffer2 = new byte[tbt.InputBlockSize];

                        int bytesRead = 0;
                        // The loop stops at the first short read. With 5 input bytes, one 3-byte
                        // block is encoded here and the loop exits with bytesRead equal to 2.
                        while ((bytesRead = msSrc.Read(buffer2, 0, buffer2.Length)) == buffer2.Length)
                        {
                            int len = tbt.TransformBlock(buffer2, 0, buffer2.Length, buffer, 0);
                            msDst.Write(buffer, 0, len);
                        }
                        // Only a leftover of 1 or 2 bytes reaches TransformFinalBlock, which
                        // writes one padded group of four characters, giving 8 characters for the
                        // 5-byte example. When the length is a multiple of 3, bytesRead ends at 0
                        // and nothing more is written.
                        if (bytesRead > 0)
                        {
                            buffer = tbt.TransformFinalBlock(buffer2, 0, bytesRead);
                            msDst.Write(buffer, 0, buffer.Length);
                        }
                        tbt.Clear();
                        msDst.Flush();
                        return msDst.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the Base64 input four bytes at a time, matching one encoded group.
        /// IgnoreWhiteSpaces lets the transform skip the line breaks that CreateBase64String
        /// inserts.
        /// </summary>
        public static byte[] Decrypt(byte[] data)
        {
            using (FromBase64Transform tft = new FromBase64Transform(FromBase64TransformMode.IgnoreWhiteSpaces))
            {
                using (MemoryStream msSrc = new MemoryStream(data))
                {
                    using (MemoryStream msDst = new MemoryStream())
                    {
                        byte[] buffer = new byte[tft.OutputBlockSize];
                        byte[] buffer2 = new byte[4];

                        int bytesRead = 0;
                        while ((bytesRead = msSrc.Read(buffer2, 0, buffer2.Length)) == buffer2.Length)
                        {
                            int len = tft.TransformBlock(buffer2, 0, buffer2.Length, buffer, 0);
                            msDst.Write(buffer, 0, len);
                        }
                        if (bytesRead > 0)
                        {
                            buffer = tft.TransformFinalBlock(buffer2, 0, bytesRead);
                            msDst.Write(buffer, 0, buffer.Length);
                        }
                        tft.Clear();
                        msDst.Flush();
                        return msDst.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// BufferToString and StringToBuffer are inverses over bytes. Encrypt(string) and
        /// Decrypt(string) add a TextIO string conversion on the plain-text side.
        /// </summary>
        public static string BufferToString(byte[] buffer)
        {
            byte[] encryptedData = Encrypt(buffer);
            return TextIO.StringFromBytes(encryptedData);
        }
        public static byte[] StringToBuffer(string data)
        {
            byte[] buffer = TextIO.BytesFromString(data);
            return Decrypt(buffer);
        }

        public static string Encrypt(string strData)
        {
            return BufferToString(TextIO.BytesFromString(strData));
        }
        public static string Decrypt(string strData)
        {
            return TextIO.StringFromBytes(StringToBuffer(strData));
        }

        /// <summary>
        /// Emits the input as lines of at most 64 bytes, each followed by Environment.NewLine, the
        /// last line included. For example, 130 bytes give two 64-byte lines and a 2-byte line.
        /// </summary>
        public static string CreateBase64String(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            byte[] tData = new byte[64];
            using (MemoryStream ms = new MemoryStream(data))
            {
                int bRead = 0;
                while ((bRead = ms.Read(tData, 0, tData.Length)) == tData.Length)
                {
                    String strTemp = TextIO.StringFromBytes(tData);
                    sb.Append(strTemp + Environment.NewLine);
                }
                if (bRead > 0)
                {
                    // Copies only the bRead bytes, because the rest of tData still holds bytes
                    // from the previous chunk.
                    byte[] tTailData = new byte[bRead];
                    Array.Copy(tData, tTailData, bRead);
                    String strTemp = TextIO.StringFromBytes(tTailData);
                    sb.Append(strTemp + Environment.NewLine);
                }

                return sb.ToString();
            }
        }

        public static string CreateBase64String(string data)
        {
            return CreateBase64String(TextIO.BytesFromString(data));
        }
        public static byte[] CreateBase64Buffer(byte[] data)
        {
            return TextIO.BytesFromString(CreateBase64String(data));
        }

        #region EncryptToString
        /// <summary>
        /// Encodes first, then wraps the Base64 result into 64-character lines.
        /// </summary>
        public static string EncryptToString(byte[] data)
        {
            return CreateBase64String(Encrypt(data));
        }
        public static string EncryptToString(string strData)
        {
            return EncryptToString(TextIO.BytesFromString(strData));
        }
        #endregion
    }
}
