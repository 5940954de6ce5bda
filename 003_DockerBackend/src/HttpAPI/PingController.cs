/*
 * Answers GET ping with the current Unix time in milliseconds multiplied by a million, giving
 * nanoseconds at millisecond precision.
 */
using System;
using System.Web.Http;

namespace Docker.Backend.HttpAPI
{
    public class PingController : ApiController
    {
        public class PingResponse
        {
            public long ServerTime;
        }

        [HttpGet]
        [Route("ping")]
        public IHttpActionResult Ping()
        {
            return Ok(new PingResponse { ServerTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() * 1000000 });
        }
    }
}
