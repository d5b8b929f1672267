/*
 * Wraps one named VPN connection: Connect keeps the handle that VPNAPI returns, a non-zero handle
 * counts as connected, GetAddress fetches and caches the address and mask, and Disconnect clears
 * both.
 */
using System;
using System.Net;

namespace EVRIVIK.Net.TCPIP
{
    /// <summary>
    /// Start VPN connection
    /// </summary>
    public class VPNClient: IDisposable
    {
        private IPAddress m_IPAddress;
        private IPAddress m_Mask;
        /// <summary>
        /// Zero means not connected; Connect sets it and Disconnect resets it.
        /// </summary>
        private IntPtr m_VPNConnection;
        private string m_VPNName = "";

        public VPNClient(string strVPNName)
        {
            m_VPNName = strVPNName;
        }

        public void Connect(string strDomain, string strUser, string strPassword)
        {
            m_VPNConnection = VPNAPI.Connect(m_VPNName, strDomain, strUser, strPassword);
        }

        public void Connect(Security.Windows.UserAccount.Identity user)
        {
            Connect(user.Domain, user.User, user.Password);
        }

        public bool IsConnected
        { get { return (m_VPNConnection != IntPtr.Zero); } }

        /// <summary>
        /// Null until GetAddress runs, and null again after Disconnect.
        /// </summary>
        public System.Net.IPAddress VpnIPAddress { get { return m_IPAddress; } }
        public System.Net.IPAddress VpnMask { get { return m_Mask; } }

        public void GetAddress(out System.Net.IPAddress ip, out System.Net.IPAddress mask)
        {
            VPNAPI.GetIPInfo(m_VPNName, out ip, out mask);
            m_IPAddress = ip;
            m_Mask = mask;
        }

        public void Disconnect()
        {
            // Skipping a zero handle lets Disconnect run more than once, as when Dispose follows
            // it, without calling VPNAPI.
            if (m_VPNConnection != IntPtr.Zero)
            {
                VPNAPI.Disconnect(m_VPNConnection);
            }
            m_VPNConnection = IntPtr.Zero;
            m_IPAddress = null; m_Mask = null;
        }

        public void Dispose()
        {
            Disconnect();
            GC.SuppressFinalize(this);
        }
    }
}
