/*
 * Describes a virtual appliance's disk and storage operations. AddDisk turns creation parameters
 * into a descriptor, and DeleteDisk later takes that descriptor back. Disks can be listed in two
 * ways: as attached to the appliance, or as found in its storage locations. Free space is queried
 * per storage location, such as the default one that InitializeDefaultStorageLocation returns. The
 * appliance also reports a disk size limit and a BIOS serial number.
 */
using Replay.Common.Contracts.Appliance.Virtual.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    public interface IVirtualAppliance
    {
        VirtualApplianceDiskDescriptorBase AddDisk(VirtualApplianceVirtualDiskCreationParameters parameters);
        void DeleteDisk(VirtualApplianceDiskDescriptorBase virtualApplianceDiskDescriptorBase);
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Too heavy for a property")]
        VirtualApplianceDiskDescriptorCollection GetDisksAttachedToVirtualAppliance();
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Too heavy for a property")]
        VirtualApplianceDiskDescriptorCollection GetDisksInVirtualApplianceStorageLocations();
        ulong GetFreeSpace(VirtualApplianceStorageLocationBase storageLocation);
        VirtualApplianceStorageLocationBase InitializeDefaultStorageLocation();
        ulong ApplianceDiskSizeLimitInBytes { get; }
        string BiosSerialNumber { get; }
    }
}
