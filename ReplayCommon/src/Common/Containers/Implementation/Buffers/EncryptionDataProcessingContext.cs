using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// The unmanaged buffers that one processing step of up to MaxRecords records needs. Disposing the context
    /// returns it to its holder; the holder frees the buffers.
    /// </summary>
    public abstract class EncryptionDataProcessingContext : IDisposable
    {
        /// <summary>Largest size of one stored record: a 32 KB O3E block.</summary>
        public const uint MaxRecordSize = 32768;

        /// <summary>Size of the plain data of one record.</summary>
        public const uint RecordDataSize = 8192;

        /// <summary>Size of the metadata of one record.</summary>
        public const uint RecordMetadataSize = 64;

        private Action<EncryptionDataProcessingContext> _release;

        protected EncryptionDataProcessingContext(uint maxRecords)
        {
            MaxRecords = maxRecords;
            ProcessedDataBuffer = new HGlobalBuffer(maxRecords * RecordDataSize);
            DataBlocksBuffer = new HGlobalBuffer(maxRecords * MaxRecordSize);
            RecordsMetadataBuffer = new HGlobalBuffer(maxRecords * RecordMetadataSize);
            AlignedOriginalDataBuffer = new HGlobalBuffer(maxRecords * MaxRecordSize);
        }

        public uint MaxRecords { get; }

        /// <summary>Plain data, 8192 bytes a record.</summary>
        public IBuffer ProcessedDataBuffer { get; }

        /// <summary>Stored (processed) records, each up to <see cref="MaxRecordSize"/>.</summary>
        public IBuffer DataBlocksBuffer { get; }

        /// <summary>Metadata of the records.</summary>
        public IBuffer RecordsMetadataBuffer { get; }

        /// <summary>Data read from the file for the aligned range that an unaligned request covers.</summary>
        public IBuffer AlignedOriginalDataBuffer { get; }

        internal void SetRelease(Action<EncryptionDataProcessingContext> release)
        {
            _release = release;
        }

        /// <summary>Returns the context to its holder.</summary>
        public void Dispose()
        {
            var release = System.Threading.Interlocked.Exchange(ref _release, null);
            release?.Invoke(this);
        }

        internal virtual void Free()
        {
            ProcessedDataBuffer.Dispose();
            DataBlocksBuffer.Dispose();
            RecordsMetadataBuffer.Dispose();
            AlignedOriginalDataBuffer.Dispose();
        }
    }
}
