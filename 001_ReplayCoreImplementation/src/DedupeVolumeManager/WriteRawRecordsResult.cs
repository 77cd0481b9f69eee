/*
 * Records the outcome of a raw record write, keeping the data and metadata buffers next to the
 * record ids and result codes from the base class. When the result owns its buffers and is being
 * disposed explicitly, it disposes the data and metadata buffers first and then lets the base
 * release the result codes and record ids.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System.Globalization;
    using Common.Containers.Contracts.Buffers;
    using Contracts.DedupeVolumeManager;

    internal sealed class WriteRawRecordsResult : VolumeOperationResult, IWriteRawRecordsResult
    {
        public WriteRawRecordsResult(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount, object state, bool freeBuffersOnDispose)
            : base(recordIds, recordCount, state, freeBuffersOnDispose)
        {
            DataBuffer = dataBuffer;
            MetadataBuffer = metadataBuffer;
        }

        public IBuffer<byte> DataBuffer { get; private set; }

        public IBuffer<RecordMetadata> MetadataBuffer { get; private set; }

        public override string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture, "Write Raw Records; {0} records; record IDs {1}",
                RecordCount, FormatList(ResultCodes, RecordIds, RecordCount));
        }

        /// <summary>
        /// The finally block makes the base dispose run even if a buffer's Dispose throws, so the
        /// result codes are still released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // On the finalizer path disposing is false, so no managed buffers are touched
                // here.
                if (disposing && FreeBuffersOnDispose)
                {
                    if (DataBuffer != null)
                    {
                        DataBuffer.Dispose();
                    }

                    if (MetadataBuffer != null)
                    {
                        MetadataBuffer.Dispose();
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
