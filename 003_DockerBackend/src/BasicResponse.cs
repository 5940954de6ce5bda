/*
 * JSON response body holding a status and a message, serialized under the lowercase keys "status"
 * and "message".
 */
using Newtonsoft.Json;

namespace Docker.Backend
{
    public class BasicResponse
    {
        [JsonProperty("status")]
        public string Status;

        [JsonProperty("message")]
        public string Message;

        public BasicResponse(string status, string message)
        {
            Status = status;
            Message = message;
        }
    }
}
