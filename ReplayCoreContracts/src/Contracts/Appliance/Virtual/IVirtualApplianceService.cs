/*
 * The virtual-appliance side of the appliance service: it lists disks attached to the appliance
 * and disks in its storage locations, reports free space per location, lists volumes in total or
 * per repository, and forces a refresh of storage metadata.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Virtual;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;

namespace Replay.Core.Contracts.Appliance.Virtual
{
    public interface IVirtualApplianceService : IApplianceServiceBase
    {
        VirtualApplianceDiskDescriptorCollection GetDisksAttachedToVirtualAppliance();

        VirtualApplianceDiskDescriptorCollection GetDisksInVirtualApplianceStorageLocations();

        ulong GetFreeSpace(VirtualApplianceStorageLocationBase storageLocation);

        VirtualApplianceStorageVolumeCollection GetApplianceVolumes();

        VirtualApplianceStorageVolumeCollection GetApplianceVolumesByRepository(string repositoryId);

        void ForceApplianceStorageMetadataUpdate();
    }
}
