/*
 * Exposes Hyper-V VM operations over HTTP under the "hyperv" prefix, forwarding each request to
 * the injected services. Start calls Install on the GUIDs service before starting the VM, and
 * destroy calls Remove after deleting it. Stop compacts the VM's disk once the VM has stopped, and
 * treats several failure types as success. Other endpoints check virtualization, report a disk's
 * maximum size, and move data disk files and subfolders to a new directory unless enterprise
 * configuration locks that location.
 */
using Docker.Core;
using Docker.Core.BackendAPI;
using Microsoft.Management.Infrastructure;
using SimCim.Root.Virtualization.V2;
using System;
using System.IO;
using System.Net.Http;
using System.Web.Http;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("hyperv")]
    public class HyperVAPIController : ApiController
    {
        readonly IHyperV _hyperV;
        readonly IHyperVGuids _hyperVGuids;
        readonly IHyperVInfrastructure _hyperVInfrastructure;
        readonly IDiskPathHelper _diskPathHelper;
        readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly ILogger _logger = new Logger(typeof(HyperVAPIController));

        /// <summary>
        /// Arguments are stored without null checks, so a missing dependency only fails when an
        /// endpoint that uses it runs.
        /// </summary>
        public HyperVAPIController(IHyperV hyperV, IHyperVGuids hyperVGuids, IHyperVInfrastructure hyperVInfrastructure,
            IDiskPathHelper diskPathHelper,
            IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            _hyperV = hyperV;
            _hyperVGuids = hyperVGuids;
            _hyperVInfrastructure = hyperVInfrastructure;
            _diskPathHelper = diskPathHelper;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
        }

        [Route("create"), HttpPost]
        public async System.Threading.Tasks.Task CreateVMAsync([FromBody] CreateVMRequest request)
        {
            // A request with no body binds as null and throws here before reaching the service.
            await _hyperV.CreateOrConfigureAsync(request.Settings, request.ConfigISOPath);
        }

        [Route("start"), HttpPost]
        public async System.Threading.Tasks.Task<string> StartAsync([FromBody] Settings settings)
        {
            // We have to install also in "start" as existing Toolbox users (see issue #25229)
            // will not do "create" where we call Install first, but only "start".
            _hyperVGuids.Install();
            // The cancellation token is the OWIN request's CallCancelled, so a client disconnect
            // can cancel the start.
            await _hyperV.StartAsync(settings, Request.GetOwinContext().Request.CallCancelled);
            // The VM ID is read only after the start has completed.
            return _hyperV.GetVMID();
        }

        [Route("stop"), HttpPost]
        public async System.Threading.Tasks.Task StopAsync()
        {
            try
            {
                // Compaction is reached only if the stop does not throw.
                await _hyperV.StopAsync();

                // Processing when stopped successfully
                string path = (await _hyperVInfrastructure.GetVMInfoAsync())?.VHDPath;
                // Compaction is skipped if either the VM info or its VHD path is null.
                if (path != null)
                {
                    await _hyperVInfrastructure.CompactVHDAsync(path, CompactVHDMode.Quick);
                }
            }
            catch (VMInvalidStateMustRecreateException)
            {
                // The client sees a successful stop for this exception.
                return;
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException is also reported as a successful stop.
                return;
            }
            catch (CimException ex)
            {
                // Only an InvalidNamespace CIM error is swallowed; every other CIM error is
                // rethrown to the caller.
                if (ex.NativeErrorCode != NativeErrorCode.InvalidNamespace)
                {
                    throw;
                }
            }
        }

        [Route("check-virtualization"), HttpGet]
        public void CheckVirtualizationEnabled()
        {
            // This method raises exception if the check fails
            _hyperV.CheckHyperVState();
        }

        [Route("destroy"), HttpPost]
        public async System.Threading.Tasks.Task DestroyAsync([FromBody] DestroyVMRequest request)
        {
            // If the destroy throws, Remove is skipped.
            await _hyperV.DestroyAsync(request.KeepDisk, request.Settings);
            _hyperVGuids.Remove();
        }

        [Route("vhdx-size"), HttpGet]
        public long TryGetVhdxSize(string path)
        {
            try
            {
                // The caller's path goes through the disk path helper before the VHD settings are
                // queried.
                MsvmVirtualHardDiskSettingData imageInfo = _hyperVInfrastructure.GetVhdSettingData(_diskPathHelper.GetValidatedDiskPath(path));
                if (imageInfo.MaxInternalSize != null)
                {
                    return (long)imageInfo.MaxInternalSize.Value;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to get {path} size: {ex.Message}\n{ex.StackTrace}");
            }
            // -1 is returned when no size is known, whether MaxInternalSize was null or any
            // exception was logged.
            return -1;
        }

        [Route("move-data-folder"), HttpPost]
        public void MoveDataFolder([FromBody] MoveDataFolderRequest request)
        {
            // Check if admin locked the DataFolder location
            EnterpriseConfigurationFile enterpriseConfigurationFile = _enterpriseConfigurationFileLoader.Get();
            // The comparison with true is needed because the null-conditional chain yields a
            // bool?; a missing file or any missing section counts as unlocked.
            if (enterpriseConfigurationFile?.LinuxVM?.DataFolder?.IsLocked == true)
            {
                throw new DockerException("Administrator has locked the DataFolder location");
            }

            // Move the Vhdx file of the data folder
            // When a file with the same name exists, it is deleted first and the file is moved
            Directory.CreateDirectory(request.NewDir);
            // Only top-level files are scanned, and only those named DiskPathHelper.VhdxName are
            // moved.
            foreach (string file in Directory.EnumerateFiles(request.OldDir))
            {
                if (new FileInfo(file).Name != DiskPathHelper.VhdxName)
                {
                    continue;
                }

                string newFilePath = Path.Combine(request.NewDir, Path.GetFileName(file));
                if (File.Exists(newFilePath))
                {
                    try
                    {
                        File.Delete(newFilePath);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Error deleting file {newFilePath}: {ex.Message}");
                        // If an existing destination file cannot be deleted, the source file is
                        // skipped and stays in the old folder.
                        continue;
                    }
                }

                // Move file from old folder to new destination folder if the file does not existed before or failed to delete
                if (!File.Exists(newFilePath))
                {
                    try
                    {
                        File.Move(file, newFilePath);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Error moving file {file} to {newFilePath}: {ex.Message}");
                    }
                }
            }
            
            // For subfolders that hold a Vhdx file
            foreach (string directory in Directory.EnumerateDirectories(request.OldDir))
            {
                // A subfolder qualifies only if it directly contains a file named VhdxName; nested
                // folders are not searched.
                if (Directory.GetFiles(directory, DiskPathHelper.VhdxName).Length == 0)
                {
                    continue;
                }

                string newFilePath = Path.Combine(request.NewDir, Path.GetFileName(directory));
                if (Directory.Exists(newFilePath))
                {
                    try
                    {
                        // This non-recursive delete fails on a non-empty folder, so an occupied
                        // destination is logged and the source folder is skipped.
                        Directory.Delete(newFilePath);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Error deleting folder {newFilePath}: {ex.Message}");
                        continue;
                    }
                }

                // Move folder from old folder to new destination folder if the folder does not existed before or failed to delete
                if (!Directory.Exists(newFilePath))
                {
                    try
                    {
                        // The VisualBasic MoveDirectory is used instead of Directory.Move, which
                        // fails when the source and destination are on different volumes.
                        Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(directory, newFilePath);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Error moving folder {directory} to {newFilePath}: {ex.Message}");
                    }
                }
            }
        }
    }
}
