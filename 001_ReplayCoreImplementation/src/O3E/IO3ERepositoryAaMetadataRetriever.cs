/*
 * Reads two things from a core directory: core info, and core security info. The security info
 * type is what IO3ERepositoryCoreAuthenticator.Authenticate takes along with a passphrase.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Implementation.O3E
{
	[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Aa", Justification = "Aa means GarneNor")]
	public interface IO3ERepositoryAaMetadataRetriever
	{
		O3ERepositoryCoreInfo ReadCoreInfo(IO3EDirectory coreDirectory);

		O3ERepositoryCoreSecurityInfo ReadCoreSecurityInfo(IO3EDirectory coreDirectory);
	}
}
