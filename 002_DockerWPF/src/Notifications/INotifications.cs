/*
 * Error, notification and status messages. Each of Notify and SetStatus has an overload that also
 * takes an analytics event. useAnimation is nullable, so callers can leave animation unspecified.
 */
using System;
using Docker.WPF.Tracking;

namespace Docker.WPF.Notifications
{
    public interface INotifications
    {
        void NotifyError(string message, Exception exception);

        void NotifyError(Exception exception);

        void Notify(string message, string details, bool? useAnimation);

        void Notify(string message, string details, bool? useAnimation, AnalyticEvents analyticEvent);

        void SetStatus(string message, bool? useAnimation, AnalyticEvents analyticEvent);

        void SetStatus(string message, bool? useAnimation);
    }
}
