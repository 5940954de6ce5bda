/*
 * Exposes one POST endpoint on the backend HTTP API that asks the injected DNS updater to update
 * hosts on demand.
 */
using System.Web.Http;
using Docker.Backend.DNS;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("dns")]
    public class DnsController : ApiController
    {
        private readonly IDnsUpdater _updater;

        public DnsController(IDnsUpdater updater)
        {
            _updater = updater;
        }

        [Route("refresh-hosts")]
        [HttpPost]
        public void RefreshHosts()
        {
            _updater.UpdateHosts();
        }
    }
}
