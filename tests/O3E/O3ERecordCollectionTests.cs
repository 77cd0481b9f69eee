/*
 * Checks how O3ERecordCollection turns the set bits of a SparseBitmap into ranges of blocks read
 * from an O3EDataFile. Each range carries a block offset, a block count, a byte offset into the
 * file and the bytes read there. A run of set bits is cut into ranges no longer than a cap, and a
 * cancelled token stops the enumeration. The file is always written from the given content, so
 * file bytes line up with array positions.
 */
using System;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation;
using Replay.Core.Implementation.O3E;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    public class O3ERecordCollectionTests
    {
        /// <summary>
        /// Stub description that reports the file as present and ignores deletion.
        /// </summary>
        private sealed class FileDescription : IO3EFileDescription
        {
            public FileDescription(string fullPath)
            {
                FullPath = fullPath;
                Name = fullPath;
            }

            public string Name { get; private set; }
            public string FullPath { get; private set; }
            public bool Exists { get { return true; } }
            public void Delete() { }
        }

        /// <summary>
        /// Unlike the serializer tests, this writes even empty content, so every file here has been
        /// written through StartWriting.
        /// </summary>
        private static O3EDataFile CreateFile(byte[] content)
        {
            var file = new O3EDataFile(new FileDescription("/tests/p4/" + Guid.NewGuid().ToString("N")), O3EContentType.DataContract, new O3ELowLevelConfiguration());
            using (var writer = file.StartWriting())
            {
                writer.Write(new Replay.Common.Containers.Implementation.Buffers.AdHocBuffer<byte>(content), 0, (ulong)content.Length);
            }
            return file;
        }

        [Fact]
        public void EnumeratesTheOccupiedBlocksInRangesWithTheirPositions()
        {
            // Bytes 0 to 31, so each byte's value equals its position and the expected DataBytes
            // can be taken with Skip and Take.
            byte[] content = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            var file = CreateFile(content);
            var bitmap = new SparseBitmap(8, 4);
            // Bits 1 and 2 form one run and bit 5 stands alone, giving two ranges with 4-byte
            // blocks.
            bitmap.SetRange(1, 2);
            bitmap.SetAt(5, true);

            var ranges = new O3ERecordCollection(file, bitmap, 4, 4, CancellationToken.None).ToList();

            Assert.Equal(2, ranges.Count);
            // BlockOffset counts the occupied blocks before the range (0, then 2), while
            // DataOffset is the bit index times the block size (1 * 4 = 4, then 5 * 4 = 20).
            Assert.Equal(0UL, ranges[0].BlockOffset);
            Assert.Equal(2U, ranges[0].BlocksCount);
            Assert.Equal(4UL, ranges[0].DataOffset);
            Assert.Equal(content.Skip(4).Take(8).ToArray(), ranges[0].DataBytes);
            Assert.Equal(2UL, ranges[1].BlockOffset);
            Assert.Equal(1U, ranges[1].BlocksCount);
            Assert.Equal(20UL, ranges[1].DataOffset);
            Assert.Equal(content.Skip(20).Take(4).ToArray(), ranges[1].DataBytes);
        }

        [Fact]
        public void SplitsALongExtentIntoRangesOfAtMostBlocksInRange()
        {
            // 40 bytes give ten 4-byte blocks, one for each of the ten set bits.
            var file = CreateFile(new byte[40]);
            var bitmap = new SparseBitmap(10, 4);
            bitmap.SetRange(0, 10);

            var counts = new O3ERecordCollection(file, bitmap, 4, 4, CancellationToken.None).Select(r => r.BlocksCount).ToList();

            // Worked case: a run of 10 blocks with a cap of 4 is split into 4 + 4 + 2.
            Assert.Equal(new uint[] { 4, 4, 2 }, counts);
        }

        [Fact]
        public void StopsWhenCancelled()
        {
            var file = CreateFile(new byte[16]);
            var bitmap = new SparseBitmap(4, 4);
            bitmap.SetRange(0, 4);
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before enumeration starts; ThrowsAny also accepts
                // exception types derived from OperationCanceledException.
                cancellation.Cancel();
                Assert.ThrowsAny<OperationCanceledException>(() => new O3ERecordCollection(file, bitmap, 4, 2, cancellation.Token).ToList());
            }
        }
    }
}
