/*
 * A child background job request. Its three data members give the host's id, the request that adds
 * the machine's agent, and whether the machine was protected automatically.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Protects one virtual machine of a Hyper-V host or cluster.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class ProtectHyperVVirtualMachineJobRequest : ChildBackgroundJobRequest
    {
        /// <summary>
        /// The id of the Hyper-V host or cluster that runs the machine.
        /// </summary>
        [DataMember]
        public Guid ServerId { get; set; }

        [DataMember]
        public AddAgentRequest VirtualMachineAgentRequest { get; set; }

        [DataMember]
        public bool IsAutoProtected { get; set; }
    }
}
