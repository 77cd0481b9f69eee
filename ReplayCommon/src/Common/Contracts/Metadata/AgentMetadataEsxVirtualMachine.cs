using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// Metadata of an ESXi virtual machine protected without an agent: what its server reports of it.
    /// </summary>
    [DataContract(Name = "agentMetadataEsxVirtualMachine", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentMetadataEsxVirtualMachine : AgentMetadataVirtualMachine
    {
        public AgentMetadataEsxVirtualMachine()
        {
            // The agent client adds the address the server reports to it.
            IPAddresses = new IPAddressesCollection();
        }

        /// <summary>
        /// Name of the virtual machine in the server's inventory.
        /// </summary>
        [DataMember(Order = 1)]
        public string InventoryName { get; set; }

        [DataMember(Order = 2)]
        public bool IsVMToolsOk { get; set; }

        [DataMember(Order = 3)]
        public bool IsPoweredOn { get; set; }

        [DataMember(Order = 4)]
        public bool ChangeTrackingEnabled { get; set; }

        [DataMember(Order = 5)]
        public bool HasDisksOnNfsDatastore { get; set; }

        /// <summary>
        /// False when the host the virtual machine runs on is older than the oldest version the Core protects on.
        /// </summary>
        [DataMember(Order = 6)]
        public bool IsParentEsxHostVersionSupported { get; set; }

        /// <summary>
        /// The guest operating system's full name as the server reports it.
        /// </summary>
        [DataMember(Order = 7)]
        public string OSCaption { get; set; }

        [DataMember(Order = 8)]
        public bool SecureBoot { get; set; }

        /// <summary>
        /// False when the Core does not protect the guest operating system without an agent.
        /// </summary>
        [DataMember(Order = 9)]
        public bool IsOperatingSystemSupported { get; set; }
    }
}
