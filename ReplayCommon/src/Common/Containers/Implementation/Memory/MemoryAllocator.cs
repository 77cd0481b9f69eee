/*
 * Hands out zeroed typed buffers on the process heap that free their memory when disposed, and
 * typed views over part of an existing byte buffer.
 */
using System;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Containers.Implementation.Buffers;

namespace Replay.Common.Containers.Implementation.Memory
{
    /// <summary>
    /// Allocates from the process heap.
    /// </summary>
    public class MemoryAllocator : IMemoryAllocator
    {
        public ITypedBuffer<T> AllocateTypedBuffer<T>(uint count) where T : struct
        {
            var itemSize = (uint)Marshal.SizeOf(typeof(T));
            // checked makes a byte size past uint.MaxValue throw OverflowException instead of
            // wrapping; at least one byte is allocated so that a zero count still gets a valid
            // pointer.
            var size = checked(count * itemSize);
            var ptr = Marshal.AllocHGlobal((IntPtr)Math.Max(size, 1u));
            BufferExtensions.ZeroMemory(ptr, size);
            return new TypedBuffer<T>(ptr, size, count, () => Marshal.FreeHGlobal(ptr));
        }

        public ITypedBuffer<T> TransformBuffer<T>(ITypedBuffer<byte> buffer, uint byteOffset, uint byteLength) where T : struct
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // Summed as ulong so that a large offset plus length cannot wrap past the check.
            if ((ulong)byteOffset + byteLength > buffer.Size)
            {
                throw new ArgumentOutOfRangeException(nameof(byteLength), "The view runs past the end of the buffer");
            }

            var itemSize = (uint)Marshal.SizeOf(typeof(T));
            // The view has no free action, so it never releases the memory and is valid only while
            // buffer is. Its count rounds down, so 10 bytes of 4-byte items give 2.
            return new TypedBuffer<T>(IntPtr.Add(buffer.Ptr, (int)byteOffset), byteLength, byteLength / itemSize, null);
        }
    }
}
