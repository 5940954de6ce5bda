/*
 * Starts dockerd.exe from the resources folder. It passes a config file written from the given
 * JSON, a data root chosen by edition, a fixed pid file under CommonApplicationData, and the
 * docker_engine_windows named pipe as the host.
 */
using System.IO;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend.Processes
{
    [ImplementedBy(typeof(WindowsDockerDaemon))]
    public interface IWindowsDockerDaemon
    {
        void Start(Settings settings, string daemonJson, bool isEnterprise);
        void Stop();
        bool IsRunning { get; }
    }

    /// <summary>
    /// The Windows containers' daemon, listening on the docker_engine_windows pipe.
    /// </summary>
    public class WindowsDockerDaemon : IWindowsDockerDaemon
    {
        private readonly ExternalProcess _process = new ExternalProcess(typeof(WindowsDockerDaemon), "dockerd.exe", true);

        public bool IsRunning => _process.IsRunning;

        /// <summary>
        /// The enterprise edition keeps a data root per version pack.
        /// </summary>
        public void Start(Settings settings, string daemonJson, bool isEnterprise)
        {
            var dataRoot = isEnterprise ? Paths.VersionPackDataRoot(settings.VersionPack) : Paths.DefaultWindowsDaemonDataRoot;
            // The config file is overwritten on every start, so the daemon reads the JSON passed
            // to this call.
            File.WriteAllText(Paths.WindowsDaemonConfigFile, daemonJson);
            // ExternalProcess.Start ends a running daemon first, so calling Start again restarts
            // it.
            _process.Start($"--config-file \"{Paths.WindowsDaemonConfigFile}\" --data-root \"{dataRoot}\" " +
                           $"--pidfile \"{Path.Combine(Paths.CommonApplicationData, "docker.pid")}\" -H npipe:////./pipe/docker_engine_windows",
                null, null);
        }

        public void Stop()
        {
            _process.Stop();
        }
    }
}
