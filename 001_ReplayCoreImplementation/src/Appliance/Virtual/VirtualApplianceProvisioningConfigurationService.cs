/*
 * Keeps two settings in the "VirtualApplianceProvisioning" namespace: the volume provisioning as
 * one object, and a map from volume id to the name of the disk the volume lies on. Every method
 * takes one lock shared by all instances, and the map is read and written whole on each change.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Appliance.Virtual.Provisioning;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    /// <summary>
    /// Keeps the provisioning of the virtual appliance's volumes (repository, reserved and backup
    /// volumes) and the disk each provisioned volume lies on, in the Core's configuration
    /// ("VirtualApplianceProvisioning").
    /// </summary>
    public class VirtualApplianceProvisioningConfigurationService : IVirtualApplianceProvisioningConfigurationService
    {
        private const string NamespaceName = "VirtualApplianceProvisioning";

        private const string VolumesSettingName = "Volumes";

        private const string IdentifiersSettingName = "VolumeIdentifiers";

        /// <summary>
        /// Static, so every instance of the service serializes its reads and writes against the
        /// same lock.
        /// </summary>
        private static readonly object Sync = new object();

        private readonly IConfigurationService _configurationService;

        public VirtualApplianceProvisioningConfigurationService(IConfigurationService configurationService)
        {
            _configurationService = configurationService.OpenChildNamespace(NamespaceName);
        }

        /// <summary>
        /// The stored provisioning, or an empty one (no volumes) when none is stored.
        /// </summary>
        public VirtualApplianceProvisioningVolumesConfiguration ReadProvisioningConfiguration()
        {
            lock (Sync)
            {
                VirtualApplianceProvisioningVolumesConfiguration configuration;
                // A missing setting and a stored null both give a fresh, empty configuration.
                if (!_configurationService.TryReadSingleSetting(VolumesSettingName, out configuration) || configuration == null)
                {
                    return new VirtualApplianceProvisioningVolumesConfiguration();
                }

                // The three collections are made non-null only in the returned object; nothing is
                // written back.
                configuration.RepositoryVolumes = configuration.RepositoryVolumes ?? new List<VirtualApplianceProvisioningVolume>();
                configuration.VirtualReservedVolumes = configuration.VirtualReservedVolumes ?? new List<VirtualApplianceProvisioningVolume>();
                configuration.BackupVolumes = configuration.BackupVolumes ?? new List<VirtualApplianceProvisioningVolume>();
                return configuration;
            }
        }

        public void UpdateProvisioningConfiguration(VirtualApplianceProvisioningVolumesConfiguration configuration)
        {
            lock (Sync)
            {
                _configurationService.WriteSingleSetting(VolumesSettingName, configuration);
            }
        }

        /// <summary>
        /// The disk recorded for the volume; null when none is recorded.
        /// </summary>
        public string GetProvisioningVolumeUniqueIdentifier(string volumeId)
        {
            lock (Sync)
            {
                string diskName;
                // A volume without an entry, or a map that was never stored, gives null.
                return ReadIdentifiers().TryGetValue(volumeId, out diskName) ? diskName : null;
            }
        }

        public void SetProvisioningVolumeUniqueIdentifier(string diskName, string volumeId)
        {
            lock (Sync)
            {
                // The whole map is read, changed and written back under the lock, so two
                // concurrent calls cannot drop each other's entry. A second call for the same
                // volume overwrites its disk name.
                var identifiers = ReadIdentifiers();
                identifiers[volumeId] = diskName;
                _configurationService.WriteSingleSetting(IdentifiersSettingName, identifiers);
            }
        }

        /// <summary>
        /// Takes no lock of its own because both callers already hold Sync. A missing or null
        /// setting yields a new, empty map.
        /// </summary>
        private Dictionary<string, string> ReadIdentifiers()
        {
            Dictionary<string, string> identifiers;
            return _configurationService.TryReadSingleSetting(IdentifiersSettingName, out identifiers) && identifiers != null
                       ? identifiers
                       : new Dictionary<string, string>();
        }
    }
}
