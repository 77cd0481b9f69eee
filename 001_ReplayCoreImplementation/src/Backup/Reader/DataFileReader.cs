/*
 * Reads records from a seekable stream holding an archive's data file, where each record's
 * metadata header sits at the record's offset and its bytes follow. Every read goes through one
 * locked seek-and-read step, so calls from several threads don't disturb each other's stream
 * position; disposing the reader disposes the stream.
 */
namespace Replay.Core.Implementation.Backup.Reader
{
    using System;
    using System.IO;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.Implementation.Backup.Writer;

    /// <summary>
    /// Reads records from an archive's data file, in the form <see cref="DataFileWriter"/> writes them.
    /// </summary>
    public class DataFileReader : IDataFileReader
    {
        private readonly Stream _stream;
        private readonly object _lock = new object();

        public DataFileReader(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            _stream = stream;
        }

        public void ReadRecord(ulong offset, IBuffer<byte> dataBuffer, uint size, bool dataFileHasMetadata)
        {
            // With dataFileHasMetadata the bytes start past the header, so a record at offset 100
            // is read from 100 + RecordMetadataSize; size bytes land at the buffer's starting
            // offset.
            ReadAt(offset + (dataFileHasMetadata ? (ulong)DataFileWriter.RecordMetadataSize : 0), dataBuffer.Block, (int)dataBuffer.StartingOffset, (int)size);
        }

        public void ReadRecord(ulong offset, IBuffer<byte> dataBuffer, uint size)
        {
            ReadRecord(offset, dataBuffer, size, true);
        }

        public RecordMetadata ReadRecordMetadata(DataFileLocation location)
        {
            var bytes = new byte[DataFileWriter.RecordMetadataSize];
            ReadAt(location.Offset, bytes, 0, bytes.Length);
            // The header is parsed in the machine's byte order: hash in bytes 0-7, checksum in
            // 8-11, size in 12-15.
            return new RecordMetadata
            {
                DedupeHash = BitConverter.ToUInt64(bytes, 0),
                IntegrityChecksum = BitConverter.ToUInt32(bytes, 8),
                Size = BitConverter.ToUInt32(bytes, 12)
            };
        }

        public void Dispose()
        {
            _stream.Dispose();
        }

        private void ReadAt(ulong offset, byte[] target, int targetOffset, int count)
        {
            // Seek and reads must happen as one step under the lock; the loop repeats short reads
            // until count bytes arrive, and a stream that ends first throws.
            lock (_lock)
            {
                _stream.Seek((long)offset, SeekOrigin.Begin);
                var read = 0;
                while (read < count)
                {
                    var n = _stream.Read(target, targetOffset + read, count - read);
                    if (n == 0)
                    {
                        throw new EndOfStreamException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "The data file ends before the record at offset {0} ({1} of {2} bytes read)", offset, read, count));
                    }

                    read += n;
                }
            }
        }
    }
}
