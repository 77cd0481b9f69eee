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

namespace Replay.Core.Tests.P6
{
    /// <summary>
    /// An archive segment written by the segment writer reads back through the archive's file readers: every stored
    /// block's record (bytes and metadata) under its block offset; a full segment stops where the next one goes on.
    /// </summary>
    public sealed class BackupSegmentWriterTests : IDisposable
    {
        private const int RecordsPerBuffer = 16;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "p6-archive-" + Guid.NewGuid().ToString("N"));
        private readonly Guid _coreId = Guid.NewGuid();
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly Guid _volumeId = Guid.NewGuid();

        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        [Fact]
        public void AVolumeImageWrittenIntoASegmentReadsBackBlockByBlock()
        {
            var blocks = new ulong[] { 0, 1, 7, 40 };
            var layout = new DiskLayoutHelper(_root);
            var writer = CreateWriter(layout, maxSegmentSizeMB: 0, backupHelper: new Fake<IBackupHelper>().Object);

            writer.Initialize();
            var status = writer.Write(CreateImage(blocks, size: 100));
            writer.CompleteSegmentBackup();

            Assert.False(status.Incomplete);
            var epochPath = layout.GetAgentEpochPath(1, _coreId, _agentId, _volumeId, 3);
            Assert.True(File.Exists(BackupHelper.GetManifestPath(layout, 1, _coreId)));
            Assert.Equal(3u, layout.ReadObject<VolumeImageBackupSummary>(layout.GetAgentEpochVolumeImageInfoPath(1, _coreId, _agentId, _volumeId, 3)).EpochNumber);

            var readers = new FileReaderFactory();
            using (var index = readers.CreateIndexReader(Path.Combine(epochPath, DiskLayoutHelper.EpochIndexFileName), BackupVersion.V5VmMigrationsSupport))
            using (var data = readers.CreateDataReader(Path.Combine(epochPath, "3" + DiskLayoutHelper.DataFileExtension)))
            {
                Assert.Equal(blocks.Length, index.EntriesCount);
                for (var i = 0; i < blocks.Length; i++)
                {
                    var entry = index.ReadNextEntry();
                    Assert.Equal(blocks[i], entry.Key);
                    var meta = data.ReadRecordMetadata(entry.FileLocation);
                    Assert.Equal(blocks[i] + 1000, meta.DedupeHash);
                    Assert.Equal(100u, meta.Size);
                    var buffer = new AdHocBuffer<byte>(new byte[100]);
                    data.ReadRecord(entry.FileLocation.Offset, buffer, meta.Size, true);
                    Assert.All(buffer.Block, b => Assert.Equal((byte)(blocks[i] + 1000), b));
                }
            }
        }

        [Fact]
        public void AFullSegmentStopsTheImageAndSaysWhereTheNextSegmentGoesOn()
        {
            // 1 MB takes 127 records of 8192 bytes with their metadata.
            var blocks = Enumerable.Range(0, 200).Select(x => (ulong)x * 2).ToArray();
            var writer = CreateWriter(new DiskLayoutHelper(_root), maxSegmentSizeMB: 1, backupHelper: new Fake<IBackupHelper>().Object);

            writer.Initialize();
            var status = writer.Write(CreateImage(blocks, size: 8192));

            Assert.True(status.Incomplete);
            Assert.Equal(blocks[127], status.NextBlockOffset);
            Assert.Equal(127UL * (8192 + 16), status.WrittenBytes);
        }

        [Fact]
        public void ATargetThatTakesNoWritesIsAnInvalidTargetWithItsReason()
        {
            var helper = new Fake<IBackupHelper>().On("VerifyBackupLocation", _ => { throw new UnauthorizedAccessException("read-only"); });
            var writer = CreateWriter(new DiskLayoutHelper(_root), 0, helper.Object);

            var exception = Assert.Throws<InvalidBackupTargetException>(() => writer.Initialize());
            Assert.Equal("read-only", exception.Data["TargetError"]);
        }

        private BackupSegmentWriter CreateWriter(IDiskLayoutHelper layout, int maxSegmentSizeMB, IBackupHelper backupHelper)
        {
            var buffers = new Fake<IBufferService>()
                .Returns("get_RecordsPerBuffer", (uint)RecordsPerBuffer)
                .On("GetRecordDataBuffer", _ => new AdHocBuffer<byte>(new byte[RecordsPerBuffer * 8192]))
                .On("GetRecordIdsBuffer", _ => new AdHocBuffer<ulong>(new ulong[RecordsPerBuffer]))
                .On("GetRecordMetadataBuffer", _ => new AdHocBuffer<RecordMetadata>(new RecordMetadata[RecordsPerBuffer]));
            var request = new BackupJobRequest
            {
                Location = new LocalBackupLocation { Path = _root },
                MaxSegmentSizeMB = maxSegmentSizeMB,
                BackupVersion = BackupVersion.V5VmMigrationsSupport
            };
            var manifest = new BackupManifest { Info = new BackupInfo { CoreId = _coreId }, Segment = new BackupSegmentInfo { Id = 1 } };
            return new BackupSegmentWriter(new FileWriterFactory(), buffers.Object, null, backupHelper, layout, request, CancellationToken.None,
                manifest, new FixedCoreInformation { Id = _coreId }, null, null);
        }

        private IVolumeImageInternal CreateImage(ulong[] blocks, uint size)
        {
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
