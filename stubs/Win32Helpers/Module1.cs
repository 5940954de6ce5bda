// Stand-in for the native half of the C++/CLI Win32 helpers assembly and for Windows logon
// (LogonUser, CloseHandle). Not the real sign-in: an account logs on only when the setting
// DOCKER_LOGON_ACCOUNTS ("user:password;user2:password2") names it with that password.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Docker.Win32Helpers;

internal static class Module1
{
    internal static unsafe UserIdentity LogonWithFlag(string login, string password, uint logonType)
    {
        var accounts = (Environment.GetEnvironmentVariable("DOCKER_LOGON_ACCOUNTS") ?? "").Split(';');
        if (!accounts.Contains(login + ":" + password))
        {
            return null;
        }
        return new UserIdentity((void*)Marshal.AllocHGlobal(IntPtr.Size));
    }

    internal static unsafe void CloseHandle(void* handle)
    {
        Marshal.FreeHGlobal((IntPtr)handle);
    }
}
