/*
 * Moves state left by an older install into the current layout. MigrateDiskPath turns an old VM
 * disk path into a data folder: it falls back to Hyper-V's default disk location when no path is
 * given and renames the disk to the standard name. Migrate moves the pki folder from the Docker
 * folder under common application data to the current location. Failures are logged and reported
 * as null, or the item is skipped, rather than thrown.
 */
using System;
using System.IO;
using System.Management;
using System.Linq;
using Docker.Core;


namespace Docker.Backend.Migration
{
    public class DefaultVHDLocationProvider : IDefaultVHDLocationProvider
    {
        public string GetDefaultVirtualHardDiskPath()
        {
            // Reads Hyper-V's configured default disk folder from WMI. First throws when no
            // settings instance exists.
            var hyperVManagementScope = new ManagementScope(@"root/virtualization/v2");
            using (var managementClass = new ManagementClass("Msvm_VirtualSystemManagementServiceSettingData") {Scope = hyperVManagementScope})
            {
                var managementObject = managementClass.GetInstances().OfType<ManagementObject>().First();
                return (string) managementObject.GetPropertyValue("DefaultVirtualHardDiskPath");
            }
        }
    }

    public class BackendAppMigrator : IBackendAppMigrator
    {
        private readonly ILogger _logger = new Logger(typeof(BackendAppMigrator));
        private readonly IDefaultVHDLocationProvider _vhdLocationProvider;
        private readonly IDiskPathHelper _diskPathHelper;

        public BackendAppMigrator(IDefaultVHDLocationProvider vhdLocationProvider, IDiskPathHelper diskPathHelper)
        {
            _vhdLocationProvider = vhdLocationProvider;
            _diskPathHelper = diskPathHelper;
        }

        /// <summary>
        /// Resolved again from the environment on every access.
        /// </summary>
        public static string OldCommonApplicationData =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Docker");

        public void Migrate()
        {
            MigrateApplicationData();
        }

        public string MigrateDiskPath(string diskPath)
        {
            try
            {
                var fullDiskPath = diskPath;

                // With no old path, the legacy default is assumed: MobyLinuxVM.vhdx in Hyper-V's
                // default virtual disk folder.
                if (string.IsNullOrEmpty(fullDiskPath))
                {
                    var defaultVhd = _vhdLocationProvider.GetDefaultVirtualHardDiskPath();
                    fullDiskPath = Paths.FullPath(defaultVhd, "MobyLinuxVM.vhdx");
                }

                if (!File.Exists(fullDiskPath))
                {
                    _logger.Info($"disk not found at {fullDiskPath}, setting dataFolder to {Paths.DefaultVmDataFolder}");
                    // A missing disk is not treated as an error; the default VM data folder is
                    // returned instead.
                    return Paths.DefaultVmDataFolder;
                }

                fullDiskPath = _diskPathHelper.GetValidatedDiskPath(fullDiskPath);

                var diskFolder = Path.GetDirectoryName(fullDiskPath);
                _logger.Info($"Disk found at {fullDiskPath}. Using {diskFolder} as dataFolder");

                var diskName = Path.GetFileName(fullDiskPath);
                // Example: D:\VMs\old.vhdx is renamed to VhdxName in D:\VMs, and D:\VMs is
                // returned. If a file with that name already exists, the old disk is left as it is
                // and the folder is still returned.
                if (!diskName.Equals(DiskPathHelper.VhdxName))
                {
                    _logger.Info($"Old diskName was not default ({diskName}). Renaming disk");
                    Paths.EnsureDirectoryIsCreated(diskFolder);

                    var newDiskPath = Path.Combine(diskFolder, DiskPathHelper.VhdxName);
                    if (!File.Exists(newDiskPath))
                    {
                        File.Move(fullDiskPath, newDiskPath);
                    }
                }

                return diskFolder;
            }
            catch (Exception ex)
            {
                // Any failure, including one from the WMI lookup or from validation, yields null
                // instead of an exception.
                _logger.Warning($"Could not migrate disk path {diskPath}: {ex.Message}");
                return null;
            }
        }

        void MigrateApplicationData()
        {
            var items = new[] { "pki" };
            foreach (var item in items)
            {
                var oldFolder = Path.Combine(OldCommonApplicationData, item);
                var newFolder = Path.Combine(Paths.CommonApplicationData, item);
                // The move happens only when the new folder is absent, so an existing pki folder
                // is never overwritten and a second run does nothing.
                if (Directory.Exists(oldFolder) && !Directory.Exists(newFolder))
                {
                    try
                    {
                        Directory.Move(oldFolder, newFolder);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Could not migrate folder {item}: {ex.Message}");
                    }
                }
            }
        }
    }
}
