using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// What vSphere reports of a virtual machine.
    /// </summary>
    [DataContract(Name = "esxVirtualMachineSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxVirtualMachineSummary
    {
        public EsxVirtualMachineSummary()
        {
            AllIpAddresses = new List<string>();
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string Ip { get; set; }

        [DataMember]
        public List<string> AllIpAddresses { get; set; }

        [DataMember]
        public bool IsVMToolsOk { get; set; }

        [DataMember]
        public bool IsPoweredOn { get; set; }

        /// <summary>
        /// The machine is suspended (its power state is "suspended").
        /// </summary>
        [DataMember]
        public bool IsPaused { get; set; }

        /// <summary>
        /// Bytes the machine's files take on its datastores (committed and uncommitted).
        /// </summary>
        [DataMember]
        public ulong Size { get; set; }

        [DataMember]
        public EsxVirtualMachineLocation Location { get; set; }
    }
}
