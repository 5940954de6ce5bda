// Stand-in for HttpOverStream's OWIN host: reads HTTP/1.1 requests from each connection of the
// listener (keep-alive, several connections at once), runs them through Web API's HttpServer
// with the configuration that the startup registers, and writes the responses back.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using HttpOverStream.NamedPipe;
using Microsoft.Owin;
using Owin;

namespace HttpOverStream.Server.Owin
{
    public class CustomListenerHost : IDisposable
    {
        private class AppBuilder : IAppBuilder
        {
            public HttpConfiguration WebApiConfiguration { get; set; }
        }

        private readonly NamedPipeListener _listener;
        private readonly HttpServer _server;
        private readonly HttpMessageInvoker _invoker;

        private CustomListenerHost(HttpConfiguration configuration, NamedPipeListener listener)
        {
            _listener = listener;
            _server = new HttpServer(configuration);
            _invoker = new HttpMessageInvoker(_server, false);
        }

        public static IDisposable Start(Action<IAppBuilder> startup, NamedPipeListener listener)
        {
            var builder = new AppBuilder();
            startup(builder);
            var host = new CustomListenerHost(builder.WebApiConfiguration, listener);
            var _ = listener.ListenAsync(host.ServeAsync);
            return host;
        }

        public void Dispose()
        {
            _listener.Stop();
            _invoker.Dispose();
            _server.Dispose();
        }

        private async Task ServeAsync(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                var user = new WindowsPrincipal(new WindowsIdentity(pipe.GetImpersonationUserName()));
                var connection = new Connection(pipe);
                try
                {
                    while (true)
                    {
                        var request = await ReadRequestAsync(connection);
                        if (request == null)
                        {
                            return;
                        }
                        var clientGone = new CancellationTokenSource();
                        request.Properties[OwinHttpRequestMessageExtensions.OwinContextKey] = new OwinContext(user, clientGone.Token);
                        connection.CancelWhenClosed(clientGone);
                        using (var response = await _invoker.SendAsync(request, clientGone.Token))
                        {
                            await WriteResponseAsync(pipe, response);
                        }
                        if (request.Headers.ConnectionClose == true)
                        {
                            return;
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static async Task<HttpRequestMessage> ReadRequestAsync(Connection connection)
        {
            var requestLine = await connection.ReadLineAsync();
            if (string.IsNullOrEmpty(requestLine))
            {
                return null;
            }
            var parts = requestLine.Split(' ');
            var headers = new System.Collections.Generic.List<(string Name, string Value)>();
            string line;
            while (!string.IsNullOrEmpty(line = await connection.ReadLineAsync()))
            {
                var colon = line.IndexOf(':');
                headers.Add((line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
            string Header(string name) => headers.Where(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();

            byte[] body;
            if (string.Equals(Header("Transfer-Encoding"), "chunked", StringComparison.OrdinalIgnoreCase))
            {
                var chunks = new MemoryStream();
                int size;
                while ((size = Convert.ToInt32((await connection.ReadLineAsync()).Split(';')[0], 16)) > 0)
                {
                    var chunk = await connection.ReadBytesAsync(size);
                    chunks.Write(chunk, 0, chunk.Length);
                    await connection.ReadLineAsync();
                }
                while (!string.IsNullOrEmpty(await connection.ReadLineAsync()))
                {
                }
                body = chunks.ToArray();
            }
            else
            {
                body = await connection.ReadBytesAsync(int.Parse(Header("Content-Length") ?? "0"));
            }

            var request = new HttpRequestMessage(new HttpMethod(parts[0]), new Uri("http://" + (Header("Host") ?? "localhost") + parts[1]))
            {
                Content = new ByteArrayContent(body)
            };
            foreach (var (name, value) in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(name, value) &&
                    !string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                {
                    request.Content.Headers.TryAddWithoutValidation(name, value);
                }
            }
            return request;
        }

        private static async Task WriteResponseAsync(Stream stream, HttpResponseMessage response)
        {
            var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
            var head = new StringBuilder($"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}\r\n");
            var headers = response.Headers.Concat(response.Content?.Headers ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>>());
            foreach (var header in headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
            {
                head.Append($"{header.Key}: {string.Join(", ", header.Value)}\r\n");
            }
            head.Append($"Content-Length: {body.Length}\r\n\r\n");
            var headBytes = Encoding.ASCII.GetBytes(head.ToString());
            await stream.WriteAsync(headBytes, 0, headBytes.Length);
            await stream.WriteAsync(body, 0, body.Length);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Buffered reads of one connection. A read that is started while a request runs tells
        /// when the client closes; what it brings stays in the buffer for the next request.
        /// </summary>
        private class Connection
        {
            private readonly Stream _stream;
            private byte[] _buffer = new byte[8192];
            private int _start, _end;
            private Task<int> _pending;

            public Connection(Stream stream)
            {
                _stream = stream;
            }

            public void CancelWhenClosed(CancellationTokenSource clientGone)
            {
                StartRead();
                _pending.ContinueWith(t =>
                {
                    if (t.Status != TaskStatus.RanToCompletion || t.Result == 0)
                    {
                        clientGone.Cancel();
                    }
                });
            }

            public async Task<string> ReadLineAsync()
            {
                while (true)
                {
                    var newline = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
                    if (newline >= 0)
                    {
                        var line = Encoding.ASCII.GetString(_buffer, _start, newline - _start).TrimEnd('\r');
                        _start = newline + 1;
                        return line;
                    }
                    if (!await FillAsync())
                    {
                        return null;
                    }
                }
            }

            public async Task<byte[]> ReadBytesAsync(int count)
            {
                while (_end - _start < count)
                {
                    if (!await FillAsync())
                    {
                        throw new IOException("The connection closed in the middle of a request");
                    }
                }
                var bytes = new byte[count];
                Buffer.BlockCopy(_buffer, _start, bytes, 0, count);
                _start += count;
                return bytes;
            }

            private void StartRead()
            {
                if (_pending != null)
                {
                    return;
                }
                Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
                _end -= _start;
                _start = 0;
                if (_end == _buffer.Length)
                {
                    Array.Resize(ref _buffer, _buffer.Length * 2);
                }
                _pending = _stream.ReadAsync(_buffer, _end, _buffer.Length - _end);
            }

            private async Task<bool> FillAsync()
            {
                StartRead();
                int read;
                try
                {
                    read = await _pending;
                }
                catch (Exception)
                {
                    read = 0;
                }
                _pending = null;
                _end += read;
                return read > 0;
            }
        }
    }
}
