// Stand-in for OWIN (Owin, Microsoft.Owin, Microsoft.AspNet.WebApi.Owin), which is not served:
// the app builder that the HTTP host hands to the startup, Web API's registration on it, the
// request's OWIN context and the logger factory type.
using System;
using System.Security.Principal;
using System.Threading;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        HttpConfiguration WebApiConfiguration { get; set; }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            builder.WebApiConfiguration = configuration;
            return builder;
        }
    }
}

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        CancellationToken CallCancelled { get; }
        IPrincipal User { get; }
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
    }

    public class OwinContext : IOwinContext, IOwinRequest
    {
        public OwinContext(IPrincipal user, CancellationToken callCancelled)
        {
            User = user;
            CallCancelled = callCancelled;
        }

        public IOwinRequest Request => this;
        public CancellationToken CallCancelled { get; }
        public IPrincipal User { get; }
    }
}

namespace Microsoft.Owin.Logging
{
    public interface ILoggerFactory
    {
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        public const string OwinContextKey = "MS_OwinContext";

        public static Microsoft.Owin.IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            return request.Properties.TryGetValue(OwinContextKey, out var context) ? (Microsoft.Owin.IOwinContext)context : null;
        }
    }
}
