/*
 * Crash and diagnostic reporting. Both calls return a string.
 */
using System;
using Docker.Core.Di;

namespace Docker.WPF.Crash
{
    [ImplementedBy(typeof(CrashReport))]
    public interface ICrashReport
    {
        string Send(Exception exception);
        string SendDiagnostic();
    }
}
