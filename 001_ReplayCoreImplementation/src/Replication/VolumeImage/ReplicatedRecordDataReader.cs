/*
 * Decodes one batch of raw replicated records from a stream: a record count, that many block
 * offsets and RecordMetadata entries, then a byte length followed by the record payload. This is
 * the layout that ReplicatedRecordDataWriter produces.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Replication.VolumeImage;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// ReplicatedRecordDataReader is an implementation of the <see cref="ReplicatedRecordReaderWriterBase"/> class.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I do use the base IDisposable implementation you dolt!")]
    public class ReplicatedRecordDataReader : ReplicatedRecordReaderWriterBase, IReplicatedRecordDataReader
    {
        /// <exclude />
        public ReplicatedRecordDataReader(IBufferService bufferService, System.IO.Stream stream)
            : base(bufferService, stream)
        {
        }

        public uint Read(IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> metadata, IBuffer<byte> data)
        {
            uint recordCount = ReadRecordCount();

            // With a zero count the offsets and metadata are skipped, but the payload length field
            // is still read, because the writer always emits it.
            if (recordCount != 0)
            {
                if (blockOffsets.Length < recordCount || metadata.Length < recordCount || metadata.Length < recordCount)
                {
                    throw new ArgumentOutOfRangeException(ReplicationLocalization.OneOrMoreOfTheReadBuffersAreNotLargeEnoughForTheNumberOfRecordsBeingRead);
                }

                Read(blockOffsets, recordCount);
                Read(metadata, recordCount);
            }

            uint dataLength = ReadRecordCount();

            if (dataLength != 0)
            {
                // The payload is read directly into data through the byte overload, which only
                // requires dataLength to fit within data.Length.
                Read(data, dataLength);
            }

            return recordCount;
        }
    }
}
