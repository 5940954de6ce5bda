using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Docker.Core.Di;

namespace Docker.Core.IpAddress
{
    [ImplementedBy(typeof(LocalIpAddressFinder))]
    public interface ILocalIpAddressFinder
    {
        string FindLocalIpAddress();
    }

    /// <summary>
    /// The machine's main IPv4 address: the one of the interface that is up and has the default
    /// gateway, else empty.
    /// </summary>
    public class LocalIpAddressFinder : ILocalIpAddressFinder
    {
        public string FindLocalIpAddress()
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up)
                .Select(i => i.GetIPProperties())
                .Where(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                .SelectMany(p => p.UnicastAddresses)
                .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
            return address?.Address.ToString() ?? "";
        }
    }
}
