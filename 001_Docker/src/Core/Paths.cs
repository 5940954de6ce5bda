using System;
using System.IO;

namespace Docker.Core
{
    /// <summary>
    /// Folders and files of the installed program (the folder of the running executable) and of
    /// the machine-wide application data (%ProgramData%).
    /// </summary>
    public static class Paths
    {
        public static string InstallationFolder => AppDomain.CurrentDomain.BaseDirectory;

        public static string ResourcesPath => Path.Combine(InstallationFolder, "resources");

        public static string BinSymlinkFolder => Path.Combine(ResourcesPath, "bin");

        public static string DockerCloudProxyExe => Path.Combine(ResourcesPath, "com.docker.cloud-proxy.exe");

        public static string DockerWincred => Path.Combine(ResourcesPath, "bin", "docker-credential-wincred.exe");

        public static string ProgramData =>
            Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public static string CommonApplicationData => EnsureDirectoryIsCreated(Path.Combine(ProgramData, "DockerDesktop"));

        public static string HostInternalIpAddressFile => Path.Combine(CommonApplicationData, "host-internal-ip");

        public static string DefaultVmDataFolder => Path.Combine(CommonApplicationData, "vm-data");

        public static string DockerAdminExe => Path.Combine(InstallationFolder, "com.docker.admin.exe");

        public static string VersionPacksFolder => Path.Combine(CommonApplicationData, "version-packs");

        public static string EnterpriseConfigurationFile => Path.Combine(CommonApplicationData, "admin-settings.json");

        /// <summary>
        /// The executables in use, hard links to those of the enabled version pack.
        /// </summary>
        public static string ExecutablesFolder => Path.Combine(CommonApplicationData, "bin");

        public static string VersionPackDataRoot(string version) => Path.Combine(CommonApplicationData, "version-packs-data", version);

        /// <summary>
        /// The Windows daemon's data root when no version pack is in use.
        /// </summary>
        public static string DefaultWindowsDaemonDataRoot => Path.Combine(ProgramData, "Docker");

        public static string WindowsDaemonCertsFolder => Path.Combine(DefaultWindowsDaemonDataRoot, "certs.d");

        public static string WindowsDaemonConfigFile => Path.Combine(CommonApplicationData, "daemon.json");

        public static string FullPath(string folder, string file)
        {
            return Path.GetFullPath(Path.Combine(folder, file));
        }

        public static string EnsureDirectoryIsCreated(string folder)
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
