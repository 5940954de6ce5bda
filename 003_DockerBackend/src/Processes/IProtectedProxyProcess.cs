/*
 * Declares how the protected proxy is started and stopped; the controller starts it with settings,
 * the daemon's pipe name and the caller's Windows identity.
 */
using Docker.Backend.Utils;
using Docker.Core;
using Docker.Core.Di;
using Newtonsoft.Json;
using System.Management;
using System.Security.Principal;

namespace Docker.Backend.Processes {
    [ImplementedBy(typeof(ProtectedProxyProcess))]
    public interface IProtectedProxyProcess {
        /// <exception cref="DockerException" />
        void Start(Settings settings, string daemonNamedPipe, WindowsIdentity clientIdentity);

        void Stop();
    }
}
