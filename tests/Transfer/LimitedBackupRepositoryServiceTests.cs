/*
 * Builds a LimitedBackupRepositoryService whose limitation manager reports an edition without
 * cloud archiving. Only a fake configuration service and that manager are supplied; every other
 * dependency is null. Create is then expected to throw ApplianceRestrictionException for a
 * repository with a cloud location.
 */
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Implementation.BackupStorage;
using Replay.Core.Tests.RecoveryPoints;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// Attaching an archive: an edition without cloud archiving refuses to attach an archive with a cloud location.
    /// </summary>
    public class LimitedBackupRepositoryServiceTests
    {
        [Fact]
        public void AnEditionWithoutCloudArchivingRefusesToAttachACloudArchive()
        {
            var limitations = new VersionLimitations { ProductAlias = "Core" };
            limitations.ArchiveLimitations.CanArchiveToCloud = false;
            // The fake answers the VersionLimitation property through its getter name,
            // get_VersionLimitation, with the limitations built just above.
            var limitationManager = new Fake<IVersionLimitationManager>().Returns("get_VersionLimitation", limitations).Object;
            var service = new LimitedBackupRepositoryService(new Fake<IConfigurationService>().Object, null, null, null, null, null, null, null, null, limitationManager, null);

            // The configuration sets nothing but a location collection holding one cloud location.
            var configuration = new BackupRepositoryConfiguration { Locations = new BackupLocationCollection { new AmazonCloudBackupLocation() } };

            Assert.Throws<ApplianceRestrictionException>(() => service.Create(configuration));
        }
    }
}
