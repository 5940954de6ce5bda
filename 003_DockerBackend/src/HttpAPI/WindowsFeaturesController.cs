/*
 * Exposes a POST endpoint at windowsfeatures/check that passes the posted features to the
 * installer and returns its report as is.
 */
using System.Web.Http;
using Docker.Backend.Features;
using Docker.Core.BackendAPI;
using Docker.Core.Features;


namespace Docker.Backend.HttpAPI {
    [RoutePrefix("windowsfeatures")]
    public class WindowsFeaturesController : ApiController {
        readonly IInstaller _installer;

        public WindowsFeaturesController(IInstaller installer) {
            _installer = installer;
        }

        [Route("check"), HttpPost]
        public FeatureCheckResult Check([FromBody] Feature[] features) {
            return _installer.GetFeatureReport(features);
        }
    }
}
