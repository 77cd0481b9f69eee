using System;
using System.Runtime.InteropServices;

namespace Replay.Common.Containers.Implementation.Utilities
{
    /// <summary>
    /// Turns values of a type with a fixed layout into their bytes and back, as the type is laid
    /// out in unmanaged memory.
    /// </summary>
    public class StructMarshaler<T>
    {
        public StructMarshaler()
        {
            Size = Marshal.SizeOf(typeof(T));
        }

        /// <summary>
        /// The number of bytes of one value.
        /// </summary>
        public int Size { get; private set; }

        public byte[] ToByteArray(T value)
        {
            var data = new byte[Size];

            // A missing value of a reference type (an empty slot) is all zero bytes.
            if (value == null)
            {
                return data;
            }

            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }

            return data;
        }

        /// <summary>
        /// The value whose bytes start at offset in data.
        /// </summary>
        public T ToStruct(byte[] data, int offset)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (offset < 0 || offset + Size > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(IntPtr.Add(handle.AddrOfPinnedObject(), offset), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
