using System.Net;

namespace EVRIVIK.Net.Internet
{
    /// <summary>
    /// Settings for HTTPS calls, set once when the program starts
    /// </summary>
    public static class Https
    {
        /// <summary>
        /// Lets HTTPS calls use TLS 1.1 and 1.2, which web services require and .NET 4.x leaves off by default
        /// </summary>
        public static void Initialize()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }
    }
}
