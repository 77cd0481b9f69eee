/*
 * Exercises attaching a local archive folder as a repository through
 * LimitedBackupRepositoryService. The archive segments are written directly by a
 * BackupSegmentWriter over fake buffers and a fake volume image. One test creates the repository
 * from an archive of format One. It then builds a second service on the same configuration folder
 * and checks that Initialize loads the repository and pushes a maintenance request for it. The
 * other test checks that two archives are refused: one of the current format, and one whose only
 * segment has id 1, so segment 0 is missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Agents.Groups;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Backup.Writer;
using Replay.Core.Implementation.BackupStorage;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// Attaching an archive: an archive of the first format is registered, kept for the next start and mounted by a maintenance
    /// job; one of the current format (it is imported, not attached) or with a missing segment is refused.
    /// </summary>
    public sealed class AttachArchiveTests : IDisposable
    {
        /// <summary>
        /// Records each fake buffer holds; the data buffer is this many 8192-byte records.
        /// </summary>
        private const int RecordsPerBuffer = 16;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "p6-attach-" + Guid.NewGuid().ToString("N"));
        private readonly Guid _coreId = Guid.NewGuid();
        private readonly Guid _agentId = Guid.NewGuid();
        /// <summary>
        /// Shared by every service this test instance builds, so pushes from both services in a
        /// test are recorded in the same Calls.
        /// </summary>
        private readonly Fake<IBackgroundJobService> _jobs = new Fake<IBackgroundJobService>();
        /// <summary>
        /// The request passed to the latest PushJobToStart, stored there by the handler set in
        /// CreateService.
        /// </summary>
        private BackgroundJobRequest _lastPushed;

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so each test's own
        /// temporary root is removed.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        [Fact]
        public void AnArchiveOfTheFirstFormatIsAttachedAndMountedByAMaintenanceJob()
        {
            var archive = Path.Combine(_root, "archive");
            WriteSegment(archive, 0, BackupVersion.One);
            var configurationService = new ConfigurationService(Path.Combine(_root, "config"));

            // Create on the first service stores the repository in the configuration folder. The
            // second service reads that same folder and stands for the next start.
            CreateService(archive, configurationService).Create(Configuration(archive));

            var next = CreateService(archive, configurationService);
            next.Initialize();
            var repository = next.Repositories.Values.Single();
            Assert.Equal("Archive", repository.Name);
            // _jobs is shared by both services, and the test expects exactly one PushJobToStart
            // among its recorded calls.
            Assert.Single(_jobs.Calls, x => x == "PushJobToStart");
            var request = Assert.IsType<MaintainRepositoryJobRequest>(_lastPushed);
            Assert.Equal(repository.Id, request.RepositoryId);
        }

        [Fact]
        public void AnArchiveOfTheCurrentFormatOrWithAMissingSegmentIsRefused()
        {
            var current = Path.Combine(_root, "current");
            WriteSegment(current, 0, BackupVersion.V5VmMigrationsSupport);
            var gap = Path.Combine(_root, "gap");
            // Only segment 1 is written, leaving segment 0 missing from the gap archive.
            WriteSegment(gap, 1, BackupVersion.One);
            var configurationService = new ConfigurationService(Path.Combine(_root, "config"));

            Assert.Throws<InvalidBackupTargetException>(() => CreateService(current, configurationService).Create(Configuration(current)));
            Assert.Throws<InvalidBackupTargetException>(() => CreateService(gap, configurationService).Create(Configuration(gap)));
            // A new service on the shared configuration folder is checked. The assertion is
            // therefore about what the refused Create calls left behind, not about the services
            // that threw.
            Assert.Empty(CreateService(current, configurationService).Repositories);
        }

        /// <summary>
        /// The name Archive is what the first test reads back from the loaded repository.
        /// </summary>
        private static BackupRepositoryConfiguration Configuration(string path)
        {
            return new BackupRepositoryConfiguration { Name = "Archive", Locations = new BackupLocationCollection { new LocalBackupLocation { Path = path } } };
        }

        /// <summary>
        /// Builds the service under test from real storage, factory and configuration classes, with
        /// fakes for jobs, layouts, keys, events and version limits. It also sets the
        /// PushJobToStart handler on the shared _jobs fake, so each pushed request lands in
        /// _lastPushed.
        /// </summary>
        private LimitedBackupRepositoryService CreateService(string path, ConfigurationService configurationService)
        {
            _jobs.On("PushJobToStart", args => { _lastPushed = (BackgroundJobRequest)args[0]; return new Fake<IBackgroundJob>().Object; });
            // Each layout helper is built for the path of the location it is given, so the service
            // works on the archive folder named in the configuration.
            var layouts = new Fake<IDiskLayoutHelperFactory>().On("Create", args => new DiskLayoutHelper(((BackupLocation)args[0]).Path)).Object;
            var backupHelper = new BackupHelper(layouts, null, null, null);
            var agents = new AgentsStorage();
            var repositories = new BackupRepositoryFactory(backupHelper, new BackupSnapshotRegistryFactory(backupHelper, null, null), null,
                new Fake<IEventGenerator>().Object, null, configurationService, agents);
            var limitations = new VersionLimitations { ProductAlias = "Core" };
            limitations.ArchiveLimitations.CanArchiveToCloud = false;
            // GetAllKeys returns an empty collection, so the service knows no encryption keys.
            var keys = new Fake<IEncryptionKeyService>().Returns("GetAllKeys", new EncryptionKeyInfoCollection()).Object;
            return new LimitedBackupRepositoryService(configurationService, new RepositoriesStorage(), repositories, _jobs.Object, layouts, keys,
                new Fake<IEventGenerator>().Object, backupHelper, null, new Fake<IVersionLimitationManager>().Returns("get_VersionLimitation", limitations).Object,
                new AgentsGroupsService(new AgentsGroupsStorage(configurationService, agents)));
        }

        /// <summary>
        /// Writes, at path, one archive segment with the given id and format, holding a single
        /// volume image of blocks 1, 2 and 3. The writer's Initialize, Write and
        /// CompleteSegmentBackup are called in that order.
        /// </summary>
        private void WriteSegment(string path, uint segment, BackupVersion version)
        {
            var layout = new DiskLayoutHelper(path);
            var request = new BackupJobRequest { Location = new LocalBackupLocation { Path = path }, BackupVersion = version };
            var manifest = new BackupManifest { Info = new BackupInfo { CoreId = _coreId, BackupVersion = version }, Segment = new BackupSegmentInfo { Id = (int)segment } };
            var writer = new BackupSegmentWriter(new FileWriterFactory(), CreateBuffers().Object, null, new Fake<IBackupHelper>().Object, layout, request, CancellationToken.None,
                manifest, new FixedCoreInformation { Id = _coreId }, null, null);
            writer.Initialize();
            writer.Write(CreateImage(new ulong[] { 1, 2, 3 }));
            writer.CompleteSegmentBackup();
        }

        /// <summary>
        /// Hands out fresh buffers sized for 16 records: 16 × 8192 = 131072 bytes of data, 16 ids
        /// and 16 metadata entries.
        /// </summary>
        private static Fake<IBufferService> CreateBuffers()
        {
            return new Fake<IBufferService>()
                .Returns("get_RecordsPerBuffer", (uint)RecordsPerBuffer)
                .On("GetRecordDataBuffer", _ => new AdHocBuffer<byte>(new byte[RecordsPerBuffer * 8192]))
                .On("GetRecordIdsBuffer", _ => new AdHocBuffer<ulong>(new ulong[RecordsPerBuffer]))
                .On("GetRecordMetadataBuffer", _ => new AdHocBuffer<RecordMetadata>(new RecordMetadata[RecordsPerBuffer]));
        }

        /// <summary>
        /// Fake volume image for _agentId at epoch 1. Its raw mount pairs each block with that
        /// block number plus 1000, so block 2 is paired with 1002.
        /// </summary>
        private IVolumeImageInternal CreateImage(ulong[] blocks)
        {
            var mount = new Fake<IVolumeImageReadOnlyRawMount>()
                .Returns("GetIndexEntries", blocks.Select(b => Tuple.Create(b, b + 1000)).ToList())
                .On("StartReadRawRecords", args =>
                {
                    var meta = (IBuffer<RecordMetadata>)args[2];
                    // Every requested record gets dedupe hash 1 and size 8192, and the read
                    // reports all args[3] requested records as read.
                    for (var i = 0; i < (uint)args[3]; i++)
                    {
                        meta.Block[i] = new RecordMetadata { DedupeHash = 1, Size = 8192 };
                    }

                    return Task.FromResult((uint)args[3]);
                });
            return new Fake<IVolumeImageInternal>()
                .Returns("get_Metadata", new AgentMetadata { AgentId = _agentId })
                .Returns("get_DriverVolumeId", Guid.NewGuid())
                .Returns("get_EpochNumber", 1u)
                .Returns("MountReadOnlyRaw", mount.Object)
                .Object;
        }
    }
}
