using System.Threading.Tasks;
using System.Web.Http;
using System.ServiceProcess;

namespace Docker.Backend.HttpAPI
{
    public class ExitController : ApiController
    {
        [HttpGet]
        [Route("exit")]
        public IHttpActionResult Exit()
        {
            // The stop runs on a background task so the 200 reply is sent first; the task is not
            // awaited, so a failed stop goes unreported.
            Task.Run(() => {
                // Added a delay here because we want the client to get the reply
                // before the server process is shut down.
                Task.Delay(5000).Wait();
                var service = new ServiceController("com.docker.service");
                service.Stop();
            }).ConfigureAwait(false);

            // Note that even if the service is not able to successfully stop,
            // we still want to return StatusCode 200 to client for it to exit the process.
            return Ok();
        }
    }
}
