/*
 * Runs the backend service the way Program.Main does and lets tests send it requests. The
 * constructor first points ProgramData at a fresh temp folder and puts the stub programs at the
 * front of PATH. It then starts Server on a named pipe that belongs to this process, using the
 * container's users group and controller activator. Send writes one raw HTTP/1.1 request over that
 * pipe and reads until the server closes it. Through BackendCollection, every test class marked
 * [Collection("backend")] shares this single instance and its Container, so state that one test
 * leaves behind can be seen by the next.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Docker.Backend;
using Docker.Backend.HttpAPI;
using Docker.Core;
using Docker.Core.Di;
using Xunit;

namespace Docker.Tests.Backend
{
    /// <summary>
    /// The service as Program.Main starts it (container, controller activator, Server.Start over
    /// a pipe of its own), and requests sent to it over the pipe.
    /// </summary>
    public class BackendService : IDisposable
    {
        public readonly Container Container = new Container();
        /// <summary>
        /// The process id in the name keeps two test runs on the same machine from using the same
        /// pipe.
        /// </summary>
        private readonly string _pipeName = "dockerBackendTests" + System.Diagnostics.Process.GetCurrentProcess().Id;
        private readonly IDisposable _server;

        public BackendService()
        {
            // Each run gets a new empty folder, so nothing written under ProgramData by an earlier
            // run is visible.
            Environment.SetEnvironmentVariable("ProgramData", NewFolder());
            // The test binaries sit four levels below the repository root, where stubs/programs
            // lives. Putting that folder first on PATH means its programs are found before any
            // real programs with the same names.
            var programs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/programs"));
            Environment.SetEnvironmentVariable("PATH", programs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            _server = Server.Start(_pipeName, Container.Resolve<IDockerUsersGroup>(), new ContainerControllerActivator(Container));
        }

        /// <summary>
        /// The GUID gives each call a distinct folder under temp/docker-tests. CreateDirectory also
        /// creates the missing parent folders.
        /// </summary>
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "docker-tests", Guid.NewGuid().ToString())).FullName;
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Content-Length counts UTF-8 bytes, not characters; for example, "é" counts as 2.
        /// Content-Type is sent only when a JSON body is given. The status is the second
        /// space-separated token of the reply, so "HTTP/1.1 204 No Content" gives 204. The body is
        /// everything after the first blank line.
        /// </summary>
        public (int Status, string Body) Send(string method, string path, string json = null)
        {
            using (var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut))
            {
                // Throws a TimeoutException if the server has not accepted the connection within
                // 5000 ms.
                pipe.Connect(5000);
                var body = Encoding.UTF8.GetBytes(json ?? "");
                var head = $"{method} /{path} HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n" +
                           (json == null ? "" : "Content-Type: application/json\r\n") +
                           $"Content-Length: {body.Length}\r\n\r\n";
                var request = Encoding.ASCII.GetBytes(head);
                pipe.Write(request, 0, request.Length);
                pipe.Write(body, 0, body.Length);
                // ReadToEnd returns only after the server closes the pipe, which the Connection:
                // close header asks it to do.
                var response = new StreamReader(pipe, Encoding.UTF8).ReadToEnd();
                var status = int.Parse(response.Split(' ')[1]);
                return (status, response.Substring(response.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4));
            }
        }
    }

    /// <summary>
    /// xUnit creates BackendService once for all classes in the "backend" collection, runs their
    /// tests one at a time, and disposes it after the last one.
    /// </summary>
    [CollectionDefinition("backend")]
    public class BackendCollection : ICollectionFixture<BackendService>
    {
    }
}
