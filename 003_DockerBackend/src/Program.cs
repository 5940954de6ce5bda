/*
 * Hosts the backend's HTTP API on the dockerBackendApiServer named pipe until Ctrl+C. One DI
 * container both resolves the users group given to the server and builds every controller.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using Docker.Backend.HttpAPI;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend
{
    public static class Program
    {
        public const string PipeName = "dockerBackendApiServer";

        public static void Main()
        {
            var container = new Container();
            using (Server.Start(PipeName, container.Resolve<IDockerUsersGroup>(), new ContainerControllerActivator(container)))
            {
                var stopped = new ManualResetEvent(false);
                // Cancelling the event keeps Ctrl+C from killing the process, so the using block
                // disposes the server before Main returns.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
                stopped.WaitOne();
            }
        }
    }

    /// <summary>
    /// Builds each controller through the container, so that its services are the container's.
    /// </summary>
    public class ContainerControllerActivator : IHttpControllerActivator
    {
        private readonly Container _container;

        public ContainerControllerActivator(Container container)
        {
            _container = container;
        }

        public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
        {
            // Web API calls this for each request, passing the controller type that routing
            // picked.
            return (IHttpController)_container.Build(controllerType);
        }
    }
}
