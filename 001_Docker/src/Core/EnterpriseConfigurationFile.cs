using System.Collections.Generic;
using System.IO;
using Docker.Core.Di;
using Newtonsoft.Json;

namespace Docker.Core
{
    [ImplementedBy(typeof(EnterpriseConfigurationFileLoader))]
    public interface IEnterpriseConfigurationFileLoader
    {
        /// <summary>
        /// The administrator's configuration, or null when there is none.
        /// </summary>
        EnterpriseConfigurationFile Get();
    }

    public class EnterpriseConfigurationFileLoader : IEnterpriseConfigurationFileLoader
    {
        public EnterpriseConfigurationFile Get()
        {
            var file = Paths.EnterpriseConfigurationFile;
            return File.Exists(file) ? JsonConvert.DeserializeObject<EnterpriseConfigurationFile>(File.ReadAllText(file)) : null;
        }
    }

    /// <summary>
    /// A value that the administrator sets, and may lock so that the user's value gives way.
    /// </summary>
    public class LockableSetting<T>
    {
        [JsonProperty("locked")]
        public bool IsLocked { get; set; }

        [JsonProperty("value")]
        public T Value { get; set; }
    }

    public class LinuxVMConfiguration
    {
        public LockableSetting<string> DataFolder { get; set; }
    }

    /// <summary>
    /// The administrator's JSON file, e.g.
    /// {"versionPack": {"locked": true, "value": "19.03"}, "linuxVM": {"dataFolder": {"locked": true, "value": "D:\\vm"}},
    ///  "sharedDrives": {"locked": true, "value": {"C": true}}, "filesharingDirectories": {"value": ["%USERPROFILE%"]}}.
    /// </summary>
    public class EnterpriseConfigurationFile
    {
        public LockableSetting<string> VersionPack { get; set; }
        public LinuxVMConfiguration LinuxVM { get; set; }
        public LockableSetting<Dictionary<string, bool>> SharedDrives { get; set; }
        public LockableSetting<List<string>> FilesharingDirectories { get; set; }

        /// <summary>
        /// Each locked value replaces the caller's.
        /// </summary>
        public void OverrideLockedSettings(Settings settings)
        {
            if (VersionPack?.IsLocked == true)
            {
                settings.VersionPack = VersionPack.Value;
            }
            if (LinuxVM?.DataFolder?.IsLocked == true)
            {
                settings.DataFolder = LinuxVM.DataFolder.Value;
            }
            if (SharedDrives?.IsLocked == true)
            {
                settings.SharedDrives = SharedDrives.Value;
            }
        }
    }
}
