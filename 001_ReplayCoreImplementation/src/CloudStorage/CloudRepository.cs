/*
 * Presents cloud storage through the local repository interface, mostly with fixed answers: it
 * always reports itself as connected online storage, with dedupe, compression and encryption on
 * and 100 percent free space. Local operations throw NotSupportedException, and the two
 * verification methods do nothing. These include mounting, plain, raw or direct-to-target snapshot
 * builders, and agent metadata access. The only working storage operation passes the injected
 * recovery point provider, encryption key service, transfer channel factory and core id to a new
 * CloudVolumeSnapshotBuilder. Those values must therefore come through the full constructor before
 * a cloud builder is requested.
 */
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.CloudStorage;
using Cloud.Common.Communication.Wcf;
using Cloud.DRaaS.Common.Contracts.Transfer;
using System;
using System.Collections.Generic;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.CloudStorage
{
    /// <summary>
    /// CloudVolumeImageFactory builds a new instance for each volume image it creates, so images
    /// share no repository state through this class.
    /// </summary>
    internal sealed class CloudRepository : ICloudRepository
    {
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly ICloudChannelFactory<ITransferService> _transferServiceFactory;
        private readonly Guid _coreId;

        /// <summary>
        /// Id is the repository id taken from the recovery point; coreId is kept separately and is
        /// used only when creating snapshot builders.
        /// </summary>
        public CloudRepository(Guid id, IRecoveryPointsProvider recoveryPointsProvider, IEncryptionKeyService encryptionKeyService, ICloudChannelFactory<ITransferService> transferServiceFactory, Guid coreId)
        {
            Id = id;
            RepositoryStatusChanged = null;
            _recoveryPointsProvider = recoveryPointsProvider;
            _encryptionKeyService = encryptionKeyService;
            _transferServiceFactory = transferServiceFactory;
            _coreId = coreId;
        }

        /// <summary>
        /// Only Id is set here; the four dependency fields stay null, and
        /// CreateCloudVolumeSnapshotBuilder would pass those nulls on to the builder.
        /// </summary>
        public CloudRepository(Guid id)
        {
            Id = id;
            RepositoryStatusChanged = null;
        }

        #region IRepository

        public event EventHandler<RepositoryStatusChangedEventArgs> RepositoryStatusChanged;

        public string Name { get; set; }

        public Guid Id { get; set; }

        public ulong TotalCapacity { get; set; }

        public ulong TotalAvailable { get; set; }

        /// <summary>
        /// Fixed at 100 whatever TotalCapacity, TotalAvailable or PercentUsedSpace hold; those
        /// three are plain settable values that no code in this class reads.
        /// </summary>
        public double PercentFreeSpace { get { return 100; } }

        public double PercentUsedSpace { get; set; }

        public RepositoryType RepositoryType { get { return RepositoryType.OnlineStorage; } }

        public RepositoryStatus Status { get { return RepositoryStatus.Connected; } }

        public Exception ErrorDetails { get { return null; } }

        /// <summary>
        /// A new empty stats object is returned on every read, so changes made to it by a caller
        /// are not kept.
        /// </summary>
        public RepositoryStats Statistics { get { return new RepositoryStats(); } }

        public bool EnableDedupe { get { return true; } }

        public bool EnableCompression { get { return true; } }

        public bool SupportsEncryption { get { return true; } }

        /// <summary>
        /// The setter discards the value, so GetInfo and GetSummaryInfo always report the
        /// repository as not frozen.
        /// </summary>
        public bool IsFrozen { get { return false; } set { } }

        public IEncryptionKeyService EncryptionKeyService { get { return _encryptionKeyService; } }

        public bool IsReplicationOnly { get { return false; } }

        public void Dispose()
        {

        }

        /// <summary>
        /// Name is whatever a caller assigned, and null if never set; every other field comes from
        /// the fixed properties above.
        /// </summary>
        public RepositoryInfo GetInfo()
        {
            return new RepositoryInfo
            {
                Id = Id,
                RepositoryType = RepositoryType,
                IsRepositoryFrozen = IsFrozen,
                RepositoryName = Name,
                Status = Status
            };
        }

        /// <summary>
        /// Same values as GetInfo in the summary type; CloudVolumeImage passes this summary to its
        /// base class when it is constructed.
        /// </summary>
        public RepositorySummaryInfo GetSummaryInfo()
        {
            return new RepositorySummaryInfo
            {
                RepositoryType = RepositoryType,
                IsRepositoryFrozen = IsFrozen,
                RepositoryName = Name,
                Id = Id,
                Status = Status
            };
        }

        public void Mount(MountRepositoryRequest jobRequest, ProgressCallback progress)
        {
            throw new NotSupportedException();
        }

        public void Mount()
        {
            throw new NotSupportedException();
        }

        public void Unmount()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// These return without doing anything rather than throwing, unlike Mount and Unmount.
        /// </summary>
        public void VerifyRepositoryLocations()
        {
        }

        public void VerifyRecoveryPointsFileSystem()
        {
        }

        #endregion

        #region storage operations

        /// <summary>
        /// Each call creates a separate builder, but all builders from one repository share the
        /// same injected services and core id.
        /// </summary>
        public IImplementationDependentCloudVolumeSnapshotBuilder CreateCloudVolumeSnapshotBuilder(CloudVolumeImageBuilderParameters builderParameters)
        {
            return new CloudVolumeSnapshotBuilder(builderParameters, _recoveryPointsProvider, _encryptionKeyService,
                _transferServiceFactory, _coreId);
        }

        public IImplementationDependentVolumeSnapshotBuilder CreateVolumeSnapshotBuilder(VolumeImageBuilderParameters builderParameters)
        {
            throw new NotSupportedException();
        }

        public IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateDirectToTargetVolumeSnapshotBuilder(VolumeImageBuilderParametersDirectToTarget builderParameters)
        {
            throw new NotSupportedException();
        }

        public IImplementationDependentVolumeSnapshotRawBuilder CreateVolumeSnapshotRawBuilder(VolumeImageBuilderParameters builderParameters, bool createInStagingArea)
        {
            throw new NotSupportedException();
        }

        public string GetAgentDisplayName(Guid agentId)
        {
            throw new NotSupportedException();
        }

        public T ReadAgentCustomMetadata<T>(Guid agentId, string name)
        {
            throw new NotSupportedException();
        }

        public void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<Guid> GetStoragesToCheck(bool performFullCheck)
        {
            throw new NotSupportedException();
        }

        public void UpdateConfiguration()
        {
            if (RepositoryStatusChanged != null)
            {
                RepositoryStatusChanged(null, null);
            }
            throw new NotSupportedException();
        }

        #endregion
    }
}
