/*
 * Runs an action while holding a mutex: it waits for ownership, runs the action, and releases the
 * mutex in finally so that an exception still frees it. The generic overload returns the action's
 * result.
 */
using System;
using System.Threading;

namespace Docker.WPF
{
    public static class MutexExtensions
    {
        public static void Run(this Mutex mutex, Action action)
        {
            mutex.WaitOne();
            try
            {
                action();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        public static T Run<T>(this Mutex mutex, Func<T> action)
        {
            mutex.WaitOne();
            try
            {
                return action();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }
}
