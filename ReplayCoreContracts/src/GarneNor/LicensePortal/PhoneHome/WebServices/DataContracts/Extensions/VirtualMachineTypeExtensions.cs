/*
 * One switch folds the several spellings of each hypervisor in VirtualMachineType into one of the
 * host kinds that the contract knows.
 */
using Replay.Common.Contracts.Metadata;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions
{
    /// <summary>
    /// The kind of virtual host the licence portal is told about, for the virtual machine type of a machine.
    /// </summary>
    public static class VirtualMachineTypeExtensions
    {
        public static VirtualHostTypeDefinition ToVirtualHostTypeDefinition(this VirtualMachineType virtualMachineType)
        {
            // Four Hyper-V values give HyperV and five ESX or VMware values give VMware. Every
            // other value, including any new VirtualMachineType member, falls to default and gives
            // Unknown, and no value gives Aws.
            switch (virtualMachineType)
            {
                case VirtualMachineType.HyperV:
                case VirtualMachineType.HyperVVirtualMachine:
                case VirtualMachineType.HypervVM:
                case VirtualMachineType.HypervVm:
                    return VirtualHostTypeDefinition.HyperV;
                case VirtualMachineType.Esx:
                case VirtualMachineType.EsxVirtualMachine:
                case VirtualMachineType.Vmware:
                case VirtualMachineType.VMwareVirtualMachine:
                case VirtualMachineType.VmwareVm:
                    return VirtualHostTypeDefinition.VMware;
                default:
                    return VirtualHostTypeDefinition.Unknown;
            }
        }
    }
}
