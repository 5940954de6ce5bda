/*
 * Asks the GUI process, over an HTTP client bound to a named pipe, whether the user confirms a
 * message. The message is posted in a one-entry dictionary, and the reply's confirmed flag becomes
 * the task result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Docker.Backend;
using Docker.HttpOverStream;
using Newtonsoft.Json;

namespace Docker.Backend
{
    public class GuiApiClient : IGuiApiClient
    {
        private readonly HttpClient _client;

        public GuiApiClient()
            : this("dockerBackendToGui")
        {
        }

        /// <summary>
        /// The public constructor delegates here with a fixed pipe name. The client created here is
        /// kept for the object's lifetime.
        /// </summary>
        internal GuiApiClient(string pipeName)
        {
            _client = NamedPipeHttpClientFactory.ForPipeName(pipeName);
        }

        public async Task<bool> ShowConfirmation(string message)
        {
            var requestData = new Dictionary<string, string>()
            {
                { "message", message },
            };
            var response = await _client.Post<HandleConfirmationResponse>("/messages/ask-confirmation", requestData);
            return response.Confirmed;
        }
    }

    internal class HandleConfirmationResponse
    {
        [JsonProperty("confirmed")]
        public bool Confirmed;
    }
}
