/*
 * Checks the phone-home data built for the Core from fakes of its services. Builder fixes the Core
 * id, the display name from settings, the metadata to report, and repository usage figures of 500
 * and 20. Every other dependency is left as an empty fake. Each test then builds data for a
 * licence configuration and an undefined product type.
 */
using System;
using System.Linq;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Licensing;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class HeartbeatBuilderTests
    {
        /// <summary>
        /// Each test instance gets a fresh id, so a matching Guid can only have come from the
        /// application-id fake.
        /// </summary>
        private readonly Guid _coreId = Guid.NewGuid();

        private HeartbeatBuilder Builder(CoreMetadata coreMetadata)
        {
            // Eligible usage of 500 and replication-only usage of 20 are expected back as
            // ConsumedRepository and ConsumedReplicationRepository.
            var sizes = new Fake<IRepositorySizeCalculator>()
                .Returns("GetAllEligibleRepositoriesUsage", 500UL)
                .Returns("GetAllReplicationOnlyRepositoriesUsage", 20UL);
            return new HeartbeatBuilder(
                new Fake<IBackgroundJobInfoRetriever>().Object,
                new Fake<IBackgroundJobsProvider>().Object,
                new Fake<IEncryptionKeyService>().Object,
                new Fake<IApplicationIdService>().Returns("get_CoreId", _coreId).Object,
                new Fake<IRepositoriesProvider>().Returns("get_AllRepositories", new Fake<IRepositoriesDictionary<IRepository>>().Returns("get_Values", new IRepository[0]).Object).Object,
                new Fake<IRemoteCoresProvider>().Object,
                new Fake<ICoreSettingsService>().Returns("ReadConfiguration", new CoreSettings { DisplayName = "core-1" }).Object,
                new Fake<IRecoveryPointsProvider>().Object,
                new Fake<IMetadataCacheService>().Returns("GetCoreMetadata", coreMetadata).Object,
                new Fake<ICoreFeaturesProvider>().Object,
                new Fake<IAgentsProvider>().Object,
                sizes.Object);
        }

        [Fact]
        public void TheCoreIsReportedWithItsIdNameAndRepositoryUsage()
        {
            var data = Builder(new CoreMetadata { Version = new Version(7, 2, 0, 1) })
                .BuildCorePhoneHomeData(new LicenseConfiguration(), ProductType.Undefined);

            Assert.Equal(_coreId, data.Guid);
            Assert.Equal("core-1", data.DisplayName);
            Assert.Equal(500L, data.ConsumedRepository);
            Assert.Equal(20L, data.ConsumedReplicationRepository);
            // The version comes from the metadata fake, formatted with all four parts.
            Assert.Equal("7.2.0.1", data.Version);
        }

        [Fact]
        public void AMappedCoreIdAndAnOldOrMissingVersionAreReportedAsThePortalKnowsThem()
        {
            var mapped = Guid.NewGuid();
            // A MappedCoreGuid in the licence configuration is reported instead of the Core id.
            // Metadata without a Version is reported as the fixed text 6.1.0.1.
            var data = Builder(new CoreMetadata()).BuildCorePhoneHomeData(new LicenseConfiguration { MappedCoreGuid = mapped }, ProductType.Undefined);

            Assert.Equal(mapped, data.Guid);
            Assert.Equal("6.1.0.1", data.Version);
        }
    }
}
