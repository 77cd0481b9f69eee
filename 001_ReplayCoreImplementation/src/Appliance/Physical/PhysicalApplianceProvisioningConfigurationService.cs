/*
 * Reads and writes the physical appliance's volume provisioning as one setting, "Volumes", in a
 * child namespace of the configuration. Both operations take a lock shared by every instance. A
 * read always returns an object whose four volume collections are non-null, even when nothing was
 * ever stored.
 */
using Replay.Common.Contracts.Appliance.Physical.Provisioning;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Appliance.Physical
{
    /// <summary>
    /// Keeps the provisioning of the physical appliance's volumes (RASR, repository, reserved and backup volumes) in the
    /// Core's configuration ("PhysicalApplianceProvisioning").
    /// </summary>
    public class PhysicalApplianceProvisioningConfigurationService : IPhysicalApplianceProvisioningConfigurationService
    {
        private const string NamespaceName = "PhysicalApplianceProvisioning";

        private const string VolumesSettingName = "Volumes";

        /// <summary>
        /// Static, so reads and writes made through different instances of the service are
        /// serialized against each other too.
        /// </summary>
        private static readonly object Sync = new object();

        private readonly IConfigurationService _configurationService;

        public PhysicalApplianceProvisioningConfigurationService(IConfigurationService configurationService)
        {
            _configurationService = configurationService.OpenChildNamespace(NamespaceName);
        }

        /// <summary>
        /// The stored provisioning, or an empty one (no volumes) when none is stored.
        /// </summary>
        public ProvisioningVolumesConfiguration ReadProvisioningConfiguration()
        {
            lock (Sync)
            {
                ProvisioningVolumesConfiguration configuration;
                // A missing setting and a stored null both give a fresh, empty configuration.
                if (!_configurationService.TryReadSingleSetting(VolumesSettingName, out configuration) || configuration == null)
                {
                    return new ProvisioningVolumesConfiguration();
                }

                // Null collections are replaced only in the returned object and not written back,
                // so callers can enumerate them without null checks.
                configuration.RasrVolumes = configuration.RasrVolumes ?? new PhysicalApplianceProvisioningVolumesCollection();
                configuration.RepositoryVolumes = configuration.RepositoryVolumes ?? new PhysicalApplianceProvisioningVolumesCollection();
                configuration.VirtualReservedVolumes = configuration.VirtualReservedVolumes ?? new PhysicalApplianceProvisioningVolumesCollection();
                configuration.BackupVolumes = configuration.BackupVolumes ?? new PhysicalApplianceProvisioningVolumesCollection();
                return configuration;
            }
        }

        public void UpdateProvisioningConfiguration(ProvisioningVolumesConfiguration configuration)
        {
            lock (Sync)
            {
                // Writes the whole object over whatever was stored; it is not merged with the
                // previous value.
                _configurationService.WriteSingleSetting(VolumesSettingName, configuration);
            }
        }
    }
}
