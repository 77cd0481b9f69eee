/*
 * Declares the store for the virtual appliance's provisioning configuration: it reads and updates
 * the whole volume configuration, and gets or sets a unique identifier kept per volume id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Provisioning;

namespace Replay.Common.Contracts.Appliance.Virtual.Provisioning
{
    public interface IVirtualApplianceProvisioningConfigurationService
    {
        VirtualApplianceProvisioningVolumesConfiguration ReadProvisioningConfiguration();

        void UpdateProvisioningConfiguration(VirtualApplianceProvisioningVolumesConfiguration configuration);

        string GetProvisioningVolumeUniqueIdentifier(string volumeId);

        void SetProvisioningVolumeUniqueIdentifier(string diskName, string volumeId);
    }
}
