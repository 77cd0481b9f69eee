namespace Replay.Core.Implementation.Backup.Writer
{
    using System;
    using System.IO;
    using System.Linq;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Core.Contracts.DedupeVolumeManager;

    /// <summary>
    /// Writes the records of an archive's data file one after another. A record is its metadata
    /// (when asked for: dedupe hash 8 bytes, integrity checksum 4, size 4, little endian) followed
    /// by the record's stored bytes. The location of a record is the offset where it starts, with
    /// the CRC-16 of its bytes.
    /// </summary>
    public class DataFileWriter : IDataFileWriter
    {
        /// <summary>
        /// The length of a record's metadata in a data file.
        /// </summary>
        public const int RecordMetadataSize = 16;

        private static readonly Crc16 Crc = new Crc16();

        private readonly Stream _stream;
        private readonly BinaryWriter _writer;
        private long _position;

        public DataFileWriter(Stream stream, string dataFileId)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            _stream = stream;
            _writer = new BinaryWriter(stream);
            DataFileId = dataFileId;
            _position = stream.CanSeek ? stream.Position : 0;
        }

        public string DataFileId { get; private set; }

        /// <summary>
        /// The bytes written to the file so far.
        /// </summary>
        public long Length => _position;

        public DataFileLocation WriteRecord(IBuffer<byte> data, RecordMetadata meta, bool shouldWriteMetadata, out long writtenDataSize)
        {
            var offset = _position;
            var start = (int)data.StartingOffset;
            var count = (int)data.Length;
            if (shouldWriteMetadata)
            {
                _writer.Write(meta.DedupeHash);
                _writer.Write(meta.IntegrityChecksum);
                _writer.Write(meta.Size);
            }

            _writer.Write(data.Block, start, count);
            writtenDataSize = (shouldWriteMetadata ? RecordMetadataSize : 0) + count;
            _position += writtenDataSize;
            return new DataFileLocation((ulong)offset, Crc.ComputeChecksum(new ArraySegment<byte>(data.Block, start, count)));
        }

        public void MoveToEnd()
        {
            if (_stream.CanSeek)
            {
                _position = _stream.Seek(0, SeekOrigin.End);
            }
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
