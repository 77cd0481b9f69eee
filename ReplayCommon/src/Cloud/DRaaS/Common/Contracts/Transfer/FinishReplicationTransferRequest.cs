using System;
using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Transfer
{
    /// <summary>
    /// Ends the transfer of one recovery point of an agent of a Core.
    /// </summary>
    [DataContract]
    public class FinishReplicationTransferRequest
    {
        public FinishReplicationTransferRequest()
        {
        }

        public FinishReplicationTransferRequest(Guid coreId, Guid agentId, string recoveryPointId)
        {
            CoreId = coreId;
            AgentId = agentId;
            RecoveryPointId = recoveryPointId;
        }

        [DataMember]
        public Guid CoreId { get; set; }

        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public string RecoveryPointId { get; set; }
    }
}
