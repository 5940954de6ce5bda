/*
 * Checks for updates asynchronously and gives the appcast endpoint.
 */
using System;
using System.Threading.Tasks;

namespace Docker.WPF.Update
{
    public interface IUpdater
    {
        Task CheckForUpdates(Action startingUpdate, Action upToDate);
        string GetAppCastEndPoint();
    }
}
