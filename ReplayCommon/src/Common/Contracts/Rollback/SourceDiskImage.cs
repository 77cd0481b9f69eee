/*
 * Names the source of a restored disk's data by source volume id, display name and capacity;
 * RollbackDisk holds one in its SourceDiskImage member.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "sourceDiskImage", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SourceDiskImage
    {
        [DataMember(Name = "sourceVolumeId")]
        public string SourceVolumeId { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "capacity")]
        public ulong Capacity { get; set; }
    }
}
