using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A disk of a machine's storage, as its metadata describes it.
    /// </summary>
    public interface IDiskMetadata
    {
        /// <summary> Gets the name of the disk. </summary>
        string Name { get; }

        /// <summary> Gets the number the system gave the disk. </summary>
        uint Number { get; }

        bool IsReadOnly { get; }

        /// <summary> Gets the size of the disk in bytes. </summary>
        ulong Capacity { get; }

        ulong BytesPerSector { get; }

        PartitionStyle PartitionStyle { get; }
    }
}
