/*
 * Starts and stops the backend executable as an external process that listens on a named-pipe
 * address. Its environment is this process's string variables, with HOME and APPDATA set while
 * impersonating the recorded user. A started flag makes EnsureStarted launch the process at most
 * once until Stop clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Docker.Core;

namespace Docker.Backend.Processes
{
  public class GoBackendProcess : IGoBackendProcess
  {
    private readonly ExternalProcess _process;
    private readonly WindowsIdentityRecorder _recorder;
    /// <summary>
    /// Set only after Start returns, so if Start throws, the next EnsureStarted tries again.
    /// </summary>
    private bool _started;

    public GoBackendProcess(WindowsIdentityRecorder recorder)
    {
      _process = new ExternalProcess(GetType(), "com.docker.backend.exe", true);
      _recorder = recorder;
      _started = false;
    }

    private IDictionary<string, string> GetEnvVars()
    {
      // Begins with every string-valued variable of this process; entries of any other type are
      // skipped, and HOME and APPDATA are overwritten below.
      var result = new Dictionary<string, string>();

      // copy any environment variables into the result
      foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
        if (entry.Key is string key && entry.Value is string value)
          result[key] = value;

      // Impersonation makes HOME and APPDATA resolve to the recorded user's folders rather than
      // those of the account running this code; it ends when the using block closes.
      using (_recorder.Impersonate())
      {
        var homepath = Paths.FullPath(Paths.UserProfile);
        result["HOME"] = homepath;
        result["APPDATA"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      }

      return result;
    }

    public void EnsureStarted()
    {
      if (_started)
      {
        return;
      }

      _process.Start(args: "-addr unix:\\\\.\\pipe\\dockerBackendApiServer", workingDir: null, envVars: GetEnvVars(), recorder: _recorder);
      _started = true;
    }

    public void Stop()
    {
      _process.Stop();
      _started = false;
    }
  }
}
