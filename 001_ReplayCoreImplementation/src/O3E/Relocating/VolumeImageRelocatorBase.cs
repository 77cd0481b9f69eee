/*
 * Copies a mounted volume image into a target repository and commits the copy as a new volume
 * image. RelocateVolumeImageContent must run first: it has the subclass copy the data using the
 * stored callbacks, then copies the custom metadata, a rewritten header and the creation time of
 * the mounted image into the snapshot builder. CommitToStorage then commits that builder, wraps
 * the result as a volume image of the target repository and links it to its relatives. Subclasses
 * supply the builder, the original image, the mount, data copying and disposal.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E;

namespace Replay.Core.Implementation.O3E.Relocating
{
    internal abstract class VolumeImageRelocatorBase : IVolumeImageRelocator, IDisposable
    {
        private readonly Action<uint> _dataWrittenCallback;
        private readonly Action<ulong> _progress;
        private readonly AgentAssociation _agentAssociation;
        private readonly IBufferService _bufferService;
        private readonly IVolumeImageFactory _volumeImageFactory;
        private readonly IO3ERepository _repository;
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        /// <summary>
        /// When true, the header's PreviousImageNumber is set to 0 and relatives are not resolved
        /// on commit; when false, the two reassigned epochs below are written into the header.
        /// </summary>
        private readonly bool _migrateIncrementalAsBase;
        /// <summary>
        /// Written to the header's Number and PreviousImageNumber only when not migrating as base.
        /// </summary>
        private readonly uint _reassignedEpoch;
        private readonly uint _reassignedPreviousEpoch;

        public abstract IO3EVolumeSnapshotRawBuilderRelocation VolumeSnapshotBuilder { get; }
        public abstract IVolumeImage OriginalVolumeImage { get; }
        protected abstract IVolumeImageMount VolumeImageMount { get; }

        protected VolumeImageRelocatorBase(Action<uint> dataWrittenCallback, Action<ulong> progress, AgentAssociation agentAssociation, IO3ERepository repository, IBufferService bufferService, IVolumeImageFactory volumeImageFactory, IRecoveryPointsStorage recoveryPointsStorage, bool migrateIncrementalAsBase, uint reassignedEpoch, uint reassignedPreviousEpoch)
        {
            _dataWrittenCallback = dataWrittenCallback;
            _progress = progress;
            _agentAssociation = agentAssociation;
            _bufferService = bufferService;
            _volumeImageFactory = volumeImageFactory;
            _recoveryPointsStorage = recoveryPointsStorage;
            _migrateIncrementalAsBase = migrateIncrementalAsBase;
            _reassignedEpoch = reassignedEpoch;
            _reassignedPreviousEpoch = reassignedPreviousEpoch;
            _repository = repository;
        }

        protected IBufferService BufferService
        { get { return _bufferService; }}

        protected IO3ERepository TargetRepository
        {
            get { return _repository; }
        }
        
        /// <summary>
        /// Data is migrated before metadata; both write into the same VolumeSnapshotBuilder, which
        /// CommitToStorage later commits.
        /// </summary>
        public void RelocateVolumeImageContent(CancellationToken cancellationToken)
        {
            MigrateData(_dataWrittenCallback, cancellationToken, _progress);
            MigrateMetadata();
        }

        protected abstract void MigrateData(Action<uint> dataFlushedCallback, CancellationToken cancellationToken, Action<ulong> progress);

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Absolutely correct")]
        public IVolumeImageInternal CommitToStorage()
        {
            // Commit is given CancellationToken.None, so this call passes no way to cancel the
            // commit.
            var snapshotInternal = (IO3EVolumeSnapshotInternal)VolumeSnapshotBuilder.Commit(CancellationToken.None);
            var volumeSnapshot = new O3EBasedVolumeSnapshot(snapshotInternal);
            // The factory gets the target repository, not the source, together with the light
            // header read back from the committed snapshot.
            var volumeImage = (IVolumeImageInternal)_volumeImageFactory.Create(_repository, _agentAssociation, volumeSnapshot, snapshotInternal.ReadVolumeImageHeaderLight());
            ResolveVolumeImageRelatives(volumeImage);
            return volumeImage;
        }

        private void MigrateMetadata()
        {
            var backingVolumeImage = (IVolumeImageInternal)VolumeImageMount.VolumeImage;
            // The cast throws InvalidCastException unless the mounted image is backed by a
            // DVM-based snapshot.
            var backingVolumeImageVolumeSnapshot = (RecoveryPoints.ImplementationDependent.Dvm.DvmBasedVolumeSnapshot)backingVolumeImage.VolumeSnapshot;
            var backingFileVersion = backingVolumeImageVolumeSnapshot.FileVersion;
            // Every custom metadata key of the backing file version is copied with its value
            // unchanged.
            foreach (var customMetadataName in ((IFileVersion)backingFileVersion).GetCustomMetadataKeys())    //Doing cast here, because otherwise Resharper goes berserk
            {
                var value = backingFileVersion.ReadCustomMetadata<object>(customMetadataName);
                VolumeSnapshotBuilder.WriteCustomMetadata(customMetadataName, value);
            }
            var volumeImageHeader = backingVolumeImage.ReadHeader();
            // As a base, Number keeps its source value and only the previous link is cleared;
            // otherwise both numbers are replaced, e.g. epochs 7 and 6 give Number 7 and
            // PreviousImageNumber 6.
            if(_migrateIncrementalAsBase)
                volumeImageHeader.ReplayInfo.PreviousImageNumber = 0;
            else
            {
                volumeImageHeader.ReplayInfo.Number = _reassignedEpoch;
                volumeImageHeader.ReplayInfo.PreviousImageNumber = _reassignedPreviousEpoch;
            }
            VolumeSnapshotBuilder.WriteCustomMetadata("header", volumeImageHeader);
            // The new snapshot keeps the backing file version's creation time.
            VolumeSnapshotBuilder.ExplicitlySetCreationTime(backingFileVersion.Created);
        }

        private void ResolveVolumeImageRelatives(IVolumeImageInternal volumeImage)
        {
            if (!_migrateIncrementalAsBase)
            {
                // Candidates are all volume images in the repository's recovery points whose
                // DriverVolumeId matches the new image.
                var allImages = _recoveryPointsStorage.QueryRecoveryPoints(_repository, false).Values.SelectMany(x => x.VolumeImages).Where(x => x.DriverVolumeId == volumeImage.DriverVolumeId).ToList();
                volumeImage.ResolveRelatives(allImages);
                if (volumeImage.PreviousImage != null)
                {
                    var previousImg = (VolumeImage)volumeImage.PreviousImage;
                    // The new image is added to the list so that the previous image's relatives
                    // are resolved against it as well.
                    allImages.Add(volumeImage);
                    previousImg.ResolveRelatives(allImages);
                }
            }
        }

        /// <summary>
        /// Subclasses release their builder, mount or other resources here.
        /// </summary>
        protected abstract void Dispose(bool disposing);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
