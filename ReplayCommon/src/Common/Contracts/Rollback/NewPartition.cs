/*
 * Reports one partition the agent created, tying the SourceVolumeId of its CreatePartition entry
 * to the name of the volume made on the target.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "newPartition", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NewPartition
    {
        [DataMember(Name = "sourceVolumeId")]
        public string SourceVolumeId { get; set; }

        [DataMember(Name = "targetVolumeName")]
        public string TargetVolumeName { get; set; }
    }
}
