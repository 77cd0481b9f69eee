/*
 * Wraps a recovery point record that has been transferred to cloud storage as a read-only recovery
 * point. The constructor copies the record's identity and timestamps, and it builds volume images
 * through the supplied factory, but only for entries whose transfer is complete. State, lock
 * purposes, key ids and the database flags are computed from those built images on each read.
 * Completeness, pending size and incomplete ids read the raw record instead, because unfinished
 * entries never become images. Locking and adding images are not supported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Cloud.DRaaS.Common.Contracts.RecoveryPoints;
using Cloud.DRaaS.Common.Contracts.Transfer;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components;

namespace Replay.Core.Implementation.CloudStorage
{
    public class CloudRecoveryPoint : ICloudRecoveryPoint
    {
        /// <summary>
        /// Kept so that the properties about incomplete transfers can see every entry, including
        /// the ones filtered out of VolumeImages.
        /// </summary>
        private readonly RecoveryPointDto _recoveryPointDto;

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Dto", Justification = "Excpected naming")]
        public CloudRecoveryPoint(RecoveryPointDto recoveryPointDto, Guid repositoryId, ICloudVolumeImageFactory cloudVolumeImageFactory)
        {
            _recoveryPointDto = recoveryPointDto;
            // The point is always write-locked and is never hidden, relocated, locked or from an
            // orphaned chain. These flags have private setters and are assigned only here.
            IsHidden = false;
            IsRelocated = false;
            IsLocked = false;
            IsWriteLocked = true;
            RepositoryId = repositoryId;
            IsFromOrphanedChain = false;
            AgentId = recoveryPointDto.AgentId;
            Id = recoveryPointDto.RecoveryPointId;
            DeletedVolumeImages = new IVolumeImage[0];
            DisplayName = recoveryPointDto.DisplayName;
            UtcCreateTimestamp = recoveryPointDto.UtcCreateTimestamp;
            UtcModifiedTimestamp = recoveryPointDto.UtcModifiedTimestamp;
            IsReplicated = _recoveryPointDto.IsReplicated;
            // ToList runs the factory once per completed entry at construction, so later
            // enumerations and Dispose work on the same image objects. The factory receives this
            // point before VolumeImages is assigned, so Create must not read the point's images.
            VolumeImages = _recoveryPointDto.VolumeImages
                .Where(volumeImage => volumeImage.TransferState == TransferState.Complete)
                .Select(volumeImage => cloudVolumeImageFactory.Create(recoveryPointDto.CoreId, recoveryPointDto.AgentId, this, volumeImage))
                .ToList();
        }

        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix",
            Justification = "Excpected naming")]
        public event Action<IRecoveryPoint> Deleted;

        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix",
            Justification = "Excpected naming")]
        public event Action<IVolumeImage> VolumeImageAdded;

        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix",
            Justification = "Excpected naming")]
        public event Action<IVolumeImage> VolumeImageDeleted;

        public Guid AgentMetadataId { get { return _recoveryPointDto.AgentMetadataId; } }

        public string Id { get; private set; }

        public Guid AgentId { get; private set; }

        public Guid RepositoryId { get; private set; }

        public DateTime UtcCreateTimestamp { get; private set; }

        public DateTime UtcModifiedTimestamp { get; private set; }

        public string DisplayName { get; private set; }

        public IEnumerable<IVolumeImage> VolumeImages { get; private set; }

        public IEnumerable<IVolumeImage> DeletedVolumeImages { get; private set; }

        public IEnumerable<string> EncryptionKeysIds
        {
            get
            {
                // Null ids are dropped and duplicates collapsed, so images with keys A, A and null
                // give [A]. When no image has a key the property returns null rather than an empty
                // list, so callers must check for null.
                var uniqueEncryptionKeyIds = VolumeImages.Select(i => i.EncryptionKeyId).Where(k => k != null).Distinct().ToList();
                return uniqueEncryptionKeyIds.Any() ? uniqueEncryptionKeyIds : null;
            }
        }

        public RecoveryPointComponentStates State
        {
            get
            {
                // ORs every image's state flags together, starting from the default value, so a
                // point with no completed images reports the default state.
                RecoveryPointComponentStates recoveryPointState = VolumeImages.Aggregate(default(RecoveryPointComponentStates),
                    (current, next) => current | next.State);

                // New is cleared once any image is Available or Completed. Images that are New and
                // Available yield Available, while images that are all New keep New.
                if (recoveryPointState.HasFlag(RecoveryPointComponentStates.Available) || recoveryPointState.HasFlag(RecoveryPointComponentStates.Completed))
                {
                    recoveryPointState &= ~RecoveryPointComponentStates.New;
                }

                return recoveryPointState;
            }
        }

        /// <summary>
        /// Checks the raw record and not VolumeImages, because VolumeImages holds only completed
        /// entries. An empty record gives true.
        /// </summary>
        public bool IsComplete { get { return _recoveryPointDto.VolumeImages.All(vi => vi.TransferState == TransferState.Complete); } }

        public bool IsHidden { get; private set; }

        public bool IsRelocated { get; private set; }

        /// <summary>
        /// This check and the Exchange and Oracle checks below look only at the first image. With
        /// no completed images each of them is false.
        /// </summary>
        public bool IsFromEC2Instance { get { return VolumeImages.Any() && VolumeImages.First().IsEc2Instance; } }

        public bool HasExchangeDatabases { get { return VolumeImages.Any() && VolumeImages.First().HasExchangeMetadata; } }

        public bool ExchangeChecksumChecked
        {
            // True once either outcome flag of the checksum check appears on any image, since
            // State ORs all images together.
            get { return (State & RecoveryPointComponentStates.ChecksumCheckFailed) != 0 || (State & RecoveryPointComponentStates.ChecksumCheckCompleted) != 0; }
        }

        public bool HasOracleDatabases { get { return VolumeImages.Any() && VolumeImages.First().HasOracleMetadata; } }

        public bool OracleIntegrityChecked
        {
            // Same pattern as the checksum check: either outcome flag on any image counts as
            // checked.
            get { return (State & RecoveryPointComponentStates.OracleDataFileIntegrityCheckSucceeded) != 0 || (State & RecoveryPointComponentStates.OracleDataFileIntegrityCheckFailed) != 0; }
        }

        public bool IsFromOrphanedChain { get; private set; }

        public bool IsWriteLocked { get; private set; }

        public bool IsLocked { get; private set; }

        public VolumeImageLockPurposeFlags LockPurposeFlags
        {
            get
            {
                // Union of every image's lock purposes, or None when there are no images.
                return VolumeImages.Aggregate(VolumeImageLockPurposeFlags.None,
                    (current, image) => current | image.LockPurposeFlags);
            }
        }

        public ulong CompletionSize
        {
            get
            {
                // Sums the sizes of entries not yet complete as decimal, which Enumerable.Sum
                // supports, then converts the total to ulong. Pending entries of 10 and 20 give
                // 30, and a fully transferred point gives 0.
                return (ulong)_recoveryPointDto.VolumeImages.Where(vi => vi.TransferState != TransferState.Complete).Sum(vi => (decimal)vi.Size);
            }
        }

        public VolumeImageIdsCollection IncompleteVolumeImages
        {
            get
            {
                // Ids come from the raw record, because incomplete entries have no image object.
                var incompleteVolumeImagesIds = _recoveryPointDto.VolumeImages.Where(vi => vi.TransferState != TransferState.Complete).Select(vi => vi.VolumeImageId);
                return new VolumeImageIdsCollection(incompleteVolumeImagesIds);
            }
        }

        public bool IsReplicated { get; private set; }

        public void SetEncryptionKeyPassphrase(string encryptionKeyPassphrase)
        {
            // A null or empty passphrase is ignored. Only images that expose the internal
            // interface and hold a cloud snapshot receive it; other images are skipped silently.
            if (VolumeImages != null && !string.IsNullOrEmpty(encryptionKeyPassphrase))
            {
                foreach (var volumeImageInternal in VolumeImages.OfType<RecoveryPoints.IVolumeImageInternal>())
                {
                    var cloudVolumeSnapshot = volumeImageInternal.VolumeSnapshot as ICloudVolumeSnapshot;
                    if (cloudVolumeSnapshot != null)
                    {
                        cloudVolumeSnapshot.SetEncryptionKeyPassphrase(encryptionKeyPassphrase);
                    }
                }
            }
        }

        public RecoveryPointInfo GetInfo()
        {
            RecoveryPointStatus status;
            // The checks run in order, and an empty image list satisfies the first All and yields
            // Complete. Images with a previous id give Incremental if all have one, and
            // Incomplete otherwise.
            if (_recoveryPointDto.VolumeImages.All(x => x.PreviousVolumeImageId == null))
            {
                status = RecoveryPointStatus.Complete;
            }
            else if (_recoveryPointDto.VolumeImages.Any(x => x.PreviousVolumeImageId == null))
            {
                status = RecoveryPointStatus.Incomplete;
            }
            else if (_recoveryPointDto.VolumeImages.All(x => x.PreviousVolumeImageId != null))
            {
                status = RecoveryPointStatus.Incremental;
            }
            else
            {
                status = RecoveryPointStatus.Unknown;
            }

            // Only Id, AgentId and Status are filled; the other fields keep their defaults.
            return new RecoveryPointInfo
            {
                Id = Id,
                AgentId = AgentId,
                Status = status
            };
        }

        public RecoveryPointSummaryInfo GetSummaryInfo()
        {
            // Only AgentId is set.
            return new RecoveryPointSummaryInfo
            {
                AgentId = AgentId,
            };
        }

        public IEnumerable<IVolumeImage> GetAllDependentVolumeImages(bool skipIncremental)
        {
            return new IVolumeImage[0];
        }

        public IEnumerable<IVolumeImage> GetOrphanVolumeImages()
        {
            return new IVolumeImage[0];
        }

        public VolumeImageComponentPath GetComponentPath(string path)
        {
            return new VolumeImageComponentPath();
        }

        public void AddImage(IVolumeImage image)
        {
            if (Deleted != null)
            {
                Deleted(this);
            }
            if (VolumeImageAdded != null)
            {
                VolumeImageAdded(null);
            }
            if (VolumeImageDeleted != null)
            {
                VolumeImageDeleted(null);
            }
            throw new NotSupportedException();
        }

        public IEnumerable<IVolumeImageLock> LockImages(VolumeImageLockPurposeFlags lockPurposeFlags)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The volume images of the point are its own (built from the transfer record); they go with it.
        /// </summary>
        public void Dispose()
        {
            foreach (var volumeImage in VolumeImages)
            {
                volumeImage.Dispose();
            }
        }
    }
}
