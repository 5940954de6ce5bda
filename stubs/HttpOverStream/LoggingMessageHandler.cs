// Stand-in for HttpOverStream's request-logging handler: logs each request and its response
// status.
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;

namespace HttpOverStream.Logging
{
    public class LoggingMessageHandler : DelegatingHandler
    {
        private readonly Logger _logger;

        public LoggingMessageHandler(string name)
        {
            _logger = new Logger(name);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            _logger.Info($"{request.Method} {request.RequestUri.PathAndQuery}");
            var response = await base.SendAsync(request, cancellationToken);
            _logger.Info($"{request.Method} {request.RequestUri.PathAndQuery} -> {(int)response.StatusCode}");
            return response;
        }
    }
}
