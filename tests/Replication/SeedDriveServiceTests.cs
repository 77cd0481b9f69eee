/*
 * Tests the argument checks of SeedDriveService, which copies backups to a seed drive and consumes
 * them on the target Core. Each test builds a fresh service over a configuration folder under the
 * temp path. The service also gets a fake application id service that returns a fixed Core id and
 * a recording fake background-job service; the other collaborators are bare fakes. A refused
 * request must throw before any call reaches the job service. Dispose deletes the temp folder
 * after each test.
 */
using System;
using System.IO;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Replication;
using Replay.Core.Implementation;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Replication.SeedDrive;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class SeedDriveServiceTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives each test instance its own folder name.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "seed-drive-test-" + Guid.NewGuid().ToString("N"));
        private readonly Guid _coreId = Guid.NewGuid();
        /// <summary>
        /// Shared with CreateService so the tests can check that no call reached the background-job
        /// service.
        /// </summary>
        private readonly Fake<IBackgroundJobService> _jobs = new Fake<IBackgroundJobService>();

        public void Dispose()
        {
            // Guarded because a test may finish without the folder having been created; the
            // recursive delete also removes anything written inside it.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void ABackupNotMeantAsSeedDriveIsRefused()
        {
            var request = new BackupJobRequest { IsSeedDrive = false };
            request.AgentIds.Add(Guid.NewGuid());

            // A request with IsSeedDrive set to false is refused with ArgumentException even
            // though it names an agent.
            Assert.Throws<ArgumentException>(() => CreateService().CopyToSeedDrive(request));
            Assert.Empty(_jobs.Calls);
        }

        [Fact]
        public void OnlyTheTargetCoreMayImportASeedDrive()
        {
            // SlaveCoreId is a random Guid that differs from this Core's id, so ConsumeSeedDrive
            // must throw InvalidOperationException.
            var request = new RestoreJobRequest { SlaveCoreId = Guid.NewGuid() };
            request.AgentIds.Add(Guid.NewGuid());

            Assert.Throws<InvalidOperationException>(() => CreateService().ConsumeSeedDrive(request));
            Assert.Empty(_jobs.Calls);
        }

        [Fact]
        public void AnUnknownSeedDriveCannotBeAbandoned()
        {
            // A random id matches no outstanding seed drive, so abandoning it must throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => CreateService().AbandonOutstandingSeedDrive(Guid.NewGuid()));
        }

        private SeedDriveService CreateService()
        {
            return new SeedDriveService(new ConfigurationService(_folder),
                new Fake<IApplicationIdService>().Returns("get_CoreId", _coreId).Object,
                new Fake<IRemoteCoresProvider>().Object,
                new Fake<ICoreReplicationClientFactory>().Object,
                _jobs.Object,
                new Fake<IAgentsProvider>().Object,
                new Fake<IBackupHelper>().Object,
                new Fake<IWhiteLabelingService>().Object,
                new Fake<IEventGenerator>().Object);
        }
    }
}
