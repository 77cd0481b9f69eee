using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Containers.Contracts.Collections
{
    /// <summary>
    /// The bytes behind a persistent queue: a header at the start and fixed-size items after it,
    /// addressed by their byte position.
    /// </summary>
    public interface IPersistentQueueStorage : IDisposable
    {
        /// <summary>
        /// Length of the storage in bytes.
        /// </summary>
        long Size { get; }

        THeader ReadHeader<THeader>() where THeader : struct;

        void WriteHeader<THeader>(THeader header) where THeader : struct;

        TItem ReadItem<TItem>(int position) where TItem : struct;

        void WriteItem<TItem>(TItem item, int position) where TItem : struct;

        /// <summary>
        /// Makes everything written so far durable.
        /// </summary>
        void Flush();
    }
}
