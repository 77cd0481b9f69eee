using System;
using Replay.Core.Implementation.Appliance.Ftbu;

namespace Replay.Core.Implementation.Appliance.Virtual.Ftbu
{
    /// <summary>
    /// What to provision on a virtual appliance (repository, Windows Backup disk, virtual standby
    /// disk); the virtual disks are created in the hypervisor's storage locations.
    /// </summary>
    public class VirtualApplianceProvisioningPlanParameters : ProvisioningPlanParametersBase
    {
        /// <summary>
        /// The storage location of the hypervisor the disks are planned in.
        /// </summary>
        public Guid TargetStorageLocationId { get; set; }
    }
}
