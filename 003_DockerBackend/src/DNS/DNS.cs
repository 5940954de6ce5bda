/*
 * Keeps a delimited section in the Windows hosts file that maps host.docker.internal and
 * gateway.docker.internal to the local IP address found, plus a loopback entry for
 * kubernetes.docker.internal. UpdateHosts compares the found address with the one handled last. On
 * a change it writes or deletes the address file, reads the hosts file and writes back the patched
 * lines only when the patch returns non-null. The patch first drops stray host lines outside an
 * existing section and returns early when the section already equals the bindings. Otherwise it
 * strips old entries and appends the bindings at the end. _lastIp is the only state kept between
 * calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.IpAddress;

namespace Docker.Backend.DNS
{
    [ImplementedBy(typeof(DnsUpdater))]
    public interface IDnsUpdater
    {
        bool UpdateHosts();
        /// <summary>
        /// Returns the new full line array for the hosts file, or null when the given lines need no
        /// rewrite.
        /// </summary>
        string[] PatchSystemHosts(string[] systemHosts, string[] bindings);
    }

    public class DnsUpdater : IDnsUpdater
    {
        private readonly ILocalIpAddressFinder _localIpAddressFinder;
        /// <summary>
        /// The section runs from the first StartMarker line to the last EndMarker line, as found by
        /// IndexOf and LastIndexOf below.
        /// </summary>
        private static readonly string StartMarker = "# Added by Docker Desktop";
        private static readonly string EndMarker = "# End of section";

        private static readonly string HostDockerInternal = "host.docker.internal";
        private static readonly string GatewayDockerInternal = "gateway.docker.internal";

        /// <summary>
        /// The address handled by the last call that went on to patch; its initial value differs
        /// from null and empty, so a first call with either still goes through.
        /// </summary>
        string _lastIp = "<undefined>";

        public DnsUpdater(ILocalIpAddressFinder localIpAddressFinder)
        {
            _localIpAddressFinder = localIpAddressFinder;
        }


        // return True if the hosts was patched
        public bool UpdateHosts()
        {
            string mainIpAddress = _localIpAddressFinder.FindLocalIpAddress();

            // Same address as last time: the hosts file is left alone, but the address file is
            // recreated if it was removed meanwhile.
            if (_lastIp == mainIpAddress)
            {
                if (!File.Exists(Paths.HostInternalIpAddressFile) && !string.IsNullOrEmpty(mainIpAddress))
                    File.WriteAllText(Paths.HostInternalIpAddressFile, mainIpAddress);

                return false;
            }

            // An empty or null address removes the address file; File.Delete does not throw when
            // the file is already absent.
            if (string.IsNullOrEmpty(mainIpAddress))
                File.Delete(Paths.HostInternalIpAddressFile);
            else
                File.WriteAllText(Paths.HostInternalIpAddressFile, mainIpAddress);

            // If the patch throws, _lastIp keeps its old value, so the next call retries the whole
            // update.
            var res = PatchSystemHosts(mainIpAddress);
            _lastIp = mainIpAddress;
            return res;
        }

        public string[] PatchSystemHosts(string[] systemHosts, string[] bindings)
        {
            string[] cleanedSystemHost = CleanSystemHosts(systemHosts);
            // From here on the cleaned lines are used, so the section check below sees the file
            // without stray entries.
            if (cleanedSystemHost != null) systemHosts = cleanedSystemHost; // Hosts file changed (but this is not its final version if it ends up clean)

            // If the section already exists with the expected content, return cleanedSystemHost
            int markerPos = Array.IndexOf(systemHosts, StartMarker);
            int endMarkerPos = Array.LastIndexOf(systemHosts, EndMarker);
            
            // A section only counts when both markers exist and the end marker comes after the
            // start marker.
            if (markerPos > -1 && endMarkerPos > -1 && endMarkerPos > markerPos)
            {
                string[] currentSection = systemHosts.Skip(markerPos).Take(endMarkerPos - markerPos + 1).ToArray();
                // Structural equality with an ordinal comparer: same length and every line equal
                // in order. The return is then null when nothing was cleaned, so the caller writes
                // nothing, or the cleaned lines, which the caller writes.
                if (((IStructuralEquatable)bindings).Equals(currentSection, StringComparer.Ordinal))
                {
                    return cleanedSystemHost;
                }
            }

            // Remove the previous docker generated section (May have been manually removed, unlikely to happen, still doing it)
            var newHosts = new List<string>();
            // Drops any line equal to a binding line (markers included, wherever it sits), any
            // line ending in the two host names, which removes old entries with a stale address,
            // and the older marker line. Other lines, even ones between old markers, are kept.
            for (int i = 0; i < systemHosts.Length; i++)
            {
                string entry = systemHosts[i];
                if (Array.IndexOf(bindings, entry) != -1) continue;
                if (entry.EndsWith(HostDockerInternal) || entry.EndsWith(GatewayDockerInternal)) continue;
                if (entry == "# Added by Docker for Windows") continue;
                newHosts.Add(entry);
            }

            // The new section always ends up as the last lines of the file.
            newHosts.AddRange(bindings);
            return newHosts.ToArray();
        }

        public static string[] CommunityBindings(string mainIpAddress)
        {
            return new string[]
            {
                StartMarker,
                $"{mainIpAddress} {HostDockerInternal}",
                $"{mainIpAddress} {GatewayDockerInternal}",
                "# To allow the same kube context to work on the host and the container:",
                "127.0.0.1 kubernetes.docker.internal",
                EndMarker
            };
        }

        /// <summary>
        /// Same shape as CommunityBindings, without the host and gateway lines.
        /// </summary>
        public static string[] EnterpriseBindings()
        {
            return new string[]
            {
                StartMarker,
                "# To allow the same kube context to work on the host and the container:",
                "127.0.0.1 kubernetes.docker.internal",
                EndMarker
            };
        }
         
        /*
         * Remove host entries left outside the generated section, when that section exists
         */
        string[] CleanSystemHosts(string[] systemHosts)
        {
            int markerPos = Array.IndexOf(systemHosts, StartMarker);
            int endMarkerPos = Array.LastIndexOf(systemHosts, EndMarker);
            var newHosts = new List<string>();
            for (int lineNumber = 0; lineNumber < systemHosts.Length; lineNumber++)
            {
                string entry = systemHosts[lineNumber];
                // Only when a valid section exists, lines outside it that end in either host name
                // are dropped; lines inside the section are kept as they are.
                if (markerPos > -1 && endMarkerPos > -1 && endMarkerPos > markerPos && (lineNumber < markerPos || lineNumber > endMarkerPos)
                    && (entry.EndsWith(HostDockerInternal) || entry.EndsWith(GatewayDockerInternal))) continue;
                newHosts.Add(entry);
            }

            // Null signals that no line was removed, which PatchSystemHosts passes on as "nothing
            // to write".
            if (systemHosts.Length == newHosts.Count) return null;
            return newHosts.ToArray();
        }

        private bool PatchSystemHosts(string mainIpAddress)
        {
            string windir = Environment.GetEnvironmentVariable("windir");
            // Falls back to the default Windows folder when windir is unset or empty.
            if (string.IsNullOrEmpty(windir))
            {
                windir = "C:\\WINDOWS";
            }

            string hostsPath = Path.Combine(windir, "System32", "drivers", "etc", "hosts");

            // A missing hosts file is treated as empty, so the patch yields just the bindings and
            // the write creates the file.
            string[] systemHosts = File.Exists(hostsPath) ? File.ReadAllLines(hostsPath, Encoding.UTF8) : new string[]{};
            var bindings = CommunityBindings(mainIpAddress);
            string[] addedSystemHosts = PatchSystemHosts(systemHosts, bindings);
            // Null means the file already holds the expected section and nothing outside it was
            // removed.
            if (addedSystemHosts != null)
            {
                File.WriteAllLines(hostsPath, addedSystemHosts, Encoding.UTF8);
                return true;
            }

            return false;
        }
    }
}
