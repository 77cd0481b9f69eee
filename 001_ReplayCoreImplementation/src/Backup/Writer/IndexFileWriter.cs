namespace Replay.Core.Implementation.Backup.Writer
{
    using System;
    using System.IO;
    using Replay.Core.Contracts.Backup;

    /// <summary>
    /// Writes the index file of a volume image's epoch: fixed-size entries, one per stored block,
    /// in the order written. An entry is the block offset (8 bytes), the record's location in the
    /// data file (8 bytes), the record's metadata (16 bytes) and the volume block offset (8 bytes),
    /// in every version: an attached archive (of the first version) is read through its index
    /// entries' metadata (IndexEntriesMapService, BackupFilesReaderWriter).
    /// </summary>
    public class IndexFileWriter : IIndexFileWriter<IndexEntryMetadata>
    {
        public const long FullEntrySize = 40;

        private readonly BinaryWriter _writer;

        public IndexFileWriter(Stream stream, BackupVersion backupVersion)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            _writer = new BinaryWriter(stream);
            EntrySize = FullEntrySize;
        }

        public long Count { get; private set; }

        public long EntrySize { get; private set; }

        public void AppendEntry(IndexEntry record)
        {
            _writer.Write(record.Key);
            _writer.Write(record.FileLocation.Location);
            var withMetadata = record as IndexEntryMetadata;
            var meta = withMetadata == null ? default(Contracts.DedupeVolumeManager.RecordMetadata) : withMetadata.RecordMetadata;
            _writer.Write(meta.DedupeHash);
            _writer.Write(meta.IntegrityChecksum);
            _writer.Write(meta.Size);
            _writer.Write(withMetadata == null ? record.Key : withMetadata.VolumeBlockOffset);

            Count++;
        }

        public void Flush()
        {
            _writer.Flush();
        }

        public void Dispose()
        {
            _writer.Flush();
            _writer.Dispose();
        }
    }
}
