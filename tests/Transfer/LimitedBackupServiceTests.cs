/*
 * Builds a LimitedBackupService over a shared fake job service and a limitation manager that
 * reports whether cloud archiving is allowed. It then checks that both checking and importing a
 * cloud archive are refused. The fake job service records every call made on it, so an empty call
 * list shows that neither refused request reached the job queue.
 */
using System;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Implementation.Backup;
using Replay.Core.Tests.RecoveryPoints;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// The edition's archive limits stay in force: without cloud archiving, a cloud archive may be neither checked nor imported.
    /// </summary>
    public class LimitedBackupServiceTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own fake. Its
        /// Calls list is read after the refusals.
        /// </summary>
        private readonly Fake<IBackgroundJobService> _jobs = new Fake<IBackgroundJobService>();

        [Fact]
        public void AnEditionWithoutCloudArchivingRefusesToCheckOrImportACloudArchive()
        {
            var service = CreateService(canArchiveToCloud: false);

            Assert.Throws<ApplianceRestrictionException>(() => service.StartCheckBackup(new CheckBackupJobRequest { Location = new AmazonCloudBackupLocation() }));
            // The import uses a plain cloud location where the check uses the other cloud location
            // type, so both location types meet the limit.
            Assert.Throws<ApplianceRestrictionException>(() => service.StartRestore(new RestoreJobRequest { Location = new CloudBackupLocation() }));
            Assert.Empty(_jobs.Calls);
        }

        private LimitedBackupService CreateService(bool canArchiveToCloud)
        {
            var limitations = new VersionLimitations { ProductAlias = "Core" };
            limitations.ArchiveLimitations.CanArchiveToCloud = canArchiveToCloud;
            var limitationManager = new Fake<IVersionLimitationManager>().Returns("get_VersionLimitation", limitations).Object;
            // Only the job service, the configuration service and the limitation manager are
            // supplied; all other arguments are null.
            return new LimitedBackupService(_jobs.Object, null, null, new Fake<IConfigurationService>().Object, null, null, null, null, null, limitationManager, null);
        }
    }
}
