/*
 * Runs the Phantom records producer and both snapshot checkers over small data files written in
 * memory, each marked by a sparse bitmap of used blocks. The producer's ranges are checked by
 * type, offset, size and content. Data ranges cover used blocks, one hole spans a large run of
 * unused blocks, and an empty bitmap yields a single hole. A file shorter than its bitmap must
 * make both the producer and the read checker throw. The checkers are also checked to report byte
 * counts for used blocks only.
 */
using System;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Core.Implementation.O3E.Phantom;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// The Phantom records producer (used by the snapshot integrity and read checks): data ranges for the used
    /// blocks, hole ranges for the gaps between them, and a failure on a short read.
    /// </summary>
    public class PhantomO3ERecordCollectionTests
    {
        /// <summary>
        /// A file description that always reports the file as present, uses the path for both name
        /// and full path, and does nothing on delete.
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
        /// Writes all of the content at offset 0 into a data file with default low-level settings.
        /// The random path suffix gives every call its own file, so tests never share data.
        /// </summary>
        private static O3EDataFile CreateFile(byte[] content)
        {
            var file = new O3EDataFile(new FileDescription("/tests/p4/phantom/" + Guid.NewGuid().ToString("N")), new O3ELowLevelConfiguration());
            // The writer is disposed before the file is returned, so no write is still open when
            // the producer reads it.
            using (var writer = file.StartWriting())
            {
                writer.Write(0, (ulong)content.Length, content);
            }
            return file;
        }

        [Fact]
        public void GivesDataRangesForUsedBlocksAndAHoleForTheGapBetweenThem()
        {
            // Bytes 0 to 47 hold their own index, so any slice of the buffer shows exactly which
            // offsets it came from.
            byte[] content = Enumerable.Range(0, 48).Select(i => (byte)i).ToArray();
            // Twelve blocks of four bytes match the 48-byte file; only blocks 0 and 10 are set.
            var bitmap = new SparseBitmap(12, 4);
            bitmap.SetAt(0, true);
            bitmap.SetAt(10, true);

            var ranges = new O3ERecordsProducerFactory().Create(CreateFile(content), bitmap, 4, 2, CancellationToken.None).ToList();

            // Expected ranges: block 0 as data at bytes 0–3, blocks 1–9 as one hole of 9 × 4 = 36
            // bytes from offset 4, and block 10 as data at 10 × 4 = 40.
            Assert.Equal(3, ranges.Count);
            var first = Assert.IsType<BlockBlocksRange>(ranges[0]);
            Assert.Equal(0UL, first.Offset);
            Assert.Equal(1U, first.BlocksCount);
            Assert.Equal(content.Take(4).ToArray(), first.Buffer);
            var hole = Assert.IsType<HoleBlocksRange>(ranges[1]);
            Assert.Equal(4UL, hole.Offset);
            Assert.Equal(36U, hole.Size);
            // A hole carries a byte size but counts no blocks.
            Assert.Equal(0U, hole.BlocksCount);
            var last = Assert.IsType<BlockBlocksRange>(ranges[2]);
            Assert.Equal(40UL, last.Offset);
            // Block offset counts blocks, while offset counts bytes: 10 blocks × 4 bytes = byte
            // 40.
            Assert.Equal(10UL, last.BlockOffset);
            Assert.Equal(content.Skip(40).Take(4).ToArray(), last.Buffer);
        }

        [Fact]
        public void AHoleAfterASmallGapStartsWhereTheDataBeforeItEnds()
        {
            // Blocks 0, 2 and 10 are set; the one-block gap at block 1 must not become a hole of
            // its own.
            var bitmap = new SparseBitmap(12, 4);
            bitmap.SetAt(0, true);
            bitmap.SetAt(2, true);
            bitmap.SetAt(10, true);

            var ranges = new O3ERecordsProducerFactory().Create(CreateFile(new byte[48]), bitmap, 4, 2, CancellationToken.None).ToList();

            // Only one hole may appear. It starts at byte 12, the end of block 2, and runs to
            // block 10 at byte 40, so 40 − 12 = 28 bytes.
            var hole = Assert.IsType<HoleBlocksRange>(Assert.Single(ranges, r => r is HoleBlocksRange));
            Assert.Equal(12UL, hole.Offset);
            Assert.Equal(28U, hole.Size);
        }

        [Fact]
        public void TheIntegrityAndReadChecksGoOverTheUsedBlocksOfASparseSnapshot()
        {
            // Sixteen blocks of 8192 bytes with only blocks 1 and 9 used; the read buffer holds
            // two blocks.
            var bitmap = new SparseBitmap(16, 8192);
            bitmap.SetAt(1, true);
            bitmap.SetAt(9, true);
            var parameters = new Replay.Core.Contracts.O3E.Phantom.SnapshotIntegrityCheckerParameters
            {
                DataFile = CreateFile(new byte[16 * 8192]),
                Bitmap = bitmap,
                LowLevelConfiguration = new O3ELowLevelConfiguration { ReadBufferSize = 2 * 8192 },
                PipelineParameters = new O3ERecordProcessingPipelineParameters()
            };
            var factory = new VolumeSnapshotIntegrityCheckerFactory();
            ulong checkedBytes = 0;
            ulong readBytes = 0;

            // Both checkers report progress through the callback, and the sums must equal the two
            // used blocks, 2 × 8192 bytes, rather than the whole 16-block file.
            factory.Create(parameters).VerifyChecksum(CancellationToken.None, bytes => checkedBytes += bytes);
            factory.CreateReadChecker(parameters).VerifyChecksum(CancellationToken.None, bytes => readBytes += bytes);

            Assert.Equal(2UL * 8192, checkedBytes);
            Assert.Equal(2UL * 8192, readBytes);
        }

        [Fact]
        public void AReadCheckOfATruncatedSnapshotFails()
        {
            // The bitmap marks four blocks as used, but the file holds only one block of 8192
            // bytes, so the read runs past the end of the data.
            var bitmap = new SparseBitmap(4, 8192);
            bitmap.SetRange(0, 4);
            var parameters = new Replay.Core.Contracts.O3E.Phantom.SnapshotIntegrityCheckerParameters
            {
                DataFile = CreateFile(new byte[8192]),
                Bitmap = bitmap,
                LowLevelConfiguration = new O3ELowLevelConfiguration(),
                PipelineParameters = new O3ERecordProcessingPipelineParameters()
            };

            Assert.Throws<InvalidOperationException>(() => new VolumeSnapshotIntegrityCheckerFactory().CreateReadChecker(parameters).VerifyChecksum(CancellationToken.None, null));
        }

        [Fact]
        public void AnEmptyBitmapGivesOneHoleAndNoData()
        {
            // With no bit set, the whole 16-byte file comes back as a single hole from offset 0.
            var ranges = new O3ERecordsProducerFactory().Create(CreateFile(new byte[16]), new SparseBitmap(4, 4), 4, 2, CancellationToken.None).ToList();

            var hole = Assert.IsType<HoleBlocksRange>(Assert.Single(ranges));
            Assert.Equal(0UL, hole.Offset);
            Assert.Equal(16U, hole.Size);
        }

        [Fact]
        public void AFileShorterThanItsBitmapFailsTheRead()
        {
            var bitmap = new SparseBitmap(4, 4);
            bitmap.SetRange(0, 4);

            // Four used blocks of four bytes need 16 bytes, but the file has 8. ToList runs the
            // whole sequence inside the lambda, so a failure raised while enumerating is still
            // caught by Assert.Throws.
            Assert.Throws<InvalidOperationException>(() => new O3ERecordsProducerFactory().Create(CreateFile(new byte[8]), bitmap, 4, 4, CancellationToken.None).ToList());
        }
    }
}
