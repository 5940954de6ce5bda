/*
 * Tests the ping, version, exit and startmode endpoints over the pipe.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.Tests.Backend
{
    [Collection("backend")]
    public class ServiceTests
    {
        private readonly BackendService _service;

        public ServiceTests(BackendService service)
        {
            _service = service;
        }

        [Fact]
        public void PingAnswersTheServerTimeInNanoseconds()
        {
            var (status, body) = _service.Send("GET", "ping");

            Assert.Equal(200, status);
            var serverTime = JObject.Parse(body)["serverTime"].Value<long>();
            // serverTime is in nanoseconds, so dividing by 1,000,000 gives milliseconds; for
            // example, 1.7e18 ns becomes 1.7e12 ms. The result must lie within the last 60 seconds
            // of the local clock, read after the reply.
            Assert.InRange(serverTime / 1000000, DateTimeOffset.Now.ToUnixTimeMilliseconds() - 60000, DateTimeOffset.Now.ToUnixTimeMilliseconds());
        }

        [Fact]
        public void VersionAnswersTheBuildsVersion()
        {
            var (status, body) = _service.Send("GET", "version");

            Assert.Equal(200, status);
            // The version must be "2.0.0", and buildNumber must be a JSON integer, not a string.
            Assert.Equal("2.0.0", JObject.Parse(body)["version"].Value<string>());
            Assert.Equal(JTokenType.Integer, JObject.Parse(body)["buildNumber"].Type);
        }

        [Fact]
        public void ExitAnswersAtOnce()
        {
            Assert.Equal(200, _service.Send("GET", "exit").Status);
        }

        [Fact]
        public void StartModeConfiguresTheServiceAndRefusesAnUnknownMode()
        {
            var state = Path.Combine(Path.GetTempPath(), "sc-" + Guid.NewGuid());
            // The test expects the chosen start mode to be written to a file named
            // com.docker.service under this folder.
            Environment.SetEnvironmentVariable("SC_STATE_DIR", state);
            var recorded = Path.Combine(state, "com.docker.service");

            Assert.Equal(200, _service.Send("POST", "startmode/demand").Status);
            // The file may appear only after the 200 reply, so the test polls up to 100 times at
            // 50 ms each, 5 seconds in all.
            for (var i = 0; i < 100 && !File.Exists(recorded); i++) Thread.Sleep(50);
            Assert.Equal("demand", File.ReadAllText(recorded).Trim());

            // An unknown mode fails with a 500 that carries a FormatException naming the mode.
            var (status, body) = _service.Send("POST", "startmode/bogus");
            Assert.Equal(500, status);
            Assert.Equal("System.FormatException", JObject.Parse(body)["type"].Value<string>());
            Assert.Equal("Unrecognized start mode bogus", JObject.Parse(body)["message"].Value<string>());
        }
    }
}
