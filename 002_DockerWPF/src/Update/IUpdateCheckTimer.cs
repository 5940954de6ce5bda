/*
 * Checks for updates repeatedly through Start or once through CheckOnce. Both take start and
 * up-to-date callbacks.
 */
using System;
using Docker.Core.Di;

namespace Docker.WPF.Update
{
    [ImplementedBy(typeof(UpdateCheckTimer))]
    public interface IUpdateCheckTimer
    {
        void Start(Action startingUpdate, Action upToDate);
        void CheckOnce(Action startingUpdate, Action upToDate);
    }
}
