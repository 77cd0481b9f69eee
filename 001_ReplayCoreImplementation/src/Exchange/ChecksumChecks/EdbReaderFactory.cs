using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    /// <summary>
    /// Creates readers of .edb files on locally mounted volume images. The file is read through its mounted path:
    /// its cluster map on the volume is not known here, so the changed-blocks bitmap can't narrow the reading and
    /// every page is read (and checked).
    /// </summary>
    public class EdbReaderFactory : IEdbReaderFactory
    {
        public IEdbReader Create(EdbFile edbPath, IVolumeImageReadOnlyMount volumeImageReadOnlyMount, IBitmap changedBlocksSincePreviousChecksumCheck, uint volumeClusterSize, uint maxEdbPagesExtentSize, uint maxParallelReads, uint maxBuffersCount)
        {
            return new EdbReader(edbPath, maxEdbPagesExtentSize, maxParallelReads);
        }
    }
}
