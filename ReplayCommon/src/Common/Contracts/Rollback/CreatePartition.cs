/*
 * Describes one partition for the agent to create on a target disk, as an item of
 * PartitionRequest.PartitionsToCreate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "createPartition", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CreatePartition
    {
        [DataMember(Name = "capacity")]
        public ulong Capacity { get; set; }

        [DataMember(Name = "diskNumber")]
        public uint DiskNumber { get; set; }

        [DataMember(Name = "sequence")]
        public uint Sequence { get; set; }

        /// <summary>
        /// NewPartition in the response carries a field of the same name, by which a created
        /// partition can be paired with this entry.
        /// </summary>
        [DataMember(Name = "sourceVolumeId")]
        public string SourceVolumeId { get; set; }

        [DataMember(Name = "isActive")]
        public bool IsActive { get; set; }

        /// <summary>
        /// The partition's type and the style of its disk's partition table travel as two
        /// independent fields.
        /// </summary>
        [DataMember(Name = "partitionType")]
        public PartitionType PartitionType { get; set; }

        [DataMember(Name = "partitionStyle")]
        public PartitionStyle PartitionStyle { get; set; }

        /// <summary>Whether the partition takes a Linux swap volume (created, not restored).</summary>
        [DataMember(Name = "isSwap")]
        public bool IsSwap { get; set; }
    }
}
