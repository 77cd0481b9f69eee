using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where an exported virtual machine goes: a Hyper-V host, an ESXi server or vCenter, a VMware
    /// Workstation or VirtualBox folder, or Azure. <see cref="Name"/> is the machine's name there.
    /// </summary>
    [DataContract(Name = "virtualMachineLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(HyperVVirtualMachineLocation))]
    [KnownType(typeof(VmwareEsxVirtualMachineLocation))]
    [KnownType(typeof(VmwareWorkstationVirtualMachineLocation))]
    [KnownType(typeof(VirtualBoxVirtualMachineLocation))]
    [KnownType(typeof(VirtualBoxRemoteLinuxVirtualMachineLocation))]
    [KnownType(typeof(VirtualBoxRemoteWindowsVirtualMachineLocation))]
    [KnownType(typeof(WindowsAzureVirtualMachineLocation))]
    [KnownType(typeof(EC2VirtualMachineLocation))]
    public abstract class VirtualMachineLocation : IVirtualMachineLocation
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        public abstract string DisplayExportTypeName { get; }
    }
}
