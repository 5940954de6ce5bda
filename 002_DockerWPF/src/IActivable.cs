/*
 * Something that updates its own state from a settings snapshot.
 */
using Docker.Core;

namespace Docker.WPF
{
    internal interface IActivable
    {
        void Refresh(Settings settings);
    }
}
