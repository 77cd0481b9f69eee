using System;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// An array pinned in memory for as long as the buffer is not disposed.
    /// </summary>
    public sealed class PinnedBuffer : IBuffer
    {
        private GCHandle _handle;
        private readonly IDisposable _owner;

        private PinnedBuffer(Array array, uint firstItem, uint size, IDisposable owner)
        {
            _handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            _owner = owner;
            Ptr = array.Length == 0 ? _handle.AddrOfPinnedObject() : Marshal.UnsafeAddrOfPinnedArrayElement(array, (int)firstItem);
            Size = size;
        }

        public IntPtr Ptr { get; }

        public uint Size { get; }

        /// <summary>Pins count items of array from firstItem; owner, when given, is disposed with the pin.</summary>
        public static IBuffer Create<T>(T[] array, uint firstItem, int count, IDisposable owner)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            var itemSize = typeof(T) == typeof(byte) ? 1 : Marshal.SizeOf(typeof(T));
            return new PinnedBuffer(array, firstItem, (uint)(count * itemSize), owner);
        }

        public void Dispose()
        {
            if (_handle.IsAllocated)
            {
                _handle.Free();
                _owner?.Dispose();
            }
        }
    }
}
