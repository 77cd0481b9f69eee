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
        }

        public T[] Block { get; }

        public int Length
        {
            get { return Block.Length; }
        }

        public uint StartingOffset
        {
            get { return 0; }
        }

        public IBuffer Pin(bool ownsBuffer = true)
        {
            return PinnedBuffer.Create(Block, StartingOffset, Length, ownsBuffer ? this : null);
        }

        public void Clear()
        {
            Array.Clear(Block, 0, Block.Length);
        }

        public void Dispose()
        {
        }
    }
}
