using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// A view of memory that somebody else allocated and frees; disposing it does nothing.
    /// </summary>
    public sealed class NonOwningBuffer : IBuffer
    {
        public NonOwningBuffer(IntPtr ptr, uint size)
        {
            Ptr = ptr;
            Size = size;
        }

        public IntPtr Ptr { get; }

        public uint Size { get; }

        public void Dispose()
        {
        }
    }
}
