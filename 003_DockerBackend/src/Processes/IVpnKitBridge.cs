/*
 * Starts the bridge plainly or for a named WSL distro, and stops it.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend.Processes
{
    [ImplementedBy(typeof(VpnKitBridge))]
    public interface IVpnKitBridge
    {
        void Start();

        void StartWsl(string distro);

        void Stop();
    }
}
