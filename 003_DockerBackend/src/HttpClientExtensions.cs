using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Docker.Backend
{
  /// <summary>
  /// ConfigureAwait(false) keeps continuations off the caller's context, so blocking on these tasks
  /// does not deadlock.
  /// </summary>
  public static class HttpClientExtensions
  {
    public static async Task<T> GetJsonAsync<T>(this HttpClient httpClient, string uri)
    {
      var response = await httpClient.GetAsync(uri).ConfigureAwait(false);
      var responseBody = await ParseResponseBodyAsJsonAsync<T>(response).ConfigureAwait(false);
      return responseBody;
    }

    public static async Task<T> PostJsonWithJsonResponseAsync<T>(this HttpClient httpClient, string uri, object content)
    {
      // PostAsJsonAsync serializes content as the JSON request body.
      var response = await httpClient.PostAsJsonAsync(uri, content).ConfigureAwait(false);
      var responseBody = await ParseResponseBodyAsJsonAsync<T>(response).ConfigureAwait(false);
      return responseBody;
    }

    /// <summary>
    /// A non-success status throws HttpBadResponseException carrying the numeric code and raw body
    /// text. The status is not checked until the stream is read.
    /// </summary>
    private static async Task<T> ParseResponseBodyAsJsonAsync<T>(HttpResponseMessage response)
    {
      var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
      if (!response.IsSuccessStatusCode)
      {
        var exception = new HttpBadResponseException
        {
          StatusCode = (int)response.StatusCode,
          Content = await StreamToStringAsync(responseStream).ConfigureAwait(false)
        };
        throw exception;
      }
      return DeserializeJsonFromStream<T>(responseStream);
    }

    private static T DeserializeJsonFromStream<T>(System.IO.Stream stream)
    {
      // A null or unreadable stream yields default(T) instead of throwing.
      if (stream == null || !stream.CanRead)
      {
        return default(T);
      }

      using (var sr = new System.IO.StreamReader(stream))
      using (var jtr = new JsonTextReader(sr))
      {
        var jr = new JsonSerializer();
        var result = jr.Deserialize<T>(jtr);
        return result;
      }
    }

    private static async Task<string> StreamToStringAsync(System.IO.Stream stream)
    {
      if (stream == null)
      {
        return null;
      }

      using (var sr = new System.IO.StreamReader(stream))
      {
        var result = await sr.ReadToEndAsync().ConfigureAwait(false);
        return result;
      }
    }
  }
}
