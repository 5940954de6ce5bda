using Docker.Core;
using System.IO;
using System.Web.Http;
using Docker.Backend.Utils;
using Docker.Core.BackendAPI;

namespace Docker.Backend.HttpAPI
{
    /// <summary>
    /// Community only: repoints the docker.exe link on PATH and refreshes the plain docker link.
    /// Overwrite is true, so existing links are always replaced.
    /// </summary>
    [RoutePrefix("cloudcli")]
    public class CloudCliController : ApiController
    {

        private readonly IEdition _edition;

        public CloudCliController(IEdition edition)
        {
            _edition = edition;
        }

        [Route("toggle")]
        [HttpPost]
        public void Toggle(UseCloudCliRequest request)
        {
            // Only manipulate links for community.
            if (_edition.IsEnterprise())
            {
                return;
            }

            // Symlinks are used to call 'docker.exe' from its bin location
            SymlinkUtils.CreateSymbolicLink(
                Path.Combine(Paths.ResourcesPath, request.Enable ? "docker.exe" : Path.Combine("bin", "com.docker.cli.exe")),
                Path.Combine(Paths.BinSymlinkFolder, "docker.exe"),
                true);

            // Symlinks are used to call 'docker' from its bin location.
            SymlinkUtils.CreateSymbolicLink(
                Path.Combine(Paths.ResourcesPath, "docker"),
                Path.Combine(Paths.BinSymlinkFolder, "docker"),
                true);
        }
    }
}
