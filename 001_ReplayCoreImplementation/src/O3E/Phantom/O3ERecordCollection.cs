/*
 * Turns a bitmap of used blocks into a lazy stream of data ranges read from a data file, with hole
 * ranges for large unused gaps between them. Each enumeration runs RecordProducer from the start.
 * It opens a reader, pulls fixed-size chunks from BlocksRangeGenerator, and yields hole ranges
 * before a chunk when a long enough gap lies behind it. It then yields the chunk itself. Progress
 * is logged at most every two minutes, and the reader is disposed when enumeration ends or the
 * enumerator is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom
{
	public partial class O3ERecordCollection : IO3ERecordCollection
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		private readonly IO3EDataFile _dataFile;
		private readonly IBitmap _bitmap;
		private readonly uint _blockSize;
		private readonly uint _blocksInRange;
		private readonly string _actionName;
		private CancellationToken _cancellationToken;

		public O3ERecordCollection(IO3EDataFile dataFile, IBitmap bitmap, uint blockSize, uint blocksInRange, CancellationToken cancellationToken, string actionName = "reading")
		{
			_dataFile = dataFile;
			_bitmap = bitmap;
			_blockSize = blockSize;
			_blocksInRange = blocksInRange;
			_cancellationToken = cancellationToken;
			_actionName = actionName;
		}

		/// <summary>
		/// Each call starts a new lazy pass, so enumerating twice reopens the file and rereads all
		/// data.
		/// </summary>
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
			var stopWatch = Stopwatch.StartNew();
			var lastPrinted = 0.0;
			var lastPrintingSessionPrinted = 0.0;
			var totalBlocksVerified = 0UL;
			
			// An empty bitmap yields just one hole range, and the final summary log is skipped.
			if (_bitmap.IsEmpty())
			{
				//No extents - verify hole and bail
				yield return GetHoleBlockRange();
				yield break;
			}

			using (var dataFileReader = _dataFile.OpenForRead())
			{
				var blocksEnumerator =
					BlocksRangeGenerator(_blockSize, _blocksInRange, _bitmap, dataFileReader.Read).GetEnumerator();

				while (blocksEnumerator.MoveNext())
				{
					// Cancellation is checked once per chunk, before any hole or data for that
					// chunk is yielded.
					_cancellationToken.ThrowIfCancellationRequested();

					var current = blocksEnumerator.Current;
					var blockOffset = current.Item1;
					var bytes = current.Item2;

					// Holes are sent only while the gap is at least blocksInRange blocks. For
					// example, take 4096-byte blocks, 64 per range, nothing yet verified and a
					// chunk at block 100. One 256 KiB hole covers blocks 0–63, and then the
					// remaining 36-block gap fails this test and is not sent.
					while (blockOffset > (totalBlocksVerified + _blocksInRange - 1) * this._blockSize)
					{
						// There is a hole in the range verification,
						  //Send the hole in segments smaller then 256k because more is too much for the server to handle
						var writeOffset = totalBlocksVerified*_blockSize;

						var maxHoleSize = 256UL * 1024;
						var size = (uint) Math.Min(maxHoleSize, blockOffset - writeOffset);

						// Notify about hole
						var holeRange = new HoleBlocksRange();
						holeRange.Offset = totalBlocksVerified*_blockSize;
						holeRange.Size = (uint) size;
						yield return holeRange;
						// Advances by the whole blocks of the hole just yielded.
						totalBlocksVerified += (uint) size/_blockSize;

						LogPerformance(stopWatch.Elapsed.TotalSeconds, ref lastPrintingSessionPrinted, totalBlocksVerified,
							_bitmap.Ones);
					}

					// Notify on buffer
					var nextBlockRange = new BlockBlocksRange();
					nextBlockRange.Buffer = bytes;
					nextBlockRange.Offset = blockOffset;
					nextBlockRange.BlockSize = _blockSize;
					nextBlockRange.BlocksCount = (uint) bytes.Length/_blockSize;
					nextBlockRange.BlockOffset = blockOffset/_blockSize;
					yield return nextBlockRange;
					// Jumps to the block just past this chunk, so the next hole test measures from
					// here.
					totalBlocksVerified = (blockOffset + (ulong) bytes.Length)/_blockSize;

					LogPerformance(stopWatch.Elapsed.TotalSeconds, ref lastPrintingSessionPrinted, totalBlocksVerified,
						_bitmap.Ones);
				}
			}

			var totalSec = stopWatch.Elapsed.TotalSeconds;
			var totalBlocks = _bitmap.Ones;
			
			_logger.Debug("Done {0} {1}/{1} 100.00%. Total speed {2}/s in {3} sec", _actionName, totalBlocks,
				BytesFormatter.Format((long)(totalBlocks * _blockSize / totalSec)), totalSec);
		}

		/// <summary>
		/// Logs only when some blocks are done and at least 120 seconds have passed since the last
		/// log. Speed is averaged over all elapsed time, including time the consumer spends between
		/// yields.
		/// </summary>
		private void LogPerformance(double totalSec, ref double lastPrinted, ulong blockOffset, ulong totalBlocks)
		{
			var sec = totalSec - lastPrinted;
			if (blockOffset != 0 && sec >= 120)
			{
				_logger.Debug("{0}/{1} {2:##.##}%. Speed {3}/s", blockOffset, totalBlocks,
					1.0 * blockOffset / totalBlocks * 100, BytesFormatter.Format((long)(blockOffset * _blockSize / totalSec)));
				lastPrinted = totalSec;
			}
		}

		private static IEnumerable<Tuple<ulong, byte[]>> BlocksRangeGenerator(uint blockSize, uint blocksInRange, IBitmap bitmap, Func<IBuffer, ulong, ulong, ulong> dataReader)
		{
			foreach (var extent in bitmap.EnumerateExtents())
			{
				// Splits each extent into chunks of at most blocksInRange blocks. For example,
				// index 10, length 150 and 64 per range give chunks of 64, 64 and 22 blocks,
				// starting at blocks 10, 74 and 138.
				for (ulong i = 0; i < extent.Length; i += blocksInRange)
				{
					ulong byteOffset = (extent.Index + i) * blockSize;
					var canReadBlocks = Math.Min(blocksInRange, extent.Length - i);
					
					// A new array per chunk means yielded buffers are never reused by later reads.
					var buffer = new byte[canReadBlocks * blockSize];
					ReadOneBlockRange(buffer, byteOffset, (ulong)buffer.Length, dataReader);
					yield return new Tuple<ulong, byte[]>(byteOffset, buffer);
				}
			}
		}

		private static void ReadOneBlockRange(byte[] buffer, ulong offset, ulong size, Func<IBuffer, ulong, ulong, ulong> dataReader)
		{
			using (var bufferPtr = buffer.Pin())
			{
				var readSize = dataReader.Invoke(bufferPtr, offset, size);
				// A short read aborts the whole enumeration instead of yielding partial data.
				if (readSize != size)
				{
					throw new InvalidOperationException(O3ELocalization.ReadDataFailed);
				}
			}
		}
	}
}
