/*
 * Runs the credential-store helper at Paths.DockerWincred through the injected Cmd, treating exit
 * code zero as success.
 */
using System.Collections.Generic;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker
{
    public class DockerLogin
    {
        private Cmd _cmd;

        public DockerLogin(Cmd cmd)
        {
            _cmd = cmd;
        }

        private bool RemoveFromCredstore(string key)
        {
            var info = _cmd.Run(Paths.DockerWincred, "erase", key, RunOpts.Defaults);
            return info.ExitCode == 0;
        }

        private bool IsCredstoreListEmpty()
        {
            try
            {
                var info = _cmd.Run(Paths.DockerWincred, "list", RunOpts.Defaults);
                if (info.ExitCode != 0)
                    return false;
                // Reports empty only when the helper exits with zero and prints a JSON object with
                // no keys, such as "{}".
                var result = JsonConvert.DeserializeObject<Dictionary<string, object>>(info.StandardOutput);

                return result.Count == 0;
            }
            catch
            {
                // Any exception, such as non-JSON output, also counts as not empty.
                return false;
            }
        }
    }
}
