using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// What vSphere reports of an ESXi server or vCenter.
    /// </summary>
    [DataContract(Name = "esxServerSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxServerSummary
    {
        /// <summary>
        /// Id of the server (from its instance uuid), which is the id of its agent.
        /// </summary>
        [DataMember]
        public Guid ServerId { get; set; }

        /// <summary>
        /// Address of the vCenter that manages this ESXi host; empty for a vCenter or an unmanaged host.
        /// </summary>
        [DataMember]
        public string ManagementServerAddress { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FullName { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string Build { get; set; }

        [DataMember]
        public bool IsVirtualCenter { get; set; }

        [DataMember]
        public bool IsSupportedVersion { get; set; }

        [DataMember]
        public int VirtualMachinesCount { get; set; }

        /// <summary>
        /// The processors (packages) of the server's hosts, as the inventory last read them.
        /// </summary>
        [DataMember]
        public Replay.Common.Contracts.Metadata.System.ProcessorCollection Processors { get; set; }
    }
}
