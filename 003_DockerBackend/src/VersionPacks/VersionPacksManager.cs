/*
 * Installs, enables and removes version packs. Installing reads the manifest from the archive to
 * name the target folder, then extracts everything into it. Enabling takes down the executables
 * folder's links into the installed packs and links the chosen pack's executables in. Uninstalling
 * deletes a pack's folder, and first drops its links when forced. CheckVersionPack guards enable
 * and uninstall: a version counts as installed only if its folder exists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Docker.Backend.Utils;
using Docker.Core;
using Docker.Core.VersionPacks;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace Docker.Backend.VersionPacks
{
    /// <summary>
    /// A version pack is a zip archive (.ddvp) holding manifest.json and the pack's executables.
    /// Installed packs live in a folder per version under Paths.VersionPacksFolder; the enabled
    /// pack's executables are hard-linked into Paths.ExecutablesFolder.
    /// </summary>
    public class VersionPacksManager : IVersionPacksManager
    {
        private const string ManifestName = "manifest.json";

        private readonly ILogger _logger = new Logger(typeof(VersionPacksManager));

        public VersionPackInstallResult InstallVersionPack(string archivePath)
        {
            // The manifest's Version names the folder, so installing the same version again
            // extracts into the existing folder.
            var manifest = GetVersionPackInfos(archivePath);
            var folder = Path.Combine(Paths.VersionPacksFolder, manifest.Version);
            new FastZip().ExtractZip(archivePath, folder, null);
            _logger.Info($"Version pack {manifest.Version} installed in {folder}");
            return new VersionPackInstallResult { Version = manifest.Version };
        }

        /// <summary>
        /// The settings' version pack, which the administrator's lock may have set, wins over the
        /// asked one.
        /// </summary>
        public void EnableVersionPack(string version, Settings settings)
        {
            // A null settings object or a null VersionPack falls back to the argument.
            version = settings?.VersionPack ?? version;
            CheckVersionPack(version);
            // Every installed pack's folder is passed, not just the previous pack's, before the
            // chosen pack's links are created.
            SymlinkUtils.UninstallHardLinks(Paths.ExecutablesFolder, InstalledFolders(), true, true);
            SymlinkUtils.CreateHardLinksForExecutables(Path.Combine(Paths.VersionPacksFolder, version), Paths.ExecutablesFolder, true);
            _logger.Info($"Version pack {version} enabled");
        }

        /// <summary>
        /// With force, the pack's executables in use go too.
        /// </summary>
        public string UninstallVersionPack(string pathOrName, bool force)
        {
            // Takes the last path segment, so both "C:\packs\18.09\" and "18.09" give 18.09. The
            // trailing separator is trimmed first because GetFileName returns empty for a path
            // that ends in one.
            var version = Path.GetFileName(pathOrName.TrimEnd(Path.DirectorySeparatorChar));
            CheckVersionPack(version);
            var folder = Path.Combine(Paths.VersionPacksFolder, version);
            if (force)
            {
                // Without force, links into this pack stay in the executables folder. A hard link
                // keeps its file's data, so those links still work after the folder is deleted.
                SymlinkUtils.UninstallHardLinks(Paths.ExecutablesFolder, new List<string> { folder }, true, true);
            }
            Directory.Delete(folder, true);
            return version;
        }

        public void UninstallAll()
        {
            SymlinkUtils.UninstallHardLinks(Paths.ExecutablesFolder, InstalledFolders(), true, true);
            foreach (var folder in InstalledFolders())
            {
                Directory.Delete(folder, true);
            }
        }

        public VersionPackManifest GetVersionPackInfos(string pathOrName)
        {
            // An existing file is read as a zip archive. Otherwise the argument is either a pack
            // folder or a version name under Paths.VersionPacksFolder.
            if (File.Exists(pathOrName))
            {
                using (var archive = new ZipFile(pathOrName))
                {
                    var entry = archive.GetEntry(ManifestName) ?? throw new DockerException($"{pathOrName} holds no {ManifestName}");
                    using (var reader = new StreamReader(archive.GetInputStream(entry)))
                    {
                        return JsonConvert.DeserializeObject<VersionPackManifest>(reader.ReadToEnd());
                    }
                }
            }
            var folder = Directory.Exists(pathOrName) ? pathOrName : Path.Combine(Paths.VersionPacksFolder, pathOrName);
            return JsonConvert.DeserializeObject<VersionPackManifest>(File.ReadAllText(Path.Combine(folder, ManifestName)));
        }

        public List<string> GetInstalledVersionPacks()
        {
            return InstalledFolders().Select(Path.GetFileName).ToList();
        }

        public void CheckVersionPack(string version)
        {
            // Null and empty versions are rejected first. Path.Combine would throw on null, and an
            // empty name would resolve to the packs folder itself, which exists and would pass the
            // check.
            if (string.IsNullOrEmpty(version) || !Directory.Exists(Path.Combine(Paths.VersionPacksFolder, version)))
            {
                throw new DockerException($"Version pack {version} is not installed");
            }
        }

        private static List<string> InstalledFolders()
        {
            // A missing packs folder means no packs are installed, not an error.
            return Directory.Exists(Paths.VersionPacksFolder) ? Directory.GetDirectories(Paths.VersionPacksFolder).ToList() : new List<string>();
        }
    }
}
