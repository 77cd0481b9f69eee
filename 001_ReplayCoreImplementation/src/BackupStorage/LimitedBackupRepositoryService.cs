/*
 * Restricts creation of backup repositories according to the product's version limitation and
 * otherwise defers everything to BackupRepositoryService. Create checks the configuration's
 * locations before the base class sees it, so a configuration that is refused leaves no repository
 * behind.
 */
using Replay.Core.Contracts.Agents.Groups;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.BackupStorage;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using System.Linq;

namespace Replay.Core.Implementation.BackupStorage
{
    /// <summary>
    /// The RestoreAfter attribute links this service's restore ordering to ILicenseService, whose
    /// licence state the limitation check reads.
    /// </summary>
    [RestoreAfter(typeof(ILicenseService))]
    public class LimitedBackupRepositoryService : BackupRepositoryService
    {
        /// <summary>
        /// Supplies VersionLimitation, read fresh on each Create call rather than cached here.
        /// </summary>
        private readonly IVersionLimitationManager _versionLimitationManager;

        /// <summary>
        /// Takes every base-class dependency unchanged and adds only the limitation manager.
        /// </summary>
        public LimitedBackupRepositoryService(
            IConfigurationService configurationService,
            IRepositoriesStorage repositoriesStorage,
            IBackupRepositoryFactory repositoryFactory,
            IBackgroundJobService backgroundJobService,
            IDiskLayoutHelperFactory diskLayoutHelperFactory,
            IEncryptionKeyService encryptionKeyService,
            IEventGenerator eventGenerator,
            IBackupHelper backupHelper,
            ICloudService cloudService,
            IVersionLimitationManager versionLimitationManager,
            IAgentsGroupsService agentsGroupsService)
            : base(configurationService, repositoriesStorage, repositoryFactory, backgroundJobService, diskLayoutHelperFactory, encryptionKeyService, eventGenerator, backupHelper, cloudService, agentsGroupsService)
        {
            _versionLimitationManager = versionLimitationManager;
        }

        public override void Create(BackupRepositoryConfiguration configuration)
        {
            // Refuses when cloud archiving is not allowed and any one location is a
            // CloudBackupLocation; configurations without cloud locations pass whatever the
            // limitation says.
            if (!_versionLimitationManager.VersionLimitation.ArchiveLimitations.CanArchiveToCloud && configuration.Locations.Any(l => l is CloudBackupLocation))
            {
                // The message is built from the localized resource with the product alias
                // inserted, using the BackupLocalization culture.
                var exceptionMessage = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.ApplianceCloudBackupMountRestrictionViolation, _versionLimitationManager.VersionLimitation.ProductAlias);
                throw new ApplianceRestrictionException(exceptionMessage);
            }

            // Reached only after the check passes, so the base creation logic runs with no further
            // changes.
            base.Create(configuration);
        }
    }
}
