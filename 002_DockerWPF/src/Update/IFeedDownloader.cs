/*
 * Fetches the latest update information asynchronously and gives the appcast endpoint.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.WPF.Update
{
    [ImplementedBy(typeof(UpdateFeedDownloader))]
    public interface IFeedDownloader
    {
        Task<AvailableUpdate> DownloadLatestUpdateInfo();
        string GetAppCastEndPoint();
    }
}
