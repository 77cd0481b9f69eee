using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents.Jobs;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Deletes the agent of a Hyper-V host (the one agent id) with the agents of its virtual machines.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class DeleteHyperVServerJobRequest : DeleteAgentJobRequest
    {
        /// <summary>
        /// The address of the host, to refuse adding it again while it is being deleted.
        /// </summary>
        [DataMember]
        public Uri ServerUri { get; set; }

        /// <summary>
        /// The cluster agent the host belongs to, Guid.Empty for a standalone host.
        /// </summary>
        [DataMember]
        public Guid ParentClusterAgentId { get; set; }
    }
}
