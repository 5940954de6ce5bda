/*
 * JSON body of an unmount request, naming the filesystem and type.
 */
using Newtonsoft.Json;

namespace Docker.Backend
{
  public class UnmountRequest
  {
    [JsonProperty("filesystem")]
    public string Filesystem;

    [JsonProperty("type")]
    public string Type;
  }
}
