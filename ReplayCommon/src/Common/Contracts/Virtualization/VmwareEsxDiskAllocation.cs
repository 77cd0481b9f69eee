namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// How the disks of an exported machine are placed on ESXi datastores.
    /// </summary>
    public enum VmwareEsxDiskAllocation
    {
        /// <summary>All disks on the datastore that has the most free space.</summary>
        Automatic = 0,

        /// <summary>All disks on the machine's datastore (<see cref="VmwareEsxVirtualMachineLocation.DatastoreId"/>).</summary>
        WithVM,

        /// <summary>The datastore chosen for each disk in <see cref="VmwareEsxVirtualMachineLocation.DiskStorageMappings"/>.</summary>
        ManualPerDisk,

        /// <summary>One datastore per virtual disk, from the mappings.</summary>
        PerVirtualDisk,
    }
}
