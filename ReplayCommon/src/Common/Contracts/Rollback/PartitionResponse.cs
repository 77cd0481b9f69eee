/*
 * Answers a PartitionRequest with the partitions that were created, one NewPartition for each.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "partitionResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PartitionResponse
    {
        public PartitionResponse()
        {
            // Starts empty, so a response with nothing created holds an empty list.
            NewPartitions = new List<NewPartition>();
        }

        [DataMember(Name = "newPartitions")]
        public List<NewPartition> NewPartitions { get; set; }
    }
}
