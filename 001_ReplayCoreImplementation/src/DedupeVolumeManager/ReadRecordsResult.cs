/*
 * Result of reading records as whole blocks. The base holds the record IDs, count and per-record
 * result codes; this class adds the data buffer and the record size used for the read.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System.Globalization;
    using Common.Containers.Contracts.Buffers;
    using Contracts.DedupeVolumeManager;

    internal sealed class ReadRecordsResult : VolumeOperationResult, IReadRecordsResult
    {
        public ReadRecordsResult(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, uint recordSize, uint recordCount, object state, bool freeBuffersOnDispose)
            : base(recordIds, recordCount, state, freeBuffersOnDispose)
        {
            DataBuffer = dataBuffer;
            RecordSize = recordSize;
        }

        public IBuffer<byte> DataBuffer { get; private set; }

        public uint RecordSize { get; private set; }

        public override string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture, "Read Records; {0} records; record IDs {1}",
                RecordCount, FormatList(ResultCodes, RecordIds, RecordCount));
        }

        /// <summary>
        /// When FreeBuffersOnDispose is false, the caller keeps owning the data buffer and Dispose
        /// leaves it alone. The finally block makes sure the base releases its own buffers even
        /// when disposing the data buffer throws.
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
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
