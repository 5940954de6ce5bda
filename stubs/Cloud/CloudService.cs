// Stand-in for the cloud service (its OAuth token endpoint and its organizations, swarms and
// repositories APIs): a loopback HTTP server holding the accounts and data that it is given, with
// real paging (next and previous links) and a 401 for an unknown token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Docker.Stubs.Cloud
{
    public class CloudService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly int _pageSize;
        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, List<JObject>> _orgs = new Dictionary<string, List<JObject>>();
        private readonly Dictionary<string, List<JObject>> _swarms = new Dictionary<string, List<JObject>>();
        private readonly Dictionary<string, List<JObject>> _repos = new Dictionary<string, List<JObject>>();

        public string Url { get; }

        public CloudService(int pageSize)
        {
            _pageSize = pageSize;
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void AddAccount(string user, string password) => _passwords[user] = password;

        public void AddOrganization(string user, string orgName) => Add(_orgs, user, new JObject { ["orgname"] = orgName });

        public void AddSwarm(string owner, string name, string uuid, string publicEndpoint) =>
            Add(_swarms, owner, new JObject { ["swarm_id"] = uuid, ["name"] = name, ["public_endpoint"] = publicEndpoint });

        public void AddRepository(string owner, string name) => Add(_repos, owner, new JObject { ["namespace"] = owner, ["name"] = name });

        public void Dispose()
        {
            _listener.Close();
        }

        private static void Add(Dictionary<string, List<JObject>> items, string owner, JObject item)
        {
            lock (items)
            {
                if (!items.ContainsKey(owner)) items[owner] = new List<JObject>();
                items[owner].Add(item);
            }
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int, JToken) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/id/oauth/token/")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                if (form["grant_type"] != "password" || !_passwords.TryGetValue(form["username"] ?? "", out var password) || password != form["password"])
                {
                    return (400, new JObject { ["error"] = "invalid_grant" });
                }
                var token = Guid.NewGuid().ToString("N");
                lock (_tokens) _tokens[token] = form["username"];
                // Tokens here never expire, despite expires_in, whereas an OAuth 2.0 server treats
                // expires_in as the token's lifetime in seconds.
                return (200, new JObject { ["access_token"] = token, ["expires_in"] = 3600, ["scope"] = form["scope"], ["token_type"] = "Bearer" });
            }

            var authorization = request.Headers["Authorization"] ?? "";
            string user;
            lock (_tokens)
            {
                if (!authorization.StartsWith("Bearer ") || !_tokens.TryGetValue(authorization.Substring(7), out user))
                {
                    return (401, new JObject { ["detail"] = "Authentication credentials were not provided." });
                }
            }

            var segments = path.Trim('/').Split('/');
            var page = int.Parse(request.QueryString["page"] ?? "1");
            if (path == "/v2/user/orgs/")
            {
                return (200, Page(_orgs, user, request, page, false));
            }
            if (segments.Length >= 4 && segments[0] == "api" && segments[1] == "infra" && segments[2] == "v1" && segments.Last() == "swarm")
            {
                return (200, Page(_swarms, segments.Length == 5 ? segments[3] : user, request, page, true));
            }
            if (segments.Length == 3 && segments[0] == "v2" && segments[1] == "repositories")
            {
                return (200, Page(_repos, segments[2], request, page, false));
            }
            return (404, new JObject { ["detail"] = "Not found." });
        }

        private JObject Page(Dictionary<string, List<JObject>> items, string owner, HttpListenerRequest request, int page, bool v1)
        {
            List<JObject> all;
            lock (items) all = items.TryGetValue(owner, out var list) ? list.ToList() : new List<JObject>();
            var pageUrl = new Func<int, string>(n => $"{Url}{request.Url.AbsolutePath}?page={n}");
            var next = page * _pageSize < all.Count ? pageUrl(page + 1) : null;
            var previous = page > 1 ? pageUrl(page - 1) : null;
            var results = new JArray(all.Skip((page - 1) * _pageSize).Take(_pageSize));
            return v1
                ? new JObject { ["meta"] = new JObject { ["next"] = next, ["previous"] = previous }, ["objects"] = results }
                : new JObject { ["next"] = next, ["previous"] = previous, ["results"] = results };
        }
    }
}
