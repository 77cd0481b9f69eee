// Stand-in (but for the names of the legacy system volumes) for the virtual disks of the physical appliance's RAID controller,
// which the appliance creates and sizes through the server maker's storage management software. That software and its
// controllers can't be had here: no enclosure has unallocated space or a RAID level to offer, and no virtual disk can be
// created or checked.
namespace Replay.Common.Implementation.Appliance.Physical
{
    using System;
    using System.Globalization;
    using System.Linq;
    using Replay.Common.Contracts.Appliance.Physical;
    using Replay.Common.Contracts.Appliance.Physical.Provisioning;
    using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
    using Replay.Common.Contracts.Appliance.Provisioning;

    /// <summary>
    /// The virtual disks of the appliance's RAID controller, and the names of the system's own volumes that older appliances
    /// made before the provisioning configuration listed them (they count as the appliance's, and are what Windows Backup keeps).
    /// </summary>
    public class RaidVirtualDiskService : IRaidVirtualDiskService
    {
        private const string NoControllerMessage = "The RAID controller of the appliance can't be reached: no storage management software is installed";

        private static readonly string[] WellKnownLegacyVolumeNames = { "OS", "SYSTEM", "RECOVERY", "DL_OS", "DL_RECOVERY" };

        public static bool IsWellKnownLegacyVolumeName(string volumeName)
        {
            return !string.IsNullOrEmpty(volumeName) && WellKnownLegacyVolumeNames.Contains(volumeName.Trim(), StringComparer.OrdinalIgnoreCase);
        }

        public ulong GetAvailableUnallocatedSpace(IEnclosure enclosure, RaidType raidType)
        {
            return 0;
        }

        public ulong GetAvailableUnallocatedSpace(string controllerId, string enclosureId, RaidType raidType)
        {
            return 0;
        }

        public RaidTypeCollection GetAvailableRaidTypesForEnclosure(IEnclosure enclosure)
        {
            return new RaidTypeCollection();
        }

        public void VerifyEnclosureDisksHealth(string controllerId, string enclosureId)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} (controller '{1}', enclosure '{2}')", NoControllerMessage, controllerId, enclosureId));
        }

        public ApplianceDiskDescriptorBase CreateVirtualDisk(PhysicalApplianceVirtualDiskCreationParameters parameters)
        {
            throw new InvalidOperationException(NoControllerMessage);
        }
    }
}
