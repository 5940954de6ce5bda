/*
 * Sets the start type of com.docker.service to auto or demand by running sc.exe with the
 * lowercased route value.
 */
using System;
using System.Diagnostics;
using System.Web.Http;

namespace Docker.Backend.HttpAPI
{
    public class StartModeController : ApiController
    {
        [HttpPost]
        [Route("startmode/{startMode}")]
        public IHttpActionResult StartMode(string startMode)
        {
            startMode = startMode.ToLowerInvariant();
            if (startMode != "auto" && startMode != "demand")
            {
                throw new FormatException($"Unrecognized start mode {startMode}");
            }

            // The process is not awaited, so Ok is returned whatever sc.exe's exit code.
            Process.Start("sc.exe", $"config com.docker.service start={startMode}");

            return Ok();
        }
    }
}
