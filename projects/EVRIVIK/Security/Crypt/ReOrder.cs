using System;
using System.Text;

using EVRIVIK.Instrumentation;

namespace EVRIVIK.Security.Crypt
{
    /// <summary>
    /// This implementation of ReOrder encryption is introduced as an industry trade-secret algorithm, and has by no means been published or has any
    ///  apriory cryptographic relevancy clues.  Our implementation just takes the strings and rearranges the input each k (configurationable by the pattern)
    /// characters to form an out-of-order encrypted string
    /// </summary>
    public class ReOrder
    {
        /// <summary>
        /// Example with pattern {2}: "abcdefg" keeps a and b, sets c aside, keeps d and e, sets f
        /// aside, keeps g, then appends the set-aside chars in reverse to give "abdegfc". The
        /// length never changes. A non-empty input needs a non-empty pattern, because pattern[0] is
        /// read first.
        /// </summary>
        public static string Encrypt(int[] pattern, string input)
        {
            if (String.IsNullOrEmpty(input)) return input;

            char[] msg = input.ToCharArray();
            char[] result = new char[msg.Length];
            char[] overflow = new char[msg.Length];

            int iPattern = 0;
            int iLoop;
            int iForward = 0;
            int iBackward = 0;
            int iIteration = 0;

            int iApplyPos = pattern[iPattern];
            for (iLoop = 0; iLoop < input.Length; iLoop++)
            {
                char ch = input[iLoop];

                // After pattern[i] kept chars, the next char goes to overflow and the pattern
                // advances cyclically. An entry of zero or below sends the char at that step
                // straight to overflow.
                if (iIteration < iApplyPos)
                {
                    result[iForward] = ch;
                    iForward++; iIteration++;
                }
                else
                {
                    overflow[iBackward] = ch;
                    iBackward++;

                    iPattern = (iPattern+1) % pattern.Length;
                    iApplyPos = pattern[iPattern];
                    iIteration = 0;    
                }


            }

            // Overflow is emitted last-in first. Decrypt relies on this by reading those chars
            // from the end.
            iBackward--;
            while (iBackward >= 0)
            {
                result[iForward] = overflow[iBackward];
                iBackward--; iForward++;
            }

            return new string(result);
        }

        public static string Decrypt(int[] pattern, string input)
        {
            if (String.IsNullOrEmpty(input)) return input;

            char[] msg = input.ToCharArray();
            char[] result = new char[input.Length];

            int iForward = 0; int iPattern = 0;
            int iLoop = 0;
            int iIteration = 0;
            // This mirrors Encrypt: kept chars come from the front in order and overflow chars
            // from the back, so the same pattern must be used.
            int iBackward = input.Length - 1;
            int iApplyPos = pattern[iPattern];
            while (iLoop < input.Length)
            {
                char ch;
                if (iIteration < iApplyPos)
                {
                    ch = msg[iForward];
                    iForward++; iIteration++;
                }
                else
                {
                    ch = msg[iBackward];
                    iBackward--;

                    iPattern = (iPattern + 1) % pattern.Length;
                    iApplyPos = pattern[iPattern];
                    iIteration = 0;
                }

                result[iLoop] = ch;
                iLoop++;
            }

            // The forward and overflow counts sum to the length, so iForward ends one past
            // iBackward.
            Logic.Assert(iForward >= iBackward);

            return new string(result);
        }





        /// <summary>
        /// Implementation specific to ReOrder
        /// </summary>
        public class Implementation : EncryptionImplementation
        {
            /// <summary>
            /// This is the default used by the parameterless constructor.
            /// </summary>
            private int[] m_Pattern = { 2 };


            public Implementation(){ }
            public Implementation(int[] pattern)
            {
                Load(pattern);
            }

            public void Load(int[] pattern)
            {
                // The array is kept by reference, so later changes by the caller alter results.
                // Data encrypted under one pattern decrypts only with that same pattern.
                this.m_Pattern = pattern;
            }


            /// <summary>
            /// Attempts to encrypt using reorder encryption algorithm.  We do not use a queue or a list rather a direct buffer since
            /// the input data stream is requested
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            protected override byte[] ExecuteEncrypt(ArraySegment<byte> data)
            {
                // The bytes are read as UTF-16, so the reorder works on chars, not on bytes.
                string input = EVRIVIK.IO.TextIO.StringFromBytes(data, Encoding.Unicode);
                input = Encrypt(input);

                return EVRIVIK.IO.TextIO.BytesFromString(input, Encoding.Unicode);
            }

            /// <summary>
            /// Attempts to decrypt using reorder decryption algorithm.  We do not use a queue or a list rather a direct buffer since
            /// the input data stream is requested
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            protected override byte[] ExecuteDecrypt(ArraySegment<byte> data)
            {
                string input = EVRIVIK.IO.TextIO.StringFromBytes(data, Encoding.Unicode);
                input = Decrypt(input);

                return EVRIVIK.IO.TextIO.BytesFromString(input, Encoding.Unicode);
            }



            /// <summary>
            /// Redirects encrypt to this implementation - we do not need to perform serialization since this encryption result
            /// will most likely reside in memory [we've already spent the effort to encrypt it.  If the app was configurer for
            /// serializaion prior to encryption well it got serialized already]
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public override string Encrypt(string data)
            {
                return ReOrder.Encrypt(m_Pattern, data);
            }

            /// <summary>
            /// Redirects decryption to this implementation - we do not need to perform deserialization since this encryption result
            /// will most likely reside in memory [we've already spent the effort to encrypt it.  If the app was configurer for
            /// serializaion prior to encryption well it got serialized already]
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public override string Decrypt(string data)
            {
                return ReOrder.Decrypt(m_Pattern, data);
            }

        }

    }
}
