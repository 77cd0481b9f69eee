using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Containers.Contracts.Collections
{
    /// <summary>
    /// A queue of fixed-size items kept in a storage, so that it survives a restart. Changes become
    /// durable on Commit.
    /// </summary>
    public interface IPersistentQueue<T> : IDisposable
        where T : struct
    {
        int Count { get; }

        void Enqueue(T item);

        T Dequeue();

        T Peek();

        bool TryPeek(out T result);

        void Commit();
    }
}
