/*
 * Describes one disk that volumes can be restored onto: its number, partition style, capacity,
 * free space, dynamic flag and the volumes placed on it.
 */
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;

namespace Replay.Core.Implementation.Rollback.Partitioning
{
    public sealed class TargetDisk
    {
        public TargetDisk()
        {
            // Volumes is created here and has a private setter, so it is never null and callers
            // fill it rather than replace it.
            Volumes = new TargetVolumeCollection();
        }

        public uint DiskNumber { get; set; }
        public TargetVolumeCollection Volumes { get; private set; }
        public PartitionStyle PartitionStyle { get; set; }
        public ulong Capacity { get; set; }
        public ulong AvailableSpace { get; set; }
        public bool IsDynamic { get; set; }
    }
}
