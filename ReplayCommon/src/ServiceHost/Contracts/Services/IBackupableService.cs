using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.ServiceHost.Contracts.Services
{
    /// <summary>
    /// A service whose configuration is part of the Core's configuration backup.
    /// </summary>
    public interface IBackupableService
    {
        void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer);

        void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer);
    }
}
