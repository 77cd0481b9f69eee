/*
 * Carries the partitions to create for a restore, the base path for their mount points and whether
 * the recovery point is a cloud one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "partitionRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PartitionRequest
    {
        public PartitionRequest()
        {
            // The list is empty, not null, on construction, but deserialization skips
            // constructors.
            PartitionsToCreate = new List<CreatePartition>();
        }

        [DataMember(Name = "partitionsToCreate")]
        public List<CreatePartition> PartitionsToCreate { get; set; }

        [DataMember(Name = "baseMountPointPath")]
        public string BaseMountPointPath { get; set; }

        [DataMember(Name = "isCloudRecoveryPoint")]
        public bool IsCloudRecoveryPoint { get; set; }
    }
}
