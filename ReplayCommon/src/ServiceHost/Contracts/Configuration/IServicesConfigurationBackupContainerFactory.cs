namespace Replay.ServiceHost.Contracts.Configuration
{
    public interface IServicesConfigurationBackupContainerFactory
    {
        /// <summary>
        /// Opens the backup stored in the location.
        /// </summary>
        IServicesConfigurationBackupContainer Open(ConfigurationBackupLocation location);

        /// <summary>
        /// Starts a new, empty backup for the location; it is stored on Commit.
        /// </summary>
        IServicesConfigurationBackupContainer Create(ConfigurationBackupLocation location);
    }
}
