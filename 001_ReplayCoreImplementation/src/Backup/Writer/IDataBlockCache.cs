/*
 * Declares a disposable cache from ulong keys to index entry metadata, with add, lookup and clear.
 */
using System;

namespace Replay.Core.Implementation.Backup.Writer
{
    public interface IDataBlockCache : IDisposable
    {
        bool TryGetValue(ulong key, out IndexEntryMetadata indexEntry);

        void Add(ulong key, IndexEntryMetadata indexEntry);

        void Clear();
    }
}
