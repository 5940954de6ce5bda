/*
 * Loads and saves account credentials in two named credential store targets: one holding the hub
 * login and one holding an OAuth token for the cloud service. Basic credentials are turned into an
 * OAuth access token by posting a password grant to the token endpoint; the token then replaces
 * the password in the returned Credential and is stored under the OAuth target. Reading the hub
 * login also honours a settings flag that records an explicit logout.
 */
using System;
using Docker.Win32Helpers;
using Docker.Core;
using System.Text;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Docker.WPF.CloudFederation
{
    public class CredentialManager
    {
        private const string CredentialStoreTarget = "Docker Swarm Federation OAuth";
        private const string HubDefaultAddress = "https://index.docker.io/v1/";

        private readonly SettingsLoader _settingsLoader;
        private readonly CredentialStore _store, _hubStore;
        public CredentialManager(SettingsLoader settingsLoader)
        {
            _settingsLoader = settingsLoader;
            _store = new CredentialStore(CredentialStoreTarget);
            _hubStore = new CredentialStore(HubDefaultAddress);
        }

        /// <summary>
        /// Returns null when the settings say the user logged out, unless respectLoggedOutPolicy is
        /// false, and also returns null when the hub target holds no entry.
        /// </summary>
        public Credential LoadBasicCredentials(bool respectLoggedOutPolicy = true)
        {
            if (respectLoggedOutPolicy)
            {
                var settings = _settingsLoader.Get();
                if (settings.SwarmFederationExplicitlyLoggedOut)
                    return null;
            }

            StoredCredentials stored;
            if (_hubStore.TryLoad(out stored))
            {
                // The stored bytes are decoded as UTF-8, which matches how StoreOauthCredentials
                // encodes them.
                return new Credential(stored.Login, Encoding.UTF8.GetString(stored.EncryptedPassword));
            }
            return null;
        }

        public Credential LoadOauthCredentials()
        {
            StoredCredentials stored;
            if (_store.TryLoad(out stored))
            {
                return new Credential(stored.Login, Encoding.UTF8.GetString(stored.EncryptedPassword));
            }

            return null;
        }

        /// <summary>
        /// Passing null deletes the stored OAuth entry instead of writing one, which is how a
        /// stored token is cleared.
        /// </summary>
        public void StoreOauthCredentials(Credential creds)
        {
            if (creds != null)
            {
                var store = new StoredCredentials
                {
                    Login = creds.User,
                    EncryptedPassword = Encoding.UTF8.GetBytes(creds.Password)
                };
                _store.Store(store);
            }
            else
            {
                _store.Delete();
            }
        }

        const string ClientId = "YOUR_CLIENT_ID";
        const string ClientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Returns a Credential whose Password is the access token, after storing it as the OAuth
        /// credential. Both a non-success response and any exception, including network errors and
        /// JSON parsing errors, give null, so callers cannot tell a wrong password from an outage.
        /// </summary>
        public async Task<Credential> ValidateBasicCredentialsAsync(Credential cred)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    var clientIdSecret = string.Format("{0}:{1}", ClientId, ClientSecret);
                    // The client identity goes in a Basic header as base64 of "id:secret", while
                    // the user's own name and password go in the form body.
                    var basicAuthValue = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(clientIdSecret)));
                    client.DefaultRequestHeaders.Authorization = basicAuthValue;
                    var response = await client.PostAsync(CloudFederationApi.CloudApiBase + "/id/oauth/token/", new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("scope", "account:read"),
                        new KeyValuePair<string, string>("response_type", "token"),
                        new KeyValuePair<string, string>("username", cred.User),
                        new KeyValuePair<string, string>("password", cred.Password)
                    }));

                    if (response.IsSuccessStatusCode)
                    {
                        var loginResponse = await response.Content.ReadAsAsync<LoginResponse>();
                        // Only AccessToken is used; the expiry, scope and token type are parsed
                        // but ignored.
                        var validatedCred = new Credential(cred.User, loginResponse.AccessToken);
                        StoreOauthCredentials(validatedCred);
                        return validatedCred;
                    }
                    return null;
                }
                catch
                {
                    return null;
                }
            }

        }

        /// <summary>
        /// Maps the snake_case fields of the token response onto properties through JsonProperty
        /// names.
        /// </summary>
        private class LoginResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken { get; set; }
            [JsonProperty("expires_in")]
            public long ExpiresIn { get; set; }
            [JsonProperty("scope")]
            public string Scope { get; set; }
            [JsonProperty("token_type")]
            public string TokenType { get; set; }
        }
    }
}
