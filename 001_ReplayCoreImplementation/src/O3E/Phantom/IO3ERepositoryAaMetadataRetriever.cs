/*
 * Declares how repository metadata is read from a core directory. ReadCoreInfo and
 * ReadCoreSecurityInfo both take the same IO3EDirectory and return core info and core security
 * info respectively.
 */
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// Suppresses the identifier casing rule for the Aa part of the interface name.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Aa", Justification = "Aa means GarneNor")]
    public interface IO3ERepositoryAaMetadataRetriever
    {
        O3ERepositoryCoreInfo ReadCoreInfo(IO3EDirectory coreDirectory);

        O3ERepositoryCoreSecurityInfo ReadCoreSecurityInfo(IO3EDirectory coreDirectory);
    }
}
