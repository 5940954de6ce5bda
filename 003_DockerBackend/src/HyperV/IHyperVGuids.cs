/*
 * Contract with Install and Remove, bound through ImplementedBy to HyperVGuids.
 */
using System.Net.Http;
using Docker.Core.BackendAPI;
using Microsoft.Win32;

namespace Docker.Backend.HyperV
{
    [Core.Di.ImplementedBy(typeof(HyperVGuids))]
    public interface IHyperVGuids
    {
        void Install();
        void Remove();
    }
}
