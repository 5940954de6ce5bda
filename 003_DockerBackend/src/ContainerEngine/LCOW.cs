/*
 * Runs a Windows-hosted container daemon configured for Linux containers and exposes it as an
 * engine with start, stop, restart and destroy operations. Each public lifecycle method records
 * the wanted state and moves Status through a transitional value. It then calls a private DoStart,
 * DoStop or DoDestroy, and sets an error status and rethrows if that call fails. DoStart checks
 * host prerequisites, copies boot images and certificates, clears lingering daemons, and starts
 * the daemon with LCOW enabled. It then starts the named-pipe proxy and, when needed, the
 * localhost forwarder; DoStop stops those three in reverse order. Host cleanup and diagnostics run
 * through PowerShell scripts from the resources folder.
 */
using Docker.Core;
using Docker.Core.backend;
using Docker.Backend.Features;
using Docker.Backend.Processes;
using Docker.Core.Features;
using Docker.Core.Di;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using static Docker.Core.Extensions;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;

namespace Docker.Backend.ContainerEngine
{
    [ImplementedBy(typeof(LCOW))]
    public interface ILCOW : IContainerEngine
    {
        bool DownloadLogsAndDiags(string destinationFolder);
    }

    public class LCOW : ILCOW
    {
        private readonly Logger _logger;
        private readonly IWindowsDockerDaemon _windowsDockerDaemon;
        private readonly IProxyProcess _proxy;
        private readonly ILocalhostForwarder _localhostForwarder;
        private readonly IDockerDaemonChecker _daemonChecker;
        private readonly Docker.Backend.Features.IInstaller _featuresInstaller;
        private readonly IContainerEngineHelper _containerEngineHelper;
        private readonly IPowerShell _powershell;
        private readonly ICmd _cmd;
        private readonly IWindowsPolicyHelper _policyHelper;
        private readonly WindowsIdentityRecorder _identityRecorder;
        private readonly ICertd _certd;

        /// <summary>
        /// WantedStatus records what callers last asked for, while Status tracks the actual
        /// lifecycle; Restart acts only when WantedStatus is Running.
        /// </summary>
        public ContainerEngineStatus WantedStatus { get; internal set; }
        public ContainerEngineStatus Status { get; internal set; }

        public bool MustIgnoreMount => true;

        /// <summary>
        /// Host features that CheckInstallation asks the installer to verify before each start
        /// sequence.
        /// </summary>
        private readonly Feature[] _features = new[]
        {
            Feature.HyperV, Feature.Containers
        };

        public LCOW(IWindowsDockerDaemon windowsDockerDaemon, IProxyProcess proxy,
            ILocalhostForwarder localhostForwarder, IDockerDaemonChecker daemonChecker, Backend.Features.IInstaller featuresInstaller,
            IContainerEngineHelper containerEngineHelper, IPowerShell powershell, ICmd cmd, IWindowsPolicyHelper policyHelper,
            WindowsIdentityRecorder identityRecorder, ICertd certd)
        {
            _logger = new Logger(GetType());
            _windowsDockerDaemon = windowsDockerDaemon;
            _proxy = proxy;
            _localhostForwarder = localhostForwarder;
            _daemonChecker = daemonChecker;
            _featuresInstaller = featuresInstaller;
            _containerEngineHelper = containerEngineHelper;
            _powershell = powershell;
            _cmd = cmd;
            _policyHelper = policyHelper;
            _identityRecorder= identityRecorder;
            _certd = certd;

            // A new instance is neither wanted nor running until Start is called.
            WantedStatus = ContainerEngineStatus.Stopped;
            Status = ContainerEngineStatus.Stopped;
        }

        public void Start(Settings settings, string daemonOptions)
        {
            // Set before anything can fail, so a later Restart still treats the engine as wanted
            // even after a failed start.
            WantedStatus = ContainerEngineStatus.Running;

            // Only switch if we're already running or starting
            if (Status == ContainerEngineStatus.Running
                || Status == ContainerEngineStatus.Starting)
            {
                // A second Start while running or starting does not restart the daemon; it only
                // starts the named-pipe proxy again and rechecks the daemon.
                SwitchProxy(settings);
                return;
            }

            try
            {
                Status = ContainerEngineStatus.Starting;
                DoStart(settings, daemonOptions);
                Status = ContainerEngineStatus.Running;
            }
            catch (BackendInstallFeatureException)
            {
                // Feature-install failures and quit requests are rethrown without calling DoStop,
                // unlike the catch-all below.
                Status = ContainerEngineStatus.StartError;
                throw;
            }
            catch (BackendQuitException)
            {
                // A quit is recorded as UserPaused rather than as an error.
                Status = ContainerEngineStatus.UserPaused;
                throw;
            }
            catch
            {
                Status = ContainerEngineStatus.StartError;
                // Any other failure may leave the daemon, proxy or forwarder partly running, so
                // they are stopped before the exception propagates.
                DoStop();
                throw;
            }
        }

