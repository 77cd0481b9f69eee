using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Agents.Jobs
{
    /// <summary>
    /// Adding one machine to protection as the child of another job (e.g. the SMB server that holds the disks of a Hyper-V
    /// host's machines, added while the host is added).
    /// </summary>
    [DataContract(Name = "addAgentJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AddAgentJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "addAgentRequest")]
        public AddAgentRequest AddAgentRequest { get; set; }

        /// <summary>
        /// The machines whose other jobs must not run while this one does (the machine being added).
        /// </summary>
        [DataMember(Name = "dependedAgentIds")]
        public AgentIdsCollection DependedAgentIds { get; set; }
    }
}
