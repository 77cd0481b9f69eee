namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Storage;

    /// <summary>
    /// Tells whether the Core can read the file system of a volume of a protected machine.
    /// </summary>
    public interface IFileSystemCompatibilityValidator
    {
        bool IsVolumeFileSystemCompatible(Volume volume, CoreSummaryMetadata coreMetadata, AgentMetadata agentMetadata);

        bool IsVolumeDeduplicationCompatible(Volume volume, CoreSummaryMetadata coreMetadata, AgentMetadata agentMetadata);

        /// <summary>
        /// Tells whether the Core can read a volume that holds single-instance storage.
        /// </summary>
        bool IsSingleInstanceStorageCompatible(Volume volume, CoreSummaryMetadata coreMetadata);
    }
}