        public void Stop()
        {
            WantedStatus = ContainerEngineStatus.Stopped;

            // Stop has no further effect when the engine is already stopped, destroyed or
            // stopping.
            if (Status == ContainerEngineStatus.Stopped
                || Status == ContainerEngineStatus.Destroyed
                || Status == ContainerEngineStatus.Stopping)
            {
                return;
            }

            try
            {
                Status = ContainerEngineStatus.Stopping;
                DoStop();
                Status = ContainerEngineStatus.Stopped;
            }
            catch
            {
                // Some components may still be running after a failed stop, so the state is marked
                // unknown.
                Status = ContainerEngineStatus.UnknownError;
                throw;
            }
        }

        public void Restart(Settings settings, string daemonOptions)
        {
            // Restart does nothing unless the last request was Start, so a stopped or destroyed
            // engine stays that way.
            if (WantedStatus != ContainerEngineStatus.Running)
            {
                return;
            }

            // The stop phase is skipped when nothing is running; the start phase below always
            // runs, and unlike Start a failure there does not call DoStop.
            if (Status != ContainerEngineStatus.Stopped
                && Status != ContainerEngineStatus.Destroyed
                && Status != ContainerEngineStatus.Stopping)
            {
                try
                {
                    Status = ContainerEngineStatus.Stopping;
                    DoStop();
                    Status = ContainerEngineStatus.Stopped;
                }
                catch
                {
                    Status = ContainerEngineStatus.UnknownError;
                    throw;
                }
            }

            try
            {
                Status = ContainerEngineStatus.Starting;
                DoStart(settings, daemonOptions);
                Status = ContainerEngineStatus.Running;
            }
            catch (Exception)
            {
                Status = ContainerEngineStatus.StartError;
                throw;
            }
        }

        public void Destroy(bool keepVolume)
        {
            WantedStatus = ContainerEngineStatus.Destroyed;
            try
            {
                Status = ContainerEngineStatus.Destroying;
                DoDestroy(keepVolume);
                Status = ContainerEngineStatus.Destroyed;
            }
            catch
            {
                Status = ContainerEngineStatus.DestroyError;
                throw;
            }
        }

