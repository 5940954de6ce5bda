using System.Collections.Generic;
using System.Threading;
using Docker.Core;
using Docker.Win32Helpers;
using Process = System.Diagnostics.Process;

namespace Docker.Backend.ContainerEngine
{
    /// <summary>
    /// Keeps a WSL distro running by restarting a long-lived process inside it until cancelled.
    /// </summary>
    public class WslKeepAlive
    {
        private readonly WindowsIdentityRecorder _identityRecorder;

        public WslKeepAlive(WindowsIdentityRecorder identityRecorder)
        {
            this._identityRecorder = identityRecorder;
        }

        /// <summary>
        /// Blocks the calling thread and runs /wsl-keepalive again each time it exits, until the
        /// token is cancelled.
        /// </summary>
        public void KeepAlive(string distroName, CancellationToken cancellationToken)
        {
            // do not stop this loop when VM is out (used to forceClose the Control window i.e. vpnkit)
            // this process can be killed on stop so let's not rely on that
            while (!cancellationToken.IsCancellationRequested)
            {
                using (this._identityRecorder.Impersonate())
                {
                    var stdout = new List<string>();
                    var stderr = new List<string>();
                    using (var proc = new ImpersonatedProcess(
                        Paths.WslExe, "-d " + distroName + " -e /wsl-keepalive",
                        Paths.FullPath(new[] { Paths.UserProfile }),
                        null,
                        line => stdout.Add(line),
                        s => stderr.Add(s),
                        System.Text.Encoding.Unicode, System.Text.Encoding.Unicode))
                    {
                        proc.Start(Paths.WatchguardPath);

                        // kill process when cancellation is requested
                        using (cancellationToken.Register(() =>
                        {
                            // when the keepalive process is terminated
                            // there is another process that's holding the lock
                            // (maybe it's waiting to be terminated)
                            // then the linux wsl commands that are calling user$ start hanging
                            // so we need to kill the proc from windows
                            try
                            {
                                // Errors are ignored because the process may already have exited
                                // between the start and this cancellation.
                                System.Diagnostics.Process.GetProcessById(proc.ProcessId).Kill();
                            }
                            catch
                            {
                            }
                        }))
                        {
                            // Disposing the registration after the exit keeps a later cancel from
                            // killing an unrelated process by the same id.
                            proc.WaitForExit();
                        }
                    }
                }
            }
        }
    }
}
