/*
 * Checks a provided passphrase against Phantom core security info.
 */
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public interface IO3ERepositoryCoreAuthenticator
    {
        void Authenticate(O3ERepositoryCoreSecurityInfo coreSecurityInfo, string providedPassphrase);
    }
}
