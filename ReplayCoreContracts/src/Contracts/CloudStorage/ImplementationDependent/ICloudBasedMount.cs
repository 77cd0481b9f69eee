namespace Replay.Core.Contracts.CloudStorage.ImplementationDependent
{
    /// <summary>
    /// A mount of a volume snapshot kept in the cloud storage: the snapshot file it reads, and whether it takes writes.
    /// </summary>
    public interface ICloudBasedMount
    {
        string SnapshotFileName { get; }

        bool IsWritable { get; }
    }
}
