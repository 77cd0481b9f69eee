namespace Replay.Common.Implementation.Appliance.Physical
{
    using System;
    using System.Linq;

    /// <summary>
    /// The volumes of the appliance's RAID controller. Here: the names of the system's own volumes that older appliances
    /// made before the provisioning configuration listed them (they count as the appliance's, and are what Windows Backup keeps).
    /// </summary>
    public class RaidVirtualDiskService
    {
        private static readonly string[] WellKnownLegacyVolumeNames = { "OS", "SYSTEM", "RECOVERY", "DL_OS", "DL_RECOVERY" };

        public static bool IsWellKnownLegacyVolumeName(string volumeName)
        {
            return !string.IsNullOrEmpty(volumeName) && WellKnownLegacyVolumeNames.Contains(volumeName.Trim(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
