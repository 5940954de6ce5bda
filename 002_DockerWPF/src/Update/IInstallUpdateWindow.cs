/*
 * Opens the install window for an update and passes it a start callback.
 */
using System;

namespace Docker.WPF.Update
{
    public interface IInstallUpdateWindow
    {
        void Open(AvailableUpdate latestUpdate, Action startingUpdateAction);
    }
}
