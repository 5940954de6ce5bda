/*
 * Wraps the cloud service's REST API for one signed-in user, sending that user's token as a Bearer
 * header on every request through a single shared HttpClient. Organizations and repositories come
 * back in a paginated format with top-level Results and NextUrl, while swarms use a V1 format that
 * nests its links under PaginationInfo, so each format has its own next and previous page helpers.
 * The GetAll methods fetch the first page and then follow next links until none remain. The
 * summary method starts its page requests together and then builds capped lists for the user and
 * for each organization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Docker.WPF.CloudFederation
{
    public class CloudFederationApi : IDisposable
    {
        /// <summary>
        /// Read once, when the type is first used: the DOCKER_CLOUD_URL environment variable
        /// overrides the default base address, and later changes to the variable have no effect.
        /// </summary>
        public static readonly string CloudApiBase = Environment.GetEnvironmentVariable("DOCKER_CLOUD_URL") ?? "https://cloud.docker.com";

        /// <summary>
        /// Created in the constructor and released by Dispose, so calls made after Dispose will
        /// fail.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Used as the default account name when no organization is given for a repository listing.
        /// </summary>
        private string _username;

        public CloudFederationApi(Core.Credential credential)
        {
            _client = new HttpClient
            {
                BaseAddress = new Uri(CloudApiBase)
            };

            _username = credential.User;

            // The header is set once here and sent on every request, including page links that are
            // absolute URLs.
            _client.DefaultRequestHeaders.Authorization = credential.AsAuthenticationHeader();
        }

        /// <summary>
        /// A 401 response becomes UnauthorizedAccessException so callers can tell an expired or
        /// rejected token apart from other failures, which EnsureSuccessStatusCode raises as
        /// HttpRequestException.
        /// </summary>
        private void HandleStatusCode(HttpResponseMessage response)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException();
            }
            response.EnsureSuccessStatusCode();
        }

        public async Task<PaginatedResult<Organization>> GetTop25OrganizationsAsync()
        {
            var response = await _client.GetAsync("/v2/user/orgs/");
            HandleStatusCode(response);
            return await response.Content.ReadAsAsync<PaginatedResult<Organization>>();
        }

        /// <summary>
        /// Each page is appended in order, so the list holds every organization the server reports;
        /// the loop ends only when a page has a null NextUrl.
        /// </summary>
        public async Task<IList<Organization>> GetAllOrgsAsync()
        {
            var result = new List<Organization>();
            var page = await GetTop25OrganizationsAsync();
            result.AddRange(page.Results);
            while (page.NextUrl != null)
            {
                // GetNextPageAsync returns null only when NextUrl is null, and the loop condition
                // has already excluded that case.
                page =  await GetNextPageAsync(page);
                result.AddRange(page.Results);
            }

            return result;
        }

        public async Task<PaginatedResultV1<Swarm>> GetTop25SwarmsAsync(string orgName = null)
        {
            // A null orgName lists the user's own swarms, and otherwise the name is escaped into
            // the path, so "my org" becomes "my%20org".
            string uri = orgName == null ? "/api/infra/v1/swarm/" : $"/api/infra/v1/{Uri.EscapeDataString(orgName)}/swarm/";
            var response = await _client.GetAsync(uri);
            HandleStatusCode(response);
            return await response.Content.ReadAsAsync<PaginatedResultV1<Swarm>>();
        }

        public async Task<IList<Swarm>> GetAllSwarmsAsync(string orgName = null)
        {
            var result = new List<Swarm>();
            var page = await GetTop25SwarmsAsync(orgName);
            result.AddRange(page.Objects);
            // Swarm pages keep their links inside PaginationInfo, unlike the other listings.
            while (page.PaginationInfo.NextUrl != null)
            {
                page = await GetNextPageAsync(page);
                result.AddRange(page.Objects);
            }
            return result;
        }

        public async Task<PaginatedResult<Repo>> GetTop25ReposAsync(string orgName = null)
        {
            // A null orgName falls back to the signed-in user's name, so both the user's and an
            // organization's repositories use the same route.
            string uri = $"/v2/repositories/{Uri.EscapeDataString(orgName ?? _username)}/";

            var response = await _client.GetAsync(uri);
            HandleStatusCode(response);
            return await response.Content.ReadAsAsync<PaginatedResult<Repo>>();
        }

        public async Task<IList<Repo>> GetAllReposAsync(string orgName = null)
        {
            var result = new List<Repo>();
            var page = await GetTop25ReposAsync(orgName);
            result.AddRange(page.Results);
            while (page.NextUrl != null)
            {
                page =  await GetNextPageAsync(page);
                result.AddRange(page.Results);
            }

            return result;
        }

        /// <summary>
        /// Gives a null result rather than throwing when the page itself is null or has no next
        /// link, so callers can chain calls and stop on null.
        /// </summary>
        public async Task<PaginatedResult<T>> GetNextPageAsync<T>(PaginatedResult<T> page)
        {
            if (page?.NextUrl == null)
                return null;

            var response = await _client.GetAsync(page.NextUrl);
            HandleStatusCode(response);
            return await response.Content.ReadAsAsync<PaginatedResult<T>>();
        }

        public async Task<PaginatedResult<T>> GetPreviousPageAsync<T>(PaginatedResult<T> page)
        {
            if (page?.PreviousUrl == null)
                return null;
            var response = await _client.GetAsync(page.PreviousUrl);
            HandleStatusCode(response);
            return await response.Content.ReadAsAsync<PaginatedResult<T>>();
        }

        public async Task<PaginatedResultV1<T>> GetNextPageAsync<T>(PaginatedResultV1<T> page)
        {
            // The null-conditional chain also covers a null page, which short-circuits the whole
            // expression to null.
            if (page?.PaginationInfo.NextUrl == null)
                return null;
            var response = await _client.GetAsync(page.PaginationInfo.NextUrl);
            HandleStatusCode(response);
            return await response.Content.ReadAsAsync<PaginatedResultV1<T>>();
        }

        public async Task<PaginatedResultV1<T>> GetPreviousPageAsync<T>(PaginatedResultV1<T> page)
        {
            if (page?.PaginationInfo.PreviousUrl == null)
                return null;
            var response = await _client.GetAsync(page.PaginationInfo.PreviousUrl);
            HandleStatusCode(response);
            return await response.Content.ReadAsAsync<PaginatedResultV1<T>>();
        }

        /// <summary>
        /// Builds a summary of at most showMoreThreshold items per list, with a flag when more
        /// exist. With a threshold of 5 and 8 repositories, 5 are kept and the flag is true.
        /// </summary>
        public async Task<AllSwarmsAndReposResume> GetSwarmsAndReposResumeAsync(int showMoreThreshold = 5)
        {
            var result = new AllSwarmsAndReposResume();
            // The user's swarm and repository requests are started before the organizations are
            // awaited, so they run at the same time as the organization paging.
            var userSwarmsTask = GetTop25SwarmsAsync();
            var userReposTask = GetTop25ReposAsync();
            // All organization pages are needed here, because each organization gets its own pair
            // of requests.
            var orgs = await GetAllOrgsAsync();

            var orgsResults = new List<Tuple<Organization, Task<PaginatedResultV1<Swarm>>, Task<PaginatedResult<Repo>>>>();
            foreach (var org in orgs)
            {
                // Both requests for each organization start right away and are awaited only in the
                // later loop, so all of them overlap.
                orgsResults.Add(Tuple.Create(org, GetTop25SwarmsAsync(org.OrgName), GetTop25ReposAsync(org.OrgName)));
            }

            var userSwarms = await userSwarmsTask;
            var userRepos = await userReposTask;
            result.UserSwarms = userSwarms.Objects.Take(showMoreThreshold).ToList();
            // Only the first page is fetched, so the flag compares the size of that page with the
            // threshold rather than the total count on the server.
            result.ShouldShowMoreUserSwarms = userSwarms.Objects.Count > showMoreThreshold;
            result.UserRepos = userRepos.Results.Take(showMoreThreshold).ToList();
            result.ShouldShowMoreUserRepos = userRepos.Results.Count > showMoreThreshold;
            result.OrganizationSwarms = new List<OrganizationSwarmsAndRepos>();
            foreach (var orgsResult in orgsResults)
            {
                // A failure in any organization's request surfaces here and aborts the whole
                // summary.
                var swarms = await orgsResult.Item2;
                var repos = await orgsResult.Item3;
                result.OrganizationSwarms.Add(new OrganizationSwarmsAndRepos
                {
                    Organization = orgsResult.Item1,
                    Swarms = swarms.Objects.Take(showMoreThreshold).ToList(),
                    Repos = repos.Results.Take(showMoreThreshold).ToList(),
                    ShouldShowMoreSwarms = swarms.Objects.Count > showMoreThreshold,
                    ShouldShowMoreRepos = repos.Results.Count > showMoreThreshold
                });
            }

            return result;
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }

    /// <summary>
    /// Puts the credential's Password into a Bearer header, so Password must hold an access token,
    /// such as the one that ValidateBasicCredentialsAsync stores.
    /// </summary>
    static class CredentialExtensions
    {
        public static AuthenticationHeaderValue AsAuthenticationHeader(this Core.Credential cred)
        {
            return new AuthenticationHeaderValue("Bearer", cred.Password);
        }
    }
}
