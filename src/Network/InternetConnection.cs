using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Compresita.Network
{
    /// <summary>
    /// How this machine is connected, read from its network interfaces and its proxy.
    /// </summary>
    public class InternetConnection
    {
        public bool IsUsingLAN { get; private set; }
        public bool IsUsingModem { get; private set; }
        public bool IsRasEnabled { get; private set; }
        public bool IsUsingProxy { get; private set; }

        /// <summary>
        /// Reads the interfaces that are up, and whether the portal is reached through a proxy.
        /// </summary>
        public void Init()
        {
            // The flags are only ever set to true, so calling Init again never clears one.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                NetworkInterfaceType type = nic.NetworkInterfaceType;
                // This check comes before the status test, so a PPP or tunnel adapter counts even
                // when it is down.
                if (type == NetworkInterfaceType.Ppp || type == NetworkInterfaceType.Tunnel)
                {
                    IsRasEnabled = true;
                }
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                if (type == NetworkInterfaceType.Ethernet || type == NetworkInterfaceType.GigabitEthernet || type == NetworkInterfaceType.Wireless80211)
                {
                    IsUsingLAN = true;
                }
                // Ppp is in both lists, so an up PPP adapter sets both IsRasEnabled and
                // IsUsingModem.
                if (type == NetworkInterfaceType.Ppp || type == NetworkInterfaceType.GenericModem || type == NetworkInterfaceType.Isdn)
                {
                    IsUsingModem = true;
                }
            }

            // Throws if PortalUrl is not an absolute URI.
            Uri portal = new Uri(Properties.Settings.Default.PortalUrl);
            // True when the system proxy is not bypassed for the portal's address.
            IsUsingProxy = !WebRequest.GetSystemWebProxy().IsBypassed(portal);
        }
    }
}
