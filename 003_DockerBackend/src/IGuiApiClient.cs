/*
 * Declares the confirmation contract, bound by attribute to GuiApiClient.
 */
using Docker.Core.Di;

namespace Docker.Backend
{
    [ImplementedBy(typeof(GuiApiClient))]
    public interface IGuiApiClient
    {
        System.Threading.Tasks.Task<bool> ShowConfirmation(string message);
    }
}
