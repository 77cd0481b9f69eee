/*
 * Extends agent summary metadata with the Hyper-V machine's type and the paths of its VHD Set
 * files, both serialized under explicit camel-case names.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Summary metadata of a Hyper-V virtual machine protected without an agent.
    /// </summary>
    [DataContract(Name = "agentSummaryMetadataHyperVVirtualMachine", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentSummaryMetadataHyperVVirtualMachine : AgentSummaryMetadata
    {
        /// <summary>
        /// The wire name is fixed by the DataMember name, so renaming the property leaves
        /// serialized data compatible.
        /// </summary>
        [DataMember(Name = "virtualMachineType")]
        public VirtualMachineType VirtualMachineType { get; set; }

        [DataMember(Name = "vhdSetsPaths")]
        public StringCollection VhdSetsPaths { get; set; }
    }
}
