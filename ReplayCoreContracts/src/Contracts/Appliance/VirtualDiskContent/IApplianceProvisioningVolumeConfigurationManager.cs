/*
 * Keeps the provisioning configuration: it records an install request against a disk name, finds a
 * storage volume by disk number, and enumerates the volume mount points of the current
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;

namespace Replay.Core.Contracts.Appliance.VirtualDiskContent
{
    public interface IApplianceProvisioningVolumeConfigurationManager
    {
        void UpdateProvisioningConfiguration(InstallContentRequestBase contentRequest, string diskName);

        IStorageVolume FindStorageVolumeByDiskNumber(uint diskNumber);

        IEnumerable<string> EnumerateVolumeMountPointsForCurrentProvisioningConfiguration();
    }
}
