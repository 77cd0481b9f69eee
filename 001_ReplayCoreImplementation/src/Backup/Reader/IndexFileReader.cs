namespace Replay.Core.Implementation.Backup.Reader
{
    using System;
using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using System.IO;
    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.Implementation.Backup.Writer;

    /// <summary>
    /// Reads the entries of an epoch's index file, in the form <see cref="IndexFileWriter"/> writes them.
    /// Each entry is read, with its record's metadata, as <see cref="IndexEntryMetadata"/>.
    /// </summary>
    public class IndexFileReader : IIndexFileReader<IndexEntryMetadata>
    {
        private readonly Stream _stream;
        private long _next;

        public IndexFileReader(Stream stream, BackupVersion backupVersion)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            _stream = stream;
            EntrySize = (uint)IndexFileWriter.FullEntrySize;
            Size = (ulong)stream.Length;
            EntriesCount = stream.Length / EntrySize;
        }

        public long EntriesCount { get; private set; }

        public ulong Size { get; private set; }

        public uint EntrySize { get; private set; }

        /// <summary>
        /// The size of one <see cref="IndexEntryMetadata"/> record, the unit of the read positions of <see cref="ReadEntries"/>.
        /// </summary>
        public static readonly long RecordSize = Marshal.SizeOf(typeof(IndexEntryMetadata));

        /// <summary>
        /// The next entry after the last one read, or null after the last entry.
        /// </summary>
        public IndexEntryMetadata ReadNextEntry()
        {
            return _next < EntriesCount ? ReadEntry(_next) : null;
        }

        /// <summary>
        /// The entry at the given position (0 is the first entry).
        /// </summary>
        public IndexEntryMetadata ReadEntry(long offset)
        {
            if (offset < 0 || offset >= EntriesCount)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            var bytes = new byte[EntrySize];
            _stream.Seek(offset * EntrySize, SeekOrigin.Begin);
            var read = 0;
            while (read < bytes.Length)
            {
                var n = _stream.Read(bytes, read, bytes.Length - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }

                read += n;
            }

            _next = offset + 1;
            return new IndexEntryMetadata
            {
                Key = BitConverter.ToUInt64(bytes, 0),
                FileLocation = new DataFileLocation { Location = BitConverter.ToUInt64(bytes, 8) },
                RecordMetadata = new RecordMetadata
                {
                    DedupeHash = BitConverter.ToUInt64(bytes, 16),
                    IntegrityChecksum = BitConverter.ToUInt32(bytes, 24),
                    Size = BitConverter.ToUInt32(bytes, 28)
                },
                VolumeBlockOffset = BitConverter.ToUInt64(bytes, 32)
            };
        }

        /// <summary>
        /// The entries from the read position on: a position counts the entries before it in
        /// whole <see cref="IndexEntryMetadata"/> records (<see cref="RecordSize"/> bytes each),
        /// as the index map builder advances it, whatever the entry size of the file.
        /// </summary>
        public IEnumerable<IndexEntryMetadata> ReadEntries(long offset, int entriesCount)
        {
            var first = offset / RecordSize;
            var result = new List<IndexEntryMetadata>();
            for (var i = first; i < first + entriesCount && i < EntriesCount; i++)
            {
                result.Add(ReadEntry(i));
            }

            return result;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
