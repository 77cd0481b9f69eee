using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Merges an ESXi server agent into another (the request's agent): its virtual machines and auto-protected objects move over, and it is deleted.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class MergeEsxServerAgentJobRequest : ChildBackgroundJobRequest
    {
        private List<AddAgentRequest> _virtualMachineAgents;
        private List<EsxAutoProtectedObject> _autoProtectedObjects;

        /// <summary>
        /// Id of the ESXi server agent that is merged and then deleted.
        /// </summary>
        [DataMember]
        public System.Guid EsxServerAgentId { get; set; }

        /// <summary>
        /// The virtual machine agents to move to the target server agent.
        /// </summary>
        [DataMember]
        public List<AddAgentRequest> VirtualMachineAgents
        {
            get { return _virtualMachineAgents ?? (_virtualMachineAgents = new List<AddAgentRequest>()); }
            set { _virtualMachineAgents = value; }
        }

        [DataMember]
        public List<EsxAutoProtectedObject> AutoProtectedObjects
        {
            get { return _autoProtectedObjects ?? (_autoProtectedObjects = new List<EsxAutoProtectedObject>()); }
            set { _autoProtectedObjects = value; }
        }
    }
}
