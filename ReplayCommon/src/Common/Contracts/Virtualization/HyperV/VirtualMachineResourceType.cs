using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// What kind of machine or cluster resource a protected machine (or a virtual machine of a
    /// Hyper-V host) is; a ClusterResource machine's owner node may be another host.
    /// </summary>
    [DataContract(Name = "virtualMachineResourceType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum VirtualMachineResourceType
    {
        [EnumMember]
        None,

        [EnumMember]
        PhysicalComputer,

        [EnumMember]
        VirtualMachine,

        [EnumMember]
        HyperVVirtualMachine,

        [EnumMember]
        ClusteredHyperVVirtualMachine,

        [EnumMember]
        ClusterVirtualMachine,

        [EnumMember]
        ClusterResource,

        [EnumMember]
        SharedVolumes,

        [EnumMember]
        Csv,
    }
}
