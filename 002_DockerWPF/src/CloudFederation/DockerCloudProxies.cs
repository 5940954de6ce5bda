/*
 * Starts and tracks one local proxy process per swarm, keyed by the swarm's Uuid, and hands back
 * an npipe host address for reaching that swarm through its own named pipe. The proxy gets the
 * swarm's public endpoint on port 2376, the user's bearer token and the pipe name as command-line
 * arguments, each quoted for the Windows command line. A lock around the dictionary keeps
 * concurrent callers from starting duplicate proxies.
 */
using Docker.Core;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Docker.WPF.CloudFederation
{
    public class DockerCloudProxies
    {
        private readonly Dictionary<string, Process> _proxies = new Dictionary<string, Process>();
        private string GetSwarmNamedPipe(string swarmUuid)
        {
            return $"//./pipe/docker_cloud_{swarmUuid}";
        }

        private string GetSwarmProxyHost(string swarmUuid)
        {
            return "npipe://" + GetSwarmNamedPipe(swarmUuid);
        }

        /// <summary>
        /// Quotes a value by the Windows argument rules: backslashes before a quote are doubled and
        /// one more is added, and trailing backslashes are doubled before the closing quote. For
        /// example, a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes that are not followed by a quote are literal, so they are copied
                    // unchanged.
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        public string EnsureProxyIsReady(Credential cred, Swarm swarm)
        {
            lock (_proxies)
            {
                // A proxy is restarted when its process has exited; otherwise the running one is
                // reused and no new process starts.
                if (!_proxies.ContainsKey(swarm.Uuid) || _proxies[swarm.Uuid].HasExited)
                {
                    _proxies[swarm.Uuid] = Process.Start(new ProcessStartInfo
                    {
                        FileName = Core.Paths.DockerCloudProxyExe,
                        Arguments = $"-dockerCloudEndpoint {QuoteArgument($"https://{swarm.PublicEndpoint}:2376")} -dockerCloudToken {QuoteArgument(cred.AsAuthenticationHeader().Parameter)} -exposePipe {QuoteArgument(GetSwarmNamedPipe(swarm.Uuid))}",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                }
                // The address is returned even when the proxy was just started, so the pipe may
                // not be accepting connections yet.
                return GetSwarmProxyHost(swarm.Uuid);
            }
        }
    }
}
