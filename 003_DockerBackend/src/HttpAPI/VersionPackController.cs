/*
 * Enables a version pack over HTTP.
 */
using System.Web.Http;
using Docker.Backend.VersionPacks;
using Docker.Core;
using Docker.Core.BackendAPI;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("versionpack")]
    public class VersionPackController : ApiController
    {
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly IVersionPacksManager _versionPacksManager;

        public VersionPackController(IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader,
            IVersionPacksManager versionPacksManager)
        {
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _versionPacksManager = versionPacksManager;
        }

        [Route("enable")]
        [HttpPost]
        public void Enable(EnableVersionPackModel request)
        {
            // When an enterprise configuration exists, it overrides the locked settings in the
            // request before they reach the manager. With no configuration, the request settings
            // pass through untouched.
            _enterpriseConfigurationFileLoader.Get()?.OverrideLockedSettings(request.Settings);
            _versionPacksManager.EnableVersionPack(request.Version, request.Settings);
        }
    }
}
