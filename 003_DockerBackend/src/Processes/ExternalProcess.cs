/*
 * Wraps one executable from Paths.ResourcesPath in a restartable child process. Start kills any
 * previous run and launches the program without a window. When logging is on, each stdout line
 * goes to a logger named after the owning type as Info and each stderr line as Warning. Stop kills
 * the process and waits for it to exit. IsRunning reflects the last process started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Docker.Core;

namespace Docker.Backend.Processes
{
    /// <summary>
    /// One program of the resources folder: started with its arguments, its output logged (when
    /// asked), ended on Stop. Starting it again ends the previous run first.
    /// </summary>
    public class ExternalProcess
    {
        private readonly Logger _logger;
        private readonly string _exeName;
        private readonly bool _logOutput;
        /// <summary>
        /// The latest started process. It is kept after exit or Stop, which is why IsRunning checks
        /// HasExited and not only null.
        /// </summary>
        private Process _process;

        public ExternalProcess(Type type, string exeName, bool logOutput)
        {
            _logger = new Logger(type);
            _exeName = exeName;
            _logOutput = logOutput;
        }

        public bool IsRunning => _process != null && !_process.HasExited;

        /// <summary>
        /// envVars, when given, is the program's whole environment.
        /// </summary>
        public void Start(string args, string workingDir, IDictionary<string, string> envVars)
        {
            // Ending the previous run first means each instance tracks at most one process.
            Stop();
            var startInfo = new ProcessStartInfo(Path.Combine(Paths.ResourcesPath, _exeName), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDir ?? Paths.ResourcesPath,
                RedirectStandardOutput = _logOutput,
                RedirectStandardError = _logOutput
            };
            if (envVars != null)
            {
                // Because the environment is cleared first, inherited variables such as PATH are
                // gone unless envVars lists them.
                startInfo.EnvironmentVariables.Clear();
                foreach (var variable in envVars)
                {
                    startInfo.EnvironmentVariables[variable.Key] = variable.Value;
                }
            }

            _logger.Info($"Starting {_exeName} {args}");
            _process = Process.Start(startInfo);
            // The handlers are attached before the Begin calls start the asynchronous reads. A
            // null Data marks the end of a stream and is skipped.
            if (_logOutput)
            {
                _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _logger.Info(e.Data); };
                _process.ErrorDataReceived += (sender, e) => { if (e.Data != null) _logger.Warning(e.Data); };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }
        }

        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }
            _logger.Info($"Stopping {_exeName}");
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
