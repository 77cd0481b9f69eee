using Replay.Common.Contracts.Appliance.Physical.Provisioning;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
using Replay.Common.Contracts.Appliance.Provisioning;

namespace Replay.Common.Contracts.Appliance.Physical
{
    /// <summary>
    /// The virtual disks of the appliance's RAID controller: the space left in an enclosure for a RAID level, the levels its
    /// disks allow, the health of its disks, and the creation of a virtual disk.
    /// </summary>
    public interface IRaidVirtualDiskService
    {
        ulong GetAvailableUnallocatedSpace(IEnclosure enclosure, RaidType raidType);

        ulong GetAvailableUnallocatedSpace(string controllerId, string enclosureId, RaidType raidType);

        RaidTypeCollection GetAvailableRaidTypesForEnclosure(IEnclosure enclosure);

        /// <summary>
        /// Throws when a disk of the enclosure is not healthy.
        /// </summary>
        void VerifyEnclosureDisksHealth(string controllerId, string enclosureId);

        ApplianceDiskDescriptorBase CreateVirtualDisk(PhysicalApplianceVirtualDiskCreationParameters parameters);
    }
}
