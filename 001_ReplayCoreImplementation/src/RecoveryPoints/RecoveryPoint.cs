/*
 * Groups the volume images taken of one agent at one moment into a single recovery point and
 * derives everything about that point from those images. Images join through AddImage, which
 * rejects a duplicate id, a duplicate driver volume id or a different repository, subscribes to
 * the image's Deleted event and then raises VolumeImageAdded. When an image reports deletion, the
 * handler moves it from _images to _deletedImages and raises VolumeImageDeleted; once no images
 * remain it also raises Deleted for the point. Properties such as State, LockPurposeFlags, Size
 * and Status fold flags or sums over the current images, and GetInfo and GetSummaryInfo copy them
 * into transfer objects. GetVolumeGroupInfos merges Exchange, SQL Server and Oracle components per
 * volume group, and the dependency walkers follow image chains through PreviousImage and
 * NextImages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components;
using Replay.Core.Contracts.RecoveryPoints.Components.Exchange;
using Replay.Core.Contracts.RecoveryPoints.Components.Oracle;
using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Localization.Base.Contracts;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Logging;
using LegacyStorageGroup = Replay.Core.Contracts.RecoveryPoints.Components.Exchange.LegacyStorageGroup;
using MailStore = Replay.Core.Contracts.RecoveryPoints.Components.Exchange.MailStore;

// ReSharper disable InconsistentNaming

namespace Replay.Core.Implementation.RecoveryPoints
{
    /// <summary>
    /// Represents a RecoveryPoint object.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is good, very good")]
    public sealed class RecoveryPoint : IRecoveryPoint
    {
        //         oldest                                                                                                      youngest
        // ┌───────────────────────┐    ┌───────────────────────┐    ┌───────────────────────┐    ┌───────────────────────┐    ┌───────────────────────┐
        // │                       │    │                       │    │                       │    │                       │    │                       │
        // │  DifferentialCombine  │    │  DifferentialCombine  │    │  DifferentialCombine  │    │  DifferentialCombine  │    │  DifferentialCombine  │
        // │         with          │    │         with          │    │         with          │    │         with          │    │         with          │
        // │       Last base       │───▶│          Base         │───▶│          Base         │───▶│          Base         │───▶│          Base         │
        // │                       │    │                       │    │                       │    │                       │    │                       │
        // └───────────────────────┘    └───────────────────────┘    └───────────────────────┘    └───────────────────────┘    └───────────────────────┘
        // │        Full           │    │      Combined         │    │       Combined        │    │       Combined        │    │      Combined         │
        // │       Backup          │    │      Backup #1        │    │       Backup #2       │    │       Backup #3       │    │      Backup #4        │
        // └───────────────────────┘    └───────────────────────┘    └───────────────────────┘    └───────────────────────┘    └───────────────────────┘

        // oldest                     youngest
        // ┌────────────┐    ┌───────────────────────┐    ┌───────────────────────┐    ┌───────────────────────┐    ┌───────────────────────┐
        // │            │    │                       │    │                       │    │                       │    │                       │
        // │            │    │                       │    │                       │    │                       │    │      Incremental      │
        // │            │    │                       │    │      Incremental      │    │      Incremental      │    │     Backup #4 with    │
        // │ Incremental│    │      Incremental      │    │      Backup #2        │    │      Backup #3        │    │     Last Backup       │
        // │ Backup #1  │───▶│      Backup #1        │───▶│       Children to     │───▶│       Children to     │───▶│     Child Recovery    │
        // │  to Base   │    │     Children to       │    │      Incremental      │    │     Incremental       │    │         Point         │
        // │ Recovery   │    │    Base Recovery      │    │        Backup #1      │    │       Backup #1       │    │                       │
        // │  Point     │    │      Point            │    │                       │    │                       │    │                       │
        // │ Backup #0  │    │                       │    │                       │    │                       │    │                       │
        // │            │    │                       │    │                       │    │                       │    │                       │
        // └────────────┘    └───────────────────────┘    └───────────────────────┘    └───────────────────────┘    └───────────────────────┘

        #region Fields

        private const string DatabaseSnapshotPostfix = ".ss";

        /// <summary>
        /// One static logger is shared by every instance; only AddImage and the delete handler
        /// write to it.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly Guid _agentId;
        private readonly DateTime _createTimestamp;
        /// <summary>
        /// Computed once from the constructor's repositoryId and never recomputed, so it keeps that
        /// value even after AddImage replaces RepositoryId with the first image's value.
        /// </summary>
        private readonly string _id;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IWhiteLabelingService _whiteLabelingService;

        /// <summary>
        /// Current images of the point. Dispose sets this to null, and of the members that read it
        /// only UtcModifiedTimestamp checks for null first.
        /// </summary>
        private ConcurrentList<IVolumeImage> _images;
        /// <summary>
        /// Images that left _images through their Deleted event. They are kept here with unique ids
        /// so DeletedVolumeImages can still report them.
        /// </summary>
        private ConcurrentList<IVolumeImage> _deletedImages;

        #endregion

        #region Constructors

        /// <summary>
        /// Create a new RecoveryPoint object
        /// </summary>
        /// <param name="agentId">ID of the Agent this recovery point associated with.</param>
        /// <param name="repositoryId"></param>
        /// <param name="createTimestamp">'True UTC time' of when the recovery point was created.</param>
        /// <param name="agentsProvider">Agent provider service instance.</param>
        /// <param name="whiteLabelingService">White labeling service.</param>
        public RecoveryPoint(
            Guid agentId,
            Guid repositoryId,
            DateTime createTimestamp,
            IAgentsProvider agentsProvider,
            IWhiteLabelingService whiteLabelingService)
        {
            _agentId = agentId;
            RepositoryId = repositoryId;
            _createTimestamp = createTimestamp;
            // The id combines repository, agent and creation time, so two points of one agent in
            // one repository differ only by timestamp; see MakeRecoveryPointId for the exact
            // layout.
            _id = MakeRecoveryPointId(repositoryId, agentId, createTimestamp);

            // Both lists start empty. RepositoryId keeps the constructor value only until AddImage
            // accepts the first image.
            _images = new();
            _deletedImages = new();

            _whiteLabelingService = whiteLabelingService;
            _agentsProvider = agentsProvider;
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised from VolumeImageDeletedHander when the last image leaves _images, after both
        /// write locks have been released.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        public event Action<IRecoveryPoint> Deleted;

        /// <summary>
        /// Raised at the end of AddImage, outside the write lock, only for images that passed every
        /// duplicate and repository check.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        public event Action<IVolumeImage> VolumeImageAdded;

        /// <summary>
        /// Raised once for each image the point accepted, after it has moved to _deletedImages.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        public event Action<IVolumeImage> VolumeImageDeleted;

        #endregion

        #region Properties

        public string Id => _id;

        public Guid AgentId => _agentId;

        public Guid RepositoryId { get; private set; }

        public DateTime UtcCreateTimestamp => _createTimestamp;

        /// <summary>
        /// Latest modified time among the current images. With no images, or after Dispose has
        /// nulled the list, it falls back to the creation timestamp.
        /// </summary>
        public DateTime UtcModifiedTimestamp =>
            _images is not null && _images.Any()
            ? _images.Max(image => image.UtcModifiedTimestamp)
            : UtcCreateTimestamp;

        public string DisplayName
        {
            get
            {
                var firstImage = _images.FirstOrDefault();
                // Volume names are joined with "','" so that, inside the quoted template
                // placeholder, images C: and D: read as 'C:','D:'. The agent name and the time
                // come from the first image; with no images the agent name is empty and the
                // creation time is used. The chosen time is converted to local time and formatted
                // with the localization culture.
                return SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.SnapshotOfOnAs, // "Snapshot of '{0}' on '{1}' at {2}",
                    string.Join("','",
                        _images.Select(x => x.VolumeDisplayName).ToArray()),
                    firstImage == null ? string.Empty : firstImage.AgentAssociation.AgentDisplayName,
                    (firstImage == null ? UtcCreateTimestamp : firstImage.UtcCreatedTimestamp).UtcToLocal().ToString(RecoveryPointsLocalization.Culture),
                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName );
            }
        }

        /// <summary>
        /// ToArray hands callers a copy, so later Add or Remove calls on _images do not change a
        /// sequence they are already enumerating.
        /// </summary>
        public IEnumerable<IVolumeImage> VolumeImages => _images.ToArray();

        /// <summary>
        /// Returns the live list rather than a copy, unlike VolumeImages.
        /// </summary>
        public IEnumerable<IVolumeImage> DeletedVolumeImages => _deletedImages;

        public IEnumerable<string> EncryptionKeysIds
        {
            get
            {
                // Null key ids are dropped and duplicates collapsed. When no image has a key the
                // result is null rather than empty, which is why GetInfo and GetSummaryInfo test
                // for null before copying.
                var encryptionKeyIds = _images.Select(i => i.EncryptionKeyId).Where(k => k != null).Distinct().ToList();
                return encryptionKeyIds.Any() ? encryptionKeyIds : null;
            }
        }

        public RecoveryPointComponentStates State
        {
            get
            {
                // aggregate statuses from all volume images
                var result = this._images.Aggregate(RecoveryPointComponentStates.None, (current, next) => current | next.State);

                // ubc31854: remove TridentMergedState if any image is in another Trident state
                if (result.HasFlag(RecoveryPointComponentStates.TridentInProgressState)
                    || result.HasFlag(RecoveryPointComponentStates.TridentFailedState))
                {
                    // The OR over all images would otherwise report merged next to in progress or
                    // failed. For example, image A merged and image B in progress gives both
                    // flags, and only the in-progress flag remains after this line.
                    result &= ~RecoveryPointComponentStates.TridentMergedState;
                }

                return result;
            }
        }

        /// <summary>
        /// True only when at least one image exists and every volume name any image depends on is
        /// the VolumeName of some image. Images C: and D:, where D: depends on C: and E:, give
        /// false because E: is absent.
        /// </summary>
        public bool IsComplete => _images.Count > 0 && GetDependentVolumeNames().ToList().All(dvn => _images.Any(i => i.VolumeName.Equals(dvn)));

        public bool IsFromEC2Instance
        {
            get
            {
                var firstImage = _images.FirstOrDefault();
                // Only the first image is consulted; other images are assumed to agree.
                return firstImage is not null && firstImage.IsEc2Instance;
            }
        }
        
        /// <summary>
        /// One hidden image hides the whole point.
        /// </summary>
        public bool IsHidden => _images.Any(x => x.Header.IsHidden);

        /// <summary>
        /// One image in an External repository marks the whole point as relocated.
        /// </summary>
        public bool IsRelocated => _images.Any(x => x.RepositoryInfo.RepositoryType == RepositoryType.External);

        public bool HasExchangeDatabases => VolumeImages.Any(vi => vi.Header.VolumeImageComponents.HasExchangeDatabases);

        public bool HasOracleDatabases => VolumeImages.Any(vi => vi.Header.VolumeImageComponents.HasOracleDatabases);

        /// <summary>
        /// Counts as checked when either the success or the failure flag is present. Each read of
        /// State recomputes the aggregate over all images.
        /// </summary>
        public bool ExchangeChecksumChecked => (State & RecoveryPointComponentStates.ExchangeSuccessConsistencyCheckState) != 0
                                               || (State & RecoveryPointComponentStates.ExchangeFailedConsistencyCheckState) != 0;

        public bool OracleIntegrityChecked => (State & RecoveryPointComponentStates.OracleSuccessIntegrityCheckState) != 0
                                              || (State & RecoveryPointComponentStates.OracleFailedIntegrityCheckState) != 0;

        /// <summary>
        /// Each image is cast to IVolumeImageInternal, so an image that does not implement it
        /// throws InvalidCastException here.
        /// </summary>
        public bool IsFromOrphanedChain => VolumeImages.Any(
            vi => ((IVolumeImageInternal)vi).VolumeSnapshot.Status.HasFlag(ImplementationDependentVolumeSnapshotStatus.OrphanImage));

        /// <summary>
        /// Only these four lock purposes make the point write locked; any other purpose affects
        /// IsLocked alone.
        /// </summary>
        public bool IsWriteLocked => LockPurposeFlags.HasFlag(VolumeImageLockPurposeFlags.RestoreIncrementalWriteLock)
                                     || LockPurposeFlags.HasFlag(VolumeImageLockPurposeFlags.RestoreVirtualStandbyWriteLock)
                                     || LockPurposeFlags.HasFlag(VolumeImageLockPurposeFlags.RestoreVirtualMachineWriteLock)
                                     || LockPurposeFlags.HasFlag(VolumeImageLockPurposeFlags.ReplicationTridentMergeWriteLock);

        public bool IsLocked => LockPurposeFlags != VolumeImageLockPurposeFlags.None;

        /// <summary>
        /// OR of every image's lock purposes; None when there are no images.
        /// </summary>
        public VolumeImageLockPurposeFlags LockPurposeFlags => _images.Aggregate(VolumeImageLockPurposeFlags.None, (current, image) => current | image.LockPurposeFlags);

        #endregion

        /// <summary>
        /// Each image size is summed as long and the total is cast to ulong.
        /// </summary>
        private ulong Size => (ulong)_images.Sum(x => (long)x.Size);

        private RecoveryPointStatus Status
        {
            get
            {
                // Starts at None, so a point without images reports no status at all.
                var status = RecoveryPointStatus.None;

                if (_images.Any())
                {
                    foreach (var image in _images)
                    {
                        if (image.IsBaseImage)
                        {
                            // One base image is enough to set Protected.
                            status |= RecoveryPointStatus.Protected;
                        }
                        else
                        {
                            // Protected and Unprotected can both be set when base and incremental
                            // images are mixed; Orphaned is only checked on non-base images.
                            status |= RecoveryPointStatus.Unprotected;

                            if (image.IsOrphaned)
                            {
                                status |= RecoveryPointStatus.Orphaned;
                            }
                        }
                    }
                }

                return status;
            }
        }

        /// <summary>
        /// Each list is disposed and nulled, so a second call skips both blocks. After disposal
        /// most members dereference the null lists.
        /// </summary>
        public void Dispose()
        {
            if (_images is not null)
            {
                _images.Dispose();
                _images = default;
            }

            if (_deletedImages is not null)
            {
                _deletedImages.Dispose();
                _deletedImages = default;
            }
        }

        /// <summary>
        /// Fills identity fields first, then copies fields taken from the first image only when one
        /// exists, then per-image infos, key ids, aggregated flags and per-group infos.
        /// </summary>
        public RecoveryPointInfo GetInfo()
        {
            var info = new RecoveryPointInfo
            {
                AgentId = this._agentId,
                DateTimestamp = this._createTimestamp,
                LastModified = this.UtcModifiedTimestamp,
                Id = this._id
            };

            var firstImage = this._images.FirstOrDefault();
            if (firstImage is not null)
            {
                info.AgentHostName = firstImage.HostName;
                info.AgentVolumes = firstImage.Volumes;
                info.IsFromEC2Instance = firstImage.IsEc2Instance;
                info.IsLegacy = firstImage.IsLegacy;
                // IsSuitableForExport may ask the agents provider for the agent list when the
                // first image belongs to a cluster.
                info.IsSuitableForExport = this.IsSuitableForExport();
                info.AgentDisplayName = firstImage.AgentAssociation.AgentDisplayName;
                info.IsAgentless = firstImage.Metadata is AgentMetadataVirtualMachine;
            }

            // Iterates a copy, so images added or deleted meanwhile do not affect this loop.
            var innerImages = this.VolumeImages.ToArray();
            foreach (var innerImage in innerImages)
            {
                info.VolumeImages.Add(innerImage.GetInfo());
            }

            var encryptionKeysIds = this.EncryptionKeysIds;
            if (encryptionKeysIds is not null)
            {
                foreach (var keyId in encryptionKeysIds)
                {
                    info.EncryptionKeyIds.Add(keyId);
                }
            }

            info.Size = this.Size;
            info.Status = this.Status;
            info.State = this.State;
            // Default is used when there are no images. Each FirstOrDefault call works on its own
            // copy of the list.
            info.RepositoryType = this.VolumeImages.FirstOrDefault() is null
                                      ? RepositoryType.Default
                                      : this.VolumeImages.FirstOrDefault().RepositoryInfo.RepositoryType;
            info.IsLocked = this.IsLocked;
            info.IsRelocated = this.IsRelocated;
            info.IsWriteLocked = this.IsWriteLocked;
            info.LockPurposeFlags = this.LockPurposeFlags;

            // GetVolumeGroupInfos calls GetInfo on every image again, so the cost of image info
            // building is paid twice per call.
            foreach (var volumeGroupInfo in this.GetVolumeGroupInfos())
            {
                info.VolumeGroupInfos.Add(volumeGroupInfo);
            }

            return info;
        }

        /// <summary>
        /// Lighter than GetInfo. Host names of all images are listed, and cluster disks seen on any
        /// image are added to the first image's volumes.
        /// </summary>
        public RecoveryPointSummaryInfo GetSummaryInfo()
        {
            var info = new RecoveryPointSummaryInfo
            {
                AgentId = this._agentId,
                DateTimestamp = this._createTimestamp,
                LastModified = this.VolumeImages.Any() ? this.UtcModifiedTimestamp : this.UtcCreateTimestamp,
                Id = this._id,
                IsFromEC2Instance = this.IsFromEC2Instance,
                AgentVolumes = new VolumesCollection(),
                RepositoryId = this.RepositoryId
            };

            // AgentVolumes keeps the empty collection set above when there is no first image.
            var firstImage = this._images.FirstOrDefault();
            if (firstImage is not null)
            {
                // Distinct host names are joined with ", ", so two cluster nodes give both names
                // in one string.
                info.AgentHostName = string.Join(", ", this._images.Select(_ => _.HostName).Distinct());
                info.AgentVolumes = firstImage.Volumes;
                info.IsLegacy = firstImage.IsLegacy;
                info.IsSuitableForExport = this.IsSuitableForExport();
                info.RepositoryType = firstImage.RepositoryInfo.RepositoryType;
                info.IsAgentless = firstImage.Metadata is AgentMetadataVirtualMachine;
            }

            var innerImages = this.VolumeImages.ToArray();
            foreach (var innerImage in innerImages)
            {
                //add clusterdisks
                if (innerImage.Volumes is not null)
                {
                    // Adds cluster disks whose display name is not yet listed. If the first image
                    // lists C: and cluster disk Q:, and a second image lists C:, Q: and cluster
                    // disk R:, only R: is added.
                    foreach (var v in innerImage.Volumes.Where(x => x.IsClusterDisk && !info.AgentVolumes.Any(y => y.DisplayName == x.DisplayName)))
                    {
                        info.AgentVolumes.Add(v);
                    }    
                }

                // One summary per image, in the order of the copied list.
                info.VolumeImageSummaries.Add(innerImage.GetSummaryInfo());
            }

            var encryptionKeysIds = this.EncryptionKeysIds;
            if (encryptionKeysIds is not null)
            {
                foreach (var keyId in encryptionKeysIds)
                {
                    info.EncryptionKeyIds.Add(keyId);
                }
            }

            info.Size = this.Size;
            info.Status = this.Status;
            info.IsHidden = this.IsHidden;
            info.IsRelocated = this.IsRelocated;
            info.IsLocked = this.IsLocked;
            info.IsWriteLocked = this.IsWriteLocked;
            info.LockPurposeFlags = this.LockPurposeFlags;

            return info;
        }

        /// <summary>
        /// Collects every image that can be reached from the chain roots of this point's images.
        /// With skipIncremental set, only base or orphaned images are used as starting points.
        /// </summary>
        public IEnumerable<IVolumeImage> GetAllDependentVolumeImages(bool skipIncremental)
        {
            var allDependentImages = new List<IVolumeImage>();

            var baseVolumeImages = skipIncremental
                                       ? this.VolumeImages.Where(x => x.IsBaseImage || x.IsOrphaned)
                                       : this.VolumeImages;

            foreach (var image in baseVolumeImages)
            {
                var baseImage = image;
                // Walks back through PreviousImage to the first image of the chain, so the
                // collection below covers the whole chain and not only what follows this point.
                while (baseImage.PreviousImage != null)
                {
                    baseImage = baseImage.PreviousImage;
                }

                // No de-duplication happens, so two starting images on the same chain add that
                // chain twice.
                CollectDependentVolumeImages(baseImage, allDependentImages);
            }

            return allDependentImages;
        }

        /// <summary>
        /// Starts from images carrying the OrphanImage status flag and collects each with
        /// everything after it, without walking back to a root.
        /// </summary>
        public IEnumerable<IVolumeImage> GetOrphanVolumeImages()
        {
            List<IVolumeImage> orphani = new List<IVolumeImage>();

            foreach (var image in this.VolumeImages.Where(x => x.Status.HasFlag(VolumeImageStatus.OrphanImage)))
            {
                CollectDependentVolumeImages(image, orphani);
            }

            return orphani;
        }

        public VolumeImageComponentPath GetComponentPath(string path)
        {
            // Pairs every image with the mount points of the metadata volume whose Name equals the
            // image's VolumeName.
            var mountPoints = (from vi in this._images
                               from v in vi.Metadata.Volumes
                               from mp in v.MountPoints
                               where vi.VolumeName == v.Name
                               select new { VolumeImage = vi, MountPoint = mp }).Distinct();

            // Chooses the longest mount point that prefixes the path, ignoring case and trailing
            // separators. For D:\Data\x.mdf with mount points D:\ (length 3) and D:\Data\ (length
            // 8), the second wins.
            var mountPointLengths = (
                                        from mountPoint in mountPoints
                                        where path.StartsWith(mountPoint.MountPoint.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                                        select new { mountPoint.VolumeImage, mountPoint.MountPoint.Length })
                .OrderByDescending(x => x.Length)
                .FirstOrDefault();

            // Null means no image has a mount point that prefixes the path.
            if (mountPointLengths == null)
            {
                // path is not on the VolumeImage;
                return null;
            }

            // Math.Min covers a path equal to the trimmed mount point. For D:\Data against
            // D:\Data\, length 8 exceeds 7 and the relative path becomes empty.
            var relativePath = path.Substring(Math.Min(mountPointLengths.Length, path.Length));
            // Removes one leading backslash. For mount point D: and path D:\x the remainder \x
            // becomes x; a leading forward slash is kept.
            if (relativePath.StartsWith("\\", StringComparison.OrdinalIgnoreCase))
            {
                relativePath = relativePath.Substring(1);
            }

            return new VolumeImageComponentPath { OriginalPath = path, VolumeImage = mountPointLengths.VolumeImage, RelativePath = relativePath };
        }

        /// <summary>
        /// Rejects a duplicate image id, then a duplicate driver volume id, then a repository
        /// mismatch. In each rejected case the image is not subscribed and not added.
        /// </summary>
        public void AddImage(IVolumeImage image)
        {
            // The cast means every image already in the point, and the one being added, must
            // implement IVolumeImageInternal.
            IVolumeImageInternal existing = (IVolumeImageInternal)this._images.FirstOrDefault(x => x.Id == image.Id);
            if (existing != null)
            {
                _logger.Error(
                    "Recovery point '{0}' contains a volume image {1} which is {2} and which is a duplicate of volume image {3}",
                    this.DisplayName,
                    existing.NameForLog,
                    existing.IsDeleted ? "deleted" : "not deleted",
                    ((IVolumeImageInternal)image).NameForLog);
                // Logged first with internal names, then thrown with a localized message for the
                // caller.
                throw new DuplicateVolumeImageException(SafeFormatter.Format(RecoveryPointsLocalization.Culture, // The recovery point '{0}' already contains a volume image '{1}', which is identified by id '{2}' and cannot be replaced by volume image '{3}', which is identified by id '{4}'
                    RecoveryPointsLocalization.TheRecoveryPointWhichDublicate,
                    this.DisplayName,
                    existing.DisplayName,
                    existing.Id,
                    image.DisplayName,
                    image.Id));
            }

            // A different id but the same driver volume id is also refused, with its own exception
            // type.
            IVolumeImageInternal existingByEVOId = (IVolumeImageInternal)this._images.FirstOrDefault(x => x.DriverVolumeId == image.DriverVolumeId);
            if (existingByEVOId != null)
            {
                _logger.Error(
                    "Recovery point '{0}' contains a volume image {1} which is {2} and which has the same TEVO GUID as the volume image being added, {3}",
                    this.DisplayName,
                    existingByEVOId.NameForLog,
                    existingByEVOId.IsDeleted ? "deleted" : "not deleted",
                    ((IVolumeImageInternal)image).NameForLog);
                throw new DuplicateVolumeImageTevoIdException(SafeFormatter.Format(RecoveryPointsLocalization.Culture, // The recovery point '{0}' already contains a volume image '{1}', which is identified by TEVO ID '{2}' and cannot be replaced by volume image '{3}', which is identified by TEVO ID '{4}'
                    RecoveryPointsLocalization.TheRecoveryPointTevoGuid,
                    this.DisplayName,
                    existingByEVOId.DisplayName,
                    existingByEVOId.Id,
                    image.DisplayName,
                    image.Id));
            }

            // The Deleted subscription is made just before the image joins the list. The
            // count test and the Add sit under one write lock. The image that brings the count to
            // one replaces the constructor's RepositoryId with its own, and every later image must
            // carry the same value or the call throws.
            using (this._images.LockForWrite())
            {
                if (this._images.Count == 0)
                {
                    // Only the first accepted image sets RepositoryId; later images can only match
                    // it or be refused.
                    this.RepositoryId = image.RepositoryId;
                }
                else
                {
                    if (this.RepositoryId != image.RepositoryId)
                    {
                        throw new InvalidOperationException(SafeFormatter.Format(RecoveryPointsLocalization.Culture,
                            "Attempt to add VolumeImage {0} to RecoveryPoint {1} with different RepositoryId {2}",
                            image,
                            this,
                            this.RepositoryId));
                    }
                }

                ((IVolumeImageInternal)image).Deleted += this.VolumeImageDeletedHander;
                // Subscription and insertion happen together under the lock, so every listed image
                // has this point's handler attached.
                this._images.Add(image);
            }

            // Raised after the lock is released, so subscribers can read the point without waiting
            // on this call.
            On(this.VolumeImageAdded, image);
        }

        /// <summary>
        /// Takes one lock per image with the same purpose flags. ToList makes all the locks now
        /// rather than when the result is enumerated.
        /// </summary>
        public IEnumerable<IVolumeImageLock> LockImages(VolumeImageLockPurposeFlags lockPurposeFlags)
        {
            var locks = this.VolumeImages.Select(x => x.LockImage(lockPurposeFlags)).ToList();
            
            return locks;
        }

        /// <summary>
        /// Invariant formatting gives repository GUID, '#', agent GUID, '-', then eight digits of
        /// year, month and day, a hyphen, and ten digits of hours, minutes, seconds and four
        /// fractional digits.
        /// </summary>
        public static string MakeRecoveryPointId(Guid repositoryId, Guid agentId, DateTime createTimestamp) =>
            FormattableString.Invariant($"{repositoryId}#{agentId}-{createTimestamp:yyyyMMdd-HHmmssffff}");

        /// <summary>
        /// Moves a deleted image out of the live list and unsubscribes, so a repeated Deleted from
        /// the same image no longer reaches this point.
        /// </summary>
        private void VolumeImageDeletedHander(IVolumeImage deletedVolumeImage)
        {
            using (this._images.LockForWrite())
            {
                this._images.Remove(deletedVolumeImage);
                ((IVolumeImageInternal)deletedVolumeImage).Deleted -= this.VolumeImageDeletedHander;
            }

            using (this._deletedImages.LockForWrite())
            {
                // An image whose id is already recorded is not stored again; the warning and stack
                // trace show which caller repeated it.
                bool notDuplicate = _deletedImages.All(di => di.Id != deletedVolumeImage.Id);
                if (notDuplicate)
                {
                    this._deletedImages.Add(deletedVolumeImage);
                }
                else
                {
                    _logger.Warn("Try to add already existed entry to '_deleted volumes' collection");
                    _logger.Info(Environment.StackTrace);
                }
            }

            // Raised after both locks are released.
            On(this.VolumeImageDeleted, deletedVolumeImage);

            // When the last image leaves, the point itself reports deletion so owners can drop it.
            if (this._images.Count == 0)
            {
                On(this.Deleted, this);
            }
        }

        /// <summary>
        /// The delegate is passed in as a value, so the null test and the call use the same
        /// snapshot of the subscriber list; with no subscribers nothing happens.
        /// </summary>
        private static void On<T>(Action<T> eventToRaise, T value)
        {
            if (eventToRaise != null)
            {
                eventToRaise(value);
            }
        }

        /// <summary>
        /// A point without images is never exportable. A non-cluster point, or one without cluster
        /// disks, always is. Otherwise export needs a cluster node of a Microsoft shared-nothing,
        /// physical-node or Hyper-V cluster.
        /// </summary>
        private bool IsSuitableForExport()
        {
            var volumeImage = _images.FirstOrDefault();

            if (volumeImage is null)
            {
                return false;
            }

            if (!volumeImage.IsCluster ||
                _images.All(v => !v.VolumeMetadata.IsClusterDisk))
            {
                return true;
            }

            // A known agent counts as a cluster node when it has a non-empty ParentClusterId.
            var clusterNodeAgent = _agentsProvider.AllKnownAgents.Values.FirstOrDefault(x => x.Id == _agentId);
            
            bool clusterNode = false;

            if (clusterNodeAgent is not null)
            {
                if (clusterNodeAgent.ParentClusterId != Guid.Empty)
                    clusterNode = true;
            }
            else
            {
                // With the agent unknown to the provider, the first image's metadata decides.
                clusterNode = volumeImage.Metadata.IsClusterNode;
            }

            // Example: a cluster image with a cluster disk, taken from a known agent whose
            // ParentClusterId is empty, has clusterNode false and returns false whatever the
            // cluster type.
            if (clusterNode &&
                (volumeImage.ClusterType.HasFlag(ClusterTypes.MicrosoftSharedNothing) ||
                 volumeImage.ClusterType.HasFlag(ClusterTypes.MicrosoftPhysicalNode) ||
                 volumeImage.ClusterType.HasFlag(ClusterTypes.MicrosoftHyperV)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack; each image is added after its children are
        /// pushed. For base B with next images I1 and I2, and I3 after I1, the order is B, I2, I1,
        /// I3. No visited set is kept.
        /// </summary>
        private static void CollectDependentVolumeImages(IVolumeImage baseVolumeImage, IList<IVolumeImage> dependentVolumeImages)
        {
            var volumeImages = new Stack<IVolumeImage>();
            volumeImages.Push(baseVolumeImage);

            while (volumeImages.Count() != 0)
            {
                var current = volumeImages.Pop();

                if (current.NextImages is not null)
                {
                    foreach (var volumeImage in current.NextImages)
                    {
                        volumeImages.Push(volumeImage);
                    }
                }
            
                dependentVolumeImages.Add(current);
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Ok, but later")]
        private static ExchangeComponents CombineExchangeComponents(IEnumerable<VolumeImageComponents> volumeImagesComponents)
        {
            // Merges by ordinal name. The first storage group of a name is cloned; later groups
            // with that name only add mail stores whose names are still missing. Nothing is merged
            // unless some component reports Exchange databases.
            var result = new ExchangeComponents();

            if (volumeImagesComponents.Any(x => x.HasExchangeDatabases))
            {
                foreach (var storageGroupComponent in volumeImagesComponents.Where(x => x.ExchangeComponents is not null).SelectMany(x => x.ExchangeComponents.LegacyStorageGroups))
                {
                    LegacyStorageGroup resultStorageGroup =
                        result.LegacyStorageGroups.SingleOrDefault(x => string.CompareOrdinal(x.Name, storageGroupComponent.Name) == 0);
                    if (resultStorageGroup == null)
                    {
                        result.LegacyStorageGroups.Add(DataContractCloning.Clone(storageGroupComponent));
                        continue;
                    }

                    foreach (var mailStoreComponent in storageGroupComponent.MailStores)
                    {
                        var resultMailStore = resultStorageGroup.MailStores.SingleOrDefault(x => string.CompareOrdinal(x.Name, mailStoreComponent.Name) == 0);
                        if (resultMailStore == null)
                        {
                            // These mail stores are added without cloning, so the result shares
                            // them with the source components.
                            resultStorageGroup.MailStores.Add(mailStoreComponent);
                        }
                    }
                }

                // Top-level mail stores are de-duplicated by name the same way, and the first one
                // of each name is cloned.
                foreach (var mailStoreComponent in volumeImagesComponents.Where(x => x.ExchangeComponents is not null).SelectMany(x => x.ExchangeComponents.MailStores))
                {
                    MailStore resultMailStore = result.MailStores.SingleOrDefault(x => string.CompareOrdinal(x.Name, mailStoreComponent.Name) == 0);
                    if (resultMailStore == null)
                    {
                        result.MailStores.Add(DataContractCloning.Clone(mailStoreComponent));
                    }
                }
            }

            return result;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Ok, but later")]
        private static SqlServerComponents CombineSqlComponents(IEnumerable<VolumeImageComponents> volumeImagesComponents)
        {
            // Same merge scheme as Exchange: instances by ordinal name, the first cloned, and
            // later ones adding only missing databases.
            var result = new SqlServerComponents();

            if (volumeImagesComponents.Any(x => x.HasSqlServerDatabases))
            {
                foreach (var instanceComponent in volumeImagesComponents.Where(x => x.SqlServerComponents is not null).SelectMany(x => x.SqlServerComponents.Instances))
                {
                    // Database snapshots are removed from the source instance itself, before it is
                    // compared or cloned.
                    RemoveDatabaseSnapshots(instanceComponent);

                    Instance resultInstance = result.Instances.SingleOrDefault(x => string.CompareOrdinal(x.Name, instanceComponent.Name) == 0);
                    if (resultInstance == null)
                    {
                        result.Instances.Add(DataContractCloning.Clone(instanceComponent));
                        continue;
                    }

                    foreach (var databaseComponent in instanceComponent.Databases)
                    {
                        Database resultDatabase = resultInstance.Databases.SingleOrDefault(x => string.CompareOrdinal(x.Name, databaseComponent.Name) == 0);
                        if (resultDatabase == null)
                        {
                            // Databases added to an existing instance are not cloned and stay
                            // shared with the source.
                            resultInstance.Databases.Add(databaseComponent);
                        }
                    }
                }
            }

            return result;
        }

        private static OracleComponents CombineOracleComponents(IEnumerable<VolumeImageComponents> volumeImagesComponents)
        {
            var result = new OracleComponents();

            // Materialized once so the Any test and the merge loop do not enumerate the input
            // twice.
            var components = volumeImagesComponents as IList<VolumeImageComponents> ?? volumeImagesComponents.ToList();
            if (components.Any(x => x.HasOracleDatabases))
            {
                foreach (var instanceComponent in components.Where(x => x.OracleComponents is not null).SelectMany(x => x.OracleComponents.Databases))
                {
                    // Oracle databases are matched by DatabaseId rather than by name; the first of
                    // each id is cloned.
                    var resultDatabase = result.Databases.SingleOrDefault(x => x.DatabaseId == instanceComponent.DatabaseId);
                    if (resultDatabase is null)
                    {
                        result.Databases.Add(DataContractCloning.Clone(instanceComponent));
                    }
                }
            }

            return result;
        }

        private static void RemoveDatabaseSnapshots(Instance instance)
        {
            // Matches are gathered into a separate list first, so Databases is not changed while
            // it is being enumerated.
            List<Database> snapshots = instance.Databases.Where(d => IsDatabaseSnapshoot(d)).ToList();
            foreach (Database snapshot in snapshots)
            {
                instance.Databases.Remove(snapshot);
            }
        }

        private static bool IsDatabaseSnapshoot(Database database)
        {
            // A snapshot has exactly one file group holding exactly one data file whose path ends
            // in .ss, ignoring case. A database with two data files is kept even if one of them
            // ends in .ss.
            if (database.FileGroups.Count == 1
                && database.FileGroups[0].DataFiles.Count == 1
                && database.FileGroups[0].DataFiles[0].Path.EndsWith(DatabaseSnapshotPostfix, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's not appropriate.  This method call is rather expensive.")]
        private IEnumerable<VolumeGroupInfo> GetVolumeGroupInfos()
        {
            // Builds fresh infos for the current images and groups them by their component volume
            // group name.
            var volumeImageInfos = new VolumeGroupInfoCollection();

            var allVolumeImageInfos = this._images.Select(x => x.GetInfo());

            var query = allVolumeImageInfos.GroupBy(x => x.Header.VolumeImageComponents.VolumeGroupDisplayName);

            foreach (var volumeGroup in query)
            {
                var volumeGroupInfo = new VolumeGroupInfo();
                foreach (var volumeGroupInfoVolumeImageInfo in volumeGroup)
                {
                    volumeGroupInfo.VolumeImageInfos.Add(volumeGroupInfoVolumeImageInfo);
                }

                if (volumeGroupInfo.VolumeImageInfos.Any())
                {
                    // The group's display name is rebuilt from the header names; images with
                    // header names C: and D: in one group give C:;D:.
                    volumeGroupInfo.VolumeGroupComponents.VolumeGroupDisplayName =
                        string.Join(";", volumeGroupInfo.VolumeImageInfos.Select(x => x.Header.DisplayName));
                }

                var volumeImageComponents =
                    volumeGroup.Select(x => x.Header.VolumeImageComponents);

                // The Select result is not an IList, so ToList materializes it once for the three
                // combiners that each enumerate it more than once.
                var tmpList = volumeImageComponents as IList<VolumeImageComponents> ??
                              volumeImageComponents.ToList();

                volumeGroupInfo.VolumeGroupComponents.ExchangeComponents =
                    CombineExchangeComponents(tmpList);

                volumeGroupInfo.VolumeGroupComponents.SqlServerComponents =
                    CombineSqlComponents(tmpList);

                volumeGroupInfo.VolumeGroupComponents.OracleComponents =
                    CombineOracleComponents(tmpList);

                // One VolumeGroupInfo per distinct group name, in the order GroupBy first meets
                // each name.
                volumeImageInfos.Add(volumeGroupInfo);
            }

            return volumeImageInfos;
        }

        private IEnumerable<VolumeName> GetDependentVolumeNames()
        {
            // Flattens the dependency lists of all images; Distinct removes names listed by more
            // than one image.
            return (from i in _images from d in i.DependentVolumeNames select d).Distinct();
        }
    }
}
