using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Protects virtual machines of the ESXi server or vCenter whose agent is the request's agent.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class AddEsxVirtualMachineAgentsJobRequest : BackgroundJobRequest
    {
        private List<AddAgentRequest> _virtualMachines;

        /// <summary>
        /// The agents of the virtual machines to add.
        /// </summary>
        [DataMember]
        public List<AddAgentRequest> VirtualMachines
        {
            get { return _virtualMachines ?? (_virtualMachines = new List<AddAgentRequest>()); }
            set { _virtualMachines = value; }
        }

        /// <summary>
        /// How many virtual machines are protected at once.
        /// </summary>
        [DataMember]
        public int ParallelProtectVirtualMachineJobsCount { get; set; }

        /// <summary>
        /// True when auto-protection asked for the protection.
        /// </summary>
        [DataMember]
        public bool IsAutoProtected { get; set; }
    }
}
