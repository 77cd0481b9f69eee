using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm
{
    /// <summary>
    /// Reads a DVM file version by bytes: each read is cut into block-aligned chunks of at most one
    /// record buffer, which the data reader reads by blocks.
    /// </summary>
    public sealed class DvmFileVersionReader : IFileVersionReader
    {
        private const uint BlockSize = 8192;
        private readonly IFileVersionDataReader _dataReader;
        private readonly uint _recordsPerBuffer;

        public DvmFileVersionReader(IFileVersionDataReader dataReader, uint recordsPerBuffer)
        {
            _dataReader = dataReader;
            _recordsPerBuffer = recordsPerBuffer;
        }

        public ulong MaxBlockOffset
        {
            get { return _dataReader.MaxBlockOffset; }
        }

        /// <summary>
        /// Chunks start and end on block boundaries (but for the ends of the whole range) and span at
        /// most one record buffer.
        /// </summary>
        public IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength)
        {
            ulong chunkBytes = (ulong)_recordsPerBuffer * BlockSize;
            ulong position = byteOffset;
            ulong end = byteOffset + byteLength;
            while (position < end)
            {
                ulong chunkEnd = (position / BlockSize) * BlockSize + chunkBytes;
                if (chunkEnd > end)
                {
                    chunkEnd = end;
                }

                yield return new Tuple<ulong, uint>(position, (uint)(chunkEnd - position));
                position = chunkEnd;
            }
        }

        public IBitmap GetAllocatedBlocks()
        {
            return _dataReader.GetAllocatedBlocks();
        }

        /// <summary>
        /// Reads whole blocks; the offset must be block-aligned, a length that is not is rounded up to the block.
        /// </summary>
        public Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            if (byteOffset % BlockSize != 0)
            {
                throw new ArgumentException("The offset of a read must be a multiple of the block size", "byteOffset");
            }

            var blockLength = (uint)((byteLength + (ulong)BlockSize - 1) / BlockSize);
            return _dataReader.StartRead(dataBuffer, byteOffset / BlockSize, blockLength);
        }

        public void Dispose()
        {
            _dataReader.Dispose();
        }
    }
}
