/*
 * Encodes a batch of raw replicated records onto a stream as a count, block offsets,
 * RecordMetadata entries, a payload byte length and the payload, matching what
 * ReplicatedRecordDataReader reads.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Replication.VolumeImage;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// ReplicatedRecordDataWriter is an implementation of the <see cref="ReplicatedRecordReaderWriterBase"/> class.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I do use the base IDisposable implementation you dolt!")]
    public class ReplicatedRecordDataWriter : ReplicatedRecordReaderWriterBase, IReplicatedRecordDataWriter
    {
        /// <exclude />
        public ReplicatedRecordDataWriter(IBufferService bufferService, System.IO.Stream stream)
            : base(bufferService, stream)
        {
        }

        public void Write(IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> metadata, IBuffer<byte> data, uint recordCount)
        {
            WriteRecordCount(recordCount);
            // There is no zero-count guard here, so recordCount must be at least 1, because the
            // generic Write rejects zero.
            Write(blockOffsets, recordCount);
            Write(metadata, recordCount);

            uint dataLength = GetDataLength(recordCount, metadata);
            WriteRecordCount(dataLength);
            Write(data, dataLength);
        }

        /// <summary>
        /// Sums the Size field of the first recordCount metadata entries, starting at the buffer's
        /// StartingOffset; for sizes 4096 and 512 it returns 4608, the number of payload bytes
        /// written.
        /// </summary>
        private static uint GetDataLength(uint recordCount, IBuffer<RecordMetadata> metadata)
        {
            uint result = 0;

            for (uint x = 0; x < recordCount; x++)
            {
                result += metadata.Block[metadata.StartingOffset + x].Size;
            }

            return result;
        }
    }
}
