using Docker.Core.Di;

namespace Docker.Backend.Processes
{
    [ImplementedBy(typeof(LocalhostForwarder))]
    public interface ILocalhostForwarder
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// The program that makes the Windows containers' published ports answer on localhost.
    /// </summary>
    public class LocalhostForwarder : ILocalhostForwarder
    {
        private readonly ExternalProcess _process = new ExternalProcess(typeof(LocalhostForwarder), "com.docker.localhost-forwarder.exe", true);

        public void Start()
        {
            _process.Start("", null, null);
        }

        public void Stop()
        {
            _process.Stop();
        }
    }
}
