namespace Replay.Core.Implementation.Mounts
{
    using System.Linq;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Core.Contracts.Mounts;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Tells whether the Core can read a volume of a protected machine once it is mounted on the Core.
    /// </summary>
    public class FileSystemCompatibilityValidator : IFileSystemCompatibilityValidator
    {
        /// <summary>
        /// The file systems that Windows reads.
        /// </summary>
        private static readonly FileSystemType[] _windowsFileSystems =
        {
            FileSystemType.Ntfs,
            FileSystemType.ReFS,
            FileSystemType.Fat,
            FileSystemType.Fat32,
            FileSystemType.Fatm,
            FileSystemType.ExFat,
            FileSystemType.Csvfs
        };

        public bool IsVolumeFileSystemCompatible(Volume volume, CoreSummaryMetadata coreMetadata, AgentMetadata agentMetadata)
        {
            if (volume == null)
            {
                return false;
            }

            return _windowsFileSystems.Contains(volume.FileSystem);
        }

        public bool IsVolumeDeduplicationCompatible(Volume volume, CoreSummaryMetadata coreMetadata, AgentMetadata agentMetadata)
        {
            // A deduplicated volume reads correctly only where the deduplication filter is installed.
            return volume == null || !volume.IsDeduplicationEnabled || (coreMetadata != null && coreMetadata.OSSupportsDeduplication);
        }

        public bool IsSingleInstanceStorageCompatible(Volume volume, CoreSummaryMetadata coreMetadata)
        {
            return volume == null || !volume.IsSingleInstanceStorageEnabled || (coreMetadata != null && coreMetadata.IsSingleInstanceStorageSupported);
        }
    }
}
