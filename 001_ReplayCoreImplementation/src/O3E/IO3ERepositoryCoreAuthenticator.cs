/*
 * Checks a provided passphrase against a repository's core security info.
 */
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Implementation.O3E
{
	public interface IO3ERepositoryCoreAuthenticator
	{
		void Authenticate(O3ERepositoryCoreSecurityInfo coreSecurityInfo, string providedPassphrase);
	}
}
