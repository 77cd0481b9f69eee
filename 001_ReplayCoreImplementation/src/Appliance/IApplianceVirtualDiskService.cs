using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Provisioning;

namespace Replay.Core.Implementation.Appliance
{
    /// <summary>
    /// Makes and removes the disks of an appliance (RAID virtual disks on a physical one, hypervisor disks on a
    /// virtual one) and tells which volumes it provisioned.
    /// </summary>
    public interface IApplianceVirtualDiskService
    {
        event EventHandler DiskAdded;

        event EventHandler DiskDeleted;

        string GenerateDefaultDiskName(ApplianceVolumeTypes volumeType);

        IEnumerable<ProvisioningVolumeBase> GetProvisioningVolumes(ApplianceVolumeTypes volumeType);

        ApplianceDiskDescriptorBase CreateVirtualDisk(VirtualDiskCreationParametersBase virtualDiskCreationParameters);

        void DeleteVirtualDisk(ApplianceDiskDescriptorBase applianceDiskDescriptorBase);

        void ValidateVirtualDiskCreationParameters(VirtualDiskCreationParametersBase virtualDiskCreationParameters);
    }
}
