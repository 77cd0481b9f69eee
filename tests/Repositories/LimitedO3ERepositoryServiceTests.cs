/*
 * Checks the edition limits that LimitedO3ERepositoryService applies when creating O3E
 * repositories. The service is built over a real RepositoriesStorage shared with the test, a
 * temporary configuration service and fakes for every other dependency. The limitation manager
 * returns the test's VersionLimitations, and the network helper answers IsLocalHost with the value
 * each test chooses. Each test sets the limits and any existing repositories first, then expects
 * CreateRepository to throw ApplianceRestrictionException.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.Repositories;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The edition's limits on creating O3E repositories: how many repositories, and whether one may stand on another host.
    /// </summary>
    public class LimitedO3ERepositoryServiceTests
    {
        /// <summary>
        /// The tests fill this storage and the service reads it, so repositories added before
        /// CreateService count against the limit.
        /// </summary>
        private readonly RepositoriesStorage _storage = new RepositoriesStorage();
        /// <summary>
        /// Tests change these limits in place; xUnit builds a new instance for each test, so no
        /// test sees another test's changes.
        /// </summary>
        private readonly VersionLimitations _limitations = new VersionLimitations { ProductAlias = "Edition" };

        private LimitedO3ERepositoryService CreateService(bool hostIsLocal)
        {
            // Always turns the repository limits on; the counts and the remote flag are left to
            // each test.
            _limitations.RepositoriesLimitations.Enabled = true;
            var configuration = new ConfigurationService(Path.Combine(Path.GetTempPath(), "p3-o3e-limits-" + Guid.NewGuid().ToString("N")));
            return new LimitedO3ERepositoryService(
                new RepositoriesMaintenanceManager(_storage, new Fake<IBackgroundJobsProvider>().Object, new Fake<IAgentsProvider>().Object), configuration, _storage,
                new Fake<IO3ERepositoryFactory>().Object, new Fake<IBackgroundJobService>().Object, new Fake<IEventGenerator>().Object,
                new Fake<IO3ESessionFactory>().Object, new Fake<IO3EMetadataCachingServiceFactory>().Object,
                new Fake<IServicesConfigurationBackupContainerFactory>().Object, new Fake<IAgentsServiceEventsProvider>().Object,
                new Fake<IAgentsProvider>().Object, new Fake<ICoreMetadataService>().Object, new Fake<ILicenseService>().Object,
                new Fake<IRecoveryPointsProvider>().Object, new Fake<ICoreSettingsService>().Object,
                new Fake<IBackgroundJobEventGenerator>().Object, new Fake<IO3EServerService>().Object,
                new Fake<IVersionLimitationManager>().Returns("get_VersionLimitation", _limitations).Object,
                new Fake<INetworkHelper>().Returns("IsLocalHost", hostIsLocal).Object);
        }

        [Fact]
        public void ARepositoryBeyondTheEditionsNumberIsRefused()
        {
            // Two repositories are allowed and two are already stored, so a third is one past the
            // limit even though its host is local.
            _limitations.RepositoriesLimitations.NumberOfAllowedRepositories = 2;
            _storage.Add(RepositoriesStorageTests.DvmRepository(Guid.NewGuid(), "Repository1"));
            _storage.Add(RepositoriesStorageTests.DvmRepository(Guid.NewGuid(), "Repository2"));
            var service = CreateService(hostIsLocal: true);

            Assert.Throws<ApplianceRestrictionException>(() =>
                service.CreateRepository(new O3ERepositoryConfiguration(), new O3EServerConfiguration { HostName = "localhost" }));
        }

        [Fact]
        public void ARepositoryOnAnotherHostIsRefusedWhenTheEditionAllowsOnlyLocalOnes()
        {
            // Five repositories are allowed and none are stored, so only the remote host can cause
            // the refusal.
            _limitations.RepositoriesLimitations.NumberOfAllowedRepositories = 5;
            _limitations.RepositoriesLimitations.IsRemoteO3ERepositoryAllowed = false;
            var service = CreateService(hostIsLocal: false);

            // storage-host is reported as not local, and the edition forbids remote repositories.
            Assert.Throws<ApplianceRestrictionException>(() =>
                service.CreateRepository(new O3ERepositoryConfiguration(), new O3EServerConfiguration { HostName = "storage-host" }));
        }
    }
}
