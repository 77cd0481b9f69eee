using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The generation of a Hyper-V virtual machine: Legacy (generation 1, BIOS) or UEFI (generation 2).
    /// </summary>
    [DataContract(Name = "hyperVVirtualMachineGenerationType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum HyperVVirtualMachineGenerationType
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Legacy,

        [EnumMember]
        UEFI,
    }
}
