/*
 * Maps a backup location to ServicesConfigurationBackupContainer: Open reads an existing folder
 * and throws if it is missing, while Create starts a new backup that Commit writes there.
 */
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.ServiceHost.Implementation.Configuration
{
    public class ServicesConfigurationBackupContainerFactory : IServicesConfigurationBackupContainerFactory
    {
        public IServicesConfigurationBackupContainer Open(ConfigurationBackupLocation location)
        {
            return ServicesConfigurationBackupContainer.Open(location.Path);
        }

        public IServicesConfigurationBackupContainer Create(ConfigurationBackupLocation location)
        {
            return ServicesConfigurationBackupContainer.Create(location.Path);
        }
    }
}
