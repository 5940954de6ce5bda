/*
 * Asks for, stores and resets a single credential, through CredentialAsker.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.WPF.Credentials
{
    [ImplementedBy(typeof(CredentialAsker))]
    public interface ICredentialAsker
    {
        bool AskCredential();
        void Reset();
        Credential GetStoredCredential();
    }
}
