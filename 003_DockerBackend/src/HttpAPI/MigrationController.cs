/*
 * Exposes the backend migrator over HTTP. One POST turns an old disk path, sent as a raw JSON
 * string body, into a data folder; another migrates application data. A null result from the
 * migrator is returned to the caller unchanged.
 */
using System.Web.Http;
using Docker.Backend.Migration;


namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("migrate")]
    public class MigrationController : ApiController
    {
        private readonly IBackendAppMigrator _backendAppMigrator;

        public MigrationController(IBackendAppMigrator backendAppMigrator)
        {
            _backendAppMigrator = backendAppMigrator;
        }

        [Route("disk-path")]
        [HttpPost]
        public string MigrateDiskPath([FromBody] string oldDiskPath)
        {
            return _backendAppMigrator.MigrateDiskPath(oldDiskPath);
        }

        [Route("app")]
        [HttpPost]
        public void MigrateApp()
        {
            _backendAppMigrator.Migrate();
        }
    }
}
