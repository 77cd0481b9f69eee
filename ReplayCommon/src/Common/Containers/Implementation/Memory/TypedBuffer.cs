/*
 * Wraps an unmanaged pointer with its byte size and item count. It runs the free action at most
 * once, from Dispose or from the finalizer, whichever takes it first.
 */
using System;
using System.Threading;
using Replay.Common.Containers.Contracts.Memory;

namespace Replay.Common.Containers.Implementation.Memory
{
    /// <summary>
    /// Unmanaged memory with the action that frees it (none for views).
    /// </summary>
    public sealed class TypedBuffer<T> : ITypedBuffer<T>
    {
        private Action _free;

        public TypedBuffer(IntPtr ptr, uint size, uint count, Action free)
        {
            Ptr = ptr;
            Size = size;
            Count = count;
            _free = free;
        }

        ~TypedBuffer()
        {
            // Interlocked.Exchange takes the action and leaves null, so a racing Dispose and
            // finalizer, or a second Dispose, finds nothing to run.
            Interlocked.Exchange(ref _free, null)?.Invoke();
        }

        public IntPtr Ptr { get; }

        public uint Size { get; }

        public uint Count { get; }

        public void Dispose()
        {
            Interlocked.Exchange(ref _free, null)?.Invoke();
            GC.SuppressFinalize(this);
        }
    }
}
