using Docker.Core.Di;

namespace Docker.Backend.Migration {
    [ImplementedBy(typeof(BackendAppMigrator))]
    public interface IBackendAppMigrator
    {
        /// <summary>
        /// Migrates the backend app and data if required
        /// </summary>
        void Migrate();

        /// <summary>
        /// Migrates the paths for the specified disk (if required)
        /// </summary>
        /// <returns>The new path if migrated or the original path otherwise</returns>
        string MigrateDiskPath(string oldDiskPath);
    }


    [ImplementedBy(typeof(DefaultVHDLocationProvider))]
    public interface IDefaultVHDLocationProvider
    {
        /// <summary>
        /// Gets the default path for the virtual disk of the VM
        /// </summary>
        string GetDefaultVirtualHardDiskPath();
    }
}
