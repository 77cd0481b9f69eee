/*
 * Encodes record metadata onto a stream as a record count followed, when the count is non-zero, by
 * the block offsets, the record ids and the keys. The keys take KeySize bytes per record, as given
 * by the dedupe volume manager.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Replication.VolumeImage;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// ReplicatedRecordMetadataWriter is an implementation of the <see cref="ReplicatedRecordReaderWriterBase"/> class.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I do use the base IDisposable implementation you dolt!")]
    public class ReplicatedRecordMetadataWriter : ReplicatedRecordReaderWriterBase, IReplicatedRecordMetadataWriter
    {
        readonly IDedupeVolumeManager _dedupeVolumeManager;

        /// <exclude />
        public ReplicatedRecordMetadataWriter(IBufferService bufferService, IDedupeVolumeManager dedupeVolumeManager, System.IO.Stream stream)
            : base(bufferService, stream)
        {
            _dedupeVolumeManager = dedupeVolumeManager;
        }

        public void Write(IBuffer<ulong> blockOffsets, IBuffer<ulong> recordIds, IBuffer<byte> keys, uint recordCount)
        {
            WriteRecordCount(recordCount);

            // Skipping the arrays for a zero count keeps the generic Write from rejecting it, and
            // the matching reader returns 0 after reading the count alone.
            if (recordCount != 0)
            {
                Write(blockOffsets, recordCount);
                Write(recordIds, recordCount);
                // With a KeySize of 32 and 10 records, 320 key bytes are written through the byte
                // overload.
                Write(keys, recordCount*_dedupeVolumeManager.KeySize);
            }
        }
    }
}
