/*
 * Result of IRollbackService.GeneratePartitionPlan: the new partitions to create, grouped per
 * disk, the volumes that already exist, and the layout of source and target disks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Rollback;

namespace Replay.Core.Contracts.Rollback
{
    [DataContract(Name = "partitionPlanResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PartitionPlanResult
    {
        /// <summary>
        /// All three members start empty, so a plan with nothing to create gives empty collections
        /// instead of null.
        /// </summary>
        public PartitionPlanResult()
        {
            NewPartitions = new RollbackDiskCollection();
            ExistingVolumes = new List<RollbackPartition>();
            SourceTargetDisks = new RollbackDiskCollection();
        }

        [DataMember(Name = "newPartitions")]
        public RollbackDiskCollection NewPartitions { get; set; }

        [DataMember(Name = "existingVolumes")]
        public List<RollbackPartition> ExistingVolumes { get; set; }

        [DataMember(Name = "sourceTargetDisks")]
        public RollbackDiskCollection SourceTargetDisks { get; set; }
    }
}
