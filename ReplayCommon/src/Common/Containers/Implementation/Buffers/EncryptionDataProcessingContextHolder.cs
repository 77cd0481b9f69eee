/*
 * Pools processing contexts. Obtaining one takes a free context or builds a new one sized to
 * MaxRecordsPerOperation and records it in _all. Disposing the context calls Release, which
 * returns it to the free bag, or frees its buffers once the holder is disposed. Disposing the
 * holder frees the buffers of every context it created.
 */
using System;
using System.Collections.Concurrent;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// A pool of processing contexts: a released context is kept for the next caller, so that the large buffers
    /// are allocated once per concurrent user.
    /// </summary>
    public sealed class EncryptionDataProcessingContextHolder<TContext> : IEncryptionDataProcessingContextHolder<TContext>
        where TContext : EncryptionDataProcessingContext
    {
        /// <summary>Records that one context can take: 256 records, 2 MB of plain data.</summary>
        public const uint DefaultMaxRecordsPerOperation = 256;

        private readonly ConcurrentBag<TContext> _free = new ConcurrentBag<TContext>();
        private readonly ConcurrentDictionary<TContext, bool> _all = new ConcurrentDictionary<TContext, bool>();
        private bool _disposed;

        public EncryptionDataProcessingContextHolder()
            : this(DefaultMaxRecordsPerOperation)
        {
        }

        public EncryptionDataProcessingContextHolder(uint maxRecordsPerOperation)
        {
            MaxRecordsPerOperation = maxRecordsPerOperation;
        }

        public uint MaxRecordsPerOperation { get; }

        public TContext ObtainDataProcessingContext()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            TContext context;
            if (!_free.TryTake(out context))
            {
                // TContext needs a public constructor that takes a single uint; CreateInstance
                // picks it by the argument's type.
                context = (TContext)Activator.CreateInstance(typeof(TContext), MaxRecordsPerOperation);
                _all[context] = true;
            }

            // This is set on every loan, because disposing the context clears its release action
            // so that a second Dispose does nothing.
            context.SetRelease(Release);
            return context;
        }

        public void Dispose()
        {
            _disposed = true;
            foreach (var context in _all.Keys)
            {
                context.Free();
            }

            _all.Clear();
        }

        private void Release(EncryptionDataProcessingContext context)
        {
            if (_disposed)
            {
                context.Free();
                return;
            }

            _free.Add((TContext)context);
        }
    }
}
