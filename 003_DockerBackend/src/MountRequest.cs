/*
 * JSON body of a mount request: filesystem, type, options and credentials, each serialized under
 * its lowercase key.
 */
using Newtonsoft.Json;

namespace Docker.Backend
{
  public class MountRequest
  {
    [JsonProperty("filesystem")]
    public string Filesystem;

    [JsonProperty("type")]
    public string Type;

    [JsonProperty("options")]
    public string Options;

    [JsonProperty("username")]
    public string Username;

    [JsonProperty("password")]
    public string Password;
  }
}
