/*
 * The contract every repository kind implements: identity, type, capacity and free-space figures,
 * flags for dedupe, compression and encryption, and status with error details and a change event.
 * It also covers mount and unmount, checks of locations and of the recovery point file system,
 * factories for volume snapshot builders, per-agent display names and custom metadata, and the
 * list of storages a maintenance check must examine.
 */
namespace Replay.Core.Contracts.Repositories
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts;
    using Replay.Common.Contracts.Repositories;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// A repository that stores recovery points.
    /// </summary>
    public interface IRepository : IDisposable
    {
        Guid Id { get; }

        string Name { get; }

        RepositoryType RepositoryType { get; }

        ulong TotalCapacity { get; }

        ulong TotalAvailable { get; }

        double PercentFreeSpace { get; }

        double PercentUsedSpace { get; }

        RepositoryStats Statistics { get; }

        bool EnableDedupe { get; }

        bool EnableCompression { get; }

        bool SupportsEncryption { get; }

        RepositoryStatus Status { get; }

        /// <summary>
        /// IsFrozen is the only settable member here. Interfaces that need to change Status, such
        /// as IDvmRepository, redeclare it with a setter.
        /// </summary>
        bool IsFrozen { get; set; }

        bool IsReplicationOnly { get; }

        Exception ErrorDetails { get; }

        event EventHandler<RepositoryStatusChangedEventArgs> RepositoryStatusChanged;

        RepositoryInfo GetInfo();

        RepositorySummaryInfo GetSummaryInfo();

        /// <summary>
        /// Saves the repository's configuration.
        /// </summary>
        void UpdateConfiguration();

        void Mount(MountRepositoryRequest jobRequest, ProgressCallback progress);

        void Mount();

        void Unmount();

        void VerifyRepositoryLocations();

        void VerifyRecoveryPointsFileSystem();

        IImplementationDependentVolumeSnapshotBuilder CreateVolumeSnapshotBuilder(VolumeImageBuilderParameters builderParameters);

        IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateDirectToTargetVolumeSnapshotBuilder(VolumeImageBuilderParametersDirectToTarget builderParameters);

        IImplementationDependentVolumeSnapshotRawBuilder CreateVolumeSnapshotRawBuilder(VolumeImageBuilderParameters builderParameters, bool createInStagingArea);

        string GetAgentDisplayName(Guid agentId);

        /// <summary>
        /// Agent metadata follows the shape of ICustomMetadataReader and ICustomMetadataWriter, but
        /// each value is keyed by agent id as well as by name.
        /// </summary>
        T ReadAgentCustomMetadata<T>(Guid agentId, string name);

        void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value);

        /// <summary>
        /// Ids of the storages (repository files) that a maintenance check has to look at.
        /// </summary>
        IEnumerable<Guid> GetStoragesToCheck(bool performFullCheck);
    }
}
