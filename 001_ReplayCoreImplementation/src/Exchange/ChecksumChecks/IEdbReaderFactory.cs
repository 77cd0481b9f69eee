/*
 * Builds an IEdbReader from an EDB file, a read-only volume image mount, and a changed-blocks
 * bitmap. It also takes the cluster size and uint limits on extent size, parallel reads and
 * buffers.
 */
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    public interface IEdbReaderFactory
    {
        IEdbReader Create(EdbFile edbPath, IVolumeImageReadOnlyMount volumeImageReadOnlyMount, IBitmap changedBlocksSincePreviousChecksumCheck, uint volumeClusterSize, uint maxEdbPagesExtentSize, uint maxParallelReads, uint maxBuffersCount);
    }
}
