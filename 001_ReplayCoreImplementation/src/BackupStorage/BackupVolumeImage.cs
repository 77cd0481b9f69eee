/*
 * Adapts backup-based snapshots to the volume image model and carries a serialized legacy backup
 * record. BackupVolumeImage answers nearly every volume image property by forwarding it to the
 * wrapped snapshot's VolumeSummary or Header, so its values always match the snapshot at the time
 * of reading. The helper factory hands each snapshot helper the same disk layout helper factory
 * and file reader factory, along with one index entries map service resolved from the container on
 * first use. VolumeImageBackupInfoLegacy is read through its data contract and turned into a
 * VolumeImageBackupSummary, filling in fields the legacy record lacks.
 */
using Replay.Common.Ioc;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories;
using Replay.Common.Contracts.ShadowCopy;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Replay.Core.Implementation.Backup.Reader;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Cluster;

namespace Replay.Core.Implementation.BackupStorage
{
    #region Public Types
    /// <summary>
    /// None of the overrides caches a value. Each one reads through VolumeSnapshot on every access,
    /// mostly from its VolumeSummary.
    /// </summary>
    public class BackupVolumeImage : VolumeImageInternal
    {
        #region Public Methods

        public BackupVolumeImage(IBackupBasedVolumeSnapshot volumeSnapshot, RepositorySummaryInfo repository, AgentAssociation agentAssociation, IWhiteLabelingService whiteLabelingService, IVolumeImageRepositoryMonitor repositoryStatusMonitor)
            : base(volumeSnapshot, repository, agentAssociation, whiteLabelingService, repositoryStatusMonitor)
        {
        }

        /// <summary>
        /// Hides the base property with the narrower type. The cast expects the base to return the
        /// snapshot passed to the constructor; any other object would throw InvalidCastException.
        /// </summary>
        public new IBackupBasedVolumeSnapshot VolumeSnapshot { get { return (IBackupBasedVolumeSnapshot)base.VolumeSnapshot; } }

        /// <summary>
        /// The volume id comes from the snapshot itself rather than from its summary, unlike the
        /// properties below.
        /// </summary>
        public override Guid DriverVolumeId { get { return VolumeSnapshot.VolumeId; } }

        public override UInt32 EpochNumber { get { return VolumeSnapshot.VolumeSummary.EpochNumber; } }

        public override UInt32 PreviousEpochNumber { get { return VolumeSnapshot.VolumeSummary.PreviousEpochNumber; } }

        public override String VolumeDisplayName { get { return VolumeSnapshot.VolumeSummary.DisplayName; } }

        public override Boolean IsEc2Instance { get { return VolumeSnapshot.VolumeSummary.IsEc2Instance; } }

        public override String ProtectionGroupName { get { return VolumeSnapshot.VolumeSummary.ProtectionGroupName; } }

        public override String HostName { get { return VolumeSnapshot.VolumeSummary.HostName; } }

        public override ClusterTypes ClusterType { get { return VolumeSnapshot.VolumeSummary.ClusterType; } }

        public override Boolean IsCluster { get { return VolumeSnapshot.VolumeSummary.IsCluster; } }

        public override Boolean IsLegacy { get { return VolumeSnapshot.VolumeSummary.IsLegacy; } }

        public override VolumesCollection Volumes { get { return VolumeSnapshot.VolumeSummary.Volumes; } }

        public override VolumeNameCollection DependentVolumeNames { get { return VolumeSnapshot.VolumeSummary.DependentVolumeNames; } }

        public override Boolean HasExchangeMetadata { get { return VolumeSnapshot.VolumeSummary.HasExchangeMetadata; } }

        public override Boolean HasSqlMetadata { get { return VolumeSnapshot.VolumeSummary.HasSqlMetadata; } }

        public override Boolean HasOracleMetadata { get { return VolumeSnapshot.VolumeSummary.HasOracleMetadata; } }

        public override ShadowCopyType ShadowCopyType { get { return VolumeSnapshot.VolumeSummary.ShadowCopyType; } }

        public override DateTime UtcCreatedTimestamp { get { return VolumeSnapshot.VolumeSummary.UtcCreatedTimestamp; } }

        public override VolumeImageComponents VolumeImageComponents { get { return VolumeSnapshot.VolumeSummary.VolumeImageComponents; } }

        public override VolumeName VolumeName { get { return VolumeSnapshot.VolumeSummary.VolumeName; } }

        /// <summary>
        /// The header comes from the snapshot directly, not from VolumeSummary.
        /// </summary>
        public override VolumeImageHeader Header { get { return VolumeSnapshot.Header; } }

