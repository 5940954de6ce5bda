/*
 * Exposes shared drives as the SharedDrives map in the stored settings. Listing reads the map from
 * freshly loaded settings. Every change goes through SaveChanges with the analytics object passed
 * along.
 */
using System.Collections.Generic;
using Docker.Core;
using Docker.WPF.Tracking;

namespace Docker.WPF
{
    public class SettingsBasedSharedDrives : ISharedDrives
    {
        private readonly ISettingsLoader _settingsLoader;
        private readonly IAnalytics _analytics;

        public SettingsBasedSharedDrives(ISettingsLoader settingsLoader, IAnalytics analytics)
        {
            _settingsLoader = settingsLoader;
            _analytics = analytics;
        }

        public Dictionary<string, bool> List()
        {
            var settings = _settingsLoader.Get();
            return settings.SharedDrives;
        }

        public void UnShare(IEnumerable<string> sharesToDisable)
        {
            _settingsLoader.SaveChanges(settings =>
            {
                // Unsharing sets the entry to false instead of removing it. A name missing from
                // the map is added as false, because the dictionary indexer adds missing keys.
                foreach (var shareToDisable in sharesToDisable)
                    settings.SharedDrives[shareToDisable] = false;
            }, _analytics);
        }

        public void SetShared(string shareName, bool enabled)
        {
            // The indexer also adds a drive name that isn't in the map yet.
            _settingsLoader.SaveChanges(settings => settings.SharedDrives[shareName] = enabled, _analytics);
        }
    }
}
