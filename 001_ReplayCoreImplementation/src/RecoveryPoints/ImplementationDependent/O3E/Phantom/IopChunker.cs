namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Static class that exposes some helpful methods for dealing with how/when to break up IOPs for uRPC
    /// </summary>
    internal static class IopChunker
    {
        #region Constants

        /// <summary>
        /// The maximum number of records we allow in a single buffer
        /// Meant to preserve the original DvmUtils chunking behavior so we don't break anything
        /// </summary>
        private const uint RecordsPerBuffer = 1024;

        /// <summary>
        /// The maximum number of bytes we allow in a single buffer
        /// </summary>
        private const uint BytesPerRecordDataBuffer = 2048 * RecordsPerBuffer * 4; // 8K Blocks * Records

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Chunk the given IOP into multiple smaller IOPs. The returned types are the byteOffset and the byteLength
        /// </summary>
        /// <param name="byteOffset">
        /// The byte Offset.
        /// </param>
        /// <param name="byteLength">
        /// The byte Length.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable"/>.
        /// </returns>
        public static IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength)
        {
            // Lengths stay uint throughout, and bytesChunked never exceeds byteLength, so the sum
            // cannot overflow. A byteLength of zero skips the loop and yields no chunks.
            uint totalBytes = byteLength;
            uint bytesChunked = 0;

            while (totalBytes > 0)
            {
                uint bytesThisChunk = totalBytes;
                // Caps each chunk at 8 MiB, which is 1024 blocks of 8 KiB when the start is
                // block-aligned.
                if (bytesThisChunk > BytesPerRecordDataBuffer)
                {
                    bytesThisChunk = BytesPerRecordDataBuffer;
                }

                // Account for an IOP that crosses a 1024 record boundary
                uint blockLength = ByteLengthToBlockLength(byteOffset + bytesChunked, bytesThisChunk);
                // With an unaligned start, 8 MiB touches one block more than a buffer holds.
                // Example: offset 0x1000 with 8 MiB gives ceil((4096 + 8388608) / 8192) - 0 = 1025
                // blocks.
                if (blockLength > RecordsPerBuffer)
                {
                    // Now, count how many blocks are in this buffer that don't count towards the block count
                    bytesThisChunk -= (uint)((byteOffset + bytesChunked) % 0x2000); //// 8K Blocks
                    // Also drops any partial block at the end so the chunk stops on a boundary.
                    // totalBytes carries the trimmed bytes into the next chunk.
                    bytesThisChunk -= (uint)((byteOffset + bytesChunked + bytesThisChunk) % 0x2000); //// 8K Blocks
                }

                // Chunks are produced lazily, one per MoveNext, so nothing is computed until the
                // result is enumerated.
                yield return new Tuple<ulong, uint>(byteOffset + bytesChunked, bytesThisChunk);

                totalBytes -= bytesThisChunk;
                bytesChunked += bytesThisChunk;
            }
        }

        /// <summary>
        /// Chunk the given IOP into multiple smaller IOPs. The returned types are the byteOffset and the byteLength
        /// </summary>
        /// <param name="byteOffset">
        /// The byte Offset.
        /// </param>
        /// <param name="byteLength">
        /// The byte Length.
        /// </param>
        /// <param name="chunkSize">
        /// The number of bytes to allow each IOP chunk to be.
        /// </param>
        /// <param name="blockSize">
        /// The size of each block in bytes
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable"/>.
        /// </returns>
        public static IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength, uint chunkSize, uint blockSize)
        {
            uint totalBytes = byteLength;
            uint bytesChunked = 0;

            while (totalBytes > 0)
            {
                uint bytesThisChunk = totalBytes;
                if (bytesThisChunk > chunkSize)
                {
                    bytesThisChunk = chunkSize;
                }

                // Account for an IOP that crosses a chunk boundary
                uint blockLength = ByteLengthToBlockLength(byteOffset + bytesChunked, bytesThisChunk, blockSize);
                // Follows the same rule as the 8 KiB overload, with chunkSize and blockSize as
                // parameters. chunkSize / blockSize is integer division, so only whole blocks of
                // chunkSize count toward the limit. A blockSize of zero throws
                // DivideByZeroException when the block length is computed.
                if (blockLength > chunkSize / blockSize)
                {
                    // Now, count how many blocks are in this buffer that don't count towards the block count
                    bytesThisChunk -= (uint)((byteOffset + bytesChunked) % blockSize);
                    bytesThisChunk -= (uint)((byteOffset + bytesChunked + bytesThisChunk) % blockSize);
                }

                yield return new Tuple<ulong, uint>(byteOffset + bytesChunked, bytesThisChunk);

                totalBytes -= bytesThisChunk;
                bytesChunked += bytesThisChunk;
            }
        }

        /// <summary>
        /// converts a byte offset to a block offset
        /// </summary>
        /// <param name="byteOffset">the byte offset</param>
        /// <returns>the block offset</returns>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "That is a stupid rule; I am this close to disabling it")]
        public static ulong ByteOffsetToBlockOffset(ulong byteOffset)
        {
            // Floor division: bytes 0 to 0x1FFF map to block 0, and 0x3000 maps to block 1.
            return byteOffset / 0x2000; //// 8K Blocks
        }

        /// <summary>
        /// converts a byte length to a block length
        /// </summary>
        /// <param name="byteOffset">the byte offset (needed to support unaligned IOPs)</param>
        /// <param name="byteLength">the byte length</param>
        /// <returns>the block length</returns>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "That is a stupid rule; I am this close to disabling it")]
        public static uint ByteLengthToBlockLength(ulong byteOffset, uint byteLength)
        {
            ulong blockOffset = ByteOffsetToBlockOffset(byteOffset);

            // Rounds the end up and the start down, so partial blocks at both ends count. Example:
            // offset 0x1000 with length 0x2000 gives (4096 + 8192 + 8191) / 8192 - 0 = 2 blocks,
            // although only 8 KiB is covered.
            return (uint)(((byteOffset + byteLength + 0x2000 /*8K Blocks*/ - 1) / 0x2000 /*8K Blocks*/) - blockOffset);
        }

        /// <summary>
        /// converts a byte offset to a block offset
        /// </summary>
        /// <param name="byteOffset">the byte offset</param>
        /// <param name="blockSize">the size of each block in bytes</param>
        /// <returns>the block offset</returns>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "That is a stupid rule; I am this close to disabling it")]
        public static ulong ByteOffsetToBlockOffset(ulong byteOffset, uint blockSize)
        {
            // Floor division by blockSize. A blockSize of zero throws DivideByZeroException.
            return byteOffset / blockSize;
        }

        /// <summary>
        /// converts a byte length to a block length
        /// </summary>
        /// <param name="byteOffset">the byte offset (needed to support unaligned IOPs)</param>
        /// <param name="byteLength">the byte length</param>
        /// <param name="blockSize">the size of each block in bytes</param>
        /// <returns>the block length</returns>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "That is a stupid rule; I am this close to disabling it")]
        public static uint ByteLengthToBlockLength(ulong byteOffset, uint byteLength, uint blockSize)
        {
            ulong blockOffset = ByteOffsetToBlockOffset(byteOffset, blockSize);

            // Uses the same rounding as the 8 KiB overload for any blockSize, and the result is
            // truncated to uint.
            return (uint)(((byteOffset + byteLength + blockSize - 1) / blockSize) - blockOffset);
        }
        #endregion
    }
}
