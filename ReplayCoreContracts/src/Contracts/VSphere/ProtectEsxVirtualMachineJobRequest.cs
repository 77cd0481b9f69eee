using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Protects one virtual machine of an ESXi server or vCenter (a child of the job that protects several).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class ProtectEsxVirtualMachineJobRequest : ChildBackgroundJobRequest
    {
        /// <summary>
        /// The virtual machine's agent to add.
        /// </summary>
        [DataMember]
        public AddAgentRequest VirtualMachineAgentRequest { get; set; }

        /// <summary>
        /// True when auto-protection asked for the protection.
        /// </summary>
        [DataMember]
        public bool IsAutoProtected { get; set; }
    }
}
