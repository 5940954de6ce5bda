/*
 * Cleans up a daemon left running from an earlier start. It finds the daemon through the
 * docker.pid file in the given data root, ends it and waits, then removes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend.Processes
{
    [ImplementedBy(typeof(ContainerEngineHelper))]
    public interface IContainerEngineHelper
    {
        void ForceKillLingeringDaemon(string dataRoot);
    }

    public class ContainerEngineHelper : IContainerEngineHelper
    {
        private readonly ILogger _logger = new Logger(typeof(ContainerEngineHelper));

        /// <summary>
        /// Ends a daemon still running from a previous start: the one whose pid the data root's
        /// docker.pid holds.
        /// </summary>
        public void ForceKillLingeringDaemon(string dataRoot)
        {
            var pidFile = Path.Combine(dataRoot, "docker.pid");
            if (!File.Exists(pidFile))
            {
                return;
            }
            try
            {
                // GetProcessById throws ArgumentException when no process has that pid, and the
                // catch below treats that as the daemon having ended already.
                using (var daemon = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())))
                {
                    _logger.Warning($"Killing the lingering daemon {daemon.Id}");
                    daemon.Kill();
                    daemon.WaitForExit();
                }
            }
            catch (ArgumentException)
            {
                // It is gone already.
            }
            // Runs both after a kill and when the process was already gone, so a stale pid file
            // does not survive a successful call.
            File.Delete(pidFile);
        }
    }
}
