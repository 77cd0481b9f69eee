/*
 * Writes fake volume images into archive segment 1 under a per-test temporary root with
 * BackupSegmentWriter, then reads them back three ways: through the index and data file readers,
 * through BackupSegmentReader into a fake raw builder, and through a RestoreArchiveJob import.
 * Each fake image's index pairs a block offset with offset + 1000. The fake read fills each record
 * with the low byte of the id it is asked for and uses that id as its dedupe hash, so every
 * read-back value can be checked against its offset. CreateWriter, CreateBuffers and CreateImage
 * share fixed core, agent and volume ids and epoch 3. Further tests cover a 1 MB segment limit and
 * a location that refuses writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Backup.Reader;
using Replay.Core.Implementation.Backup.Writer;
using Replay.Core.Implementation.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// An archive segment written by the segment writer reads back through the archive's file readers: every stored
    /// block's record (bytes and metadata) under its block offset; a full segment stops where the next one goes on.
    /// </summary>
    public sealed class BackupSegmentWriterTests : IDisposable
    {
        /// <summary>
        /// Each buffer holds 16 records; data buffers give every record an 8192-byte slot, matching
        /// the i * 8192 indexing in the fakes.
        /// </summary>
        private const int RecordsPerBuffer = 16;
        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so every test
        /// gets its own root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "p6-archive-" + Guid.NewGuid().ToString("N"));
        private readonly Guid _coreId = Guid.NewGuid();
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly Guid _volumeId = Guid.NewGuid();

        public void Dispose()
        {
            // Directory.Delete throws DirectoryNotFoundException when nothing created the root, so
            // deletion happens only if it exists.
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        [Fact]
        public void AVolumeImageWrittenIntoASegmentReadsBackBlockByBlock()
        {
            // The offsets are not contiguous, so each index entry must carry its own offset rather
            // than its position.
            var blocks = new ulong[] { 0, 1, 7, 40 };
            var layout = new DiskLayoutHelper(_root);
            // With a limit of 0 the whole image fits in this segment, as the status check below
            // expects.
            var writer = CreateWriter(layout, maxSegmentSizeMB: 0, backupHelper: new Fake<IBackupHelper>().Object);

            writer.Initialize();
            var status = writer.Write(CreateImage(blocks, size: 100));
            // The segment is completed before the manifest and epoch files are checked.
            writer.CompleteSegmentBackup();

            Assert.False(status.Incomplete);
            // Segment 1, the core, agent and volume ids and epoch 3 are the values CreateWriter
            // and CreateImage supply.
            var epochPath = layout.GetAgentEpochPath(1, _coreId, _agentId, _volumeId, 3);
            Assert.True(File.Exists(BackupHelper.GetManifestPath(layout, 1, _coreId)));
            Assert.Equal(3u, layout.ReadObject<VolumeImageBackupSummary>(layout.GetAgentEpochVolumeImageInfoPath(1, _coreId, _agentId, _volumeId, 3)).EpochNumber);

            var readers = new FileReaderFactory();
            // The index reader returns entries in order, so the loop expects them in the order of
            // the blocks array.
            using (var index = readers.CreateIndexReader(Path.Combine(epochPath, DiskLayoutHelper.EpochIndexFileName), BackupVersion.V5VmMigrationsSupport))
            using (var data = readers.CreateDataReader(Path.Combine(epochPath, "3" + DiskLayoutHelper.DataFileExtension)))
            {
                Assert.Equal(blocks.Length, index.EntriesCount);
                for (var i = 0; i < blocks.Length; i++)
                {
                    var entry = index.ReadNextEntry();
                    Assert.Equal(blocks[i], entry.Key);
                    var meta = data.ReadRecordMetadata(entry.FileLocation);
                    // For offsets 0, 1, 7 and 40 the expected hashes are 1000, 1001, 1007 and
                    // 1040.
                    Assert.Equal(blocks[i] + 1000, meta.DedupeHash);
                    Assert.Equal(100u, meta.Size);
                    var buffer = new AdHocBuffer<byte>(new byte[100]);
                    // The buffer is exactly the 100-byte record size. Every byte must equal the
                    // low byte of offset + 1000, for example (byte)1040 = 16 for offset 40.
                    data.ReadRecord(entry.FileLocation.Offset, buffer, meta.Size, true);
                    Assert.All(buffer.Block, b => Assert.Equal((byte)(blocks[i] + 1000), b));
                }
            }
        }

        [Fact]
        public void ASegmentReadsBackIntoARawVolumeImageBuilderAsWritten()
        {
            // These are 40 offsets, 0, 3, up to 117, which is more than the 16 records one buffer
            // holds.
            var blocks = Enumerable.Range(0, 40).Select(x => (ulong)x * 3).ToArray();
            var layout = new DiskLayoutHelper(_root);
            var writer = CreateWriter(layout, 0, new Fake<IBackupHelper>().Object);
            writer.Initialize();
            writer.Write(CreateImage(blocks, size: 512));
            writer.CompleteSegmentBackup();

            var written = new List<Tuple<ulong, byte, uint>>();
            // For each record in a StartWrite call, the fake builder keeps its offset, the last
            // byte written and its size. args[3] is the record count.
            var builder = new Fake<IVolumeImageRawBuilder>().On("StartWrite", args =>
            {
                var data = (IBuffer<byte>)args[0];
                var offsets = (IBuffer<ulong>)args[1];
                var meta = (IBuffer<RecordMetadata>)args[2];
                for (var i = 0; i < (uint)args[3]; i++)
                {
                    // Index i * 8192 + 511 is the last byte of a 512-byte record in slot i.
                    written.Add(Tuple.Create(offsets.Block[i], data.Block[i * 8192 + 511], meta.Block[i].Size));
                }

                return Task.FromResult(0);
            });
            var manifest = new BackupHelper(null, null, null, null).GetBackupManifestLight(layout, _coreId, 1);
            var reader = new BackupSegmentReader(new FileReaderFactory(), layout, CreateBuffers().Object, _coreId, manifest, CancellationToken.None);
            // Segment 1 is the id CreateWriter gives the manifest.
            reader.Initialize(1);
            reader.Read(_agentId, _volumeId, 3, builder.Object);

            Assert.Equal(blocks, written.Select(x => x.Item1));
            Assert.All(written, x => Assert.Equal((byte)(x.Item1 + 1000), x.Item2));
            Assert.All(written, x => Assert.Equal(512u, x.Item3));
            // Only one segment was written, so it must report itself as the last.
            Assert.True(reader.IsLastSegment());
            // A volume id with no files in the segment makes Read throw FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => reader.Read(_agentId, Guid.NewGuid(), 3, builder.Object));
        }

        [Fact]
        public void AnImportBuildsEachArchivedImageInTheRepositoryChosenForItsMachine()
        {
            var blocks = new ulong[] { 2, 3, 5, 8 };
            var layout = new DiskLayoutHelper(_root);
            var writer = CreateWriter(layout, 0, new Fake<IBackupHelper>().Object);
            writer.Initialize();
            writer.Write(CreateImage(blocks, size: 64));
            writer.CompleteSegmentBackup();

            // ContainsKey reports only repositoryId, and the indexer returns the fake repository
            // for any key.
            var repositoryId = Guid.NewGuid();
            var repository = new Fake<Replay.Core.Contracts.Repositories.IRepository>().Object;
            var written = new List<ulong>();
            var committed = 0;
            var builder = new Fake<IVolumeImageRawBuilder>()
                .On("StartWrite", args =>
                {
                    var offsets = (IBuffer<ulong>)args[1];
                    written.AddRange(offsets.Block.Take((int)(uint)args[3]));
                    return Task.FromResult(0);
                })
                .On("Commit", _ => { committed++; return null; });
            VolumeImageBuilderParameters parameters = null;
            var builders = new Fake<IVolumeImageBuilderFactory>().On("CreateRawVolumeImageBuilder", args =>
            {
                parameters = (VolumeImageBuilderParameters)args[0];
                return builder.Object;
            });
            var repositories = new Fake<Replay.Core.Contracts.Repositories.IRepositoriesDictionary<Replay.Core.Contracts.Repositories.IRepository>>()
                .On("ContainsKey", args => (Guid)args[0] == repositoryId)
                .Returns("get_Item", repository);

            var job = CreateImportJob(layout, builders.Object, repositories.Object, repositoryId);
            // The import must write the four offsets in order, commit once, and build with the
            // mapped repository and the archived agent.
            Run(job);

            Assert.Equal(blocks, written);
            Assert.Equal(1, committed);
            Assert.Same(repository, parameters.Repository);
            Assert.Equal(_agentId, parameters.AgentId);

            // This job maps the agent to a repository id the dictionary does not contain. It
            // throws InvalidOperationException, and the commit count stays at 1.
            var withoutRepository = CreateImportJob(layout, builders.Object, repositories.Object, Guid.NewGuid());
            Assert.Throws<InvalidOperationException>(() => Run(withoutRepository));
            Assert.Equal(1, committed);
        }

        /// <summary>
        /// Builds a RestoreArchiveJob over the test root for the one archived agent, mapped to
        /// repositoryId. The layout factory returns the given layout for every Create call, so the
        /// BackupHelper and the segment reader factory read the same files the writer produced. The
        /// job is initialized before it is returned.
        /// </summary>
        private Replay.Core.Implementation.Backup.Jobs.RestoreArchiveJob CreateImportJob(IDiskLayoutHelper layout, IVolumeImageBuilderFactory builders,
            Replay.Core.Contracts.Repositories.IRepositoriesDictionary<Replay.Core.Contracts.Repositories.IRepository> repositories, Guid repositoryId)
        {
            var layouts = new Fake<IDiskLayoutHelperFactory>().Returns("Create", layout).Object;
            var request = new RestoreArchiveJobRequest
            {
                Location = new LocalBackupLocation { Path = _root },
                CoreId = _coreId,
                ParentBackgroundJob = new Fake<Replay.Core.Contracts.BackgroundJobs.IParentBackgroundJob>().Returns("get_CancellationToken", CancellationToken.None).Object
            };
            request.AgentIds.Add(_agentId);
            request.AgentsRepositoriesForRestore.Add(new Replay.Core.Contracts.Replication.AgentRepositoryRelationship { AgentId = _agentId, RepositoryId = repositoryId });
            var job = new Replay.Core.Implementation.Backup.Jobs.RestoreArchiveJob(request)
            {
                DiskLayoutHelperFactory = layouts,
                BackupHelper = new BackupHelper(layouts, null, null, null),
                BackupSegmentReaderFactory = new BackupSegmentReaderFactory(new FileReaderFactory(), layouts, CreateBuffers().Object),
                VolumeImageBuilderFactory = builders,
                RepositoriesProvider = new Fake<Replay.Core.Contracts.Repositories.IRepositoriesProvider>().Returns("get_AllRepositories", repositories).Object,
                EncryptionKeyService = new Fake<Replay.Core.Contracts.Encryption.IEncryptionKeyService>()
                    .Returns("GetAllKeys", new Replay.Core.Contracts.Encryption.EncryptionKeyInfoCollection()).Object,
                RateCalculatorFactory = new Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory()
            };
            job.Initialize();
            return job;
        }

        private static void Run(Replay.Core.Implementation.Backup.Jobs.RestoreArchiveJob job)
        {
            // JobActionInternal is a non-public instance property that holds the job's work.
            // Invoking it runs the work on the test thread, so its exceptions reach Assert.Throws
            // directly.
            var action = (Action)typeof(Replay.Core.Implementation.Backup.Jobs.RestoreArchiveJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        [Fact]
        public void AFullSegmentStopsTheImageAndSaysWhereTheNextSegmentGoesOn()
        {
            // 1 MB takes 127 records of 8192 bytes with their metadata.
            var blocks = Enumerable.Range(0, 200).Select(x => (ulong)x * 2).ToArray();
            // There are 200 records of 8192 bytes at offsets 0, 2, up to 398.
            var layout = new DiskLayoutHelper(_root);
            var writer = CreateWriter(layout, maxSegmentSizeMB: 1, backupHelper: new Fake<IBackupHelper>().Object);

            writer.Initialize();
            // CompleteSegmentBackup is never called; the segment is left as the write stopped it.
            var status = writer.Write(CreateImage(blocks, size: 8192));

            Assert.True(status.Incomplete);
            // 127 records fit, so writing stops at blocks[127], offset 254.
            Assert.Equal(blocks[127], status.NextBlockOffset);
            // 127 * 8208 = 1,042,416 bytes fits within 1 MB (1,048,576), but 128 records would
            // take 1,050,624.
            Assert.Equal(127UL * (8192 + 16), status.WrittenBytes);
            // The single item info for the core must mark the stopped segment as incomplete.
            Assert.True(layout.GetItemInfos(_coreId, null).Single().IsIncomplete);
        }

        [Fact]
        public void ATargetThatTakesNoWritesIsAnInvalidTargetWithItsReason()
        {
            // VerifyBackupLocation throws here, so Initialize must turn the error into
            // InvalidBackupTargetException and keep its message under the key TargetError.
            var helper = new Fake<IBackupHelper>().On("VerifyBackupLocation", _ => { throw new UnauthorizedAccessException("read-only"); });
            var writer = CreateWriter(new DiskLayoutHelper(_root), 0, helper.Object);

            var exception = Assert.Throws<InvalidBackupTargetException>(() => writer.Initialize());
            Assert.Equal("read-only", exception.Data["TargetError"]);
        }

        /// <summary>
        /// Every writer targets segment 1 with BackupVersion.V5VmMigrationsSupport for the test
        /// core, and writes under the test root with the given segment limit.
        /// </summary>
        private BackupSegmentWriter CreateWriter(IDiskLayoutHelper layout, int maxSegmentSizeMB, IBackupHelper backupHelper)
        {
            var buffers = CreateBuffers();
            var request = new BackupJobRequest
            {
                Location = new LocalBackupLocation { Path = _root },
                MaxSegmentSizeMB = maxSegmentSizeMB,
                BackupVersion = BackupVersion.V5VmMigrationsSupport
            };
            var manifest = new BackupManifest { Info = new BackupInfo { CoreId = _coreId, BackupVersion = BackupVersion.V5VmMigrationsSupport }, Segment = new BackupSegmentInfo { Id = 1 } };
            return new BackupSegmentWriter(new FileWriterFactory(), buffers.Object, null, backupHelper, layout, request, CancellationToken.None,
                manifest, new FixedCoreInformation { Id = _coreId }, null, null);
        }

        /// <summary>
        /// Each call hands out new zero-filled buffers sized for 16 records, so one read never sees
        /// data left by another.
        /// </summary>
        private static Fake<IBufferService> CreateBuffers()
        {
            return new Fake<IBufferService>()
                .Returns("get_RecordsPerBuffer", (uint)RecordsPerBuffer)
                .On("GetRecordDataBuffer", _ => new AdHocBuffer<byte>(new byte[RecordsPerBuffer * 8192]))
                .On("GetRecordIdsBuffer", _ => new AdHocBuffer<ulong>(new ulong[RecordsPerBuffer]))
                .On("GetRecordMetadataBuffer", _ => new AdHocBuffer<RecordMetadata>(new RecordMetadata[RecordsPerBuffer]));
        }

        private IVolumeImageInternal CreateImage(ulong[] blocks, uint size)
        {
            // GetIndexEntries pairs each offset b with id b + 1000. StartReadRawRecords fills the
            // first size bytes of each slot with the low byte of its id and records that id and
            // the size as metadata.
            var mount = new Fake<IVolumeImageReadOnlyRawMount>()
                .Returns("GetIndexEntries", blocks.Select(b => Tuple.Create(b, b + 1000)).ToList())
                .On("StartReadRawRecords", args =>
                {
                    var data = (IBuffer<byte>)args[0];
                    var ids = (IBuffer<ulong>)args[1];
                    var meta = (IBuffer<RecordMetadata>)args[2];
                    var count = (uint)args[3];
                    for (var i = 0; i < count; i++)
                    {
                        for (var j = 0; j < size; j++)
                        {
                            data.Block[i * 8192 + j] = (byte)ids.Block[i];
                        }

                        meta.Block[i] = new RecordMetadata { DedupeHash = ids.Block[i], Size = size };
                    }

                    // Returning count reports that every requested record was read.
                    return Task.FromResult(count);
                });
            return new Fake<IVolumeImageInternal>()
                .Returns("get_Metadata", new AgentMetadata { AgentId = _agentId })
                .Returns("get_DriverVolumeId", _volumeId)
                .Returns("get_EpochNumber", 3u)
                .Returns("get_VolumeName", new VolumeName("\\\\?\\Volume{1}\\", "C:"))
                .Returns("MountReadOnlyRaw", mount.Object)
                .Object;
        }
    }
}
