/*
 * Sends backend lifecycle requests to the Linux, WSL and Windows container engines and to the
 * helper services passed into the constructor. These requests are start, restart, stop, destroy,
 * uninstall, drive mounts, disk sizing and diagnostics. Each call that takes Settings first
 * applies enterprise-locked values to it, then acts on the engine chosen by ContainerEngineMode.
 * Start picks the Linux engine and stores it in _currentLinuxEngine, which later Linux-mode
 * restart, stop, destroy and status calls use. Diagnostics run an external gather process, and
 * GatherDiagnostics and StopGatherDiagnostics share its handle so a gather can be cancelled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Docker.Backend.ContainerEngine;
using Docker.Backend.FileSharing;
using Docker.Backend.Migration;
using Docker.Backend.Processes;
using Docker.Backend.Utils;
using Docker.Backend.VersionPacks;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.Mounting;
using Newtonsoft.Json;

namespace Docker.Backend
{
  public class BackendService : IBackendService
  {
    private readonly IVersion _version;
    private readonly IFileSharer _fileSharer;
    private readonly ILinux _linuxContainerEngineImplementation;
    private readonly IWindows _windowsContainerEngine;
    private readonly IPowerShell _powerShell;
    private readonly WindowsIdentityRecorder _clientIdentityRecorder;
    private readonly IVersionPacksManager _versionPacksManager;
    private readonly Logger _logger;
    private readonly IBackendAppMigrator _backendAppMigrator;
    private readonly IDiskPathHelper _diskPathHelper;
    private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
    private readonly IDiagnosticOutputParser _diagnosticOutputParser;
    private readonly IGoBackendProcess _goBackendProcess;
    private readonly IWslEngine _wslContainerEngineImplementation;

    /// <summary>
    /// Linux engine picked by the last Linux-mode Start: the WSL implementation when
    /// settings.WslEngineEnabled is set, otherwise the ILinux one. It is null until then, so
    /// Linux-mode Restart, Stop, Destroy and NotifyLinuxStatus skip the engine. RemoveShare checks
    /// it to skip share removal under WSL.
    /// </summary>
    private IContainerEngine _currentLinuxEngine;
    /// <summary>
    /// Non-null while a gather runs. StopGatherDiagnostics clears it, and GatherDiagnostics reads a
    /// cleared or replaced field as a cancel.
    /// </summary>
    private Process _gatherProcess;

    public BackendService(IVersion version, IFileSharer fileSharer, IWindows windowsContainerEngine, ILinux linuxContainerEngine,
      IVersionPacksManager versionPacksManager, IPowerShell powerShell, WindowsIdentityRecorder clientIdentityRecorder,
      IBackendAppMigrator backendAppMigrator, IDiskPathHelper diskPathHelper, IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader,
      IDiagnosticOutputParser diagnosticOutputParser, IGoBackendProcess goBackendProcess, IWslEngine wslContainerEngine)
    {
      _version = version;
      _fileSharer = fileSharer;
      _linuxContainerEngineImplementation = linuxContainerEngine;
      _windowsContainerEngine = windowsContainerEngine;
      _powerShell = powerShell;
      _clientIdentityRecorder = clientIdentityRecorder;
      _versionPacksManager = versionPacksManager;
      _backendAppMigrator = backendAppMigrator;
      _diskPathHelper = diskPathHelper;
      _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
      _diagnosticOutputParser = diagnosticOutputParser;
      _goBackendProcess = goBackendProcess;
      _wslContainerEngineImplementation = wslContainerEngine;

      // The logger is tagged with the runtime type, so a subclass logs under its own type.
      _logger = new Logger(GetType());
    }

    public int Version()
    {
      return _version.BuildNumber;
    }

    public void MigrateApp()
    {
      _backendAppMigrator.Migrate();
    }

    /// <summary>
    /// Changes settings in place with the locked values from the enterprise configuration file.
    /// When the loader returns null, the settings pass through unchanged.
    /// </summary>
    private void OverrideLockedSettings(Settings settings)
    {
      _enterpriseConfigurationFileLoader.Get()?.OverrideLockedSettings(settings);
    }
    
    public void NotifyLinuxStatus(ContainerEngineStatus status)
    {
      // Only the engine chosen by the last Linux start is notified; before that the status is
      // dropped.
      _currentLinuxEngine?.NotifyEngineStatus(status);
    }

    public void Start(ContainerEngineMode mode, Settings settings, DaemonOptions daemonOptions, Credential credential)
    {
      // The profile path is read while impersonating the recorded client identity, so it resolves
      // under the client's identity. The impersonation ends before the list file is touched.
      var userHome = "";
      using (_clientIdentityRecorder.Impersonate())
      {
        userHome = Paths.UserProfile;
      }

      var userProfilesList = Paths.UserProfilesList;
      // A missing list file counts as empty content, and AppendText creates it.
      var previousContent = File.Exists(userProfilesList) ? File.ReadAllText(userProfilesList) : "";

      using (StreamWriter sw = File.AppendText(userProfilesList))
      {
        // Exact, case-sensitive whole-line match, ignoring blank lines. Example: with content
        // "C:\Users\a" and "C:\Users\b" on separate lines, a userHome of "C:\Users\b" matches and
        // nothing is written, while "C:\Users\B" would be appended.
        bool contentAlreadyExists = Array.Exists(previousContent.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries), element => element == userHome);
        if (!contentAlreadyExists)
        {
          sw.WriteLine(userHome);
        }
      }

      // Locked values are applied first, so the version pack check and the engine start both see
      // the overridden settings.
      OverrideLockedSettings(settings);
      _versionPacksManager.CheckVersionPack(settings.VersionPack);

      // The Go backend is ensured running before either engine starts; Both-mode Stop, Destroy and
      // Uninstall stop it again.
      _goBackendProcess.EnsureStarted();

      switch (mode)
      {
        case ContainerEngineMode.Linux:
          // The choice is remembered in _currentLinuxEngine. Restart does not re-read
          // WslEngineEnabled, so switching Linux engines takes a new Start.
          if (settings.WslEngineEnabled)
          {
            _currentLinuxEngine = _wslContainerEngineImplementation;
          }
          else
          {
            _currentLinuxEngine = _linuxContainerEngineImplementation;
          }

          _currentLinuxEngine.Start(settings, daemonOptions.Json, credential);
          break;

        case ContainerEngineMode.Windows:
          _windowsContainerEngine.Start(settings, daemonOptions.Json, credential);
          break;

        // Both is rejected only after the profile list update, settings override, pack check and
        // Go backend start have already run.
        case ContainerEngineMode.Both:
          throw new DockerException("Cannot start all engines at the same time");

        default:
          throw new DockerException("Unknown ContainerEngineMode");
      }
    }

    public void Restart(ContainerEngineMode mode, Settings settings, DaemonOptions daemonOptions, Credential credential)
    {
      OverrideLockedSettings(settings);
      _versionPacksManager.CheckVersionPack(settings.VersionPack);

      switch (mode)
      {
        case ContainerEngineMode.Linux:
          // Before any Linux-mode Start this is a no-op, not an error.
          _currentLinuxEngine?.Restart(settings, daemonOptions.Json, credential);
          break;

        case ContainerEngineMode.Windows:
          _windowsContainerEngine.Restart(settings, daemonOptions.Json, credential);
          break;

        case ContainerEngineMode.Both:
          throw new DockerException("Cannot restart all engines at the same time");

        default:
          throw new DockerException("Unknown ContainerEngineMode");
      }
    }

    public void Stop(ContainerEngineMode mode)
    {
      switch (mode)
      {
        case ContainerEngineMode.Linux:
          _currentLinuxEngine?.Stop();
          break;

        case ContainerEngineMode.Windows:
          _windowsContainerEngine.Stop();
          break;

        // Both mode stops the Go backend in the finally even if an engine stop throws. An
        // exception from the Linux stop still skips the Windows stop.
        case ContainerEngineMode.Both:
          try
          {
            _currentLinuxEngine?.Stop();
            _windowsContainerEngine.Stop();
          }
          finally
          {
            _goBackendProcess.Stop();
          }

          break;

        default:
          throw new DockerException("Unknown ContainerEngineMode");
      }
    }

    public void Destroy(Settings settings, ContainerEngineMode mode, bool keepVolume)
    {
      OverrideLockedSettings(settings);
      // The Go backend is stopped first. The CLI plugins folder is moved aside before any engine
      // destroy and moved back after the temp folder delete.
      _goBackendProcess.Stop();
      var cliPluginsBackup = TryToBackupPlugins();
      switch (mode)
      {
        case ContainerEngineMode.Linux:
          _currentLinuxEngine?.Destroy(settings, keepVolume);
          break;

        case ContainerEngineMode.Windows:
          _windowsContainerEngine.Destroy(settings, keepVolume);
          break;

        case ContainerEngineMode.Both:
          // Destroys the ILinux, WSL and Windows implementations in parallel, whichever engine
          // _currentLinuxEngine holds. WSL failures are swallowed. A Linux or Windows failure
          // surfaces as an AggregateException after all three finish, and the temp delete and
          // plugin restore below are then not reached.
          Parallel.Invoke(
            () => _linuxContainerEngineImplementation.Destroy(settings, keepVolume),
            () =>
            {
              try
              {
                _wslContainerEngineImplementation.Destroy(settings, keepVolume);
              }
              catch
              {
                // ignore, because we want to destroy the other engines** no matter what
                // ** wsl, windows, within "Both" mode
              }
            },
            () => _windowsContainerEngine.Destroy(settings, keepVolume));
          break;

        default:
          throw new DockerException("Unknown ContainerEngineMode");
      }

      // A failure here only logs a warning, so the plugin restore still runs.
      TryToDelete(Paths.TmpD4W);
      TryToRestorePlugins(cliPluginsBackup);
    }
    private void TryToDelete(string folder)
    {
      try
      {
        Directory.Delete(folder, true);
      }
      catch (Exception e)
      {
        _logger.Warning(e.Message);
      }
    }

    /// <summary>
    /// Returns the backup path for TryToRestorePlugins, a random name placed beside the default
    /// Windows daemon data root. The path is assigned before the move, so a failed move still
    /// returns it and the later restore fails and logs. Only a failure while building the path
    /// returns an empty string, which makes the restore skip.
    /// </summary>
    private string TryToBackupPlugins()
    {
      string backupDirectory = "";
      try
      {
        backupDirectory = Path.Combine(new DirectoryInfo(Paths.DefaultWindowsDaemonDataRoot).Parent.FullName, Path.GetRandomFileName());
        Directory.Move(Paths.DockerCliPluginsFolder, backupDirectory);
      }
      catch (Exception e)
      {
        _logger.Warning(e.Message);
      }
      return backupDirectory;
    }

    private void TryToRestorePlugins(string backupLocation)
    {
      if (string.IsNullOrEmpty(backupLocation))
      {
        return;
      }
      try
      {
        // Recreates the data root in case the destroy removed it, so the move back has a parent;
        // CreateDirectory does nothing if the folder exists.
        Directory.CreateDirectory(Paths.DefaultWindowsDaemonDataRoot);
        Directory.Move(backupLocation, Paths.DockerCliPluginsFolder);
      }
      catch (Exception e)
      {
        _logger.Warning(e.Message);
      }
    }

    /// <summary>
    /// Unlike Destroy, runs in sequence and always targets every engine implementation. Only a WSL
    /// failure is ignored, so a Linux or Windows failure stops the uninstall before version packs
    /// and the data root are removed.
    /// </summary>
    public void Uninstall(Settings settings)
    {
      OverrideLockedSettings(settings);
      _goBackendProcess.Stop();
      _linuxContainerEngineImplementation.Destroy(settings, false);
      try
      {
        _wslContainerEngineImplementation.Destroy(settings, false);
      }
      catch
      {
        // ignore, because we want to destroy the other engines** no matter what
        // ** wsl, windows, within "Uninstall"
      }

      _windowsContainerEngine.Destroy(settings, false);
      _versionPacksManager.UninstallAll();

      WinDaemonUtils.DeleteDataRoot(Paths.DefaultWindowsDaemonDataRoot);
    }

    public MountResult Mount(ContainerEngineMode mode, string drive, Credential credential, Settings settings)
    {
      // The drive is validated before the mode check, so an invalid drive throws
      // DockerDriveException even in Windows mode.
      CheckDrive(drive);
      OverrideLockedSettings(settings);

      if (mode == ContainerEngineMode.Linux || mode == ContainerEngineMode.Both)
      {
        // Status comes from the ILinux implementation, not _currentLinuxEngine; when it is not
        // Running, OK is returned without mounting anything.
        if (_linuxContainerEngineImplementation.Status != ContainerEngineStatus.Running)
        {
          return MountResult.OK;
        }

        var result = _fileSharer.Mount(drive, credential, settings);
        return result;
      }
      else
      {
        throw new DockerException("Cannot mount drive on container engine other than linux");
      }
    }

    public void Unmount(ContainerEngineMode mode, string drive)
    {
      CheckDrive(drive);
      if (mode == ContainerEngineMode.Linux || mode == ContainerEngineMode.Both)
      {
        // Same status gate as Mount: nothing is unmounted unless the ILinux implementation is
        // Running.
        if (_linuxContainerEngineImplementation.Status != ContainerEngineStatus.Running)
        {
          return;
        }

        _fileSharer.Unmount(drive);
      }
      else
      {
        throw new DockerException("Cannot mount drive on container engine other than linux");
      }
    }

    public void AfterStartCleanup(ContainerEngineMode mode)
    {
      // Linux needs no cleanup, while Windows and Both clean up the Windows engine. Any other
      // value is ignored without error.
      switch (mode)
      {
        case ContainerEngineMode.Linux:
          break;

        case ContainerEngineMode.Windows:
        case ContainerEngineMode.Both:
          _windowsContainerEngine.AfterStartCleanup();
          break;
      }
    }

    public void RemoveShare(string drive)
    {
      // Under WSL the call returns before drive validation, so even an invalid drive is accepted.
      if (_currentLinuxEngine is IWslEngine)
      {
        return;
      }

      CheckDrive(drive);
      _fileSharer.DeleteShare(drive);
    }

    /// <summary>
    /// Expects a bare drive letter: "C" becomes "C:" and must exist as a directory, otherwise
    /// DockerDriveException is thrown.
    /// </summary>
    private void CheckDrive(string drive)
    {
      // Check if drive is valid
      if (!Directory.Exists(drive + ":"))
      {
        throw new DockerDriveException("Cannot mount invalid drive " + drive);
      }
    }

    /// <summary>
    /// Adds an Allow FullControl rule for the World SID to the file's existing ACL, so any account
    /// can open the diagnostic file.
    /// </summary>
    private static void MakeDiagnosticsPublic(string path)
    {
      if (!File.Exists(path))
      {
        throw new DockerException("No diagnostic output at " + path);
      }

      // Set public ACL
      var fileSecurity = File.GetAccessControl(path);
      fileSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
      File.SetAccessControl(path, fileSecurity);
    }

    public bool MoveDataFolder(string oldPath, string newPath)
    {
      var configuration = _enterpriseConfigurationFileLoader.Get();

      // A missing configuration, LinuxVM or DataFolder section counts as unlocked.
      if (configuration?.LinuxVM?.DataFolder?.IsLocked ?? false)
      {
        throw new DockerException("Administrator has locked the DataFolder location");
      }

      return _linuxContainerEngineImplementation.MoveDataFolder(oldPath, newPath);
    }

    public bool TryResizeMobyVhdx(string path, long newSize)
    {
      try
      {
        // Any exception, including one from path validation, becomes false.
        return _linuxContainerEngineImplementation.TryResizeMobyVhdx(_diskPathHelper.GetValidatedDiskPath(path), newSize);
      }
      catch
      {
        return false;
      }
    }

    public long TryGetVhdxSize(string path)
    {
      try
      {
        // Single quotes in the validated path are doubled so it stays one single-quoted PowerShell
        // string. The output is converted to Int64, and any failure returns -1.
        var result = _powerShell.Output("Get-VHD –Path '" + _diskPathHelper.GetValidatedDiskPath(path).Replace("'", "''") + "' | select -ExpandProperty Size");
        return Convert.ToInt64(result);
      }
      catch
      {
        return -1;
      }
    }

    public string GatherDiagnostics()
    {
      // Any gather still running is cancelled first, and that earlier call then returns null.
      StopGatherDiagnostics();

      string userProfile;
      string username;

      // Profile and user name are captured under the client identity before the tool is started.
      using (_clientIdentityRecorder.Impersonate())
      {
        userProfile = Paths.UserProfile;
        username = Environment.UserName;
      }

      var startInfo = new ProcessStartInfo
      {
        FileName = Paths.DockerDiagnoseExe,
        Arguments = "gather",
        Verb = "runas",
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true
      };

      // The tool's environment is pointed at the client's profile: a profile of C:\Users\a gives
      // TEMP and TMP of C:\Users\a\AppData\Local\Temp and APPDATA of C:\Users\a\AppData\Roaming.
      startInfo.EnvironmentVariables["USERPROFILE"] = userProfile;
      startInfo.EnvironmentVariables["USERNAME"] = username;
      startInfo.EnvironmentVariables["APPDATA"] = Path.Combine(userProfile, "AppData", "Roaming");
      startInfo.EnvironmentVariables["LOCALAPPDATA"] = Path.Combine(userProfile, "AppData", "Local");
      startInfo.EnvironmentVariables["TMP"] = Path.Combine(userProfile, "AppData", "Local", "Temp");
      startInfo.EnvironmentVariables["TEMP"] = Path.Combine(userProfile, "AppData", "Local", "Temp");

      using var process = Process.Start(startInfo);
      // The handle is published before the blocking read, so StopGatherDiagnostics can kill the
      // process while this call waits.
      _gatherProcess = process;

      // https://msdn.microsoft.com/en-us/library/system.diagnostics.process.standardoutput(v=vs.110).aspx
      // Example#3 => Read the output stream first and then wait
      var processOutput = process.StandardOutput.ReadToEnd();

      // Standard output is fully drained before waiting, so the child cannot stall on a full
      // output pipe.
      process.WaitForExit();

      // Becomes null (or the next gather's process) when StopGatherDiagnostics cancels during the wait.
      if (_gatherProcess != process)
      {
        // Process has been discarded because user canceled diag gathering
        return null;
      }

      // Cleared once it has exited, so a later stop finds nothing to kill.
      _gatherProcess = null;

      // The exit code is checked only after the cancel check, so a killed process returns null
      // instead of throwing.
      if (process.ExitCode != 0)
      {
        var error = "Failed to run '" + startInfo.FileName + "' gather.";
        _logger.Error(error);
        throw new DockerException(error);
      }

      // The parser pulls the upload id and the file path from the tool's output; the id is what
      // the caller receives.
      var (uploadId, uploadPath) = _diagnosticOutputParser.GetDiagnosticsIdAndPath(processOutput);

      if (!File.Exists(uploadPath))
      {
        _logger.Error("No diagnostic output available at " + uploadPath + " after running : '" + Paths.DockerDiagnoseExe + "' gather");

        throw new DockerException("No diagnostic output at " + uploadPath);
      }

      // Files under 10 bytes count as empty. They are deleted if possible, and an exception is
      // thrown either way.
      if (new FileInfo(uploadPath).Length < 10)
      {
        _logger.Error("Empty diagnostic file " + uploadPath + " after running : '" + Paths.DockerDiagnoseExe + "' gather, deleting it.");
        try
        {
          File.Delete(uploadPath);
        }
        catch (Exception e)
        {
          _logger.Warning("Error while trying to delete empty diagnostic file ; " + e.Message);
        }

        throw new DockerException("Empty diagnostic file " + uploadPath);
      }

      MakeDiagnosticsPublic(uploadPath);

      return uploadId;
    }

    public void StopGatherDiagnostics()
    {
      // The field is read once into a local, so the check and the kill act on the same process.
      var process = _gatherProcess;
      if (process != null && !process.HasExited)
      {
        // Cleared before the kill, so the waiting gather reads it as a cancel.
        _gatherProcess = null;
        // InvalidOperationException means the process exited between the HasExited check and Kill,
        // so it counts as already stopped.
        try
        {
          process.Kill();
        }
        catch (InvalidOperationException)
        {
          // ignored
        }
      }
    }

    public void EnableVersionPack(string version, Settings settings)
    {
      OverrideLockedSettings(settings);
      _versionPacksManager.EnableVersionPack(version, settings);
    }

    public string GetFilesharingProtocol()
    {
      return _fileSharer.GetFilesharingProtocol();
    }
  }
}
