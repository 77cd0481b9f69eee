/*
 * Splits a byte range into consecutive (offset, length) pieces so that no piece touches more than
 * a fixed number of blocks, and converts byte positions to block positions. Both ChunkIop
 * overloads are lazy iterators. Each walks the range from its start, caps every piece at a maximum
 * byte size, and, when an unaligned start would make a full piece touch one block too many,
 * shrinks the piece to block boundaries. The block helpers at the bottom do that counting. One
 * overload is fixed to 8192-byte blocks and 1024-block pieces; the other takes both sizes as
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E
{
    internal static class IopChunker
    {
        /// <summary>
        /// RecordsPerBuffer times the 8192-byte block size used below equals
        /// BytesPerRecordDataBuffer, so an aligned piece of the byte cap touches exactly this many
        /// blocks.
        /// </summary>
        private const uint RecordsPerBuffer = 1024;
        private const uint BytesPerRecordDataBuffer = 8388608;

        public static IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength)
        {
            var totalBytes = byteLength;
            uint bytesChunked = 0;

            // A zero byteLength yields no pieces. Each pass subtracts the yielded length, so the
            // loop ends once the whole range is covered.
            while (totalBytes != 0)
            {
                var bytesThisChunk = totalBytes;
                if (bytesThisChunk > BytesPerRecordDataBuffer)
                {
                    bytesThisChunk = BytesPerRecordDataBuffer;
                }

                // An unaligned start can push a capped piece one block over the limit: offset 4096
                // with 8388608 bytes ends at 8392704, giving 1025 - 0 = 1025 blocks.
                var blockLength = ByteLengthToBlockLength(byteOffset + bytesChunked, bytesThisChunk);
                if (blockLength > RecordsPerBuffer)
                {
                    // Trims the piece so it ends on a block boundary. From offset 4096, the first
                    // step subtracts 4096, leaving 8384512 bytes that end at the aligned 8388608;
                    // the second step then subtracts 0. The piece covers exactly 1024 blocks and
                    // the next one starts aligned.
                    bytesThisChunk -= (uint)((byteOffset + bytesChunked) % 8192);
                    bytesThisChunk -= (uint)((byteOffset + bytesChunked + bytesThisChunk) % 8192);
                }

                yield return new Tuple<ulong, uint>(byteOffset + bytesChunked, bytesThisChunk);

                totalBytes -= bytesThisChunk;
                bytesChunked += bytesThisChunk;
            }
        }

        /// <summary>
        /// Same walk with caller-chosen sizes: pieces are capped at chunkSize bytes and at
        /// chunkSize / blockSize blocks (integer division). blockSize must be nonzero because it is
        /// a divisor.
        /// </summary>
        public static IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength, uint chunkSize, uint blockSize)
        {
            var totalBytes = byteLength;
            uint bytesChunked = 0;

            while (totalBytes != 0)
            {
                var bytesThisChunk = totalBytes;
                if (bytesThisChunk > chunkSize)
                {
                    bytesThisChunk = chunkSize;
                }

                var blockLength = ByteLengthToBlockLength(byteOffset + bytesChunked, bytesThisChunk, blockSize);
                if (blockLength > chunkSize / blockSize)
                {
                    bytesThisChunk -= (uint)((byteOffset + bytesChunked) % blockSize);
                    bytesThisChunk -= (uint)((byteOffset + bytesChunked + bytesThisChunk) % blockSize);
                }

                yield return new Tuple<ulong, uint>(byteOffset + bytesChunked, bytesThisChunk);

                totalBytes -= bytesThisChunk;
                bytesChunked += bytesThisChunk;
            }
        }

        /// <summary>
        /// Floor division, so every byte inside a block maps to that block's index.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "That is a stupid rule; I am this close to disabling it")]
        public static ulong ByteOffsetToBlockOffset(ulong byteOffset) => byteOffset / 8192;

        /// <summary>
        /// Counts the blocks that [byteOffset, byteOffset + byteLength) touches: the rounded-up end
        /// block minus the rounded-down start block. For example, offset 4096 with length 8192 ends
        /// at 12288, giving 2 - 0 = 2 blocks.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "That is a stupid rule; I am this close to disabling it")]
        public static uint ByteLengthToBlockLength(ulong byteOffset, uint byteLength)
        {
            var blockOffset = ByteOffsetToBlockOffset(byteOffset);
            return (uint)((byteOffset + byteLength + 8192 - 1) / 8192 - blockOffset);
        }

        /// <summary>
        /// Same as the fixed-size helpers above, with blockSize in place of 8192.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "That is a stupid rule; I am this close to disabling it")]
        public static ulong ByteOffsetToBlockOffset(ulong byteOffset, uint blockSize) => byteOffset / blockSize;

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "That is a stupid rule; I am this close to disabling it")]
        public static uint ByteLengthToBlockLength(ulong byteOffset, uint byteLength, uint blockSize)
        {
            var blockOffset = ByteOffsetToBlockOffset(byteOffset, blockSize);
            return (uint)((byteOffset + byteLength + blockSize - 1) / blockSize) - (uint)blockOffset;
        }
    }
}
