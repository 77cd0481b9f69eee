using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.VolumesAndDisksWorker
{
    /// <summary>
    /// A disk whose own sectors (partition table, disk metadata, the gaps between volumes) a worker writes: its
    /// metadata and where its volumes lie on it.
    /// </summary>
    public interface ISourceDisk
    {
        IDiskMetadata Metadata { get; }

        VolumePhysicalDisk PhysicalDiskInfo { get; }
    }
}
