/*
 * Builds an IExchangeDatabaseChecker. Its parameters are the reader factory's inputs plus
 * maxParallelChecks and maxChecksumMismatches, with maxEdbExtentSize in place of
 * maxEdbPagesExtentSize.
 */
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    public interface IExchangeDatabaseCheckerFactory
    {
        IExchangeDatabaseChecker Create(EdbFile edbFile, IVolumeImageReadOnlyMount volumeImageReadOnlyMount, uint maxParallelChecks, uint maxChecksumMismatches, IBitmap changedBlocksSincePreviousChecksumCheck, uint volumeClusterSize, uint maxEdbExtentSize, uint maxParallelReads, uint maxBuffersCount);
    }
}
