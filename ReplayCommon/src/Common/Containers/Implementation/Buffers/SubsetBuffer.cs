/*
 * Presents a window onto another buffer's shared Block. The window's start is the parent's own
 * start plus the offset, so windows nested inside windows add up their offsets. Clearing and
 * pinning touch only the window's items, while the array itself stays the parent's.
 */
using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// A window of length items of another buffer, starting offset items into it.
    /// </summary>
    public class SubsetBuffer<T> : IBuffer<T>
    {
        private readonly IBuffer<T> _parent;
        private readonly bool _ownsParent;

        public SubsetBuffer(IBuffer<T> parent, uint offset, uint length, bool ownsParent)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            // Widened to long so that offset plus length can't wrap around uint and slip past the
            // check. For example, offset 10 with length 5 on a parent of 12 items is refused.
            if ((long)offset + length > parent.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "The subset runs past the end of the buffer");
            }

            _parent = parent;
            _ownsParent = ownsParent;
            // This is an absolute index into Block: a window at offset 4 inside a parent that
            // starts at 100 starts at 104.
            StartingOffset = parent.StartingOffset + offset;
            Length = length;
        }

        public T[] Block
        {
            get { return _parent.Block; }
        }

        public uint Length { get; }

        public uint StartingOffset { get; }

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
            if (_ownsParent)
            {
                _parent.Dispose();
            }
        }
    }
}
