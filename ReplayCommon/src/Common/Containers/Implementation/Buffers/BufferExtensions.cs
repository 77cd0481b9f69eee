using System;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    public static class BufferExtensions
    {
        /// <summary>Pins the whole array until the returned buffer is disposed.</summary>
        public static IBuffer Pin<T>(this T[] array)
        {
            return PinnedBuffer.Create(array, 0, array == null ? 0 : array.Length, null);
        }

        /// <summary>A buffer over size bytes at ptr that does not free them.</summary>
        public static IBuffer ToNonOwningBuffer(this IntPtr ptr, int size)
        {
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }

            return new NonOwningBuffer(ptr, (uint)size);
        }

        /// <summary>A buffer over size bytes at ptr that does not free them.</summary>
        public static IBuffer ToNonOwningBuffer(this IntPtr ptr, uint size)
        {
            return new NonOwningBuffer(ptr, size);
        }

        /// <summary>Copies count items of the buffer from its item sourceIndex into target at targetIndex.</summary>
        public static void BitwiseCopyTo<T>(this IBuffer<T> source, uint count, uint sourceIndex, IBuffer<T> target, uint targetIndex)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            Array.Copy(source.Block, source.StartingOffset + sourceIndex, target.Block, target.StartingOffset + targetIndex, count);
        }

        /// <summary>Copies count bytes from byte sourceOffset of the byte buffer into target at byte targetOffset.</summary>
        public static void BitwiseCopyTo(this IBuffer<byte> source, uint count, uint sourceOffset, IBuffer<byte> target, uint targetOffset)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            Array.Copy(source.Block, source.StartingOffset + sourceOffset, target.Block, target.StartingOffset + targetOffset, count);
        }

        /// <summary>Copies count bytes of the byte buffer from byte sourceOffset into the items of target, from byte targetOffset of its first item.</summary>
        public static void BitwiseCopyTo<TTarget>(this IBuffer<byte> source, uint count, uint sourceOffset, IBuffer<TTarget> target, uint targetOffset)
            where TTarget : struct
        {
            CopyBytes(source, count, sourceOffset, target, targetOffset);
        }

        /// <summary>Copies count bytes of the items of source, from byte sourceOffset of its first item, into the byte buffer at byte targetOffset.</summary>
        public static void BitwiseCopyTo<TSource>(this IBuffer<TSource> source, uint count, uint sourceOffset, IBuffer<byte> target, uint targetOffset)
            where TSource : struct
        {
            CopyBytes(source, count, sourceOffset, target, targetOffset);
        }

        /// <summary>Copies count bytes of the items of source, from byte sourceOffset of its first item, into the items of target from byte targetOffset (the ranges may overlap).</summary>
        public static void CopyTo<TSource, TTarget>(this IBuffer<TSource> source, uint count, uint sourceOffset, IBuffer<TTarget> target, uint targetOffset)
            where TSource : struct
            where TTarget : struct
        {
            CopyBytes(source, count, sourceOffset, target, targetOffset);
        }

        private static unsafe void CopyBytes<TSource, TTarget>(IBuffer<TSource> source, uint count, uint sourceOffset, IBuffer<TTarget> target, uint targetOffset)
            where TSource : struct
            where TTarget : struct
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            ulong sourceItemSize = (ulong)System.Runtime.InteropServices.Marshal.SizeOf(typeof(TSource));
            ulong targetItemSize = (ulong)System.Runtime.InteropServices.Marshal.SizeOf(typeof(TTarget));
            if ((ulong)sourceOffset + count > source.Length * sourceItemSize || (ulong)targetOffset + count > target.Length * targetItemSize)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            var sourceHandle = System.Runtime.InteropServices.GCHandle.Alloc(source.Block, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var targetHandle = System.Runtime.InteropServices.GCHandle.Alloc(target.Block, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    var from = (byte*)sourceHandle.AddrOfPinnedObject().ToPointer() + source.StartingOffset * sourceItemSize + sourceOffset;
                    var to = (byte*)targetHandle.AddrOfPinnedObject().ToPointer() + target.StartingOffset * targetItemSize + targetOffset;
                    System.Buffer.MemoryCopy(from, to, count, count);
                }
                finally
                {
                    targetHandle.Free();
                }
            }
            finally
            {
                sourceHandle.Free();
            }
        }

        /// <summary>Copies count bytes of the buffer from byte sourceOffset into target at byte targetOffset; the ranges may overlap.</summary>
        public static unsafe void BitwiseCopyTo(this IBuffer source, uint count, uint sourceOffset, IBuffer target, uint targetOffset)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            if ((ulong)sourceOffset + count > source.Size || (ulong)targetOffset + count > target.Size)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            var from = (byte*)source.Ptr.ToPointer() + sourceOffset;
            var to = (byte*)target.Ptr.ToPointer() + targetOffset;
            System.Buffer.MemoryCopy(from, to, (long)target.Size - targetOffset, count);
        }

        /// <summary>Sets every byte of the buffer to zero.</summary>
        public static void ZeroMemory(this IBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            ZeroMemory(buffer.Ptr, buffer.Size);
        }

        /// <summary>Sets length bytes of the buffer from byte offset to zero.</summary>
        public static void ZeroMemory(this IBuffer buffer, uint offset, uint length)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            if ((ulong)offset + length > buffer.Size)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            ZeroMemory(IntPtr.Add(buffer.Ptr, (int)offset), length);
        }

        /// <summary>Sets size bytes at ptr to zero.</summary>
        public static void ZeroMemory(IntPtr ptr, uint size)
        {
            var zeros = new byte[Math.Min(size, 64u * 1024)];
            uint done = 0;
            while (done < size)
            {
                var part = (int)Math.Min((uint)zeros.Length, size - done);
                Marshal.Copy(zeros, 0, IntPtr.Add(ptr, (int)done), part);
                done += (uint)part;
            }
        }

        /// <summary>Copies size bytes from source to target.</summary>
        public static void MemoryCopy(IntPtr target, IntPtr source, uint size)
        {
            var chunk = new byte[Math.Min(size, 1024u * 1024)];
            uint done = 0;
            while (done < size)
            {
                var part = (int)Math.Min((uint)chunk.Length, size - done);
                Marshal.Copy(IntPtr.Add(source, (int)done), chunk, 0, part);
                Marshal.Copy(chunk, 0, IntPtr.Add(target, (int)done), part);
                done += (uint)part;
            }
        }
    }
}
