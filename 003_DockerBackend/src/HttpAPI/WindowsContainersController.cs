/*
 * Serves the windowscontainers HTTP routes that run the Windows Docker daemon's lifecycle. Start
 * copies the caller's certificates into the daemon certs folder through WriteCert, kills any
 * lingering daemon, starts the daemon with the edition flag, and then starts the localhost
 * forwarder. Stop undoes this in reverse order. Destroy deletes the daemon data root, and two
 * further routes start and stop the protected proxy for the calling user.
 */
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Http;
using Docker.Backend.Features;
using Docker.Backend.Processes;
using Docker.Backend.Utils;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Features;

namespace Docker.Backend.HttpAPI {
    [RoutePrefix("windowscontainers")]
    public class WindowsContainersController : ApiController {
        readonly ICertd _certd;
        readonly IContainerEngineHelper _containerEngineHelper;
        readonly IWindowsDockerDaemon _windowsDockerDaemon;
        readonly IEdition _edition;
        readonly ILocalhostForwarder _localhostForwarder;
        readonly IProtectedProxyProcess _protectedProxy;

        /// <exception cref="DockerException" />
        public WindowsContainersController(ICertd certd, IContainerEngineHelper containerEngineHelper, IWindowsDockerDaemon windowsDockerDaemon, IEdition edition, ILocalhostForwarder localhostForwarder, IProtectedProxyProcess protectedProxy)
        {
            _certd = certd;
            _containerEngineHelper = containerEngineHelper;
            _windowsDockerDaemon = windowsDockerDaemon;
            _edition = edition;
            _localhostForwarder = localhostForwarder;
            _protectedProxy = protectedProxy;
        }

        /// <exception cref="DockerException" />
        [Route("start"), HttpPost]
        public void Start([FromBody] WindowsContainerStartRequest request) {
            // Certd is handed WriteCert to do the writes, so the source files are read under the
            // caller's identity.
            _certd.Copy(request.UserCertsDirectory, Paths.WindowsDaemonCertsFolder, "", new Certd.WriteDelegate(WriteCert));
            _containerEngineHelper.ForceKillLingeringDaemon(Paths.CommonApplicationData);
            _windowsDockerDaemon.Start(request.Settings, request.DaemonJSON, _edition.IsEnterprise());
            // Runs only after the daemon start returns; if that throws, the forwarder is not
            // started.
            _localhostForwarder.Start();
        }

        /// <exception cref="DockerException" />
        [Route("stop"), HttpPost]
        public void Stop() {
            // The forwarder is stopped before the daemon, the reverse of Start.
            _localhostForwarder.Stop();
            _windowsDockerDaemon.Stop();
        }

        /// <exception cref="DockerException" />
        [Route("destroy"), HttpPost]
        public void Destroy([FromBody] Settings settings) {
            // Enterprise editions keep data per version pack, so the root comes from
            // settings.VersionPack; other editions use the default root.
            var target = _edition.IsEnterprise()
                  ? Paths.VersionPackDataRoot(settings.VersionPack)
                  : Paths.DefaultWindowsDaemonDataRoot;
            WinDaemonUtils.DeleteDataRoot(target);
        }

        /// <exception cref="DockerException" />
        [Route("is-running"), HttpGet]
        public bool IsRunning()
        {
            return _windowsDockerDaemon.IsRunning;
        }

        /// <summary>
        /// Only the file read is impersonated, so the caller must be able to read the source.
        /// Creating the directory and writing the file happen after the using block, under the
        /// service's own identity.
        /// </summary>
        void WriteCert(string destination, string source) {
            byte[] content;
            using (((WindowsIdentity)Request.GetOwinContext().Request.User.Identity).Impersonate()) {
                content = File.ReadAllBytes(source);
            }
            Directory.CreateDirectory(new FileInfo(destination).DirectoryName);
            File.WriteAllBytes(destination, content);
        }

        /// <exception cref="DockerException" />
        [Route("start-protected-proxy"), HttpPost]
        public void StartProtectedProxy([FromBody] Settings settings)
        {
            // Hands the proxy the daemon's pipe name and the caller's Windows identity taken from
            // the OWIN request.
            _protectedProxy.Start(settings, "docker_engine_windows", (WindowsIdentity)Request.GetOwinContext().Request.User.Identity);
        }

        /// <exception cref="DockerException" />
        [Route("stop-protected-proxy"), HttpPost]
        public void StopProtectedProxy()
        {
            _protectedProxy.Stop();
        }
    }
}