        /// <summary>
        /// A new object is built on every read from the base AgentId and three fields of Header, so
        /// callers get a detached copy of those values.
        /// </summary>
        public override VolumeImageHeaderLight HeaderLight
        {
            get
            {
                return new VolumeImageHeaderLight
                {
                    AgentId = AgentId,
                    DisplayName = Header.DisplayName,
                    Name = Header.Name,
                    ReplayInfo = Header.ReplayInfo
                };
            }
        }
        #endregion Public Methods
    }

    public class BackupBasedVolumeSnapshotHelperFactory : IBackupBasedVolumeSnapshotHelperFactory
    {
        private readonly IDiskLayoutHelperFactory _diskLayoutHelperFactory;
        private readonly IFileReaderFactory _fileReaderFactory;
        /// <summary>
        /// Wrapped in Lazy so the service is resolved from the container on the first Create rather
        /// than in the constructor.
        /// </summary>
        private readonly Lazy<IIndexEntriesMapService> _indexEntriesMapService;

        public BackupBasedVolumeSnapshotHelperFactory(IDiskLayoutHelperFactory diskLayoutHelperFactory, IFileReaderFactory fileReaderFactory, IContainer container)
        {
            _diskLayoutHelperFactory = diskLayoutHelperFactory;
            _fileReaderFactory = fileReaderFactory;
            // Lazy built from a delegate uses ExecutionAndPublication mode, so Resolve runs once
            // even when Create is called concurrently, and every helper then shares that one
            // instance.
            _indexEntriesMapService = new Lazy<IIndexEntriesMapService>(container.Resolve<IIndexEntriesMapService>);
        }

        public IBackupBasedVolumeSnapshotHelper Create()
        {
            // Each call makes a new helper, but all helpers share the same two factories and the
            // same index entries map service.
            return new BackupBasedVolumeSnapshotHelper(_diskLayoutHelperFactory, _fileReaderFactory, _indexEntriesMapService.Value);
        }
    }

    #endregion

    /// <summary>
    /// The contract name, namespace and member names set the serialized element names, so they must
    /// stay as they are to read records already written with them.
    /// </summary>
    [DataContract(Name = "volumeImageBackupInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeImageBackupInfoLegacy
    {
        #region Public Methods

        /// <summary>
        /// DependentVolumeNames has a private setter, so this constructor is where direct
        /// construction gets an empty collection. DataContractSerializer does not run constructors,
        /// so a deserialized instance gets the collection only from the serialized data and keeps
        /// null if the element is missing.
        /// </summary>
        public VolumeImageBackupInfoLegacy()
        {
            DependentVolumeNames = new VolumeNameCollection();
        }

        #endregion Public Methods

        #region Public Properties

        [DataMember(Name = "encryptionKeyId")]
        public String EncryptionKeyId { get; set; }

        [DataMember(Name = "totalCapacity")]
        public UInt64 TotalCapacity { get; set; }

        [DataMember(Name = "imageSize")]
        public UInt64 ImageSize { get; set; }

        [DataMember(Name = "epochNumber")]
        public UInt32 EpochNumber { get; set; }

        [DataMember(Name = "driverVolumeId")]
        public Guid DriverVolumeId { get; set; }

        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "previousEpochNumber")]
        public UInt32 PreviousEpochNumber { get; set; }

        [DataMember(Name = "utcCreatedTimestamp")]
        public DateTime UtcCreatedTimestamp { get; set; }

        [DataMember(Name = "dependentVolumeNames")]
        public VolumeNameCollection DependentVolumeNames { get; private set; }

        [DataMember(Name = "volumeName")]
        public VolumeName VolumeName { get; set; }

        [DataMember(Name = "volumeDisplayName")]
        public String DisplayName { get; set; }

        [DataMember(Name = "fileSystem")]
        public FileSystemType FileSystem { get; set; }

        [DataMember(Name = "usedCapacity")]
        public UInt64 UsedCapacity { get; set; }
        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Copies each legacy field by name. The legacy record has no modification time, so
        /// UtcModifiedTimestamp is set to the creation timestamp.
        /// </summary>
        public VolumeImageBackupSummary ToVolumeImageBackupSummary()
        {
            return new VolumeImageBackupSummary
            {
                EncryptionKeyId = EncryptionKeyId,
                TotalCapacity = TotalCapacity,
                ImageSize = ImageSize,
                EpochNumber = EpochNumber,
                DriverVolumeId = DriverVolumeId,
                AgentId = AgentId,
                PreviousEpochNumber = PreviousEpochNumber,
                UtcCreatedTimestamp = UtcCreatedTimestamp,
                UtcModifiedTimestamp = UtcCreatedTimestamp,
                DependentVolumeNames = DependentVolumeNames,
                VolumeName = VolumeName,
                DisplayName = DisplayName,
                FileSystem = FileSystem,
                UsedCapacity = UsedCapacity
            };
        }

        #endregion Public Methods
    }
}
