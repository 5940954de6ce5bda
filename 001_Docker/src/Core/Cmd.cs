/*
 * Starts a program with no window and its standard output redirected, reads all of that output,
 * waits for it to exit and returns the exit code with the text. The interface exposes only the
 * exit-code form, which passes the shared RunOpts.Defaults. Another overload joins a verb and an
 * argument with a space.
 */
using System.Diagnostics;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Cmd))]
    public interface ICmd
    {
        /// <summary>
        /// Runs the program and returns its exit code.
        /// </summary>
        int Run(string path, string arguments);
    }

    public class RunOpts
    {
        /// <summary>
        /// One shared instance for callers that give no options.
        /// </summary>
        public static readonly RunOpts Defaults = new RunOpts();
    }

    public class CmdResult
    {
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; }
    }

    /// <summary>
    /// Runs a program with its arguments, waits for it and keeps its standard output.
    /// </summary>
    public class Cmd : ICmd
    {
        public int Run(string path, string arguments)
        {
            return Run(path, arguments, RunOpts.Defaults).ExitCode;
        }

        public CmdResult Run(string path, string verb, string argument, RunOpts opts)
        {
            // Example: verb "start" and argument "x" become the single argument string "start x".
            // An empty argument still leaves a trailing space.
            return Run(path, verb + " " + argument, opts);
        }

        public CmdResult Run(string path, string arguments, RunOpts opts)
        {
            // UseShellExecute must be false for standard output to be redirected.
            using (var process = Process.Start(new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            }))
            {
                // Output is read to the end before waiting, so a child that fills the pipe buffer
                // can't block while the parent waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new CmdResult { ExitCode = process.ExitCode, StandardOutput = output };
            }
        }
    }
}
