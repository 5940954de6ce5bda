/*
 * Replies to backend errors: it warns, or quits with a message through the task queue.
 */
using System;
using Docker.WPF.Notifications;

namespace Docker.WPF.Notifications
{
    public interface IBackendExceptionReplier
    {
        void SetQuitAction(Action action);

        void Warn(string message);

        void QuitWithMessage(string message, ITaskQueue taskQueue);
    }
}
