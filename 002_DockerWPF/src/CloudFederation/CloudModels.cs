/*
 * JSON shapes for the cloud API's paged listings, organizations, swarms and repositories, mapped
 * by the keys in JsonProperty, plus two groupings built for display. A v2 page holds its next and
 * previous links beside "results". A v1 page nests them under "meta" and names its list "objects".
 * Each grouping pairs a list with a flag telling whether more items exist beyond those kept.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Docker.WPF.CloudFederation
{
    /// <summary>
    /// A page of the v2 API: {"next": url, "previous": url, "results": [...]}.
    /// </summary>
    public class PaginatedResult<T>
    {
        /// <summary>
        /// Stays null when the JSON's "next" is absent or null.
        /// </summary>
        [JsonProperty("next")]
        public string NextUrl { get; set; }

        [JsonProperty("previous")]
        public string PreviousUrl { get; set; }

        [JsonProperty("results")]
        public List<T> Results { get; set; }
    }

    /// <summary>
    /// A page of the v1 API: {"meta": {"next": url, "previous": url}, "objects": [...]}.
    /// </summary>
    public class PaginatedResultV1<T>
    {
        public class Pagination
        {
            [JsonProperty("next")]
            public string NextUrl { get; set; }

            [JsonProperty("previous")]
            public string PreviousUrl { get; set; }
        }

        /// <summary>
        /// The v1 links sit in this nested object, so a page without "meta" leaves PaginationInfo
        /// null, and its links must be read through a null check.
        /// </summary>
        [JsonProperty("meta")]
        public Pagination PaginationInfo { get; set; }

        [JsonProperty("objects")]
        public List<T> Objects { get; set; }
    }

    public class Organization
    {
        [JsonProperty("orgname")]
        public string OrgName { get; set; }
    }

    public class Swarm
    {
        /// <summary>
        /// Bound to "swarm_id" although the property is named Uuid. Renaming the key breaks
        /// deserialization, while renaming the property does not.
        /// </summary>
        [JsonProperty("swarm_id")]
        public string Uuid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("public_endpoint")]
        public string PublicEndpoint { get; set; }
    }

    public class Repo
    {
        [JsonProperty("namespace")]
        public string Namespace { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class OrganizationSwarmsAndRepos
    {
        public Organization Organization { get; set; }
        public List<Swarm> Swarms { get; set; }
        public List<Repo> Repos { get; set; }
        /// <summary>
        /// The flags are kept beside the lists because each list may hold only the first items.
        /// </summary>
        public bool ShouldShowMoreSwarms { get; set; }
        public bool ShouldShowMoreRepos { get; set; }
    }

    /// <summary>
    /// The first items of the user's and of each organization's swarms and repositories.
    /// </summary>
    public class AllSwarmsAndReposResume
    {
        public List<Swarm> UserSwarms { get; set; }
        public bool ShouldShowMoreUserSwarms { get; set; }
        public List<Repo> UserRepos { get; set; }
        public bool ShouldShowMoreUserRepos { get; set; }
        public List<OrganizationSwarmsAndRepos> OrganizationSwarms { get; set; }
    }
}
