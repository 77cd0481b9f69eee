namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where a virtual machine is exported to on an ESXi server or vCenter.
    /// </summary>
    public interface IVmwareEsxVirtualMachineLocation : IVirtualMachineLocation
    {
        /// <summary>BIOS uuid of the exported machine once it exists; empty before.</summary>
        string Uuid { get; }

        string DatastoreId { get; }

        /// <summary>
        /// The virtual disk library transport modes to write the machine's disks with (as the vSphere settings give them for exports).
        /// </summary>
        string PreferredTransport { get; set; }
    }
}
