/*
 * Talks to the lifecycle server over HTTP carried on a named pipe, with blocking wrappers for
 * ping, mount, unmount and docker start. WaitForServerUp creates the HttpClient and has to be
 * called first, because every other call uses that client. Each call waits for a JSON
 * BasicResponse and checks its Status: "success" returns, "error" throws with the server's
 * message, and any other value throws as invalid. Mount also turns three known error messages into
 * specific exception types.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Runtime.CompilerServices;
using System.Threading;
using Docker.Core;
using Docker.Core.Logging;
using Docker.Core.Pipe;
using HttpOverStream;
using HttpOverStream.NamedPipe;

namespace Docker.Backend
{
    public class LifecycleClient : ILifecycleClient, IDisposable
    {
        private readonly Core.ILogger _logger;

        /// <summary>
        /// Null until WaitForServerUp builds it; each request method uses it directly, while
        /// Dispose allows it to be null.
        /// </summary>
        private HttpClient _httpClient;

        private const string StatusSuccess = "success";
        private const string StatusError = "error";

        private const string PingPath = "/ping";
        private const string MountPath = "/mount";
        private const string UnmountPath = "/unmount";
        private const string DockerStartPath = "/docker/start";

        private BasicResponse unimplementedResponse = new BasicResponse(StatusError, "unimplemented");

        public LifecycleClient()
        {
            _logger = new Core.Logger(GetType());
        }

        /// <summary>
        /// Pings about once a second until one succeeds or pingTimeout has elapsed. The same
        /// timeout also bounds each named-pipe connection, so a single attempt can itself take up
        /// to that long. With a 10s timeout, failures at 0s, 1s, 2s and so on are retried, and the
        /// first success returns at once. Each call replaces the client with a new one.
        /// </summary>
        public void WaitForServerUp(TimeSpan pingTimeout)
        {
            _logger.Info($"Waiting for lifecycle-server for up to {pingTimeout}");
            _httpClient = CreateNewHttpClient(pingTimeout);

            var sw = Stopwatch.StartNew();
            Exception lastEx = null;
            // The deadline is checked only before each attempt, so an attempt that starts just
            // before it can finish after it.
            while (sw.Elapsed < pingTimeout)
            {
                try
                {
                    Ping();
                    _logger.Info("Lifecycle-server is responding.");
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Info("Lifecycle-server is still down, will retry in 1s");
                    lastEx = ex;
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }

            _logger.Info("Timed out waiting for the lifecycle-server to start. Last exception: " + lastEx.Message);
            // Failures from task.Wait arrive as AggregateException, whose outer message hides the
            // cause, so each inner exception is logged with its stack trace.
            if (lastEx is AggregateException ae)
            {
                for (int i = 0; i < ae.InnerExceptions.Count; i++)
                    _logger.Error($"  Exception {i}: {ae.InnerExceptions[i].Message} {ae.InnerExceptions[i].StackTrace}");
            }
            throw new TimeoutException("Timed out waiting for the lifecycle-server to start.\n" +
                                       "This may be the result of a slow environment or there may be a real problem.\n" +
                                       "This timeout can be increased by editing settings.json, value 'lifecycleTimeoutSeconds'.\n" +
                                       "This file is usually in C:\\Users\\(your username)\\AppData\\Roaming\\Docker");
        }

        public void Ping()
        {
            // task.Wait blocks the calling thread. A transport error surfaces as an
            // AggregateException, which WaitForServerUp catches and retries.
            var task = _httpClient.GetJsonAsync<BasicResponse>(PingPath);
            task.Wait();
            switch (task.Result.Status)
            {
                case StatusSuccess:
                    return;
                case StatusError:
                    throw new Exception(task.Result.Message);
                default:
                    throw new Exception($"invalid Status: {task.Result.Status}");
            }
        }

        public void Mount(MountRequest req)
        {
            var task = _httpClient.PostJsonWithJsonResponseAsync<BasicResponse>(MountPath, req);
            task.Wait();
            switch (task.Result.Status)
            {
                case StatusSuccess:
                    return;
                case StatusError:
                    // Only these exact message strings map to the specific exceptions; any other
                    // wording falls through to a plain Exception that carries the message.
                    switch (task.Result.Message)
                    {
                        case "mount was blocked by host firewall":
                            throw new BlockedByFirewall();
                        case "connect: connection refused":
                            throw new ConnectionRefused();
                        case "permission denied":
                            throw new PermissionDenied();
                        default:
                            throw new Exception(task.Result.Message);
                    }
                default:
                    throw new Exception($"invalid Status: {task.Result.Status}");
            }
        }

        public void Unmount(UnmountRequest req)
        {
            var task = _httpClient.PostJsonWithJsonResponseAsync<BasicResponse>(UnmountPath, req);
            task.Wait();
            switch (task.Result.Status)
            {
                case StatusSuccess:
                    return;
                case StatusError:
                    throw new Exception(task.Result.Message);
                default:
                    throw new Exception($"invalid Status: {task.Result.Status}");
            }
        }

        public void DockerStart()
        {
            // Unlike mount and unmount, which POST a JSON body, the start request is a bodiless
            // GET.
            var task = _httpClient.GetJsonAsync<BasicResponse>(DockerStartPath);
            task.Wait();
            switch (task.Result.Status)
            {
                case StatusSuccess:
                    return;
                case StatusError:
                    throw new Exception(task.Result.Message);
                default:
                    throw new Exception($"invalid Status: {task.Result.Status}");
            }
        }

        private HttpClient CreateNewHttpClient(TimeSpan timeout)
        {
            // Connect to Lifecycle server listening on a named pipe
            var pipeName = "dockerLifecycleServer";

            var builder = new NamedPipeHttpClientBuilder(pipeName);
            builder = builder.WithLogger(new LoggerAdapter(_logger));
            builder = builder.WithDelegatingHandler(new APIRequestLogger("LifecycleClient"));
            // The pipe connection timeout equals the timeout passed to WaitForServerUp.
            builder = builder.WithNamedPipeConnectionTimeout(timeout);
            return builder.Build();
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
