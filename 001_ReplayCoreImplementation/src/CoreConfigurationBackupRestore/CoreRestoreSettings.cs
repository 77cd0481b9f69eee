using Replay.Core.Contracts.Repositories;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.CoreConfigurationBackupRestore
{
    /// <summary>
    /// What a restore of the Core configuration reads: the backup location, and the repositories
    /// found there whose configurations are restored with the services.
    /// </summary>
    public class CoreRestoreSettings
    {
        public ConfigurationBackupLocation BackupLocation { get; set; }

        public RepositoryConfigurations Configurations { get; set; }
    }
}
