/*
 * Container engine contract for WSL, adding a deployment check and data-directory move.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend.ContainerEngine
{
    [ImplementedBy(typeof(WslEngine))]
    public interface IWslEngine : IContainerEngine
    {
        bool IsDistroDeployed { get; }

        void MoveData(string destinationDir);
    }
}
