/*
 * Drive shares kept in settings. List maps each share name to whether it is enabled.
 */
using System.Collections.Generic;
using Docker.Core.Di;

namespace Docker.WPF
{
    [ImplementedBy(typeof(SettingsBasedSharedDrives))]
    public interface ISharedDrives
    {
        Dictionary<string, bool> List();

        void UnShare(IEnumerable<string> sharesToDisable);

        void SetShared(string shareName, bool enabled);
    }
}
