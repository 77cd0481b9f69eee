/*
 * Describes one partition of a restore: the source volume that fills it, the target volume name,
 * its sizes, order, type and style, and its active, boot and system marks. Left unset,
 * TargetDiskNumber is 0, the same value as disk 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "rollbackPartition", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RollbackPartition
    {
        [DataMember(Name = "sourceVolumeId")]
        public string SourceVolumeId { get; set; }

        [DataMember(Name = "targetVolumeName")]
        public VolumeName TargetVolumeName { get; set; }

        /// <summary>
        /// OriginalSize, Size and the two shrink flags are independent values; the contract derives
        /// none from the others, so whoever fills it sets each one.
        /// </summary>
        [DataMember(Name = "originalSize")]
        public ulong OriginalSize { get; set; }

        [DataMember(Name = "size")]
        public ulong Size { get; set; }

        [DataMember(Name = "requiresShrinking")]
        public bool RequiresShrinking { get; set; }

        [DataMember(Name = "requiresShrinkAbilityCheck")]
        public bool RequiresShrinkAbilityCheck { get; set; }

        /// <summary>
        /// Sequence is any uint; the contract does not check it against the other partitions of the
        /// disk.
        /// </summary>
        [DataMember(Name = "sequence")]
        public uint Sequence { get; set; }

        [DataMember(Name = "isActive")]
        public bool IsActive { get; set; }

        [DataMember(Name = "partitionType")]
        public PartitionType PartitionType { get; set; }

        [DataMember(Name = "partitionStyle")]
        public PartitionStyle PartitionStyle { get; set; }

        /// <summary>The number of the target disk that the volume is on (for a volume that exists there).</summary>
        [DataMember(Name = "targetDiskNumber")]
        public uint TargetDiskNumber { get; set; }

        [DataMember(Name = "isBoot")]
        public bool IsBoot { get; set; }

        [DataMember(Name = "isSystem")]
        public bool IsSystem { get; set; }
    }
}
