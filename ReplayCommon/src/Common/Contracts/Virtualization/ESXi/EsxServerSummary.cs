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
        [DataMember(Order = 1)]
        public Guid ServerId { get; set; }

        /// <summary>
        /// Address of the vCenter that manages this ESXi host; empty for a vCenter or an unmanaged host.
        /// </summary>
        [DataMember(Order = 2)]
        public string ManagementServerAddress { get; set; }

        [DataMember(Order = 3)]
        public string Name { get; set; }

        [DataMember(Order = 4)]
        public string FullName { get; set; }

        [DataMember(Order = 5)]
        public string Version { get; set; }

        [DataMember(Order = 6)]
        public string Build { get; set; }

        [DataMember(Order = 7)]
        public bool IsVirtualCenter { get; set; }

        [DataMember(Order = 8)]
        public bool IsSupportedVersion { get; set; }

        [DataMember(Order = 9)]
        public int VirtualMachinesCount { get; set; }

        /// <summary>
        /// The processors (packages) of the server's hosts, as the inventory last read them.
        /// </summary>
        [DataMember(Order = 10)]
        public Replay.Common.Contracts.Metadata.System.ProcessorCollection Processors { get; set; }
    }
}
