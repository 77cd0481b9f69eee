namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// How the virtual disks of an exported machine are provisioned: Thin takes only used space, Flat the whole disk.
    /// </summary>
    public enum VmwareEsxDiskProvisioning
    {
        Thin = 0,
        Flat,
    }
}
