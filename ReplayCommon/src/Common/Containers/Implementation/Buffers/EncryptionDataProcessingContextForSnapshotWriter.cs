using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Buffers to merge, encrypt and write records of a snapshot; adds the buffer of the data already written.
    /// </summary>
    public class EncryptionDataProcessingContextForSnapshotWriter : EncryptionDataProcessingContext
    {
        public EncryptionDataProcessingContextForSnapshotWriter(uint maxRecords)
            : base(maxRecords)
        {
            WrittenDataBuffer = new HGlobalBuffer(maxRecords * MaxRecordSize);
        }

        /// <summary>Data as it is in the snapshot file (or its write cache) before this write.</summary>
        public IBuffer WrittenDataBuffer { get; }

        internal override void Free()
        {
            base.Free();
            WrittenDataBuffer.Dispose();
        }
    }
}
