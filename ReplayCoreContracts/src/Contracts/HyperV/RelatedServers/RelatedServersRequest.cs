using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.HyperV.RelatedServers
{
    /// <summary>
    /// Asks for the servers related to a Hyper-V host, cluster or virtual machine agent.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RelatedServersRequest
    {
        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public bool IncludeClusterNodesInfo { get; set; }

        [DataMember]
        public bool IncludeVolumesRelatedServersInfo { get; set; }

        /// <summary>
        /// The virtual machine when it is not protected yet (no agent id).
        /// </summary>
        [DataMember]
        public AgentDescriptor AgentDescriptor { get; set; }

        /// <summary>
        /// The host of that virtual machine.
        /// </summary>
        [DataMember]
        public AgentDescriptor ParentAgentDescriptor { get; set; }
    }
}
