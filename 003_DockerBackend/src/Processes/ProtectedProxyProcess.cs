/*
 * Launches and stops com.docker.proxy.exe for a connecting client. Start builds one command line
 * from the daemon pipe name, KubernetesArgs and CommonArgs. It also builds an environment copied
 * from this process, with the home, app-data and kubeconfig paths pointed at the client's profile,
 * which is found from the client's token through userenv. When enterprise file-sharing directories
 * are configured, they are passed in an environment variable with the per-user placeholders filled
 * in.
 */
using Microsoft.Management.Infrastructure;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Docker.Core;

namespace Docker.Backend.Processes
{
    public class ProtectedProxyProcess : IProtectedProxyProcess
    {
        private readonly IDynamicPaths _dynamicPaths;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        /// <summary>
        /// Start and Stop both act on this single ExternalProcess wrapper.
        /// </summary>
        private readonly ExternalProcess _process;

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetUserProfileDirectory(IntPtr hToken, StringBuilder path, ref int dwSize);

        public ProtectedProxyProcess(IDynamicPaths dynamicPaths,
            IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            _dynamicPaths = dynamicPaths;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _process = new ExternalProcess(typeof(ProtectedProxyProcess), "com.docker.proxy.exe", true);
        }

        string CommonArgs(Settings settings)
        {
            // Without the TCP setting, this slot is an empty string that is still joined into the
            // argument list.
            var withTCP = settings.ExposeDockerAPIOnTCP2375
                ? "-exposeTcp=localhost:2375"
                : string.Empty;

            var ipHelper = new IpHelper();

            var hostNames = "-host-names host.docker.internal,docker.for.win.host.internal,docker.for.win.localhost";
            var gatewayNames = "-gateway-names gateway.docker.internal,docker.for.win.gateway.internal,docker.for.win.http.internal";
            var vmNames = "-vm-names vm.docker.internal,docker-for-desktop,docker-desktop,kubernetes.docker.internal";
            var hostIp = "-host-ip " + ipHelper.VpnkitHostIp(settings);
            var gatewayIp = "-gateway-ip " + ipHelper.VpnkitGatewayIp(settings);
            var vmIp = "-vm-ip " + ipHelper.VpnkitLowestIp(settings);
            // The path is quoted so a pki path with spaces stays one argument.
            var pki = "-pki \"" + _dynamicPaths.GetPkiFolder(settings) + "\"";
            var injectHosts = "-inject-hosts=false";

            var s = new[] { withTCP, hostNames, gatewayNames, vmNames, hostIp, gatewayIp, vmIp, pki, injectHosts };
            return string.Join(" ", s);
        }

        private string KubernetesArgs(Settings settings)
        {
            // Kubernetes is flagged only when it is enabled and Linux containers are in use; with
            // Windows containers the flag is dropped even if Kubernetes is on.
            var argsKubeEnabled = (settings.KubernetesEnabled && !settings.UseWindowsContainers) ? "-kubernetesEnabled " : "";
            var dockerExe = _dynamicPaths.GetDockerExe();
            return argsKubeEnabled + " -dockerExe \"" + dockerExe + "\"";
        }

        IDictionary<string, string> GetEnvVars(WindowsIdentity identity)
        {
            var res = new Dictionary<string, string>();
            foreach (DictionaryEntry kv in Environment.GetEnvironmentVariables())
            {
                if (kv.Key is string k && kv.Value is string v)
                {
                    res[k] = v;
                }
            }

            var userProfilePath = GetUserProfilePath(identity.Token);
            // These values replace the ones inherited from this process, so the proxy sees the
            // client's profile.
            res["HOME"] = userProfilePath;
            res["APPDATA"] = Path.Combine(userProfilePath, "AppData", "Roaming");
            res["LOCALAPPDATA"] = Path.Combine(userProfilePath, "AppData", "Local");
            if (!res.ContainsKey("KUBECONFIG"))
            {
                // Specify KUBECONFIG variable for proxy process only if KUBECONFIG doesn't exist. Otherwise,
                // proxy will be forced to watch the KUBECONFIG file that may cause problems when KUBECONFIG files are managed
                // by external softwares.
                res["KUBECONFIG"] = Path.Combine(userProfilePath, ".kube", "config");
            }

            var configurationFile = _enterpriseConfigurationFileLoader.Get();
            if (configurationFile != null)
            {
                // Replace %USERPROFILE% and %USERNAME% by the user profile path and the username in file-sharing directories:
                res["DOCKER_DESKTOP_FILESHARING_DIRECTORIES"] = string.Join("|", configurationFile.FilesharingDirectories.Value)
                    .Replace("%USERPROFILE%", userProfilePath)
                    .Replace("%USERNAME%", identity.Name);
            }

            return res;
        }

        /// <summary>
        /// This function retrieves the user home directory path from the windows API.
        /// </summary>
        private static string GetUserProfilePath(IntPtr hToken)
        {
            // Two-call pattern: the first call, with no buffer, only reports the required size in
            // dwSize; the second call fills a buffer of that size.
            int dwSize = 0;
            GetUserProfileDirectory(hToken, null, ref dwSize);
            StringBuilder profilePath = new StringBuilder(dwSize);
            if (!GetUserProfileDirectory(hToken, profilePath, ref dwSize))
            {
                Console.Error.WriteLine("Cannot retrieve profile path. Error: " + Marshal.GetLastWin32Error());
                // On failure, HOME becomes empty and APPDATA and LOCALAPPDATA become relative
                // paths such as AppData\Roaming.
                return "";
            }
            return profilePath.ToString();
        }

        public void Start(Settings settings, string daemonNamedPipe, WindowsIdentity clientIdentity)
        {
            // For a pipe name p this yields -daemonNamedPipe=\\.\pipe\p, then the Kubernetes and
            // common arguments; --windows-containers is always appended.
            var args = $"-daemonNamedPipe=\\\\.\\pipe\\{daemonNamedPipe}" +
                       $" {KubernetesArgs(settings)}" +
                       $" {CommonArgs(settings)}" +
                       $" --windows-containers";

            _process.Start(args, null, GetEnvVars(clientIdentity));
        }

        public void Stop()
        {
            _process.Stop();
        }
    }
}
