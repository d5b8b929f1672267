using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EVRIVIK.Statistics
{
    /// <summary>
    /// Factory for random proxies and for yes/no event sequences drawn from cryptographic
    /// randomness.
    /// </summary>
    public static class RandomSequence
    {
        public interface IRandomProxy
        {
            /// <summary>
            /// A random non-negative integer.
            /// </summary>
            /// <returns></returns>
            int Next();

            /// <summary>
            /// A random non-negative integer less than max.
            /// </summary>
            /// <param name="max"></param>
            /// <returns></returns>
            int Next(int max);

            /// <summary>
            /// A random integer within the two parameters.
            /// </summary>
            /// <param name="min"></param>
            /// <param name="max"></param>
            /// <returns></returns>
            int Next(int min, int max);
      }

        public class RandomProxy_Crypt : IRandomProxy
        {
            private RNGCryptoServiceProvider m_R;

            internal RandomProxy_Crypt()
            {
                m_R = new RNGCryptoServiceProvider();
            }

            private uint _Next()
            {
                // Returns a non-negative random integer from the RNG cryptographic object.
                byte[] bytes = new byte[4];
                m_R.GetBytes(bytes);
                return BitConverter.ToUInt32(bytes, 0);
            }

            /// <summary>
            /// Yields 0 to int.MaxValue - 1, because max is exclusive.
            /// </summary>
            public int Next()
            {
                return Next(int.MaxValue);
            }

            /// <summary>
            /// Rejection sampling keeps the result uniform: raw values at or above the largest
            /// multiple of max below uint.MaxValue are redrawn. Example: max = 3 gives minRandom =
            /// 1431655765, so only raw values below 4294967295 are accepted and each remainder 0..2
            /// gets the same share. max must be positive; zero throws on the division.
            /// </summary>
            public int Next(int max)
            {
                // return a random integer < max using the RNG cryptographic object.

                // create max value that should be accepted (MaxValue - max value for remaining range)
                uint minRandom = uint.MaxValue / (uint)max;
                uint nextRnd;

                do 
                {
                    // filter out values that will makean uneven distribution over resulting range
                     nextRnd = _Next();
                } 
                while (nextRnd >= (minRandom * max)); // if value is higher, calculate again

                return (int)(nextRnd % max);
            }

            /// <summary>
            /// Unlike RandomProxy_Standard, both bounds are inclusive here, because the range is
            /// widened by one. Example: Next(1, 100) gives nRange 100 and results 1 to 100.
            /// </summary>
            public int Next(int min, int max)
            {
                //  return a random integer between the range specified using the RNG cryptographic object.
                int nRange = max - min + 1;
                int nResult = Next(nRange);
                return nResult + min;
            }
        }

        /// <summary>
        /// Locks the shared Random around every call, because System.Random is not safe for
        /// concurrent use.
        /// </summary>
        private class RandomProxy_Standard : IRandomProxy
        {
            private Random m_Rnd;

            internal RandomProxy_Standard(Random rndSeed)
            {
                m_Rnd = rndSeed;
            }

            public int Next()
            {
                lock (m_Rnd)
                {
                    return m_Rnd.Next();
                }
            }

            public int Next(int max)
            {
                lock (m_Rnd)
                {
                    return m_Rnd.Next(max);
                }
            }

            public int Next(int min, int max)
            {
                lock (m_Rnd)
                {
                    return m_Rnd.Next(min, max);
                }
            }
        }

        private static Random s_R;

        static RandomSequence()
        {
            s_R = new Random();
        }

        /// <summary>
        /// Always returns the cryptographic proxy, so each call creates a new
        /// RNGCryptoServiceProvider.
        /// </summary>
        public static IRandomProxy SeedRandom()
        {
            return new RandomProxy_Crypt();
        }

        /// <summary>
        /// Function to create a sequence of random event occurences based on a specified probability.
        /// </summary>
        /// <param name="probability">Probability value (positive) of an event occuring.  This is the probability out of 100 that true will be inserted in the list.</param>
        /// <param name="length">Length of the desired list. </param>
        /// <returns>A list of booleans signifying the order of event occurences.  True is an event occurance, false is no occurence.</returns>
        public static List<bool> GenerateEventsSequence(int probability, int length)
        {
            // A negative length throws here from the List capacity.
            List<bool> lsEvents = new List<bool>(length);
            IRandomProxy rnd = SeedRandom();

            for (int i = 0; i < length; i++)
            {
                bool bEvent = false;
                // The crypto proxy treats both bounds as inclusive, so nRnd is 1 to 100. That
                // makes probability the percentage of true values: 30 yields true for about 30 of
                // every 100 draws. A value of 0 or less never gives true, and 100 or more always
                // does.
                int nRnd = rnd.Next(1, 100);

                if (nRnd <= probability)
                {
                    bEvent = true;
                }

                lsEvents.Add(bEvent);
            }
            return lsEvents;
        }
    }
}
