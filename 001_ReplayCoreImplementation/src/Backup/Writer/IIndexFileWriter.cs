/*
 * Declares a disposable appender of index entries that reports entry count and entry size and can
 * flush.
 */
using System;

namespace Replay.Core.Implementation.Backup.Writer
{
    public interface IIndexFileWriter<out T> : IDisposable where T : IndexEntry
    {
        long Count { get; }

        long EntrySize { get; }

        void AppendEntry(IndexEntry record);

        void Flush();
    }
}
