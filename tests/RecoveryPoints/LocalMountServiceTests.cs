/*
 * Builds LocalMountService over a driver that reports two mounts: one whose volume image id the
 * recovery points provider resolves, and one it does not. Every other dependency is made by Fake.
 * The tests check how GetMounts filters those mounts by agent, and which mounts Initialize
 * dismounts depending on the shutdown state that core settings report. Each test sets that state
 * on _coreSettings before CreateService, since xUnit gives every test a new instance of the class
 * and so fresh fakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Mounts;
using Replay.Core.Implementation.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class LocalMountServiceTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        /// <summary>
        /// _known's image resolves to the agent's image and _unknown's does not; their Calls lists
        /// show which of them were dismounted.
        /// </summary>
        private readonly Fake<IVirtualDiskDriverMount> _known = new Fake<IVirtualDiskDriverMount>();
        private readonly Fake<IVirtualDiskDriverMount> _unknown = new Fake<IVirtualDiskDriverMount>();
        private readonly Fake<ICoreSettingsService> _coreSettings = new Fake<ICoreSettingsService>();

        public LocalMountServiceTests()
        {
            // Both mounts have an empty mount point, so only their image ids differ.
            _known.Returns("get_VolumeImageId", "agent-image").Returns("get_MountPoint", string.Empty);
            _unknown.Returns("get_VolumeImageId", "gone").Returns("get_MountPoint", string.Empty);
        }

        private LocalMountService CreateService()
        {
            // The one resolvable image belongs to _agentId under recovery point "rp".
            var image = new Fake<IVolumeImage>().Returns("get_Id", "agent-image").Returns("get_RecoveryPointId", "rp").Returns("get_AgentId", _agentId).Object;
            var driver = new Fake<IVirtualDiskDriverService>().Returns("GetMounts", new[] { _known.Object, _unknown.Object });
            // Any id other than "agent-image", such as "gone", resolves to null.
            var recoveryPoints = new Fake<IRecoveryPointsProvider>().On("FindVolumeImage", args => (string)args[0] == "agent-image" ? image : null);
            return new LocalMountService(
                driver.Object,
                recoveryPoints.Object,
                new Fake<IBackgroundJobService>().Object,
                new Fake<IEventGenerator>().Object,
                new Fake<IWmiWrapperFactory>().Object,
                new Fake<IVolumeImageMountabilityValidator>().Object,
                new Fake<IRepositoryServiceEventsProvider>().Object,
                new Fake<IRecoveryPointLockedKeysSelector>().Object,
                _coreSettings.Object,
                new Fake<IMetadataCacheService>().Object);
        }

        [Fact]
        public void MountsOfAnAgentAreTheOnesWhoseImageIsKnown()
        {
            var service = CreateService();

            // The unfiltered list keeps both mounts, the unresolved one included, while an agent
            // filter keeps only the mounts whose image resolves to that agent.
            Assert.Equal(2, service.GetMounts().Count());
            var mount = Assert.Single(service.GetMounts(_agentId));
            Assert.Equal("agent-image", mount.VolumeImage.Id);
            Assert.Empty(service.GetMounts(Guid.NewGuid()));
        }

        [Fact]
        public void StartAfterADirtyShutdownDismountsEveryMount()
        {
            // After a dirty shutdown, Initialize dismounts every mount the driver reports, whether
            // or not its image resolves.
            _coreSettings.Returns("ReadConfiguration", new CoreSettings { DirtyShutdown = CoreDirtyShutdownState.Dirty });
            CreateService().Initialize();

            Assert.Contains("Dismount", _known.Calls);
            Assert.Contains("Dismount", _unknown.Calls);
        }

        [Fact]
        public void StartAfterACleanShutdownKeepsTheMounts()
        {
            _coreSettings.Returns("ReadConfiguration", new CoreSettings { DirtyShutdown = CoreDirtyShutdownState.Clean });
            CreateService().Initialize();

            // After a clean shutdown, the resolvable mount is left mounted.
            Assert.DoesNotContain("Dismount", _known.Calls);
        }
    }
}
