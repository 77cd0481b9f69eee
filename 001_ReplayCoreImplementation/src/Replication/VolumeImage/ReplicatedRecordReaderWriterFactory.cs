/*
 * Creates the stream readers and writers for replicated records, each wrapping the given stream
 * and sharing this factory's buffer service. Only the metadata reader and writer also receive the
 * dedupe volume manager, which supplies the per-record key size.
 */
using System.IO;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Replication.VolumeImage;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// ReplicatedRecordReaderWriterFactory is an implementation of the <see cref="IReplicatedRecordReaderWriterFactory"/> interface.
    /// </summary>
    public class ReplicatedRecordReaderWriterFactory : IReplicatedRecordReaderWriterFactory
    {
        private readonly IBufferService _bufferService;
        private readonly IDedupeVolumeManager _dedupeVolumeManager;

        /// <exclude />
        public ReplicatedRecordReaderWriterFactory(IBufferService bufferService, IDedupeVolumeManager dedupeVolumeManager)
        {
            _bufferService = bufferService;
            _dedupeVolumeManager = dedupeVolumeManager;
        }

        /// <summary>
        /// Each call returns a new instance over the stream; the caller owns and disposes it, and
        /// disposing flushes the stream but does not close it.
        /// </summary>
        public IReplicatedRecordDataReader CreateStreamDataReader(Stream inputStream)
        {
            return new ReplicatedRecordDataReader(_bufferService, inputStream);
        }

        /// <summary>
        /// The metadata variants need the dedupe volume manager to size the key section, which is
        /// the record count times KeySize bytes.
        /// </summary>
        public IReplicatedRecordMetadataReader CreateStreamMetadataReader(Stream inputStream)
        {
            return new ReplicatedRecordMetadataReader(_bufferService, _dedupeVolumeManager, inputStream);
        }

        public IReplicatedRecordDataWriter CreateStreamDataWriter(Stream outputStream)
        {
            return new ReplicatedRecordDataWriter(_bufferService, outputStream);
        }

        public IReplicatedRecordMetadataWriter CreateStreamMetadataWriter(Stream outputStream)
        {
            return new ReplicatedRecordMetadataWriter(_bufferService, _dedupeVolumeManager, outputStream);
        }
    }
}
