using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Logging;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// ReplicatedRecordMetadataReader is an implementation of the <see cref="ReplicatedRecordReaderWriterBase"/> class.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Implemented by base class")]
    public sealed class ReplicatedRecordMetadataReader : ReplicatedRecordReaderWriterBase, IReplicatedRecordMetadataReader
    {
        readonly IDedupeVolumeManager _dedupeVolumeManager;

        /// <exclude />
        public ReplicatedRecordMetadataReader(IBufferService bufferService, IDedupeVolumeManager dedupeVolumeManager, System.IO.Stream stream)
            : base(bufferService, stream)
        {
            _dedupeVolumeManager = dedupeVolumeManager;
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Method for reading records from a stream.
        /// </summary>
        /// <param name="blockOffsets">Buffer for output of record block starting offsets.</param>
        /// <param name="recordIds">Buffer for output of record Ids.</param>
        /// <param name="keys">Buffer for output of record hashes.</param>
        /// <returns>The number of records that were read from the stream.</returns>
        public uint Read(IBuffer<ulong> blockOffsets, IBuffer<ulong> recordIds, IBuffer<byte> keys)
        {
            // Zero records returns at once without reading further. This matches the metadata
            // writer, which sends only the count when it is zero.
            uint unsynchronizedRecordCount = ReadRecordCount();

            if (unsynchronizedRecordCount == 0)
            {
                return 0;
            }

            // The count comes from the stream, so it is checked against the output buffers before
            // any bulk read. An oversized value is logged and rejected.
            if (blockOffsets.Length < unsynchronizedRecordCount || recordIds.Length < unsynchronizedRecordCount || keys.Length < unsynchronizedRecordCount * _dedupeVolumeManager.KeySize)
            {
                _logger.Error("Record count is '{0}' which is abnormal", unsynchronizedRecordCount);
                throw new ArgumentOutOfRangeException(ReplicationLocalization.OneOrMoreOfTheReadBuffersAreNotLargeEnoughForTheNumberOfRecordsBeingRead);
            }

            // Order must match ReplicatedRecordMetadataWriter: offsets, then ids, then keys.
            Read(blockOffsets, unsynchronizedRecordCount);
            Read(recordIds, unsynchronizedRecordCount);
            // Keys are fixed width, so the byte count is records times KeySize. For example, 100
            // records with a 20-byte key read 2000 bytes.
            Read(keys, unsynchronizedRecordCount * _dedupeVolumeManager.KeySize);

            return unsynchronizedRecordCount;
        }
    }
}
