/*
 * Hosts the Web API controllers over a Windows named pipe instead of TCP. Start builds an OWIN
 * pipeline from GetConfiguration and opens the pipe with an ACL that grants full control only to
 * the Docker users group and LocalSystem. It returns a handle whose disposal stops the host.
 */
using Docker.Core;

using Microsoft.Owin.Logging;
using Newtonsoft.Json.Serialization;
using Owin;
using System;
using System.IO.Pipes;
using System.Net.Http.Formatting;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Http.ExceptionHandling;
using HttpOverStream.NamedPipe;
using HttpOverStream.Server.Owin;
using HttpOverStream.Logging;

namespace Docker.Backend.HttpAPI
{
    public static class Server
    {
        public static IDisposable Start(string pipeName, IDockerUsersGroup dockerUsersGroup,
            IHttpControllerActivator serviceActivator = null,
            ILoggerFactory loggerFactory = null)
        {
            Action<IAppBuilder> startup = new Action<IAppBuilder>(appBuilder =>
            {
                appBuilder.UseWebApi(GetConfiguration(serviceActivator));
            });
            var pipeSecurity = new PipeSecurity();
            var adminDac = new PipeAccessRule(dockerUsersGroup.Sid, PipeAccessRights.FullControl, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(adminDac);
            var systemDac = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(systemDac);
            var serverImpl = new NamedPipeListener(pipeName, null, pipeSecurity);
            return CustomListenerHost.Start(startup, serverImpl);
        }

        private static HttpConfiguration GetConfiguration(IHttpControllerActivator serviceActivator)
        {
            var configuration = new HttpConfiguration();

            // Attribute routes are mapped first. Actions without a Route attribute, such as
            // VersionController.Version, are reached through the conventional {controller}/{id}
            // route, where id is optional.
            configuration.MapHttpAttributeRoutes();
            configuration.Routes.MapHttpRoute("WebApi", "{controller}/{id}", new { id = RouteParameter.Optional });

            // Responses use camelCase property names and are written by Json.NET rather than the
            // DataContract serializer.
            configuration.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            configuration.Formatters.JsonFormatter.UseDataContractJsonSerializer = false;

            // Unhandled controller exceptions go to HttpServerExceptionSerializer instead of the
            // default handler.
            configuration.Services.Replace(typeof(IExceptionHandler), new HttpServerExceptionSerializer());
            // With no activator, Web API's default activator creates controllers. No dependency
            // resolver is set here, so controllers that need injected services depend on a
            // supplied activator.
            if (serviceActivator != null)
            {
                configuration.Services.Replace(typeof(IHttpControllerActivator), serviceActivator);
            }

            // Every request and response passes through a logging handler labelled Server.
            configuration.MessageHandlers.Add(new LoggingMessageHandler("Server"));
            return configuration;
        }
    }
}
