using System;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public partial class O3ERecordCollection
    {
        /// <summary>
        /// Largest hole that is sent at once; more is too much for the server to handle.
        /// </summary>
        private const ulong MaxHoleSize = 256UL * 1024;

        /// <summary>
        /// The hole that stands for a data file with no used blocks: from its start, as long as the file but no longer
        /// than <see cref="MaxHoleSize"/>.
        /// </summary>
        private HoleBlocksRange GetHoleBlockRange()
        {
            return new HoleBlocksRange
            {
                Offset = 0,
                Size = (uint)Math.Min(MaxHoleSize, _dataFile.DataSize),
                BlockSize = _blockSize
            };
        }
    }
}
