using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// A buffer over a whole array that the caller owns; disposing it does nothing to the array.
    /// </summary>
    public class AdHocBuffer<T> : IBuffer<T>
    {
        public AdHocBuffer(T[] block)
        {
            if (block == null)
            {
                throw new ArgumentNullException(nameof(block));
            }

            Block = block;
            _length = block.Length;
        }

        /// <summary>
        /// A buffer over a part of the array: from startingOffset, at most length items (never past the array's end).
        /// </summary>
        public AdHocBuffer(T[] block, uint startingOffset, uint length)
            : this(block)
        {
            if (startingOffset > block.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(startingOffset));
            }

            _startingOffset = startingOffset;
            _length = (int)Math.Min(length, (uint)block.Length - startingOffset);
        }

        /// <summary>
        /// A buffer over the rest of the array from startingOffset.
        /// </summary>
        public AdHocBuffer(T[] block, uint startingOffset)
            : this(block, startingOffset, block == null ? 0 : (uint)block.Length)
        {
        }

        private readonly uint _startingOffset;
        private readonly int _length;

        public T[] Block { get; }

        public uint Length
        {
            get { return (uint)_length; }
        }

        public uint StartingOffset
        {
            get { return _startingOffset; }
        }

        public IBuffer Pin(bool ownsBuffer = true)
        {
            return PinnedBuffer.Create(Block, StartingOffset, (int)Length, ownsBuffer ? this : null);
        }

        public void Clear()
        {
            Array.Clear(Block, (int)StartingOffset, (int)Length);
        }

        public void Dispose()
        {
        }
    }
}
