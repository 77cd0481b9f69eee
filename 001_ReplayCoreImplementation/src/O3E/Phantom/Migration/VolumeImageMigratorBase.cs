/*
 * Holds the shared state and the fixed two-step sequence of a volume image migration. Subclasses
 * supply the data copy, the mount and the snapshot builder. This base copies custom metadata and
 * an adjusted header into that builder, then commits the builder into a new volume image.
 * CommitToStorage commits the same builder that MigrateVolumeImageContent fills. The
 * incremental-as-base flag decides both the header numbers written and whether relatives are
 * resolved after commit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;
using Replay.Core.Implementation.Replication.VolumeImage;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
    internal abstract class VolumeImageMigratorBase : IVolumeImageMigrator
    {
        private readonly Action<uint> _dataWrittenCallback;
        private readonly Action<ulong> _progress;
        private readonly AgentAssociation _agentAssociation;
        private readonly IBufferService _bufferService;
        private readonly IVolumeImageFactory _volumeImageFactory;
        private readonly IO3ERepository _repository;
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly bool _migrateIncrementalAsBase;
        private readonly uint _reassignedEpoch;
        private readonly uint _reassignedPreviousEpoch;
        private readonly uint _reassignedRestoredEpoch;

        protected VolumeImageMigratorBase(Action<uint> dataWrittenCallback, Action<ulong> progress,
            AgentAssociation agentAssociation, IO3ERepository repository, IBufferService bufferService,
            IVolumeImageFactory volumeImageFactory, IRecoveryPointsStorage recoveryPointsStorage,
            bool migrateIncrementalAsBase, uint reassignedEpoch, uint reassignedPreviousEpoch, uint reassignedRestoredEpoch)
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
            _reassignedRestoredEpoch = reassignedRestoredEpoch;
            _repository = repository;
        }

        protected IBufferService BufferService
        {
            get { return _bufferService; }
        }

        protected IO3ERepository TargetRepository
        {
            get { return _repository; }
        }

        public abstract IO3EVolumeSnapshotRawBuilderMigration VolumeSnapshotBuilder { get; }

        public abstract IVolumeImage OriginalVolumeImage { get; }

        protected abstract IVolumeImageMount VolumeImageMount { get; }

        /// <summary>
        /// Data goes in first and metadata second, both into the subclass's VolumeSnapshotBuilder.
        /// </summary>
        public void MigrateVolumeImageContent(CancellationToken cancellationToken)
        {
            MigrateData(_dataWrittenCallback, cancellationToken, _progress);
            MigrateMetadata();
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Absolutely correct")]
        public IVolumeImageInternal CommitToStorage()
        {
            var migratedSnapshot = (IO3EVolumeSnapshotInternal)VolumeSnapshotBuilder.Commit(CancellationToken.None);
            var store = new O3EBasedVolumeSnapshot(migratedSnapshot);
            var vi =
                (IVolumeImageInternal)
                _volumeImageFactory.Create(_repository, _agentAssociation, store, migratedSnapshot.ReadVolumeImageHeaderLight());

            ResolveVolumeImageRelatives(vi);
            migratedSnapshot.MarkHolistic();

            return vi;
        }

        protected abstract void MigrateData(Action<uint> dataFlushedCallback, CancellationToken cancellationToken, Action<ulong> progress);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// The source image must be DVM-based; otherwise these casts throw InvalidCastException.
        /// </summary>
        private void MigrateMetadata()
        {
            var originalImage = (IVolumeImageInternal)VolumeImageMount.VolumeImage;
            var originalVolumeSnapshot = (DvmBasedVolumeSnapshot)originalImage.VolumeSnapshot;
            IFileVersionInternal store = originalVolumeSnapshot.FileVersion;

            // Every custom metadata key of the source file version is copied as an untyped object.
            foreach (var metadataKey in store.GetCustomMetadataKeys())
            {
                object rawValue = store.ReadCustomMetadata<object>(metadataKey);
                VolumeSnapshotBuilder.WriteCustomMetadata(metadataKey, rawValue);
            }

            VolumeImageHeader header = originalImage.ReadHeader();
            // As a base, the image keeps its own number but loses its predecessor. Otherwise the
            // number, previous number and restored number are all replaced by the reassigned
            // epochs.
            if (_migrateIncrementalAsBase)
            {
                header.ReplayInfo.PreviousImageNumber = 0;
            }
            else
            {
                header.ReplayInfo.Number = _reassignedEpoch;
                header.ReplayInfo.PreviousImageNumber = _reassignedPreviousEpoch;
                header.ReplayInfo.RestoredImageNumber = _reassignedRestoredEpoch;
            }

            // Written after the copy loop, carrying the adjusted numbers. The creation time is
            // taken from the source file version.
            VolumeSnapshotBuilder.WriteCustomMetadata("header", header);
            VolumeSnapshotBuilder.ExplicitlySetCreationTime(store.Created);
        }

        private void ResolveVolumeImageRelatives(IVolumeImageInternal volumeImage)
        {
            // A base image gets no relatives. Otherwise the new image is linked against every
            // image with the same driver volume id. Its predecessor is then re-resolved with the
            // new image added to the list.
            if (!_migrateIncrementalAsBase)
            {
                List<IVolumeImage> knownImages =
                    _recoveryPointsStorage.QueryRecoveryPoints(_repository, false)
                                          .Values.SelectMany(x => x.VolumeImages)
                                          .Where(x => x.DriverVolumeId == volumeImage.DriverVolumeId)
                                          .ToList();

                volumeImage.ResolveRelatives(knownImages);
                if (volumeImage.PreviousImage != null)
                {
                    var previousImage = (VolumeImage)volumeImage.PreviousImage;
                    knownImages.Add(volumeImage);
                    previousImage.ResolveRelatives(knownImages);
                }
            }
        }
    }
}
