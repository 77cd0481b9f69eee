using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Hands out a shared buffer that its users must not free: Dispose does nothing,
    /// <see cref="DisposeForReal"/> frees the buffer behind it.
    /// </summary>
    public sealed class HGlobalBufferNoDispose : IBuffer
    {
        private readonly IBuffer _buffer;

        public HGlobalBufferNoDispose(IBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            _buffer = buffer;
        }

        public IntPtr Ptr
        {
            get { return _buffer.Ptr; }
        }

        public uint Size
        {
            get { return _buffer.Size; }
        }

        public void Dispose()
        {
        }

        public void DisposeForReal()
        {
            _buffer.Dispose();
        }
    }
}
