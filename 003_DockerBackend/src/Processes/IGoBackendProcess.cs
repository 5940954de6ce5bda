/*
 * Controls a backend process: ensure it is started, or stop it.
 */
using Docker.Core.Di;

namespace Docker.Backend.Processes
{
    [ImplementedBy(typeof(GoBackendProcess))]
    public interface IGoBackendProcess
    {
        void EnsureStarted();

        void Stop();
    }
}
