namespace Replay.Common.Contracts.Appliance.Physical.Provisioning
{
    /// <summary>
    /// The stored list of the volumes the physical appliance made for itself.
    /// </summary>
    public interface IPhysicalApplianceProvisioningConfigurationService
    {
        ProvisioningVolumesConfiguration ReadProvisioningConfiguration();

        void UpdateProvisioningConfiguration(ProvisioningVolumesConfiguration configuration);
    }
}
