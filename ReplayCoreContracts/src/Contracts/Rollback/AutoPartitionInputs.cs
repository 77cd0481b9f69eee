/*
 * Data contract that lists the source volume ids and target disk numbers that automatic
 * partitioning works from, serialized under camel-case names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Rollback
{
    [DataContract(Name = "autoPartitionInputs", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AutoPartitionInputs
    {
        public AutoPartitionInputs()
        {
            // Both lists start empty, but a deserialized instance without them still gets null,
            // because the serializer skips this constructor.
            SourceVolumeIds = new List<string>();
            TargetDiskNumbers = new List<uint>();
        }

        [DataMember(Name = "sourceVolumeIds")]
        public List<string> SourceVolumeIds { get; set; }

        [DataMember(Name = "targetDiskNumbers")]
        public List<uint> TargetDiskNumbers { get; set; }
    }
}
