/*
 * Serves reads of a snapshot layered over a base: blocks marked in the incremental bitmap come
 * from the incremental reader, and all other blocks come from the synthetic base reader. Read
 * accepts any byte offset and length, widens an unaligned request to whole blocks in a temporary
 * buffer, then copies the requested slice out. ReadAligned splits a block range into runs by
 * source, and ReadExtent reads each run into the buffer in order while advancing a shared
 * position. Dispose releases both readers.
 */
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Replay.Core.Implementation.O3E
{
    internal sealed class O3ECompositeSnapshotDataFileReader : IO3EJustAnotherLayerOfSnapshotDataFileReader, IDisposable
    {
        private readonly IO3EDataFileReader _incrementalReader;
        private readonly IO3EDataFileReader _syntheticBaseReader;
        /// <summary>
        /// Marks the blocks present in the incremental layer; a block at or past its Count is
        /// treated as unmarked and read from the base.
        /// </summary>
        private readonly ISparseBitmap _incrementalBitmap;
        private readonly uint _blockSize;

        public O3ECompositeSnapshotDataFileReader(IO3EDataFileReader incrementalReader, IO3EDataFileReader syntheticBaseReader, ISparseBitmap incrementalBitmap, uint blockSize)
        {
            _incrementalReader = incrementalReader;
            _syntheticBaseReader = syntheticBaseReader;
            _incrementalBitmap = incrementalBitmap;
            _blockSize = blockSize;
        }


        public ulong Read(IBuffer<byte> buffer, ulong offset, ulong length)
        {
            using (var pinnedBuffer = buffer.Pin())
            {
                return Read(pinnedBuffer, offset, length);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Don't be an idiot")]
        public ulong Read(IBuffer buffer, ulong offset, ulong length)
        {
            bool useUnalignedBuffer = false;

            ulong blockOffsetToRead;
            uint blocksCountToRead;
            IBuffer bufferToRead;

            if (offset % _blockSize == 0 && length % _blockSize == 0)
            {
                blockOffsetToRead = offset / _blockSize;
                blocksCountToRead = (uint)length / _blockSize;
                bufferToRead = buffer;
            }
            else
            {
                blockOffsetToRead = offset / _blockSize;
                // Two extra blocks cover the partial blocks at both ends: with a 4096-byte block
                // size, offset 5000 and length 3000 give start block 1 and 0 + 2 = 2 blocks, which
                // is bytes 4096 to 12287 and contains bytes 5000 to 7999.
                blocksCountToRead = (uint) (length/_blockSize) + 2;
                bufferToRead = new AdHocBuffer<byte>(new byte[blocksCountToRead*_blockSize]).Pin();
                
                useUnalignedBuffer = true;
            }

            try
            {
                ReadAligned(bufferToRead, blockOffsetToRead, blocksCountToRead);
                // The copy starts at offset minus the first block's byte position, 5000 - 4096 =
                // 904 in that example; for an aligned request this is zero and the source is the
                // caller's buffer itself.
                O3ENative.MemoryCopy(buffer.Ptr, IntPtr.Add(bufferToRead.Ptr, (int) (offset - blockOffsetToRead*_blockSize)), (uint) length);
            }
            finally
            {
                // Only the temporary buffer is disposed here, while the caller's buffer stays with
                // the caller.
                if (useUnalignedBuffer)
                {
                    bufferToRead.Dispose();
                }
            }

            return length;
        }

        /// <summary>
        /// Walks the range block by block, grouping consecutive unmarked blocks into a pending base
        /// run and reading marked blocks as one incremental run per bitmap extent, so data lands in
        /// the buffer in block order. For blocks 2 to 6 with a bitmap extent covering 3 to 5, block
        /// 2 becomes a pending base run, block 3 flushes it and reads 3 to 5 incrementally, and
        /// block 6 starts a base run that is read after the loop.
        /// </summary>
        private void ReadAligned(IBuffer buffer, ulong blockOffset, ulong blockLength)
        {
            uint offsetInBuffer = 0;

            IndexLengthPair syntheticBaseExtent = null;
            IndexLengthPair dataExtent = null;

            while (blockLength != 0)
            {
                if (blockOffset < _incrementalBitmap.Count && _incrementalBitmap.TryGetExtentForIndex(blockOffset, out dataExtent))
                {
                    // The pending base run has to be read before the incremental run, or buffer
                    // order would no longer match block order.
                    if (syntheticBaseExtent != null)
                    {
                        ReadExtent(buffer, ref offsetInBuffer, syntheticBaseExtent.Index, syntheticBaseExtent.Length, _syntheticBaseReader);
                        syntheticBaseExtent = null;
                    }

                    IndexLengthPair extentToRead = new IndexLengthPair {Index = blockOffset};
                    // Clips the incremental run to whichever comes first, the end of the bitmap
                    // extent or the last requested block.
                    for (; blockOffset < dataExtent.Index + dataExtent.Length && blockLength != 0; blockOffset++, blockLength--)
                    {
                        extentToRead.Length++;
                    }
                    
                    ReadExtent(buffer, ref offsetInBuffer, extentToRead.Index, extentToRead.Length, _incrementalReader);
                }
                else
                {
                    if (syntheticBaseExtent != null)
                    {
                        syntheticBaseExtent.Length++;
                    }
                    else
                    {
                        syntheticBaseExtent = new IndexLengthPair {Index = blockOffset, Length = 1};
                    }
                    
                    blockOffset++;
                    blockLength--;
                }
            }

            // Reads a base run that reaches the end of the requested range.
            if (syntheticBaseExtent != null)
            {
                ReadExtent(buffer, ref offsetInBuffer, syntheticBaseExtent.Index, syntheticBaseExtent.Length, _syntheticBaseReader);
            }
        }

        /// <summary>
        /// Converts the block run to bytes, reads it at offsetInBuffer and advances that position
        /// by the bytes requested, so successive calls fill the buffer contiguously.
        /// </summary>
        private void ReadExtent(IBuffer buffer, ref uint offsetInBuffer, ulong blockOffset, ulong blockLength, IO3EDataFileReader reader)
        {
            ulong length = blockLength * _blockSize;
            IntPtr bufferToRead = IntPtr.Add(buffer.Ptr, (int) offsetInBuffer);

            reader.Read(bufferToRead.ToNonOwningBuffer(buffer.Size), blockOffset*_blockSize, length);
            offsetInBuffer += (uint)length;
        }

        public void Dispose()
        {
            // Both readers are disposed here, so this object owns them after construction; the
            // bitmap is left alone.
            _incrementalReader.Dispose();
            _syntheticBaseReader.Dispose();
        }

        
    }
}
