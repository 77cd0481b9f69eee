/*
 * Lazily streams the blocks marked in a bitmap out of a data file as BlocksRange chunks of at most
 * blocksInRange blocks each. Every enumeration runs RecordProducer afresh: it opens its own
 * reader, pulls buffers extent by extent from BlocksRangeGenerator, and tags them with a running
 * block count. The reader is disposed when enumeration ends or the enumerator is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Contracts;
using Replay.Core.Implementation.O3E.DR;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E
{
    /// <summary>
    /// Object which represents collection of data records aligned by block
    /// </summary>
    public class O3ERecordCollection : IO3ERecordCollection
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IO3EDataFile _dataFile;
        private readonly IBitmap _bitmap;
        private readonly uint _blockSize;
        private readonly uint _blocksInRange;

        private CancellationToken _cancellationToken;
        private readonly string _actionName;

        /// <summary>
        /// <see cref="O3ERecordCollection"/>
        /// </summary>
        public O3ERecordCollection(IO3EDataFile dataFile, IBitmap bitmap, uint blockSize, uint blocksInRange, CancellationToken cancellationToken, string actionName = "reading")
        {
            _dataFile = dataFile;
            _bitmap = bitmap;
            _blockSize = blockSize;
            _blocksInRange = blocksInRange;

            _cancellationToken = cancellationToken;
            _actionName = actionName;
        }

        public IEnumerator<BlocksRange> GetEnumerator()
        {
            return RecordProducer().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private IEnumerable<BlocksRange> RecordProducer()
        {
            double totalSec = 0;
            double lastPrinted = 0;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            using (IO3EDataFileReader reader = _dataFile.CreateReader(_cancellationToken))
            {
                // OccupiedBits is used only for the progress log. blockOffset counts the blocks
                // already yielded, so it is an index among occupied blocks; the file position is
                // held in DataOffset.
                ulong totalBlocks = this._bitmap.OccupiedBits;
                ulong blockOffset = 0;
                foreach (Tuple<ulong, byte[]> data in BlocksRangeGenerator(_blockSize, _blocksInRange, _bitmap, reader.ReadRecord))
                {
                    LogPerformance(totalSec, ref lastPrinted, blockOffset, totalBlocks);
                    // The chunk has already been read by this point, so this check notices a
                    // cancellation only after the current read completes.
                    _cancellationToken.ThrowIfCancellationRequested();
                    // Buffers always hold a whole number of blocks, so the division is exact. For
                    // example, an 88-block tail with 4096-byte blocks gives 360448 / 4096 = 88.
                    UInt32 numberOfBlocks = (uint)data.Item2.Length / _blockSize;
                    yield return new BlocksRange
                    {
                        BlockOffset = blockOffset,
                        DataOffset = data.Item1,
                        DataBytes = data.Item2,
                        BlockSize = _blockSize,
                        BlocksCount = numberOfBlocks
                    };

                    blockOffset += numberOfBlocks;
                    // This is measured after the consumer resumes the loop, so elapsed time and
                    // the logged speed include the consumer's own work on each chunk.
                    totalSec = stopwatch.ElapsedMilliseconds / 1000.0d;
                }
            }
        }

        private void LogPerformance(double totalSec, ref double lastPrinted, ulong blockOffset, ulong totalBlocks)
        {
            // A line is logged only after blocks have been yielded and at least 120 seconds have
            // passed since the last one. lastPrinted is passed by ref so the producer's copy
            // advances.
            if (blockOffset != 0 && totalSec - lastPrinted >= 120) // 120 seconds
            {
                _logger.Debug("{0}/{1} {2:##.##}%. Speed {3}/s", blockOffset, totalBlocks, ((double)blockOffset / totalBlocks) * 100, BytesFormatter.Format((long)(blockOffset * _blockSize / totalSec)));
                lastPrinted = totalSec;
            }
        }

        private static IEnumerable<Tuple<ulong, byte[]>> BlocksRangeGenerator(uint blockSize, uint blocksInRange, IBitmap bitmap, Func<IBuffer, ulong, ulong, ulong> dataReader)
        {
            foreach (IndexLengthPair extent in bitmap.EnumerateExtents())
            {
                // Each extent is cut into chunks of blocksInRange blocks, with a shorter tail.
                // With blockSize 4096, blocksInRange 256 and an extent at index 10 of length 600,
                // the byte offsets are 40960, 1089536 and 2138112, holding 256, 256 and 88 blocks.
                for (ulong i = 0; i < extent.Length; i += blocksInRange)
                {
                    ulong byteOffset = (extent.Index + i) * blockSize;
                    ulong canReadBlocks = Math.Min(blocksInRange, extent.Length - i);
                    // A new array is allocated per chunk, so a consumer may keep earlier DataBytes
                    // after enumeration moves on.
                    byte[] buffer = new byte[canReadBlocks * blockSize];
                    ReadOneBlockRange(buffer, byteOffset, (UInt64)buffer.Length, dataReader);
                    yield return new Tuple<UInt64, byte[]>(byteOffset, buffer);
                }
            }
        }

        private static void ReadOneBlockRange(byte[] buffer, ulong offset, ulong size, Func<IBuffer, ulong, ulong, ulong> dataReader)
        {
            using (IBuffer buf = buffer.Pin())
            {
                ulong totalRead = dataReader(buf, offset, size);

                // A read that returns fewer bytes than requested fails the whole enumeration
                // instead of yielding a partly filled buffer.
                if (totalRead != size) throw new InvalidOperationException(O3ELocalization.ReadDataFailed);
            }
        }
    }
}
