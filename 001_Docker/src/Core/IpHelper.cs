using System;
using System.Linq;
using System.Net;

namespace Docker.Core
{
    /// <summary>
    /// The first addresses of the settings' VPNKit range (e.g. 192.168.65.0/28): the gateway
    /// (.1), the host (.2) and the lowest one left for the VM (.3).
    /// </summary>
    public class IpHelper
    {
        public string VpnkitGatewayIp(Settings settings) => Nth(settings, 1);
        public string VpnkitHostIp(Settings settings) => Nth(settings, 2);
        public string VpnkitLowestIp(Settings settings) => Nth(settings, 3);

        private static string Nth(Settings settings, uint n)
        {
            var bytes = IPAddress.Parse(settings.VpnKitCIDR.Split('/')[0]).GetAddressBytes();
            var address = BitConverter.ToUInt32(bytes.Reverse().ToArray(), 0) + n;
            return new IPAddress(BitConverter.GetBytes(address).Reverse().ToArray()).ToString();
        }
    }
}
