/*
 * Loads, saves and deletes the app settings. SaveChanges takes a delegate that changes the
 * settings; the login window passes null analytics.
 */
using System;
using Docker.Core;
using Docker.Core.Di;
using Docker.WPF.Tracking;

namespace Docker.WPF
{
    [ImplementedBy(typeof(SettingsLoader))]
    public interface ISettingsLoader
    {
        Settings Get();

        string GetAsJson();

        void SaveChanges(Action<Settings> changes, IAnalytics analytics);

        void Delete(bool keepCurrentEngineInfo = false);

        bool IsFirstLaunchOrHasExecutableChanged();
    }
}
