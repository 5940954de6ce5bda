/*
 * Extension methods that send a GET or a JSON POST and deserialize the response body into T with
 * Newtonsoft.Json. Both use one parser: a non-success status throws HttpBadResponseException with
 * the status code and raw body. Otherwise the stream is deserialized, and an unreadable or null
 * stream yields default(T). ConfigureAwait(false) keeps continuations off the caller's context.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Docker.Backend
{
  public static class HttpClientExtensions
  {
    public static async Task<T> GetJsonAsync<T>(this HttpClient httpClient, string uri)
    {
      var response = await httpClient.GetAsync(uri).ConfigureAwait(false);
      return await ParseResponseBodyAsJsonAsync<T>(response).ConfigureAwait(false);
    }

    public static async Task<T> PostJsonWithJsonResponseAsync<T>(this HttpClient httpClient, string uri, object content)
    {
      var response = await httpClient.PostAsJsonAsync(uri, content).ConfigureAwait(false);
      return await ParseResponseBodyAsJsonAsync<T>(response).ConfigureAwait(false);
    }

    private static async Task<T> ParseResponseBodyAsJsonAsync<T>(HttpResponseMessage response)
    {
      // The body stream is opened before the status check, so one stream serves as either the
      // error text or the JSON.
      var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
      if (!response.IsSuccessStatusCode)
      {
        throw new HttpBadResponseException
        {
          StatusCode = (int)response.StatusCode,
          Content = await StreamToStringAsync(responseStream).ConfigureAwait(false)
        };
      }
      return DeserializeJsonFromStream<T>(responseStream);
    }

    private static T DeserializeJsonFromStream<T>(System.IO.Stream stream)
    {
      if (stream == null || !stream.CanRead)
      {
        // For a reference type T this is null; for a value type it is the zero value.
        return default(T);
      }

      using (var sr = new System.IO.StreamReader(stream))
      using (var jtr = new JsonTextReader(sr))
      {
        return new JsonSerializer().Deserialize<T>(jtr);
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
        return await sr.ReadToEndAsync().ConfigureAwait(false);
      }
    }
  }
}
