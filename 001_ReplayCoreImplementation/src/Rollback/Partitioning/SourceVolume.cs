/*
 * Holds the plain description of one volume to restore: its capacities, file system, partition and
 * role flags, disk placement and the target volume it maps to. Only IsShrinkRequired is computed;
 * every other member is a settable value.
 */
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using System;

namespace Replay.Core.Implementation.Rollback.Partitioning
{
    public sealed class SourceVolume
    {
        public String Id { get; set; }
        public Guid? DriverVolumeId { get; set; }

        public UInt64 InitialCapacity { get; set; }

        public UInt64 UsedSpace { get; set; }
        public UInt64 NewCapacity { get; set; }
        public String DisplayName { get; set; }
        public PartitionType PartitionType { get; set; }
        public FileSystemType FileSystemType { get; set; }
        public Boolean IsSystem { get; set; }
        public Boolean IsBoot { get; set; }

        public UInt32 VolumeIndex { get; set; }

        public UInt32 Sequence { get; set; }
        public Boolean IsShrinkSupported { get; set; }
        /// <summary>
        /// True only when shrinking is supported and the planned capacity is below the original.
        /// For example, InitialCapacity 100 and NewCapacity 80 give true. The result is false
        /// whenever IsShrinkSupported is false.
        /// </summary>
        public Boolean IsShrinkRequired { get { return IsShrinkSupported && InitialCapacity > NewCapacity; } }
        public VolumeName TargetVolumeName { get; set; }
        public PartitionStyle PartitionStyle { get; set; }
        public String Label { get; set; }
        public UInt32 DiskNumber { get; set; }
    }
}
