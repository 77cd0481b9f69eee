/*
 * Declares a disposable reader of fixed-size index entries that reports count, size and entry size
 * and reads sequentially, at an offset, or in runs.
 */
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Backup.Reader
{
    public interface IIndexFileReader<out T> : IDisposable where T : IndexEntry
    {
        long EntriesCount { get; }

        ulong Size { get; }

        uint EntrySize { get; }

        T ReadNextEntry();

        T ReadEntry(long offset);

        IEnumerable<T> ReadEntries(long offset, int entriesCount);
    }
}
