using System.Collections.Concurrent;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// Empties a concurrent queue (the framework's queue has no Clear of its own here).
    /// </summary>
    internal static class ConcurrentQueueExtensions
    {
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            T item;
            while (queue.TryDequeue(out item))
            {
            }
        }
    }
}
