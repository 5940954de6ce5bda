/*
 * Takes a posted download request, builds a download-policy command line from its fields, and runs
 * the admin executable through the injected ICmd, returning that run's integer result. The proxy,
 * version, user and token values each pass through QuoteArgument, so spaces or quotes stay inside
 * one argument.
 */
using Docker.Core;
using System.Text;
using System.Web.Http;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("registryaccess")]
    public class RegistryAccessController : ApiController
    {
        private readonly ICmd _cmd;

        public RegistryAccessController(ICmd cmd)
        {
            _cmd = cmd;
        }

        [Route("download")]
        [HttpPost]
        public int Check([FromBody] RegistryAccessDownloadRequest request)
        {
            string cmdpath = Paths.DockerAdminExe;

            // Accepts only drive-letter paths such as C:\x, whose second character is a colon;
            // otherwise 99 is returned and nothing runs.
            if (!System.IO.Path.IsPathRooted(cmdpath) || cmdpath.Length < 3 || cmdpath[1] != ':')
            {
                return 99;
            }
            string stageParam = "--stage=false";

            if (request.Stage)
            {
                stageParam = "--stage=true";
            }
            string httpProxy = "";

            if (request.HTTPProxy != "")
            {
                httpProxy = QuoteArgument("--http-proxy=" + request.HTTPProxy);
            }

            return _cmd.Run(cmdpath, "download-policy " + stageParam + " " + httpProxy + " " + QuoteArgument(request.AppVersion) + " " + QuoteArgument(request.UserID) + " " + QuoteArgument(request.Token));
        }

        /// <summary>
        /// Quotes a value by the usual Windows argument-parsing rules so it is read back as one
        /// argument; a value without whitespace or quotes is returned unchanged.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }
            if (value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return value;
            }
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled, and one more escapes the quote
                    // itself: a\"b becomes "a\\\"b".
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }
                builder.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: x y\ ends
            // as "x y\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }

    public class RegistryAccessDownloadRequest
    {
        public bool Stage { get; set; }
        public string HTTPProxy { get; set; }
        public string AppVersion { get; set; }
        public string UserID { get; set; }
        public string Token { get; set; }
    }
}
