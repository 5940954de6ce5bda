using System.Net.Http;
using Docker.Core.BackendAPI;
using Docker.Core.Backends;
using Docker.Core.ChildProcess;
using Docker.Core.Dm;
using Docker.Core.Proxy;
using Microsoft.Win32;

namespace Docker.Backend.HyperV
{
    /// <summary>
    /// ImplementedBy binds this interface to HyperVGuids.
    /// </summary>
    [Core.Di.ImplementedBy(typeof(HyperVGuids))]
    public interface IHyperVGuids
    {
        void Install();
        void Remove();
    }
}
