/*
 * Answers a GET on the version route with a model built from the injected version service.
 */
using System;
using System.Web.Http;
using Docker.Core;
using Docker.Core.BackendAPI;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("version")]
    public class VersionController : ApiController
    {
        private readonly IVersion _version;

        public VersionController(IVersion version)
        {
            _version = version;
        }

        /// <summary>
        /// This action has no Route attribute, so it is reached by its GET verb through the
        /// conventional route that Server registers.
        /// </summary>
        [HttpGet]
        public VersionModel Version()
        {
            return VersionModel.FromVersion(_version);
        }
    }
}
