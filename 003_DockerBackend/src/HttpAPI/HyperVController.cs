/*
 * Serves the backend's Hyper-V VM lifecycle over HTTP: create, start, stop, destroy, a
 * virtualization check, a disk-size query and a data-folder move. Most actions pass request
 * settings to the injected Hyper-V service. Start calls Install on the injected GUID helper before
 * starting, and destroy calls Remove after destroying. Stop tolerates a VM that is missing or must
 * be recreated, and compacts the disk only after a clean stop. The size query and the folder move
 * work on the file system directly and log failures for single items instead of failing the
 * request.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Docker.Backend.HyperV;
using Docker.Core;
using Docker.Core.BackendAPI;
using Microsoft.Management.Infrastructure;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("hyperv")]
    public class HyperVController : ApiController
    {
        private readonly IHyperV _hyperV;
        private readonly IHyperVGuids _hyperVGuids;
        private readonly IHyperVInfrastructure _hyperVInfrastructure;
        private readonly IDiskPathHelper _diskPathHelper;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;

        private readonly ILogger _logger = new Logger(typeof(HyperVController));

        public HyperVController(IHyperV hyperV, IHyperVGuids hyperVGuids, IHyperVInfrastructure hyperVInfrastructure,
            IDiskPathHelper diskPathHelper, IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            _hyperV = hyperV;
            _hyperVGuids = hyperVGuids;
            _hyperVInfrastructure = hyperVInfrastructure;
            _diskPathHelper = diskPathHelper;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
        }

        [Route("create")]
        [HttpPost]
        public async Task CreateVMAsync([FromBody] CreateVMRequest request)
        {
            // Only the data folder, CPU count, memory and disk size from the settings reach the
            // Hyper-V service; memory and disk sizes are in MiB.
            await _hyperV.CreateOrConfigureAsync(request.Settings.DataFolder, request.Settings.Cpus, request.Settings.MemoryMiB, request.Settings.DiskSizeMiB);
        }

        [Route("start")]
        [HttpPost]
        public async Task<string> StartAsync([FromBody] Settings settings)
        {
            // GUIDs are installed before the start is attempted. The OWIN CallCancelled token lets
            // a client that drops the connection cancel a start that is still running.
            _hyperVGuids.Install();
            await _hyperV.StartAsync(this.Request.GetOwinContext().Request.CallCancelled);
            return _hyperV.GetVMID();
        }

        [Route("stop")]
        [HttpPost]
        public async Task StopAsync()
        {
            try
            {
                // Compaction runs only if stop returned without throwing; a failure in either call
                // falls through to the filters below.
                await _hyperV.StopAsync();
                await _hyperVInfrastructure.CompactVHDAsync(CompactVHDMode.Quick);
            }
            catch (VMInvalidStateMustRecreateException)
            {
                // Ignore exception, as the VM will be recreated at next startup.
            }
            catch (InvalidOperationException)
            {
                // Ignore error if VM does not exist
            }
            catch (CimException ex)
            {
                // Only a CIM error with the InvalidNamespace code is swallowed; any other CIM
                // error is rethrown by the bare throw with its original stack.
                if (ex.NativeErrorCode != NativeErrorCode.InvalidNamespace)
                {
                    throw;
                }
            }
        }

        [Route("check-virtualization")]
        [HttpGet]
        public void CheckVirtualizationEnabled()
        {
            _hyperV.CheckHyperVState();
        }

        [Route("destroy")]
        [HttpPost]
        public async Task DestroyAsync([FromBody] DestroyVMRequest request)
        {
            // Remove runs only after destroy succeeds, so a failing destroy leaves the GUIDs
            // installed.
            await _hyperV.DestroyAsync(request.KeepDisk, request.Settings.DataFolder);
            _hyperVGuids.Remove();
        }

        [Route("vhdx-size")]
        [HttpGet]
        public long TryGetVhdxSize(string path)
        {
            // First, check that the file does exist (to avoid irrelevant errors in the future steps):
            if (!File.Exists(path))
            {
                // -1 is the sentinel for every failure: a missing file, a validation or lookup
                // error, or a disk that reports no maximum size.
                return -1;
            }

            try
            {
                // The validated path replaces the input, so once this step succeeds the error log
                // below shows the validated path.
                path = _diskPathHelper.GetValidatedDiskPath(path);
                var disk = _hyperVInfrastructure.GetVhdSettingData(path);
                if (disk.MaxInternalSize != null)
                {
                    return (long)(ulong)disk.MaxInternalSize;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to get {path} size: {ex.Message}\n{ex.StackTrace}");
            }

            return -1;
        }

        [Route("move-data-folder")]
        [HttpPost]
        public void MoveDataFolder([FromBody] MoveDataFolderRequest request)
        {
            var enterpriseConfiguration = _enterpriseConfigurationFileLoader.Get();
            // The lock check runs before any directory is created. A missing configuration, or a
            // missing level inside it, counts as unlocked.
            if (enterpriseConfiguration?.LinuxVM?.DataFolder?.IsLocked == true)
            {
                throw new DockerException("Administrator has locked the DataFolder location");
            }

            Directory.CreateDirectory(request.NewDir);

            // Move vm disk, skip other files
            foreach (var f in Directory.EnumerateFiles(request.OldDir))
            {
                var fi = new FileInfo(f);
                // At the top level only the file named DiskPathHelper.VhdxName is moved; every
                // other file stays in the old folder.
                if (fi.Name != DiskPathHelper.VhdxName)
                {
                    continue;
                }

                var newPath = Path.Combine(request.NewDir, Path.GetFileName(f));

                if (File.Exists(newPath))
                {
                    try
                    {
                        // An existing disk at the destination is replaced. If it can't be deleted,
                        // the source disk stays where it is.
                        File.Delete(newPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Error deleting file {newPath}: {ex.Message}");
                        continue;
                    }
                }

                if (File.Exists(newPath))
                {
                    continue;
                }

                try
                {
                    File.Move(f, newPath);
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Error moving file {f} to {newPath}: {ex.Message}");
                }
            }

            // Move data folders
            foreach (var folder in Directory.EnumerateDirectories(request.OldDir))
            {
                // data folders have a disk.vhdx underneath
                if (Directory.GetFiles(folder, DiskPathHelper.VhdxName).Length == 0)
                {
                    continue;
                }

                // Only subfolders that hold a VhdxName file directly are moved, because GetFiles
                // does not recurse here. Each keeps its folder name under the new directory.
                var newPath = Path.Combine(request.NewDir, Path.GetFileName(folder));

                if (Directory.Exists(newPath))
                {
                    try
                    {
                        // This delete is not recursive, so it only removes an empty folder. A
                        // non-empty folder throws, the error is logged and the source folder stays
                        // where it is.
                        Directory.Delete(newPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Error deleting folder {newPath}: {ex.Message}");
                        continue;
                    }
                }

                if (Directory.Exists(newPath))
                {
                    continue;
                }

                try
                {
                    // FileSystem.MoveDirectory, unlike Directory.Move, can move a tree to another
                    // volume, for example from C: to D:.
                    Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(folder, newPath);
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Error moving folder {folder} to {newPath}: {ex.Message}");
                }
            }
        }
    }
}
