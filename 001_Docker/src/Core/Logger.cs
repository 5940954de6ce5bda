/*
 * Writes log lines to standard error, each prefixed with the local time to the millisecond, a
 * source name and a level. All four level methods share one formatter.
 */
using System;

namespace Docker.Core
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }

    /// <summary>
    /// Writes each line to the standard error stream with the time, level and source.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly string _name;

        /// <summary>
        /// The type's short name, without its namespace, becomes the source.
        /// </summary>
        public Logger(Type type) : this(type.Name)
        {
        }

        public Logger(string name)
        {
            _name = name;
        }

        public void Debug(string message) => Write("debug", message);
        public void Info(string message) => Write("info", message);
        public void Warning(string message) => Write("warning", message);
        public void Error(string message) => Write("error", message);

        private void Write(string level, string message)
        {
            // Example: source "Cmd", level info and message "ok" at 14:03:07.250 give
            // "[14:03:07.250][Cmd][info] ok".
            Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}][{_name}][{level}] {message}");
        }
    }
}
