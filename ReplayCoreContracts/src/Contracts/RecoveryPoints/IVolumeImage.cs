namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Cluster;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.ShadowCopy;
    using Replay.Common.Contracts.VirtualDiskDriver;
    using Replay.Core.Contracts.RecoveryPoints.Components;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// An image of one volume of a protected machine at one point in time, stored in a repository.
    /// </summary>
    public interface IVolumeImage : IDisposable
    {
        /// <summary>
        /// Gets the identifier built from the repository, agent, driver volume and epoch.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets an identifier that also tells apart images of the same epoch created at other times.
        /// </summary>
        string ReallyUniqueId { get; }

        bool IsOrphaned { get; }

        /// <summary>
        /// Gets volume id of the driver that generated the volume image.
        /// </summary>
        Guid DriverVolumeId { get; }

        /// <summary>
        /// Gets sequence number of the volume image (increments from 1 within each volume).
        /// </summary>
        uint EpochNumber { get; }

        /// <summary>
        /// Gets the epoch number of the image the changed blocks of this one apply to; 0 for a base image.
        /// </summary>
        uint PreviousEpochNumber { get; }

        bool IsBaseImage { get; }

        VolumeName VolumeName { get; }

        string VolumeDisplayName { get; }

        string ProtectionGroupName { get; }

        VolumeNameCollection DependentVolumeNames { get; }

        VolumeImageStatus Status { get; }

        string HostName { get; }

        DateTime UtcCreatedTimestamp { get; }

        DateTime UtcModifiedTimestamp { get; }

        Guid RepositoryId { get; }

        VolumeImageHeaderLight HeaderLight { get; }

        VolumeImageHeader Header { get; }

        bool IsEc2Instance { get; }

        bool HasExchangeMetadata { get; }

        bool HasSqlMetadata { get; }

        bool HasOracleMetadata { get; }

        VolumeImageComponents VolumeImageComponents { get; }

        Volume VolumeMetadata { get; }

        string DisplayName { get; }

        ulong Size { get; }

        bool IsCompressed { get; }

        bool IsDeduplicated { get; }

        string EncryptionKeyId { get; }

        string RecoveryPointId { get; set; }

        RepositorySummaryInfo RepositoryInfo { get; set; }

        IVolumeImage PreviousImage { get; }

        IEnumerable<IVolumeImage> NextImages { get; }

        RollupGranularityCell RollupGranularityCell { get; }

        RecoveryPointComponentStates State { get; }

        bool IsLocked { get; }

        VolumeImageLockPurposeFlags LockPurposeFlags { get; }

        bool IsReadLocked { get; }

        bool IsWriteLocked { get; }

        AgentAssociation AgentAssociation { get; }

        Guid AgentId { get; }

        AgentMetadata Metadata { get; }

        bool MountedWritable { get; }

        VolumesCollection Volumes { get; }

        bool IsLegacy { get; }

        bool IsCluster { get; }

        ClusterTypes ClusterType { get; }

        ShadowCopyType ShadowCopyType { get; }

        void WaitForWritableDismount();

        void PinWritableVersion();

        void UnpinWritableVersion();

        /// <summary>
        /// Locks this image alone; dispose the lock to release it.
        /// </summary>
        IVolumeImageLock LockImage(VolumeImageLockPurposeFlags lockPurposeFlags);

        /// <summary>
        /// Locks this image and every image it depends on; dispose the lock to release them.
        /// </summary>
        IVolumeImageLock LockChain(VolumeImageLockPurposeFlags lockPurposeFlags);

        int GetVolumeImageHash();

        VolumeImageHeader ReadHeader();

        void WriteHeader(VolumeImageHeader header);

        void UpdateHeader(Action<VolumeImageHeader> headerUpdateAction);

        /// <summary>
        /// Writes the header back only when <paramref name="headerUpdateAction"/> returns true.
        /// </summary>
        void UpdateHeader(Func<VolumeImageHeader, bool> headerUpdateAction);

        T ReadCustomMetadata<T>(string name);

        VolumeImageInfo GetInfo();

        VolumeImageSummaryInfo GetSummaryInfo();

        bool IsAncestor(IVolumeImage olderVolumeImage);

        IVolumeImageReadOnlyRawMount MountReadOnlyRaw();

        IVolumeImageReadOnlyFullRawMount MountReadOnlyFullRaw();

        IVolumeImageReadOnlyMount MountReadOnly(bool includePreviousWrites = false, MountFlags? mountFlags = null);

        IVolumeImageReadOnlyPartialMount MountReadOnlyPartially(uint startEpoch, uint currentEpoch, MountFlags? mountFlags = null);

        IVolumeImageWritableMount MountWritable(bool pinOnCreate = false, MountFlags? mountFlags = null);

        IBitmap GetChangedBlocksSince(IVolumeImage olderVolumeImage, bool includePreviousWrites);

        void UpdateVolumeSnapshot(IImplementationDependentVolumeSnapshot newVolumeSnapshot);

        /// <summary>
        /// Gets this image and the images it depends on, the base image last.
        /// </summary>
        IEnumerable<IVolumeImage> GetImageChain();
    }
}
