/*
 * Reads a byte range of a snapshot whose blocks come from two layers: blocks marked in the
 * incremental bitmap come from the incremental reader, and all other blocks come from the
 * synthetic base reader. Both public Read overloads end in the IBuffer overload. It widens any
 * unaligned request to whole blocks in a temporary pinned buffer. ReadAligned then splits the
 * block range into runs for each layer. ReadExtent fills the buffer in order through a shared
 * running offset. Dispose closes both readers but not the bitmap.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.O3E.Phantom.Implementation;
using IO3EDataFileReader = Replay.Common.O3E.Phantom.Contracts.IO3EDataFileReader;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal sealed class O3ECompositeSnapshotDataFileReader : IO3EJustAnotherLayerOfSnapshotDataFileReader
    {
        /// <summary>
        /// Read for blocks whose index lies inside an extent of _incrementalBitmap.
        /// </summary>
        readonly IO3EDataFileReader _incrementalReader;
        /// <summary>
        /// Read for every block that the incremental bitmap does not cover, including indices at or
        /// past the bitmap's Count.
        /// </summary>
        readonly IO3EDataFileReader _syntheticBaseReader;
        readonly ISparseBitmap _incrementalBitmap;
        /// <summary>
        /// Bytes per block, used to turn byte offsets and lengths into block indices and back; it
        /// must be non-zero, since every read divides by it.
        /// </summary>
        readonly UInt32 _blockSize;

        public O3ECompositeSnapshotDataFileReader(
            IO3EDataFileReader incrementalReader,
            IO3EDataFileReader syntheticBaseReader,
            ISparseBitmap incrementalBitmap,
            UInt32 blockSize)
        {
            _incrementalReader = incrementalReader;
            _syntheticBaseReader = syntheticBaseReader;
            _incrementalBitmap = incrementalBitmap;
            _blockSize = blockSize;
        }

        public UInt64 Read(IBuffer<Byte> buffer, UInt64 offset, UInt64 length)
        {
            // Pins the typed buffer without taking ownership, so disposing the pin leaves the
            // caller's buffer alive.
            using (var pinnedBuffer = buffer.Pin(ownsBuffer: false))
            {
                return Read(pinnedBuffer, offset, length);
            }
        }


        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Don't be an idiot")]
        public UInt64 Read(IBuffer buffer, UInt64 offset, UInt64 length)
        {
            Boolean pinDestination;
            UInt64 blockOffset;
            UInt32 blockLength;
            IBuffer destinationBuffer;
            // When both offset and length fall on block boundaries, the caller's buffer is filled
            // directly; otherwise a scratch buffer holds the covering blocks.
            if (offset%_blockSize == 0UL && length%_blockSize == 0UL)
            {
                pinDestination = false;
                blockOffset = offset/_blockSize;
                blockLength = (UInt32) length/_blockSize;
                destinationBuffer = buffer;
            }
            else
            {
                pinDestination = true;
                blockOffset = offset/_blockSize;
                // Two extra blocks cover a partial block at each end. For example, with 4096-byte
                // blocks, offset 5000 and length 3000 give blockOffset 1 and blockLength 2, so
                // bytes 4096 to 12287 are read, a range that contains 5000 to 7999.
                blockLength = (UInt32) (length/_blockSize) + 2;
                // The scratch array is pinned without ownership and is released in the finally
                // block only on this path.
                destinationBuffer = new AdHocBuffer<Byte>(new Byte[blockLength*_blockSize])
                    .Pin(ownsBuffer: false);
            }
            try
            {
                ReadAligned(destinationBuffer, blockOffset, blockLength);
                // Copies the requested bytes out of the block-aligned data, skipping the leading
                // bytes before offset: 5000 - 1*4096 = 904 in the example above.
                O3ENative.MemoryCopy(buffer.Ptr, destinationBuffer.Ptr + ((Int32) (offset - blockOffset*_blockSize)), (UInt32) length);
            }
            finally
            {
                if (pinDestination)
                {
                    destinationBuffer.Dispose();
                }
            }
            // Reports the requested length, not a count that the inner readers returned.
            return length;
        }

        public void Dispose()
        {
            _incrementalReader.Dispose();
            _syntheticBaseReader.Dispose();
        }

        /// <summary>
        /// Walks the blocks one at a time, gathering neighbouring base blocks into one pending run
        /// and reading each incremental run in one call, so the output keeps block order. For
        /// example, with blocks 3 and 4 in the bitmap, reading blocks 2 to 5 gives base block 2,
        /// then incremental blocks 3 and 4, then base block 5.
        /// </summary>
        void ReadAligned(IBuffer buffer, UInt64 blockOffset, UInt64 blockLength)
        {
            var offsetInBuffer = 0U;
            IndexLengthPair extentToReadFromSyntheticBase = null;
            while (blockLength != 0)
            {
                IndexLengthPair backedInIncrementalInfo;
                if (blockOffset < _incrementalBitmap.Count && _incrementalBitmap.TryGetExtentForIndex(blockOffset, out backedInIncrementalInfo))
                {
                    // A pending base run must be read before the incremental run, because
                    // offsetInBuffer only moves forward.
                    if (extentToReadFromSyntheticBase != null)
                    {
                        ReadExtent(buffer, ref offsetInBuffer, extentToReadFromSyntheticBase.Index,
                            extentToReadFromSyntheticBase.Length, _syntheticBaseReader);
                        extentToReadFromSyntheticBase = null;
                    }
                    var extentToReadFromIncremental = new IndexLengthPair { Index = blockOffset };
                    // Extends the incremental run up to the end of the bitmap extent that was
                    // found, or until the request is used up.
                    while (blockOffset < (backedInIncrementalInfo.Index + backedInIncrementalInfo.Length) && blockLength != 0)
                    {
                        extentToReadFromIncremental.Length++;
                        blockOffset++;
                        blockLength--;
                    }
                    ReadExtent(buffer, ref offsetInBuffer, extentToReadFromIncremental.Index, extentToReadFromIncremental.Length, _incrementalReader);
                }
                else
                {
                    if (extentToReadFromSyntheticBase != null)
                    {
                        extentToReadFromSyntheticBase.Length++;
                    }
                    else
                    {
                        extentToReadFromSyntheticBase = new IndexLengthPair { Index = blockOffset, Length = 1 };
                    }
                    blockOffset++;
                    blockLength--;
                }
            }
            // Reads a base run that was still pending when the loop ended.
            if (extentToReadFromSyntheticBase != null)
            {
                ReadExtent(buffer, ref offsetInBuffer, extentToReadFromSyntheticBase.Index, extentToReadFromSyntheticBase.Length, _syntheticBaseReader);
            }
        }

        void ReadExtent(IBuffer buffer, ref UInt32 offsetInBuffer, UInt64 blockOffset, UInt64 blockLength, IO3EDataFileReader reader)
        {
            // Turns block counts and indices into bytes, and reads at the same byte position in
            // the chosen layer's file.
            var bytesToRead = blockLength*_blockSize;
            var bufferPtr = buffer.Ptr + (Int32) offsetInBuffer;
            reader.Read(bufferPtr.ToNonOwningBuffer(buffer.Size), blockOffset*_blockSize, bytesToRead);
            // Moves the shared offset on so that the next extent lands right after this one.
            offsetInBuffer += (UInt32) bytesToRead;
        }
    }
}
