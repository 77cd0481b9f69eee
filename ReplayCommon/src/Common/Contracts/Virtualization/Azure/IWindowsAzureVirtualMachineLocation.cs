/*
 * Adds the Azure disks location to the general machine-location contract.
 */
namespace Replay.Common.Contracts.Virtualization.Azure
{
    public interface IWindowsAzureVirtualMachineLocation : IVirtualMachineLocation
    {
        WindowsAzureDisksLocation DisksLocation { get; }
    }
}
