/*
 * Copies raw bytes between unmanaged addresses by passing on to BufferExtensions.MemoryCopy,
 * destination first.
 */
using System;
using Replay.Common.Containers.Implementation.Buffers;

namespace Replay.Common.Containers.Implementation.Memory
{
    public static class MemoryHelpers
    {
        /// <summary>Copies length bytes from source to destination.</summary>
        public static void MemoryCopy(IntPtr source, IntPtr destination, uint length)
        {
            BufferExtensions.MemoryCopy(destination, source, length);
        }

        /// <summary>Copies length bytes from source to destination.</summary>
        public static void MemoryCopy(IntPtr source, IntPtr destination, int length)
        {
            // Cast to uint, a negative length would become huge, for example -1 would become
            // 4294967295, so it is rejected first.
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            BufferExtensions.MemoryCopy(destination, source, (uint)length);
        }
    }
}
