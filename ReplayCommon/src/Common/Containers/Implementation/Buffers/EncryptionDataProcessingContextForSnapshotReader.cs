namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Buffers to read and decrypt records of a snapshot.
    /// </summary>
    public class EncryptionDataProcessingContextForSnapshotReader : EncryptionDataProcessingContext
    {
        public EncryptionDataProcessingContextForSnapshotReader(uint maxRecords)
            : base(maxRecords)
        {
        }
    }
}
