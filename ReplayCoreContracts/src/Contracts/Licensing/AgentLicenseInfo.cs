using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// The licence info of one agent.
    /// </summary>
    [DataContract(Name = "agentLicenseInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentLicenseInfo
    {
        /// <summary>
        /// Gets or sets the licence states of the agent.
        /// </summary>
        [DataMember(Name = "licenseStates")]
        public AgentLicenseStates LicenseStates { get; set; }
    }
}
