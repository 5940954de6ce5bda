/*
 * Removes a Windows container daemon's data root. DeleteDataRoot asks the Host Compute Service for
 * its compute systems as JSON. For each layer folder under containers and windowsfilter, it
 * terminates any runtime-template system that uses the folder and destroys the layer. It then
 * deletes the remaining subfolders and the root. A cli-plugins folder is kept, and when one is
 * present the root is kept too.
 */
using System;
using System.IO;
using Docker.Core;
using System.Linq;
using Microsoft.Windows.ComputeVirtualization;
using Newtonsoft.Json;

namespace Docker.Backend.Utils
{
    public static class WinDaemonUtils
    {
        private static readonly ILogger _logger = new Logger(typeof(WinDaemonUtils));

        /// <summary>
        /// This function attempts to unregister the given data root's layers using the HCS, otherwise
        /// removing them under the windows docker daemon may cause a bsod.
        /// </summary>
        public static void DeleteDataRoot(string dataRoot)
        {
            if (!Directory.Exists(dataRoot))
            {
                return;
            }

            var containersFolder = Path.Combine(dataRoot, "containers");
            var windowsFilterFolder = Path.Combine(dataRoot, "windowsfilter");

            // The compute systems are listed once, with an empty JSON query, and the list is
            // shared by both layer folders.
            HcsFactory.GetHcs().EnumerateComputeSystems("{}", out string systems);
            var stringReader = new StringReader(systems);
            var computeSystems = (ComputeSystem[]) new JsonSerializer().Deserialize(stringReader, typeof(ComputeSystem[]));
            DeleteLayersInFolder(containersFolder, computeSystems);
            DeleteLayersInFolder(windowsFilterFolder, computeSystems);

            var skipDeleteDataRoot = false;
            foreach (var folder in Directory.EnumerateDirectories(dataRoot))
            {
                // The name match ignores case, so a folder named CLI-Plugins is kept as well.
                if (string.Equals(Path.GetFileName(folder), "cli-plugins", StringComparison.InvariantCultureIgnoreCase))
                {
                    _logger.Info("skip deleting " + folder);
                    skipDeleteDataRoot = true;
                    continue;
                }
                
                try
                {
                    _logger.Info("deleting " + folder);
                    Directory.Delete(folder, true);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to delete directory {folder}: {ex.Message}");
                }
            }

            // When cli-plugins is present, the root and that folder survive. Otherwise the root is
            // removed recursively, which also takes anything left behind.
            if (!skipDeleteDataRoot)
            {
                try
                {
                    Directory.Delete(dataRoot, true);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to delete directory {dataRoot} : {ex.Message}");
                }
            }
        }

        private static void DeleteLayersInFolder(string folder, ComputeSystem[] systems)
        {
            // A missing containers or windowsfilter folder ends the walk silently; other
            // enumeration errors are logged. Each layer is handled on its own, so a failure on one
            // layer is logged and the walk goes on.
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(folder))
                {
                    try
                    {
                        foreach (var system in systems)
                        {
                            // A system is terminated when it is a runtime template whose image
                            // path contains the layer directory path as a substring.
                            if (system.IsRuntimeTemplate && system.RuntimeImagePath.Contains(dir))
                            {
                                _logger.Debug("removing " + system.Id);
                                var hcsTerminate = HcsFactory.GetHcs();
                                hcsTerminate.OpenComputeSystem(system.Id, out IntPtr systemHandle);
                                try
                                {
                                    hcsTerminate.TerminateComputeSystem(systemHandle, "");
                                }
                                finally
                                {
                                    // Closing in finally releases the handle even if termination
                                    // throws.
                                    hcsTerminate.CloseComputeSystem(systemHandle);
                                }
                            }
                        }

                        // The layer is destroyed after matching templates are terminated, whether
                        // or not any matched.
                        ContainerStorage.DestroyLayer(dir);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Failed to delete layer {dir}: {ex.Message}");
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to walk directory {folder}: {ex.Message}");
            }
        }

        private class ComputeSystem
        {
            /// <summary>
            /// Fields keep these defaults when the JSON omits them, so a system without
            /// RuntimeImagePath matches no layer.
            /// </summary>
            [JsonProperty("IsRuntimeTemplate")] public bool IsRuntimeTemplate = false;
            [JsonProperty("Id")] public string Id = "";
            [JsonProperty("RuntimeImagePath")] public string RuntimeImagePath = "";
        }
    }
}
