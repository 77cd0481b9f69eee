/*
 * Input to IRollbackService.GeneratePartitionPlan: the partitioning inputs, the recovery point,
 * the target machine, a base mount point path and the source agent. The members serialize under
 * the camel-case names given, and clients must match those names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Rollback
{
    [DataContract(Name = "autoPartitionRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AutoPartitionRequest
    {
        /// <summary>
        /// Null unless set, because nothing here creates it.
        /// </summary>
        [DataMember(Name = "autoPartitionInputs")]
        public AutoPartitionInputs AutoPartitionInputs { get; set; }

        [DataMember(Name = "recoveryPointId")]
        public string RecoveryPointId { get; set; }

        [DataMember(Name = "target")]
        public RollbackTarget Target { get; set; }

        [DataMember(Name = "baseMountPointPath")]
        public string BaseMountPointPath { get; set; }

        [DataMember(Name = "isCloudRecoveryPoint")]
        public bool IsCloudRecoveryPoint { get; set; }

        [DataMember(Name = "sourceAgentId")]
        public Guid SourceAgentId { get; set; }
    }
}
