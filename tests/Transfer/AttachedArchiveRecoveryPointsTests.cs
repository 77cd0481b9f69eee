/*
 * Writes a two-segment archive with BackupSegmentWriter, then attaches the folder as a repository
 * through BackupRepositoryFactory and checks what the mounted repository reports. The first
 * writer's Write returns a status that is passed to the second writer, so segment 2 continues the
 * same image. The display name machine1 is then added to both manifests. One test checks the
 * listed machine and its single snapshot with two pieces. Another mounts the snapshot raw and
 * reads one block from each piece. The third runs the archive checker before and after a manifest
 * and an index file are deleted.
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
using Replay.Common.Ioc;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Backup.Writer;
using Replay.Core.Implementation.BackupStorage;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;
using Replay.Core.Implementation.Utilities;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// An attached archive lists its machines and their volume images (recovery points), each image with the files of its
    /// pieces and the readers it is given; an image continued in the next segment is one image of two pieces.
    /// </summary>
    public sealed class AttachedArchiveRecoveryPointsTests : IDisposable
    {
        /// <summary>
        /// Records per fake buffer; data buffers are this many 8192-byte records.
        /// </summary>
        private const int RecordsPerBuffer = 16;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "p6-attached-" + Guid.NewGuid().ToString("N"));
        private readonly Guid _coreId = Guid.NewGuid();
        private readonly Guid _agentId = Guid.NewGuid();
        /// <summary>
        /// Driver volume id of the fake image; the snapshot's VolumeId and one checker error are
        /// matched against it.
        /// </summary>
        private readonly Guid _volumeId = Guid.NewGuid();

        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        [Fact]
        public void AnAttachedArchiveListsItsMachineAndItsVolumeImageWithBothPieces()
        {
            var layout = new DiskLayoutHelper(_root);
            // Blocks 0 to 199, each 8192 bytes of record data: 200 × 8192 = 1,638,400 bytes. That
            // is more than the 1 MB the first writer is given, and the test expects the image to
            // continue into segment 2.
            var blocks = Enumerable.Range(0, 200).Select(x => (ulong)x).ToArray();
            var first = CreateWriter(layout, 1, 1);
            first.Initialize();
            var status = first.Write(CreateImage(blocks));
            first.CompleteSegmentBackup();
            var second = CreateWriter(layout, 2, 0);
            second.Initialize();
            // Passing the first Write's status makes the second writer continue the same image,
            // which is why the registry later lists one image with two pieces.
            second.Write(CreateImage(blocks), status);
            second.CompleteSegmentBackup();
            // Each segment's manifest is read and written back through the same layout helper,
            // with the machine and its display name machine1 added.
            foreach (var segment in new uint[] { 1, 2 })
            {
                var manifestPath = BackupHelper.GetManifestPath(layout, segment, _coreId);
                var manifest = layout.ReadObject<BackupManifest>(manifestPath);
                manifest.Agents.Add(new BackupAgent { Id = _agentId.ToString(), DisplayName = "machine1" });
                layout.WriteObject(manifest, manifestPath, CancellationToken.None);
            }

            // A local container supplies the layout factory, the container itself and the two
            // reader factories. The snapshots get these through DependencyInjector, and the last
            // assertions expect the reader factories on the snapshot.
            var container = new Container();
            container.RegisterInstance(typeof(IDiskLayoutHelperFactory), new Fake<IDiskLayoutHelperFactory>().Returns("Create", layout).Object);
            container.RegisterInstance(typeof(IContainer), container);
            container.RegisterType(typeof(Replay.Core.Contracts.Utilities.IDependencyInjector), typeof(DependencyInjector));
            container.RegisterType(typeof(IBackupFilesReaderWriterFactory), typeof(BackupFilesReaderWriterFactory));
            container.RegisterType(typeof(IBackupFilesReaderRawFactory), typeof(BackupFilesReaderRawFactory));
            var backupHelper = new BackupHelper(container.Resolve<IDiskLayoutHelperFactory>(), null, null, null);
            var registries = new BackupSnapshotRegistryFactory(backupHelper, null, new BackupBasedVolumeSnapshotFactory(new DependencyInjector(container)));
            var repositories = new BackupRepositoryFactory(backupHelper, registries, null, new Fake<IEventGenerator>().Object, null,
                new ConfigurationService(Path.Combine(_root, "config")), new AgentsStorage());
            var repository = repositories.Create(new BackupRepositoryConfiguration { Name = "Archive", Locations = new BackupLocationCollection { new LocalBackupLocation { Path = _root } } }, Guid.NewGuid());

            // Mount is given null for both arguments. The registry is loaded afterwards, from the
            // mounted archive.
            repository.Mount(null, null);
            repository.VolumeSnapshotRegistry.Load();

            Assert.Equal(RepositoryStatus.Ready, repository.Status);
            var machine = repository.AgentsGroupInfo.Agents.Single();
            Assert.Equal("machine1", machine.DisplayName);
            Assert.Equal(_agentId, machine.RealId);
            // Snapshots are queried by machine.Id, while RealId is checked separately against the
            // agent id written into the manifests.
            var snapshot = (BackupBasedVolumeSnapshot)repository.VolumeSnapshotRegistry.GetVolumeSnapshots(machine.Id).Single();
            Assert.Equal(_volumeId, snapshot.VolumeId);
            Assert.Equal(machine.Id, snapshot.AgentId);
            Assert.Equal(new uint[] { 1, 2 }, snapshot.BackupInfo.VolumePaths.Select(x => x.IncrementalIndex));
            // The two pieces carry indexes 1 and 2, and only the last one is marked complete.
            Assert.Equal(new[] { false, true }, snapshot.BackupInfo.VolumePaths.Select(x => x.IsComplete));
            // Every piece must have its index file, its data file and its own path on disk.
            Assert.All(snapshot.BackupInfo.VolumePaths, x => Assert.True(File.Exists(x.IndexPath) && File.Exists(x.DataPath) && File.Exists(x.Path)));
            Assert.NotNull(snapshot.VolumeMetadata);
            Assert.NotNull(snapshot.BackupFilesReaderWriterFactory);
            Assert.NotNull(snapshot.BackupFilesReaderRawFactory);
        }

        [Fact]
        public void ARecoveryPointOfAnAttachedArchiveReadsBackItsBlocksAcrossBothPieces()
        {
            var layout = new DiskLayoutHelper(_root);
            // Even block ids 0, 2, …, 398, so an id never equals its position from 1 on, and a
            // lookup by position instead of by id would read the wrong block.
            var blocks = Enumerable.Range(0, 200).Select(x => (ulong)x * 2).ToArray();
            var first = CreateWriter(layout, 1, 1);
            first.Initialize();
            var status = first.Write(CreateImage(blocks));
            first.CompleteSegmentBackup();
            var second = CreateWriter(layout, 2, 0);
            second.Initialize();
            second.Write(CreateImage(blocks), status);
            second.CompleteSegmentBackup();
            foreach (var segment in new uint[] { 1, 2 })
            {
                var manifestPath = BackupHelper.GetManifestPath(layout, segment, _coreId);
                var manifest = layout.ReadObject<BackupManifest>(manifestPath);
                manifest.Agents.Add(new BackupAgent { Id = _agentId.ToString(), DisplayName = "machine1" });
                layout.WriteObject(manifest, manifestPath, CancellationToken.None);
            }

            // Reading needs more than listing: configuration, free space, a repositories provider,
            // a file reader, circular buffers, a snapshot helper factory and the index entries map
            // service.
            var container = new Container();
            var layouts = new Fake<IDiskLayoutHelperFactory>().Returns("Create", layout).Object;
            container.RegisterInstance(typeof(IDiskLayoutHelperFactory), layouts);
            container.RegisterInstance(typeof(IContainer), container);
            container.RegisterInstance(typeof(Replay.ServiceHost.Contracts.Configuration.IConfigurationService), new ConfigurationService(Path.Combine(_root, "config")));
            container.RegisterInstance(typeof(Replay.Core.Implementation.Utilities.Storage.IFreeSpaceRetrieverFactory), new Fake<Replay.Core.Implementation.Utilities.Storage.IFreeSpaceRetrieverFactory>()
                .Returns("CreateWinApiRetriever", new Fake<Replay.Core.Implementation.Utilities.Storage.IFreeSpaceRetriever>().Returns("GetAvailableFreeSpaceOn", 1UL << 40).Object).Object);
            container.RegisterInstance(typeof(IRepositoriesProvider), new Fake<IRepositoriesProvider>().Object);
            container.RegisterType(typeof(Replay.Core.Contracts.Utilities.IDependencyInjector), typeof(DependencyInjector));
            container.RegisterType(typeof(IBackupFilesReaderWriterFactory), typeof(BackupFilesReaderWriterFactory));
            container.RegisterType(typeof(IBackupFilesReaderRawFactory), typeof(BackupFilesReaderRawFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.Backup.Reader.IFileReaderFactory), typeof(Replay.Core.Implementation.Backup.Reader.FileReaderFactory));
            container.RegisterType(typeof(ICircularBufferFactory), typeof(CircularBufferFactory));
            container.RegisterType(typeof(IBackupBasedVolumeSnapshotHelperFactory), typeof(BackupBasedVolumeSnapshotHelperFactory));
            // Registered as a singleton so the instance configured and initialized below is shared
            // with later resolutions from this container.
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Repositories.FileAbstraction.Indexes.IndexEntriesMapService));
            var maps = (Replay.Core.Implementation.Repositories.FileAbstraction.Indexes.IndexEntriesMapService)container.Resolve(typeof(Replay.Core.Implementation.Repositories.FileAbstraction.Indexes.IIndexEntriesMapService));
            // Mount maps go under the test root, so Dispose removes them too; the configuration is
            // written before Initialize.
            maps.WriteConfiguration(new Replay.Core.Implementation.Repositories.FileAbstraction.Indexes.IndexEntriesMapServiceConfiguration { MountMapPath = Path.Combine(_root, "maps") });
            maps.Initialize();
            var backupHelper = new BackupHelper(layouts, null, null, null);
            var registries = new BackupSnapshotRegistryFactory(backupHelper, null, new BackupBasedVolumeSnapshotFactory(new DependencyInjector(container)));
            var repository = new BackupRepositoryFactory(backupHelper, registries, null, new Fake<IEventGenerator>().Object, null,
                new ConfigurationService(Path.Combine(_root, "config")), new AgentsStorage())
                .Create(new BackupRepositoryConfiguration { Name = "Archive", Locations = new BackupLocationCollection { new LocalBackupLocation { Path = _root } } }, Guid.NewGuid());
            repository.Mount(null, null);
            repository.VolumeSnapshotRegistry.Load();
            var snapshot = repository.VolumeSnapshotRegistry.GetVolumeSnapshots(repository.AgentsGroupInfo.Agents.Single().Id).Single();

            using (var mount = snapshot.MountReadOnlyRaw())
            {
                // The raw mount lists the same block ids the fake image gave the writer, in the
                // same order.
                Assert.Equal(blocks, mount.GetIndexEntries().Select(x => x.Item1));

                // The first block is in the first piece, the last one in the piece continued in the next segment.
                var ids = new AdHocBuffer<ulong>(new[] { blocks.First(), blocks.Last() });
                var meta = new AdHocBuffer<RecordMetadata>(new RecordMetadata[2]);
                // Reads two records into a 2 × 8192-byte buffer, asking for two and expecting two
                // back.
                var read = mount.StartReadRawRecords(new AdHocBuffer<byte>(new byte[2 * 8192]), ids, meta, 2).Result;
                Assert.Equal(2u, read);
                // The expected hash of each block is its id plus 1000, the value paired with it in
                // the fake image's index entries: 1000 for block 0 and 1398 for block 398.
                Assert.Equal(new[] { blocks.First() + 1000, blocks.Last() + 1000 }, meta.Block.Select(x => x.DedupeHash));
            }
        }

        [Fact]
        public void ACheckOfAnArchiveFindsTheMissingManifestAndIndexFile()
        {
            var layout = new DiskLayoutHelper(_root);
            var writer = CreateWriter(layout, 1, 0);
            writer.Initialize();
            writer.Write(CreateImage(new ulong[] { 1, 2, 3 }));
            writer.CompleteSegmentBackup();
            var checker = new Replay.Core.Implementation.Backup.Checks.CheckBackupJobHelper(new Fake<IDiskLayoutHelperFactory>().Returns("Create", layout).Object, new Replay.Core.Implementation.Backup.Reader.FileReaderFactory());
            var location = new LocalBackupLocation { Path = _root };

            // An untouched single-segment archive gives no errors on a checksum check.
            Assert.Empty(checker.CheckBackup(location, Replay.Core.Contracts.Backup.Checks.CheckBackupTargets.Checksum, CancellationToken.None));

            // Deleting the manifest of segment 1 and the index file in the image's epoch 3 folder
            // is expected to give two errors, at least one of them naming the volume id.
            File.Delete(BackupHelper.GetManifestPath(layout, 1, _coreId));
            File.Delete(Path.Combine(layout.GetAgentEpochPath(1, _coreId, _agentId, _volumeId, 3), DiskLayoutHelper.EpochIndexFileName));
            var errors = checker.CheckBackup(location, Replay.Core.Contracts.Backup.Checks.CheckBackupTargets.Checksum, CancellationToken.None).ToList();

            Assert.Equal(2, errors.Count);
            Assert.Contains(errors, x => x.Contains(_volumeId.ToString()));
        }

        /// <summary>
        /// Creates a writer for one segment of the archive at _root in the current format. The
        /// segment number becomes the manifest's id, and maxSegmentSizeMB goes into the request as
        /// given.
        /// </summary>
        private BackupSegmentWriter CreateWriter(IDiskLayoutHelper layout, uint segment, int maxSegmentSizeMB)
        {
            var request = new BackupJobRequest
            {
                Location = new LocalBackupLocation { Path = _root },
                MaxSegmentSizeMB = maxSegmentSizeMB,
                BackupVersion = BackupVersion.V5VmMigrationsSupport
            };
            var manifest = new BackupManifest { Info = new BackupInfo { CoreId = _coreId, BackupVersion = BackupVersion.V5VmMigrationsSupport }, Segment = new BackupSegmentInfo { Id = (int)segment } };
            return new BackupSegmentWriter(new FileWriterFactory(), CreateBuffers().Object, null, new Fake<IBackupHelper>().Object, layout, request, CancellationToken.None,
                manifest, new FixedCoreInformation { Id = _coreId }, null, null);
        }

        /// <summary>
        /// Fresh buffers for 16 records: 16 × 8192 = 131072 bytes of data, 16 ids and 16 metadata
        /// entries.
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
        /// Fake image for _agentId and _volumeId at epoch 3, with one volume of 1000 × 8192 =
        /// 8,192,000 bytes. Its raw mount pairs each block with the block id plus 1000.
        /// </summary>
        private IVolumeImageInternal CreateImage(ulong[] blocks)
        {
            var mount = new Fake<IVolumeImageReadOnlyRawMount>()
                .Returns("GetIndexEntries", blocks.Select(b => Tuple.Create(b, b + 1000)).ToList())
                .On("StartReadRawRecords", args =>
                {
                    var meta = (IBuffer<RecordMetadata>)args[2];
                    var ids = (IBuffer<ulong>)args[1];
                    var count = (uint)args[3];
                    // Each requested record gets the id at the same position as its dedupe hash
                    // and size 8192, and every requested record is reported as read.
                    for (var i = 0; i < count; i++)
                    {
                        meta.Block[i] = new RecordMetadata { DedupeHash = ids.Block[i], Size = 8192 };
                    }

                    return Task.FromResult(count);
                });
            return new Fake<IVolumeImageInternal>()
                .Returns("get_Metadata", new AgentMetadata { AgentId = _agentId })
                .Returns("get_DriverVolumeId", _volumeId)
                .Returns("get_EpochNumber", 3u)
                .Returns("get_VolumeName", new VolumeName("\\\\?\\Volume{1}\\", "C:"))
                .Returns("get_Volumes", new VolumesCollection { new Volume { Name = new VolumeName("\\\\?\\Volume{1}\\", "C:"), RawCapacity = 1000UL * 8192 } })
                .Returns("MountReadOnlyRaw", mount.Object)
                .Object;
        }
    }
}
