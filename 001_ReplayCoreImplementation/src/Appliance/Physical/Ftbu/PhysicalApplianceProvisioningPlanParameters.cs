/*
 * Parameters for planning a physical appliance's disks, with both the Windows Backup and RASR
 * virtual disks requested by default; callers can switch either off.
 */
using Replay.Core.Implementation.Appliance.Ftbu;

namespace Replay.Core.Implementation.Appliance.Physical.Ftbu
{
    public sealed class PhysicalApplianceProvisioningPlanParameters : ProvisioningPlanParametersBase
    {
        public PhysicalApplianceProvisioningPlanParameters()
        {
            CreateWinBackupVirtualDisk = true;
            CreateRasrVirtualDisk = true;
        }

        public bool CreateRasrVirtualDisk { get; set; }
    }
}
