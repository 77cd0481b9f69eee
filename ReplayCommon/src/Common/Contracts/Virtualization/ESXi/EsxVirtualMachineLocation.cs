using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// Where a virtual machine is on an ESXi server or vCenter; <see cref="Uri"/> identifies it for its agent.
    /// </summary>
    [DataContract(Name = "esxVirtualMachineLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxVirtualMachineLocation
    {
        [DataMember]
        public Uri Uri { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DatacenterId { get; set; }

        [DataMember]
        public string ComputeResourceId { get; set; }

        [DataMember]
        public string ResourcePoolId { get; set; }

        [DataMember]
        public string DatastoreId { get; set; }

        [DataMember]
        public string FolderId { get; set; }

        /// <summary>
        /// The virtual hardware version of the machine (vmx-NN); 0 leaves it to the server.
        /// </summary>
        public int VirtualMachineVersion { get; set; }
    }
}
