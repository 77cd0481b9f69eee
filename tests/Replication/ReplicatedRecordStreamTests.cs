/*
 * Round-trip tests of the replicated record format. ReplicatedRecordDataWriter writes per-record
 * offsets, metadata and the concatenated record data to a stream. ReplicatedRecordDataReader reads
 * them back into caller buffers and returns the number of records. The buffers are AdHocBuffer
 * views over arrays, some of them windows that start at index 1. The tests cover reading into
 * windows, refusing a stream that is cut short with InvalidDataException, and reassembling records
 * from a stream that yields one byte per Read.
 */
using System;
using System.IO;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Implementation.Buffers;
using Replay.Core.Implementation.Replication.VolumeImage;
using Xunit;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Tests.Replication
{
    public class ReplicatedRecordStreamTests
    {
        [Fact]
        public void RecordsWrittenToTheReplicationStreamAreReadBackAsSent()
        {
            var bufferService = new BufferService(16);
            var stream = new MemoryStream();
            var metadata = new[]
            {
                new RecordMetadata { DedupeHash = 11, IntegrityChecksum = 5, Size = 3 },
                new RecordMetadata { DedupeHash = 22, IntegrityChecksum = 6, Size = 2 }
            };
            // Two records with offsets 7 and 9 and sizes 3 and 2, so the data buffer holds 3 + 2 =
            // 5 bytes; the last argument is the record count.
            new ReplicatedRecordDataWriter(bufferService, stream).Write(new AdHocBuffer<ulong>(new ulong[] { 7, 9 }),
                new AdHocBuffer<RecordMetadata>(metadata), new AdHocBuffer<byte>(new byte[] { 1, 2, 3, 4, 5 }), 2);

            stream.Position = 0;
            // The offset and metadata arrays have one spare slot and are read through windows
            // starting at index 1, so slot 0 must stay untouched.
            var offsets = new ulong[3];
            var readMetadata = new RecordMetadata[3];
            // The data buffer is 8 bytes for 5 bytes of records, so its last 3 bytes must stay
            // zero.
            var data = new byte[8];
            var count = new ReplicatedRecordDataReader(bufferService, stream).Read(new AdHocBuffer<ulong>(offsets, 1, 2),
                new AdHocBuffer<RecordMetadata>(readMetadata, 1, 2), new AdHocBuffer<byte>(data));

            // The count is the number of records read, not the number of bytes.
            Assert.Equal(2u, count);
            Assert.Equal(new ulong[] { 0, 7, 9 }, offsets);
            // The second record lands in readMetadata[2] because the window starts at index 1.
            Assert.Equal(22UL, readMetadata[2].DedupeHash);
            Assert.Equal(2u, readMetadata[2].Size);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0, 0, 0 }, data);
        }

        [Fact]
        public void AStreamThatEndsEarlyIsRefused()
        {
            var bufferService = new BufferService(16);
            var stream = new MemoryStream();
            new ReplicatedRecordDataWriter(bufferService, stream).Write(new AdHocBuffer<ulong>(new ulong[] { 7 }),
                new AdHocBuffer<RecordMetadata>(new[] { new RecordMetadata { Size = 4 } }), new AdHocBuffer<byte>(new byte[] { 1, 2, 3, 4 }), 1);

            // Dropping the last 2 bytes cuts into the record's 4 data bytes, so the reader must
            // not accept the short record.
            var truncated = new MemoryStream(stream.ToArray(), 0, (int)stream.Length - 2);
            Assert.Throws<InvalidDataException>(() => new ReplicatedRecordDataReader(bufferService, truncated)
                .Read(new AdHocBuffer<ulong>(new ulong[1]), new AdHocBuffer<RecordMetadata>(new RecordMetadata[1]), new AdHocBuffer<byte>(new byte[4])));
        }

        [Fact]
        public void RecordsArrivingAByteAtATimeAreReadWhole()
        {
            var bufferService = new BufferService(16);
            var stream = new MemoryStream();
            new ReplicatedRecordDataWriter(bufferService, stream).Write(new AdHocBuffer<ulong>(new ulong[] { 7 }),
                new AdHocBuffer<RecordMetadata>(new[] { new RecordMetadata { Size = 3 } }), new AdHocBuffer<byte>(new byte[] { 1, 2, 3 }), 1);

            var offsets = new ulong[1];
            var data = new byte[3];
            // ByteAtATimeStream returns at most one byte per Read, so the reader has to keep
            // reading until each part is complete.
            var count = new ReplicatedRecordDataReader(bufferService, new ByteAtATimeStream(stream.ToArray()))
                .Read(new AdHocBuffer<ulong>(offsets), new AdHocBuffer<RecordMetadata>(new RecordMetadata[1]), new AdHocBuffer<byte>(data));

            Assert.Equal(1u, count);
            Assert.Equal(7UL, offsets[0]);
            Assert.Equal(new byte[] { 1, 2, 3 }, data);
        }

        private sealed class ByteAtATimeStream : MemoryStream
        {
            public ByteAtATimeStream(byte[] bytes)
                : base(bytes)
            {
            }

            /// <summary>
            /// Stream.Read may return fewer bytes than requested; capping every read at one byte
            /// forces that case on each call.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 1));
            }
        }
    }
}
