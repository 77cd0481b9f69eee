/*
 * Holds a provisioning plan: the virtual disks to create, keyed by string, plus two size values. A
 * new plan starts with the disk size limit at ulong.MaxValue and the space available for
 * repository and virtual standby at zero.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Appliance;

namespace Replay.Core.Implementation.Appliance.Ftbu
{
    public class ProvisioningPlanInternal
    {
        public ProvisioningPlanInternal()
        {
            ApplianceDiskSizeLimitInBytes = ulong.MaxValue;
            MaxAvailableForRepositoryAndVirtualStandby = 0;
            VirtualDisksToBeCreated = new Dictionary<string, VirtualDiskCreationParametersBase>();
        }

        /// <summary>
        /// The setter is private, so callers add entries to the dictionary made in the constructor
        /// but cannot replace it.
        /// </summary>
        public Dictionary<string, VirtualDiskCreationParametersBase> VirtualDisksToBeCreated { get; private set; }

        public ulong ApplianceDiskSizeLimitInBytes { get; set; }
        public ulong MaxAvailableForRepositoryAndVirtualStandby { get; set; }
    }
}
