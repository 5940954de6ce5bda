using Docker.Core;
using Docker.Core.Di;
using Docker.Core.VersionPacks;
using System.Collections.Generic;

namespace Docker.Backend.VersionPacks  {
    /// <summary>
    /// Versions and pack names are plain strings. UninstallVersionPack and GetVersionPackInfos also
    /// accept a path.
    /// </summary>
    [ImplementedBy(typeof(VersionPacksManager))]
    public interface IVersionPacksManager {
        /// <summary>
        /// Extracts the specified version pack archive into the appropriate installed version packs directory
        /// </summary>
        VersionPackInstallResult InstallVersionPack(string archivePath);

        /// <summary>
        /// Enables the specified version pack
        /// </summary>
        void EnableVersionPack(string version, Settings settings);

        /// <summary>
        /// Uninstalls the version pack specified by <paramref name="pathOrName"/>
        /// </summary>
        string UninstallVersionPack(string pathOrName, bool force);

        /// <summary>
        /// Unlike UninstallVersionPack, this takes no force flag and returns nothing.
        /// </summary>
        void UninstallAll();

        /// <summary>
        /// Gets the version pack manifest from the specified archive or installation directory
        /// </summary>
        VersionPackManifest GetVersionPackInfos(string pathOrName);

        List<string> GetInstalledVersionPacks();

        /// <exception cref="DockerException" />
        void CheckVersionPack(string version);
    }
}