        public void KillExistingDockerDaemon()
        {
            // Every process named dockerd is killed, errors from Kill are ignored, and a 200 ms
            // pause follows each one.
            foreach (var p in Process.GetProcessesByName("dockerd"))
            {
                try { p.Kill(); } catch { }
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Prerequisites are checked once, outside the loop; the start sequence inside runs at most
        /// twice.
        /// </summary>
        private void DoStart(Settings settings, string daemonOptions)
        {
            // Check pre-requisites
            CheckInstallation();

            // Ensure all the dependencies are installed properly, and overwrite them with Init's version
            bool tryCount = false;
            // On the first failure, stray daemon processes are killed, one second passes and the
            // whole sequence runs again; a second failure is rethrown.
            while (true)
            {
                try
                {
                    // The boot images are overwritten on every attempt, so the copies in the
                    // resources folder always replace what is on disk.
                    CopyLinuxkit();

                    // copy CA from Saved credentials
                    _certd.Copy(Paths.WindowsDockerDaemonCertsFolder, "", WriteCert);

                    // Ensure that the daemon is not running
                    _containerEngineHelper.ForceKillLingeringDaemon(Paths.CommonApplicationData);
                    _containerEngineHelper.ForceKillLingeringDaemon(Paths.LCOWDataRootFolder);

                    // Start Daemon
                    _windowsDockerDaemon.UseLCOW = true;
                    _windowsDockerDaemon.Start(settings, daemonOptions);

                    // Start proxy process that connects the daemon through a windows npipe
                    _proxy.StartWinNamedPipe(settings, Paths.LCOWNamedPipe);

                    // Did the daemon really start ?
                    _daemonChecker.Check(() => _windowsDockerDaemon.IsRunning);

                    // Start port forwarder
                    if (!_containerEngineHelper.HasNativePortForwarder())
                    {
                        // The forwarder is started only when the helper reports no native port
                        // forwarder; DoStop applies the same test, so start and stop stay paired.
                        _localhostForwarder.Start();
                    }
                }
                catch
                {
                    if (tryCount)
                    {
                        throw;
                    }
                    else
                    {
                        KillExistingDockerDaemon();
                        tryCount = true;
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                        continue;
                    }
                }
                break;
            }
        }

        public void FastStartupRecover(Settings settings)
        {
        }

        private void CopyLinuxkit()
        {
            Directory.CreateDirectory(Paths.LCOWImagesFolder);
            // The kernel is stored as bootx64.efi next to initrd.img, and the true argument
            // overwrites existing files.
            File.Copy(Path.Combine(Paths.ResourcesPath, "lcow-kernel"), Path.Combine(Paths.LCOWImagesFolder, "bootx64.efi"), true);
            File.Copy(Path.Combine(Paths.ResourcesPath, "lcow-initrd.img"), Path.Combine(Paths.LCOWImagesFolder, "initrd.img"), true);
        }

        void WriteCert(string destination, string source)
        {
            // Used as the certificate copy callback: it creates the destination's parent folder,
            // then overwrites any existing file; arguments come in destination, source order, the
            // reverse of File.Copy.
            Directory.CreateDirectory(new FileInfo(destination).DirectoryName);
            File.Copy(source, destination, true);
        }

        private void SwitchProxy(Settings settings)
        {
            // Same proxy start and daemon check as DoStart, without starting or stopping the
            // daemon itself.
            _proxy.StartWinNamedPipe(settings, Paths.LCOWNamedPipe);

            // Did the daemon really start ?
            _daemonChecker.Check(() => _windowsDockerDaemon.IsRunning);
        }

        private void CheckInstallation()
        {
            // Check the prerequisites
            _featuresInstaller.CheckInstalledFeatures(_features);
            // The key is opened writable; if it does not exist, OpenSubKey returns null and no
            // value is set.
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Virtualization\\Containers", true))
            {
                key?.SetValue("VSmbDisableOplocks", 0);
            }

            // Check prerequisites
            if (_policyHelper.IsPolicyEnabled("Microsoft\\FVE", "FDVDenyWriteAccess"))
            {
                // The start is blocked while this policy is enabled, before any file is copied or
                // any process is launched.
                throw new BackendConflictingPolicyException("Deny write access to fixed drives not protected by Bitlocker");
            }
        }

        /// <summary>
        /// Order is forwarder, proxy, then daemon, the reverse of DoStart.
        /// </summary>
        private void DoStop()
        {
            // Stop winnpipe Proxy
            if (!_containerEngineHelper.HasNativePortForwarder())
            {
                _localhostForwarder.Stop();
            }
            _proxy.Stop();

            // Stop Daemon
            _windowsDockerDaemon.Stop();
        }

        /// <summary>
        /// The shared script text is read and run with RemoveNetworks set; the output callback
        /// ignores whatever it receives.
        /// </summary>
        private void DoDestroy(bool keepVolume)
        {
            // Delete Hyper-V Networks
            _powershell.Run(File.ReadAllText(Paths.InResourcesDir(PowershellScript)),
                new Dictionary<string, object> { { "RemoveNetworks", true } }, _ => { });
        }

        private const string PowershellScript = "WinContainers.ps1";

        public void AfterStartCleanup(Settings settings)
        {
            // Same script with RemoveImages instead; any output passed to the callback is dropped.
            _powershell.Run(File.ReadAllText(Paths.InResourcesDir(PowershellScript)),
                new Dictionary<string, object> { { "RemoveImages", true } }, _ => { });
        }

        public bool DownloadLogsAndDiags(string destinationFolder)
        {
            // Single quotes are doubled for PowerShell single-quoted strings, so a'b becomes
            // 'a''b'; a null folder yields the empty argument ''.
            var cmdLine = $"& '{Paths.InResourcesDir("WinContainersDiags.ps1").Replace("'", "''")}' '{destinationFolder?.Replace("'", "''")}'";
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the quoting passes through the command line unchanged.
            var exec = _cmd.RunAsAdministrator("powershell.exe", $"-ExecutionPolicy UNRESTRICTED -NoProfile -NonInteractive -EncodedCommand {Convert.ToBase64String(Encoding.Unicode.GetBytes(cmdLine))}");
            // Success depends only on the exit code; the output is not inspected.
            return exec.ExitCode == 0;
        }
    }
}
