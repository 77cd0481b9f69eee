namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The kind of controller of a Hyper-V virtual machine a virtual disk is attached to.
    /// </summary>
    public enum VirtualMachineStorageController
    {
        Ide = 0,
        Scsi = 1
    }
}
