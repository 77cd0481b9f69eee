/*
 * Drives CloudVolumeImageSender over a base volume image of four records, uploading through
 * RecordingReplicationClient. The client reports every sent record as missing, so the sender must
 * read all raw records and write them with their metadata before closing the file. The tests check
 * the arguments of each recorded call, and check that a failed write still closes the file but
 * without flushing. The mount fills keys and data from the record ids, so each byte can be traced
 * back to its record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cloud.DRaaS.Common.Contracts.Nas;
using Cloud.DRaaS.Common.Contracts.Nas.Internals;
using Cloud.DRaaS.Common.Contracts.Transfer;
using Cloud.DRaaS.Common.StorageService.Client;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.CloudStorage;
using Replay.Core.Implementation.Replication.Cloud;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CloudVolumeImageSenderTests
    {
        /// <summary>
        /// Bytes that StartReadRawRecords writes for each record; the uploaded length and the byte
        /// positions checked below are multiples of it.
        /// </summary>
        private const uint RawRecordLength = 100;

        [Fact]
        public void FourSourceRecordsGoUpAsOneTargetRecordWhenTheCloudLacksIt()
        {
            var client = new RecordingReplicationClient();
            var sender = new CloudVolumeImageSender(BaseImageOfFourRecords(), new VolumeTransferInfo { SnapshotFileName = "snap" },
                new Fake<IStorageServiceClientFactory>().On("CreateReplicationClient", a => client).Object);

            // The progress callback ignores its values; only the calls that reach the client are
            // checked.
            sender.Send((total, missed, rate) => { }, CancellationToken.None);

            Assert.Equal("snap", client.CreatedFile);
            // The created size is the four allocated blocks of 8192 bytes: 4 × 8192 = 32768.
            Assert.Equal(32768UL, client.CreatedSize);
            // Only offset 0 is sent, so the four source records go up keyed as one target record.
            Assert.Equal(new ulong[] { 0 }, client.SentOffsets);
            // The four raw records lie back to back in the written data: 4 × 100 = 400 bytes.
            Assert.Equal(4 * RawRecordLength, (uint)client.WrittenData.Length);
            // The single target record's metadata lists the source dedupe hashes 1 to 4, which
            // StartReadRawRecords sets from the record ids.
            Assert.Equal(new ulong[] { 1, 2, 3, 4 }, client.WrittenMetadata.Single().SourceDedupeHashes);
            // Byte 200 is the first byte of the third record, whose id is 3, and every byte of a
            // record holds its id.
            Assert.Equal((byte)3, client.WrittenData[2 * RawRecordLength]);
            Assert.True(client.ClosedWithFlush);
        }

        [Fact]
        public void FileIsClosedWithoutKeepingItWhenTheUploadFails()
        {
            // FailWrites makes WriteMissingBlocks throw, so the upload fails after the file has
            // been created.
            var client = new RecordingReplicationClient { FailWrites = true };
            var sender = new CloudVolumeImageSender(BaseImageOfFourRecords(), new VolumeTransferInfo { SnapshotFileName = "snap" },
                new Fake<IStorageServiceClientFactory>().On("CreateReplicationClient", a => client).Object);

            Assert.ThrowsAny<Exception>(() => sender.Send((total, missed, rate) => { }, CancellationToken.None));

            // The file must still be closed, but with flush false, so the partial upload is not
            // kept.
            Assert.False(client.ClosedWithFlush);
            Assert.True(client.Closed);
        }

        private static IVolumeImage BaseImageOfFourRecords()
        {
            var image = new Fake<IVolumeImage>().Returns("get_IsBaseImage", true).Returns("get_DisplayName", "C:");
            // All four blocks of 8192 bytes are set, so the whole volume counts as allocated.
            var allocated = new SparseBitmap(4, 8192);
            allocated.SetRange(0, 4, true);
            // The index entries pair positions 0 to 3 with ids 1 to 4; those ids are what the key
            // and record reads below receive and echo back.
            var mount = new Fake<IVolumeImageReadOnlyRawMount>()
                .Returns("get_VolumeImage", image.Object)
                .Returns("GetAllocatedBlocks", allocated)
                .Returns("GetIndexEntries", new List<Tuple<ulong, ulong>> { Tuple.Create(0UL, 1UL), Tuple.Create(1UL, 2UL), Tuple.Create(2UL, 3UL), Tuple.Create(3UL, 4UL) })
                .On("StartReadKeys", a =>
                {
                    // The arguments are the id buffer, the key buffer and the count as uint; each
                    // key takes 48 bytes, all set to the low byte of its record id.
                    var ids = (IBuffer<ulong>)a[0];
                    var keys = (IBuffer<byte>)a[1];
                    for (var i = 0; i < (uint)a[2]; i++)
                        for (var j = 0; j < 48; j++)
                            keys.Block[keys.StartingOffset + i * 48 + j] = (byte)ids.Block[ids.StartingOffset + i];
                    return Task.FromResult(0);
                })
                .On("StartReadRawRecords", a =>
                {
                    // Fills count records of RawRecordLength bytes, each with its id's low byte,
                    // gives each a metadata entry with the id as DedupeHash and size 8192, and
                    // returns count × 100 bytes read.
                    var data = (IBuffer<byte>)a[0];
                    var ids = (IBuffer<ulong>)a[1];
                    var metadata = (IBuffer<RecordMetadata>)a[2];
                    var count = (uint)a[3];
                    for (var i = 0; i < count; i++)
                    {
                        var id = ids.Block[ids.StartingOffset + i];
                        for (var j = 0; j < RawRecordLength; j++)
                            data.Block[data.StartingOffset + i * RawRecordLength + j] = (byte)id;
                        metadata.Block[metadata.StartingOffset + i] = new RecordMetadata { DedupeHash = id, Size = 8192 };
                    }
                    return Task.FromResult(count * RawRecordLength);
                });
            // The mount is attached after it is built, so MountReadOnlyRaw returns a mount whose
            // VolumeImage is this same image.
            image.Returns("MountReadOnlyRaw", mount.Object);
            return image.Object;
        }

        /// <summary>
        /// Keeps the arguments of each call for the asserts; it creates only whole files and throws
        /// if asked for a differential file.
        /// </summary>
        private sealed class RecordingReplicationClient : IStorageServiceReplicationClient
        {
            public bool FailWrites { get; set; }
            public string CreatedFile { get; private set; }
            public ulong CreatedSize { get; private set; }
            public ulong[] SentOffsets { get; private set; }
            public byte[] WrittenData { get; private set; }
            public NasUglyRecordMetadata[] WrittenMetadata { get; private set; }
            public bool Closed { get; private set; }
            public bool ClosedWithFlush { get; private set; }

            public IWriteFileHandle CreateFile(string fileName, ulong size, uint blockSize, IBitmap allocatedBlocks, string encryptionKeyId)
            {
                CreatedFile = fileName;
                CreatedSize = size;
                // The returned handle carries the requested file name and a new Guid.
                return new WriteFileHandle(new FileHandleId { Name = fileName, Id = Guid.NewGuid() });
            }

            public IWriteFileHandle CreateDifferentialFile(string fileName, ulong size, IBitmap allocatedBlocks, string parentFileName, string encryptionKeyId)
            {
                throw new InvalidOperationException("A base image makes no differential file");
            }

            /// <summary>
            /// Every sent offset comes back as missing, with RelativeOffset set to its index in the
            /// sent array and BlockOffset to the offset itself; totalBytesWritten is 0, so the
            /// sender has to upload all the record data.
            /// </summary>
            public void SendKeysAndReturnMissing(IWriteFileHandle fileHandle, ulong[] recordOffsets, ulong[] recordIds, byte[] keys,
                out ulong totalBytesWritten, out MissingBlockInfo[] missingBlocks)
            {
                SentOffsets = recordOffsets;
                totalBytesWritten = 0;
                missingBlocks = recordOffsets.Select((offset, i) => new MissingBlockInfo
                {
                    BlockNumber = new MissingBlockNumber { RelativeOffset = (uint)i, BlockOffset = offset }
                }).ToArray();
            }

            public void WriteMissingBlocks(IWriteFileHandle fileHandle, ulong totalBytesWritten, MissingBlockInfo[] missingBlocks,
                byte[] rawData, NasUglyRecordMetadata[] recordMetadata)
            {
                // Throwing here leaves WrittenData and WrittenMetadata null.
                if (FailWrites)
                    throw new InvalidOperationException("The storage refused the data");
                WrittenData = rawData;
                WrittenMetadata = recordMetadata;
            }

            public void CloseFile(IWriteFileHandle fileHandle, bool flush)
            {
                // Closed shows that CloseFile was reached; ClosedWithFlush keeps the flush flag of
                // the last call.
                Closed = true;
                ClosedWithFlush = flush;
            }

            public void Dispose()
            {
            }
        }
    }
}
