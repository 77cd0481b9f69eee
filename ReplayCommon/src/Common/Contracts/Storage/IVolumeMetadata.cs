using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A volume of a machine's storage, as its metadata describes it.
    /// </summary>
    public interface IVolumeMetadata
    {
        VolumeName Name { get; }

        string DeviceName { get; }

        long SerialNumber { get; }

        /// <summary> Gets the first mount point of the volume, or null when it has none. </summary>
        string PrimaryMountPoint { get; }

        string Label { get; }

        string DisplayName { get; }

        /// <summary> Gets the formatted size of the volume in bytes. </summary>
        ulong Capacity { get; }

        ulong FreeSpace { get; }

        ulong AllocationUnitSize { get; }

        /// <summary> Gets the size of the partitions under the volume in bytes. </summary>
        ulong RawPartitionTotalSize { get; }

        bool IsBoot { get; }

        bool IsSystem { get; }

        /// <summary> Gets the disks the volume lies on. </summary>
        ICollection<IDiskMetadata> Disks { get; }
    }
}
