using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// Summary metadata of an ESXi virtual machine protected without an agent.
    /// </summary>
    [DataContract(Name = "agentSummaryMetadataEsxVirtualMachine", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentSummaryMetadataEsxVirtualMachine : AgentSummaryMetadata
    {
        [DataMember]
        public bool ChangeTrackingEnabled { get; set; }

        [DataMember]
        public bool HasDisksOnNfsDatastore { get; set; }

        /// <summary>
        /// The guest operating system's full name as the server reports it.
        /// </summary>
        [DataMember]
        public string OSCaption { get; set; }
    }
}
