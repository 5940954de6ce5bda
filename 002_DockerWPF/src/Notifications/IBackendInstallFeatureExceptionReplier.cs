/*
 * Asks the user about a missing backend feature. SetQuitAction stores the quit callback.
 */
using System;
using Docker.Core.backend;

namespace Docker.WPF.Notifications
{
    public interface IBackendInstallFeatureExceptionReplier
    {
        void SetQuitAction(Action action);
        void AskToUser(BackendInstallFeatureException exception, ITaskQueue taskQueue);
    }
}
