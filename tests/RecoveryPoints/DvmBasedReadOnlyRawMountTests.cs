/*
 * Checks that DvmBasedReadOnlyRawMount hands its reads to the IFileVersionRawReader it wraps. It
 * also checks that the mount disposes that reader only once, however often the mount itself is
 * disposed. A counting reader returns fixed or argument-derived values, so each assertion shows
 * that a value came from the reader.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class DvmBasedReadOnlyRawMountTests
    {
        /// <summary>
        /// Returns fixed values (42 and 16), echoes recordCount, and maps a block offset to offset
        /// + 100; DisposeCount counts the Dispose calls.
        /// </summary>
        private sealed class CountingReader : IFileVersionRawReader
        {
            public int DisposeCount;
            public ulong MaxBlockOffset { get { return 42; } }
            public uint KeySize { get { return 16; } }
            public Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount) { return Task.FromResult(recordCount); }
            public Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount) { return Task.FromResult(0); }
            public IBitmap GetAllocatedBlocks() { return null; }
            public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries() { yield return Tuple.Create(1UL, 5UL); }
            public IList<ulong> GetIndexEntries(ulong offset, uint count) { return new List<ulong> { offset }; }
            public void ReadIndexEntry(ulong blockOffset, out ulong recordId) { recordId = blockOffset + 100; }
            public void Dispose() { DisposeCount++; }
        }

        [Fact]
        public void MountPassesReadsThroughToTheReader()
        {
            var reader = new CountingReader();
            using (var mount = new DvmBasedReadOnlyRawMount(reader))
            {
                ulong recordId;
                // Block offset 3 comes back as record id 103, which only the reader's offset + 100
                // rule gives.
                mount.ReadIndexEntry(3, out recordId);

                Assert.Equal(42UL, mount.MaxBlockOffset);
                Assert.Equal(16U, mount.KeySize);
                Assert.Equal(103UL, recordId);
                // Asking for 7 records yields 7, the count the reader echoes back; the buffers can
                // be null because this reader never touches them.
                Assert.Equal(7U, mount.StartReadRawRecords(null, null, null, 7).Result);
            }
        }

        [Fact]
        public void ReaderIsDisposedOnlyOnce()
        {
            var reader = new CountingReader();
            var mount = new DvmBasedReadOnlyRawMount(reader);

            mount.Dispose();
            // The second Dispose must not reach the reader again, so DisposeCount stays at 1.
            mount.Dispose();

            Assert.Equal(1, reader.DisposeCount);
        }
    }
}
