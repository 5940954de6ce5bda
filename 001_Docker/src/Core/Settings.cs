using System.Collections.Generic;

namespace Docker.Core
{
    /// <summary>
    /// The user's settings, as the front end keeps them and sends them to the service.
    /// </summary>
    public class Settings
    {
        public bool UseWindowsContainers { get; set; }
        public bool KubernetesEnabled { get; set; }
        public bool ExposeDockerAPIOnTCP2375 { get; set; }
        public string VersionPack { get; set; }
        public string VpnKitCIDR { get; set; } = "192.168.65.0/28";

        /// <summary>
        /// The Linux VM: its folder (null: Paths.DefaultVmDataFolder), processors, memory and disk size.
        /// </summary>
        public string DataFolder { get; set; }
        public int Cpus { get; set; } = 2;
        public int MemoryMiB { get; set; } = 2048;
        public int DiskSizeMiB { get; set; } = 65536;

        public string DaemonOptions { get; set; } = "{}";
        public string WindowsDaemonOptions { get; set; } = "{}";
        public string SysCtlConf { get; set; } = "";

        public Dictionary<string, bool> SharedDrives { get; set; } = new Dictionary<string, bool>();
        public bool SwarmFederationExplicitlyLoggedOut { get; set; }

        /// <summary>
        /// True: the manual proxies below; false: the system's proxy.
        /// </summary>
        public bool ProxyHttpMode { get; set; }
        public string OverrideProxyHttp { get; set; }
        public string OverrideProxyHttps { get; set; }
        public string OverrideProxyExclude { get; set; }
    }
}
