using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.VolumesAndDisksWorker;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// A disk of a recovery point, with where its volumes lie on it, as the source disk of an export.
    /// </summary>
    public sealed class VolumePhysicalDiskInfoAsDisk : ISourceDisk
    {
        public VolumePhysicalDiskInfoAsDisk(IRecoveryPointDiskMetadata metadata, VolumePhysicalDisk physicalDiskInfo)
        {
            Metadata = metadata;
            PhysicalDiskInfo = physicalDiskInfo;
        }

        public IDiskMetadata Metadata { get; private set; }

        public VolumePhysicalDisk PhysicalDiskInfo { get; private set; }
    }
}
