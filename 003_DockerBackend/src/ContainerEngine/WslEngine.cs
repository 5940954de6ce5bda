/*
 * Runs a Docker engine inside two WSL 2 distros, one for the engine and one for data, by launching
 * wsl.exe commands as the recorded user through impersonation. A start checks the Windows version
 * and features and imports either distro if it is missing. It then stops the Windows-side bridge,
 * vpnkit and proxy, terminates and re-prepares the engine distro, and restarts those helpers along
 * with a keep-alive loop and a VM task. Last, it asks the lifecycle server to start Docker and
 * waits for a status report. WantedStatus records what callers asked for. Status follows each step
 * and is also set from outside through NotifyEngineStatus, which wakes the wait in DoStart through
 * a shared AutoResetEvent. Stop cancels the keep-alive token and terminates the engine distro, and
 * Destroy unregisters the distros.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Docker.Backend.Features;
using Docker.Backend.Processes;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.Features;
using Docker.Core.Ipc;
using Docker.Win32Helpers;

namespace Docker.Backend.ContainerEngine
{
    public partial class WslEngine : IWslEngine
    {
        /// <summary>
        /// Name of the distro that runs the engine; several wsl argument strings below spell it out
        /// literally as well, so a rename has to change those strings too.
        /// </summary>
        private const string WslDistroName = "docker-desktop";
        /// <summary>
        /// Distro holding the data; only its presence is checked, and the keep-alive loop targets
        /// it.
        /// </summary>
        private const string WslDataDistroName = "docker-desktop-data";
        /// <summary>
        /// Compared with the trimmed output of wsl-bootstrap version; any other output makes
        /// IsDistroDeployed unregister the engine distro.
        /// </summary>
        private const string ExpectedBootstrapVersion = "7";

        private readonly ILogger _logger = new Logger(typeof(WslEngine));
        private readonly WindowsIdentityRecorder _identityRecorder;
        private readonly IVpnKit _vpnKit;
        private readonly IDockerDaemonChecker _daemonChecker;
        private readonly IProxyProcess _proxy;
        private readonly IEdition _edition;
        private readonly IIsoConfig _isoConfig;
        private readonly IVpnKitBridge _bridge;
        private readonly ILifecycleClient _lifecycleServerClient;
        private readonly IInstaller _featuresInstaller;
        private readonly WslKeepAlive _keepAlive;

        /// <summary>
        /// Created anew in DoStart just before DockerStart; null until the first start, so
        /// NotifyEngineStatus signals nothing before then.
        /// </summary>
        private AutoResetEvent _statusChanged;
        private ContainerEngineStatus _status;
        /// <summary>
        /// Stops the keep-alive loop; cancelled in DoStop, and in DoDestroy when the data distro is
        /// removed.
        /// </summary>
        private CancellationTokenSource _keepAliveCTS = new CancellationTokenSource();
        /// <summary>
        /// Starts as a completed task, so DoStop's wait and the daemon checker's liveness test work
        /// before any VM task exists; afterwards it holds the VM task from DoStart.
        /// </summary>
        private Task _runningTask = Task.CompletedTask;

        /// <summary>
        /// The state callers asked for; Restart does nothing unless this is Started, so a Stop or
        /// Destroy blocks later restarts until Start is called again.
        /// </summary>
        public ContainerEngineStatus WantedStatus { get; internal set; }

        /// <summary>
        /// Actual engine state, set by the lifecycle methods and by NotifyEngineStatus; each change
        /// is logged.
        /// </summary>
        public ContainerEngineStatus Status
        {
            get
            {
                return this._status;
            }
            internal set
            {
                this._logger.Info($"Setting container engine status to {value}");
                this._status = value;
            }
        }

        /// <summary>
        /// Stores the injected collaborators and begins with both the wanted and the actual status
        /// at Stopped.
        /// </summary>
        public WslEngine(
            WindowsIdentityRecorder identityRecorder,
            IVpnKit vpnKit,
            IDockerDaemonChecker daemonChecker,
            IProxyProcess proxy,
            IEdition edition,
            IIsoConfig isoConfig,
            IVpnKitBridge bridge,
            ILifecycleClient lifecycleServerClient,
            IInstaller featuresInstaller,
            WslKeepAlive keepAlive
        )
        {
            this._identityRecorder = identityRecorder;
            this._vpnKit = vpnKit;
            this._daemonChecker = daemonChecker;
            this._proxy = proxy;
            this._edition = edition;
            this._isoConfig = isoConfig;
            this._bridge = bridge;
            this._lifecycleServerClient = lifecycleServerClient;
            this._featuresInstaller = featuresInstaller;
            this._keepAlive = keepAlive;
            this.WantedStatus = ContainerEngineStatus.Stopped;
            this.Status = ContainerEngineStatus.Stopped;
        }

        /// <summary>
        /// Runs wsl -l --all --quiet as the impersonated user and returns one trimmed name per
        /// output line, so exact Contains checks on names work. Output is decoded with
        /// Encoding.Unicode (UTF-16). A nonzero exit code throws with the collected stderr.
        /// </summary>
        private List<string> ListDistros()
        {
            var distros = new List<string>();
            var stderr = new List<string>();
            using (this._identityRecorder.Impersonate())
            {
                using (var proc = new ImpersonatedProcess(
                    Paths.WslExe, "-l --all --quiet",
                    Paths.FullPath(new[] { Paths.UserProfile }),
                    null,
                    line => distros.Add(line.Trim()),
                    s => stderr.Add(s),
                    System.Text.Encoding.Unicode, System.Text.Encoding.Unicode))
                {
                    proc.Start(Paths.WatchguardPath);
                    var exitCode = proc.WaitForExit();
                    if (exitCode != 0)
                    {
                        this._logger.Error("failed to check distro: " + string.Join("\n", stderr));
                        throw new InvalidOperationException(
                            $"wsl exited with code {exitCode}. Stderr is:\n{string.Join("\n", stderr)}"
                        );
                    }
                }
            }

            return distros;
        }

        /// <summary>
        /// True only when the engine distro is registered and wsl-bootstrap inside it prints the
        /// expected version. For example, stdout lines "7" and "" join to "7 ", which trims to "7"
        /// and passes. When the distro is listed but the check fails, including when the version
        /// command itself exits nonzero, the getter unregisters the engine distro before returning
        /// false. Reading this property can therefore remove the distro, and DoStart then
        /// re-imports it.
        /// </summary>
        public bool IsDistroDeployed
        {
            get
            {
                var distros = this.ListDistros();
                if (!distros.Contains(WslDistroName))
                {
                    return false;
                }

                var stdout = new List<string>();
                var stderr = new List<string>();
                using (this._identityRecorder.Impersonate())
                {
                    using (var proc = new ImpersonatedProcess(
                        Paths.WslExe, "-d docker-desktop -e wsl-bootstrap version",
                        Paths.FullPath(new[] { Paths.UserProfile }),
                        null,
                        s => stdout.Add(s), s => stderr.Add(s)))
                    {
                        proc.Start(Paths.WatchguardPath);
                        var exitCode = proc.WaitForExit();
                        if (exitCode == 0 && string.Join(" ", stdout).Trim() == ExpectedBootstrapVersion)
                        {
                            return true;
                        }
                    }
                }
                this.UnregisterDistro(WslDistroName);
                return false;
            }
        }

        /// <summary>
        /// Checks only that the data distro is registered; unlike IsDistroDeployed it runs no
        /// version check and never unregisters.
        /// </summary>
        public bool IsDataDistroDeployed
        {
            get
            {
                return this.ListDistros().Contains(WslDataDistroName);
            }
        }

        /// <summary>
        /// Imports the tarball at source as WSL 2 distro name, with its storage in destinationDir,
        /// after creating that directory under the user's identity. Both paths are quoted so spaces
        /// survive, but the name is not. A nonzero exit throws with stderr.
        /// </summary>
        private void DeployDistro(string name, string source, string destinationDir)
        {
            this._logger.Info("deploying WSL distro to " + destinationDir);

            using (this._identityRecorder.Impersonate())
            {
                Directory.CreateDirectory(destinationDir);
                var stdout = new List<string>();
                var stderr = new List<string>();
                using (var proc = new ImpersonatedProcess(
                    Paths.WslExe, "--import " + name + " \"" + destinationDir + "\" \"" + source + "\" --version 2",
                    Paths.FullPath(new[] { Paths.UserProfile }),
                    null,
                    s => stdout.Add(s), s => stderr.Add(s), System.Text.Encoding.Unicode, System.Text.Encoding.Unicode))
                {
                    proc.Start(Paths.WatchguardPath);
                    var exitCode = proc.WaitForExit();
                    if (exitCode != 0)
                    {
                        this._logger.Error("failed to deploy distro: " + string.Join("\n", stderr));
                        throw new InvalidOperationException(
                            $"wsl exited with code {exitCode}. Stderr is:\n{string.Join("\n", stderr)}"
                        );
                    }
                }
            }
        }

        public void MoveData(string destinationDir)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Public entry point; allows one retry of a failed start.
        /// </summary>
        public void Start(Settings settings, string daemonOptions, Core.Credential credential)
        {
            this.Start(settings, daemonOptions, credential, true);
        }

        /// <summary>
        /// Marks the engine as wanted; if it is already Started or Starting, only the proxy is
        /// restarted. Otherwise it runs DoStart, and on failure sets StartingFailed and calls
        /// itself once with retry false. Because Status is then StartingFailed, the second call
        /// passes the already-started check and runs DoStart again. A second failure is rethrown to
        /// the caller.
        /// </summary>
        private void Start(Settings settings, string daemonOptions, Core.Credential credential, bool retry)
        {
            this.WantedStatus = ContainerEngineStatus.Started;
            if (this.Status == ContainerEngineStatus.Started || this.Status == ContainerEngineStatus.Starting)
            {
                this._logger.Info("Engine already started, restarting the proxy");
                this.SwitchProxy(settings);
                return;
            }
            try
            {
                this.Status = ContainerEngineStatus.Starting;
                this.DoStart(settings, daemonOptions, credential);
            }
            catch (Exception e)
            {
                this._logger.Error("Failed to start: " + e.Message + ". Let's retry");
                this.Status = ContainerEngineStatus.StartingFailed;
                if (!retry)
                {
                    throw;
                }
                this.Start(settings, daemonOptions, credential, false);
            }
        }

        /// <summary>
        /// Runs wsl --terminate on the engine distro. DoStart uses this to restart the distro
        /// fresh, and DoStop uses it as its last step. A nonzero exit throws.
        /// </summary>
        private void TerminateDistro()
        {
            var stdout = new List<string>();
            var stderr = new List<string>();
            using (this._identityRecorder.Impersonate())
            {
                using (var proc = new ImpersonatedProcess(
                    Paths.WslExe, "--terminate docker-desktop",
                    Paths.FullPath(new[] { Paths.UserProfile }),
                    null,
                    s => stdout.Add(s), s => stderr.Add(s), System.Text.Encoding.Unicode, System.Text.Encoding.Unicode))
                {
                    proc.Start(Paths.WatchguardPath);
                    var exitCode = proc.WaitForExit();
                    if (exitCode != 0)
                    {
                        this._logger.Error("failed to deploy distro: " + string.Join("\n", stderr));
                        throw new InvalidOperationException(
                            $"wsl exited with code {exitCode}. Stderr is:\n{string.Join("\n", stderr)}"
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Fails early with specific exceptions when the OS cannot run WSL 2 or when the
        /// VirtualMachinePlatform and WSL features are not installed; a
        /// BackendInstallFeatureException becomes WslNotInstalledException.
        /// </summary>
        private void CheckPreconditions()
        {
            if (!Core.Env.Os.CanRunWSL2)
            {
                throw new WslWindowsVersionTooLowException();
            }
            try
            {
                this._featuresInstaller.CheckInstalledFeatures(
                    Feature.VirtualMachinePlatform,
                    Feature.WSL
                );
            }
            catch (BackendInstallFeatureException)
            {
                throw new WslNotInstalledException();
            }
        }

        /// <summary>
        /// Performs one full start and sets Status to Started on success; any failure is thrown,
        /// and Start or Restart then records StartingFailed.
        /// </summary>
        private void DoStart(Settings settings, string daemonOptions, Core.Credential credential)
        {
            var stdout = new List<string>();
            var stderr = new List<string>();

            this.CheckPreconditions();

            this._logger.Info("Starting engine");
            // Reading IsDistroDeployed may unregister an outdated engine distro, in which case it
            // is re-imported here from the bootstrapping image.
            if (!this.IsDistroDeployed)
            {
                string defaultDistroDir;
                // The default distro folders are read while the recorded user is impersonated.
                using (this._identityRecorder.Impersonate())
                {
                    defaultDistroDir = Paths.DefaultWslDistroDir;
                }
                this.DeployDistro(WslDistroName, Paths.WslBootstrappingDistroPath, defaultDistroDir);
            }

            if (!this.IsDataDistroDeployed)
            {
                // A custom data directory from settings is used only for a first import; once the
                // data distro exists, changing the setting has no effect here.
                var dataDistroDir = settings.CustomWslDistroDir;
                if (string.IsNullOrWhiteSpace(dataDistroDir))
                {
                    using (this._identityRecorder.Impersonate())
                    {
                        dataDistroDir = Paths.DefaultWslDataDistroDir;
                    }
                }
                this.DeployDistro(
                    WslDataDistroName, Paths.WslDataDistroPath, dataDistroDir
                );
            }

            // NOTE in some cases (while running image build), a file that is open will block distro terminating
            // so we need to stop the backend to release all possible open streams
            this._bridge.Stop();
            this._vpnKit.Stop();
            this._proxy.Stop();
            this.TerminateDistro();

            // New lists hold the setup script's output; the same lists are then passed to the VM
            // task.
            stdout = new List<string>();
            stderr = new List<string>();
            using (this._identityRecorder.Impersonate())
            {
                // Runs /setup-guest-run-dirs.sh inside the freshly terminated engine distro; a
                // failure aborts the start before any helper is restarted.
                using (var proc = new ImpersonatedProcess(
                    Paths.WslExe, "-d docker-desktop /setup-guest-run-dirs.sh",
                    Paths.FullPath(new[] { Paths.UserProfile }),
                    null,
                    s => stdout.Add(s), s => stderr.Add(s)))
                {
                    proc.Start(Paths.WatchguardPath);
                    var exitCode = proc.WaitForExit();
                    if (exitCode != 0)
                    {
                        this._logger.Error("failed to run fs setup: " + string.Join("\n", stderr));
                        throw new InvalidOperationException(
                            $"wsl exited with code {exitCode}. Stderr is:\n{string.Join("\n", stderr)}"
                        );
                    }
                }
            }

            // A new source is needed because a cancelled token cannot be reset; the lambda reads
            // the field each time, so it sees the source created here. The one from an earlier,
            // failed start is cancelled first so that its keep-alive loop ends.
            this._keepAliveCTS.Cancel();
            this._keepAliveCTS = new CancellationTokenSource();
            // The keep-alive loop runs on its own long-running task and is never awaited; it ends
            // only through the token.
            var keepAliveTask = new Task(
                () => this._keepAlive.KeepAlive(WslDataDistroName, this._keepAliveCTS.Token),
                TaskCreationOptions.LongRunning
            );
            keepAliveTask.Start();

            // named pipes -> vsock and loopback to windows
            this._bridge.StartWsl(WslDistroName);

            // The ISO and vpnkit HTTP configuration are written from settings before vpnkit and
            // the proxy start.
            this._isoConfig.WriteJson(settings);
            this._vpnKit.WriteHttpConfig(settings);
            this._vpnKit.Start(settings);
            this._proxy.StartWithWsl(settings, WslDistroName);
            // The VM runs on a long-running task stored in _runningTask. When that task ends, the
            // daemon checker's predicate turns false, and DoStart's WaitAny can return index 1.
            var vmTask = new Task(
                () => this.runVm(stdout, stderr),
                TaskCreationOptions.LongRunning
            );
            vmTask.Start();
            this._runningTask = vmTask;

            // Waits for the lifecycle server, with the same timeout that is later used for the
            // status event.
            this._lifecycleServerClient.WaitForServerUp(TimeSpan.FromSeconds(settings.LifecycleTimeoutSeconds));
            // The event is created before DockerStart, so a notification that arrives during or
            // after that call is kept. An event from a previous start is replaced and no longer
            // signalled.
            this._statusChanged = new AutoResetEvent(false);
            this._lifecycleServerClient.DockerStart();
            this._logger.Info("Docker engine is starting");
            // Completes with true when NotifyEngineStatus signals, or with false after the
            // timeout.
            Task<bool> statusChangedTask = WaitEventAsync(this._statusChanged, TimeSpan.FromSeconds(settings.LifecycleTimeoutSeconds));

            // Index 1 means the VM task finished before any status signal or timeout, which counts
            // as a failed start. For example, with a 60 second timeout and no notification, the
            // event task returns false after 60 seconds while the VM still runs. Status then stays
            // Starting, and the switch reports no answer.
            int taskIndex = Task.WaitAny(statusChangedTask, vmTask);
            if (taskIndex == 1)
            {
                throw new DockerException("Failed to start");
            }

            // After a signal or timeout, Status holds whatever NotifyEngineStatus last set, or
            // still Starting if nothing arrived; only Running leads on to the daemon check.
            switch (this.Status)
            {
                case ContainerEngineStatus.StartingFailed:
                    throw new DockerException("Failed to start");

                case ContainerEngineStatus.Starting:
                    throw new DockerException("No answer from VM, aborting");

                case ContainerEngineStatus.Running:
                    try
                    {
                        // The predicate given to the checker reports whether the VM task is still
                        // running.
                        this._daemonChecker.Check(() => this._runningTask.Status == TaskStatus.Running);
                    }
                    catch (Exception e)
                    {
                        this._logger.Error("Docker Daemon checker failed with: " + e.Message);
                        throw;
                    }
                    this.Status = ContainerEngineStatus.Started;
                    break;

                default:
                    throw new DockerException($"Unexpected status {this.Status}");
            }
        }

        /// <summary>
        /// Records Stopped as wanted and returns if the engine is already stopped, stopping or
        /// destroyed. Otherwise it sets Stopping and runs DoStop. It ends at Stopped, or at
        /// StopFailed if any exception occurs, which is then rethrown.
        /// </summary>
        public void Stop()
        {
            this.WantedStatus = ContainerEngineStatus.Stopped;
            // have to check the statuses because NotifyEngineStatus() can't prevent to stop when it's stopped
            if (this.Status == ContainerEngineStatus.Stopped || this.Status == ContainerEngineStatus.Destroyed
                || this.Status == ContainerEngineStatus.Stopping)
            {
                return;
            }
            try
            {
                this.Status = ContainerEngineStatus.Stopping;
                this.DoStop();
                this.Status = ContainerEngineStatus.Stopped;
            }
            catch
            {
                this.Status = ContainerEngineStatus.StopFailed;
                throw;
            }
        }

        /// <summary>
        /// Stops the Windows-side helpers and cancels the keep-alive loop. It then asks
        /// wsl-bootstrap inside the distro to exit by sending SIGINT to the PID stored in
        /// /run/wsl-bootstrap.pid. Finally it waits up to 10 seconds for the VM task and terminates
        /// the distro.
        /// </summary>
        private void DoStop()
        {
            this._logger.Info("Stopping windows side processes");
            this._bridge.Stop();
            this._proxy.Stop();
            // NOTE wsl keepalive waits for distro to shutdown system
            this._vpnKit.Stop();

            this._logger.Info("Stopping engine");
            this._keepAliveCTS.Cancel();
            var stdout = new List<string>();
            var stderr = new List<string>();
            using (this._identityRecorder.Impersonate())
            {
                using (var proc = new ImpersonatedProcess(
                    Paths.WslExe,
                    "-d docker-desktop -e sh -c \"if [ -f /run/wsl-bootstrap.pid ]; then kill -s int $(cat /run/wsl-bootstrap.pid); fi\"",
                    Paths.FullPath(new[] { Paths.UserProfile }),
                    null,
                    line => stdout.Add(line),
                    s => stderr.Add(s)))
                {
                    proc.Start(Paths.WatchguardPath);
                    var exitCode = proc.WaitForExit();
                    // stderr is a list of lines, so Contains matches only a line exactly equal to
                    // the message; a failed signal is only logged, because TerminateDistro follows
                    // anyway.
                    if (exitCode != 0 && !stderr.Contains("No such file or directory"))
                    {
                        this._logger.Warning("failed to send stop message to distro, will terminate abrubtly: " + string.Join("\n", stderr));
                    }
                }
            }
            // A VM task still running after 10000 ms is not waited on any longer; the termination
            // below proceeds.
            this._runningTask?.Wait(10000);
            this.TerminateDistro();
        }

        /// <summary>
        /// Acts only while Started is wanted, so it never changes WantedStatus or revives an engine
        /// the caller stopped. It stops a live engine the same way Stop does, then runs DoStart
        /// without Start's retry or proxy-only shortcut. Failures set StopFailed or StartingFailed
        /// and rethrow.
        /// </summary>
        public void Restart(Settings settings, string daemonOptions, Core.Credential credential)
        {
            if (this.WantedStatus != ContainerEngineStatus.Started)
            {
                return;
            }
            if (this.Status != ContainerEngineStatus.Stopped && this.Status != ContainerEngineStatus.Destroyed && this.Status != ContainerEngineStatus.Stopping)
            {
                try
                {
                    this.Status = ContainerEngineStatus.Stopping;
                    this.DoStop();
                    this.Status = ContainerEngineStatus.Stopped;
                }
                catch
                {
                    this.Status = ContainerEngineStatus.StopFailed;
                    throw;
                }
            }
            try
            {
                this.Status = ContainerEngineStatus.Starting;
                this.DoStart(settings, daemonOptions, credential);
                this.Status = ContainerEngineStatus.Started;
            }
            catch (Exception)
            {
                this.Status = ContainerEngineStatus.StartingFailed;
                throw;
            }
        }

        /// <summary>
        /// Marks Destroyed as wanted, which also disables Restart. It sets Destroying, then
        /// Destroyed or DestroyedFailed, around DoDestroy, without stopping the engine first.
        /// </summary>
        public void Destroy(Settings settings, bool keepVolume)
        {
            this.WantedStatus = ContainerEngineStatus.Destroyed;
            try
            {
                this.Status = ContainerEngineStatus.Destroying;
                this.DoDestroy(settings, keepVolume);
                this.Status = ContainerEngineStatus.Destroyed;
            }
            catch
            {
                this.Status = ContainerEngineStatus.DestroyedFailed;
                throw;
            }
        }

        /// <summary>
        /// Removes a registered distro with wsl --unregister. Without a recorded identity, it
        /// starts wsl.exe directly as the current process, redirecting only stderr. With one, it
        /// uses the impersonated launch like the other wsl calls. Either branch throws on a nonzero
        /// exit.
        /// </summary>
        private void UnregisterDistro(string name)
        {
            if (this._identityRecorder.RecordedIdentity == null)
            {
                // do not run it in the "hey you" mode (without a proper user profile loaded process - crashes)
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = Paths.WslExe,
                    Arguments = "--unregister " + name,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                });
                // stderr is read to the end before WaitForExit, so a full stderr pipe cannot stall
                // the child while this thread waits.
                var stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    this._logger.Error("failed to destroy distro: " + string.Join("\n", stderr));

                    throw new InvalidOperationException(
                        $"wsl exited with code {process.ExitCode}. Stderr is:\n{string.Join("\n", stderr)}"
                    );
                }
            }
            else
            {
                var stdout = new List<string>();
                var stderr = new List<string>();
                using (this._identityRecorder.Impersonate())
                {
                using (var proc = new ImpersonatedProcess(
                           Paths.WslExe, "--unregister " + name,
                           Paths.FullPath(new[] { Paths.UserProfile }),
                           null,
                           line => stdout.Add(line),
                           s => stderr.Add(s)))
                {
                    proc.Start(Paths.WatchguardPath);
                    var exitCode = proc.WaitForExit();
                    if (exitCode != 0)
                    {
                        this._logger.Error("failed to destroy distro: " + string.Join("\n", stderr));

                        throw new InvalidOperationException(
                            $"wsl exited with code {exitCode}. Stderr is:\n{string.Join("\n", stderr)}"
                        );
                    }
                }
                }
            }
        }

        /// <summary>
        /// Always removes the engine distro. The data distro, and the keep-alive loop that targets
        /// it, are removed only when keepVolume is false, with the loop cancelled first.
        /// </summary>
        private void DoDestroy(Settings settings, bool keepVolume)
        {
            this._logger.Info("Destroying distro");
            this.UnregisterDistro(WslDistroName);
            if (!keepVolume)
            {
                this._keepAliveCTS.Cancel();
                this.UnregisterDistro(WslDataDistroName);
            }
        }

        /// <summary>
        /// Restarts only the proxy against the engine distro and rechecks the daemon; Start calls
        /// it when the engine is already Started or Starting.
        /// </summary>
        private void SwitchProxy(Settings settings)
        {
            this._proxy.StartWithWsl(settings, WslDistroName);
            this._daemonChecker.Check(() => this._runningTask.Status == TaskStatus.Running);
        }

        /// <summary>
        /// Reports the engine's status from outside. It overwrites Status directly, even during
        /// Stop, and wakes DoStart's wait if an event exists.
        /// </summary>
        public void NotifyEngineStatus(ContainerEngineStatus status)
        {
            this.Status = status;
            this._statusChanged?.Set();
        }

        /// <summary>
        /// Wraps a blocking WaitOne in a long-running task so it can be combined with the VM task
        /// in Task.WaitAny; the result is true if signalled within the timeout and false otherwise.
        /// </summary>
        private static Task<bool> WaitEventAsync(AutoResetEvent ev, TimeSpan timeout)
        {
            Task<bool> task = new Task<bool>(
                () => ev.WaitOne(timeout),
                TaskCreationOptions.LongRunning
            );
            task.Start();
            return task;
        }
    }
}
