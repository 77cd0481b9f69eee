/*
 * Result of reading records in their stored form. Besides the base record IDs and result codes, it
 * carries the data buffer, a metadata entry buffer and the record size. It also holds RawDataSize,
 * which the constructor leaves at zero and which code in this assembly may set after the read.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System.Globalization;
    using Common.Containers.Contracts.Buffers;
    using Contracts.DedupeVolumeManager;

    internal sealed class ReadRawRecordsResult : VolumeOperationResult, IReadRawRecordsResult
    {
        public ReadRawRecordsResult(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordSize, uint recordCount, object state, bool freeBuffersOnDispose)
            : base(recordIds, recordCount, state, freeBuffersOnDispose)
        {
            DataBuffer = dataBuffer;
            MetadataBuffer = metadataBuffer;
            RecordSize = recordSize;
        }

        public IBuffer<byte> DataBuffer { get; private set; }

        public IBuffer<RecordMetadata> MetadataBuffer { get; private set; }

        public uint RecordSize { get; private set; }

        /// <summary>
        /// Bytes of raw (stored) data the engine wrote into the data buffer.
        /// </summary>
        public uint RawDataSize { get; internal set; }

        /// <summary>
        /// Lists per-record result codes and IDs through the base FormatList, using the invariant
        /// culture so the text does not depend on the thread's culture.
        /// </summary>
        public override string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture, "Read Raw Records; {0} records; record IDs {1}",
                RecordCount, FormatList(ResultCodes, RecordIds, RecordCount));
        }

        /// <summary>
        /// Each buffer is disposed only if the result owns its buffers and the buffer is present.
        /// The base still disposes in the finally block if one of these throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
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
