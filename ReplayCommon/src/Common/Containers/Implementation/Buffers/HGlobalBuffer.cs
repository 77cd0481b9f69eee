/*
 * Owns a block of unmanaged memory from AllocHGlobal, zeroed at creation. It is freed once, by
 * Dispose or by the finalizer, after which Ptr throws.
 */
using System;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Unmanaged memory from the process heap, zeroed on allocation and freed on dispose.
    /// </summary>
    public sealed class HGlobalBuffer : IBuffer
    {
        private IntPtr _ptr;

        public HGlobalBuffer(uint size)
        {
            // At least one byte is allocated, so a size of zero still gets a non-zero pointer,
            // which Ptr reads as not yet freed.
            _ptr = Marshal.AllocHGlobal((IntPtr)Math.Max(size, 1u));
            Size = size;
            BufferExtensions.ZeroMemory(_ptr, size);
        }

        /// <summary>
        /// A negative int makes the checked cast throw OverflowException.
        /// </summary>
        public HGlobalBuffer(int size)
            : this(checked((uint)size))
        {
        }

        ~HGlobalBuffer()
        {
            Free();
        }

        public IntPtr Ptr
        {
            get
            {
                if (_ptr == IntPtr.Zero)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return _ptr;
            }
        }

        public uint Size { get; }

        public void Dispose()
        {
            Free();
            GC.SuppressFinalize(this);
        }

        private void Free()
        {
            // Exchange lets only the first of Dispose and the finalizer free the memory.
            var ptr = System.Threading.Interlocked.Exchange(ref _ptr, IntPtr.Zero);
            if (ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
