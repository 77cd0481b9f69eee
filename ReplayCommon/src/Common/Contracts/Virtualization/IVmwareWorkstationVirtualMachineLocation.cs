namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where a virtual machine is exported to for VMware Workstation: a folder.
    /// </summary>
    public interface IVmwareWorkstationVirtualMachineLocation : IVirtualMachineLocation
    {
        string Path { get; }
    }
}
