using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents.Jobs;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Deletes the agent of a Hyper-V virtual machine (the one agent id).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class DeleteHyperVAgentJobRequest : DeleteAgentJobRequest
    {
        /// <summary>
        /// The host (or cluster) agent of the virtual machine.
        /// </summary>
        [DataMember]
        public Guid ServerId { get; set; }
    }
}
