using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EVRIVIK.Net.TCPIP
{
    /// <summary>
    /// Looks up the addresses of this machine's network interfaces
    /// </summary>
    public class IPHost
    {
        /// <summary>
        /// The first IPv4 address and mask of the interface named netName of the given type; both stay null if there is none
        /// </summary>
        public void GetIPInfo(String netName, NetworkInterfaceType type, out IPAddress ip, out IPAddress mask)
        {
            ip = null;
            mask = null;

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.Name != netName || ni.NetworkInterfaceType != type)
                    continue;

                foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ip = addr.Address;
                        mask = addr.IPv4Mask;
                        return;
                    }
                }
            }
        }
    }
}
