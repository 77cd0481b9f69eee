using System;
using System.Collections.Concurrent;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Merging
{
    /// <summary>
    /// The bounded queue between the task that reads record ids from the index chain and the task that writes them into
    /// the merged file version: the reader adds portions and completes adding at the end, the writer consumes them.
    /// </summary>
    public sealed class RecordIdsPortionCollection : BlockingCollection<RecordIdsPortion>
    {
        /// <summary>
        /// How many portions may wait for the writer before the reader blocks.
        /// </summary>
        public const int MaximumQueuedPortions = 16;

        public RecordIdsPortionCollection()
            : base(new ConcurrentQueue<RecordIdsPortion>(), MaximumQueuedPortions)
        {
        }
    }
}
