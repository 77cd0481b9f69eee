namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Linq;
    using System.Threading;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Logging;

    /// <summary>
    /// Builds a new volume image: the snapshot builder of the repository writes the snapshot; committing it makes the
    /// volume image, links it to the images of its volume and adds it to the recovery point catalog. A builder disposed
    /// before it is marked complete takes back what it built: the snapshot not committed is dropped, and a committed
    /// image is deleted.
    /// </summary>
    public abstract class VolumeImageBuilderBase : IVolumeImageBuilderBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly AgentAssociation _agentAssociation;
        private readonly IVolumeImageFactory _volumeImageFactory;

        private IVolumeImage _committedVolumeImage;
        private bool _isComplete;
        private bool _disposed;

        protected VolumeImageBuilderBase(
            IRecoveryPointsStorage recoveryPointsStorage,
            VolumeImageBuilderParameters parameters,
            AgentAssociation agentAssociation,
            IImplementationDependentVolumeSnapshotBuilderBase snapshotBuilder,
            IVolumeImageFactory volumeImageFactory)
        {
            _recoveryPointsStorage = recoveryPointsStorage;
            Parameters = parameters;
            _agentAssociation = agentAssociation;
            SnapshotBuilder = snapshotBuilder;
            _volumeImageFactory = volumeImageFactory;
        }

        public VolumeImageBuilderParameters Parameters { get; private set; }

        /// <summary>
        /// Gets the builder of the snapshot in the repository.
        /// </summary>
        protected IImplementationDependentVolumeSnapshotBuilderBase SnapshotBuilder { get; private set; }

        public void WriteCustomMetadata<T>(string name, T value)
        {
            ThrowIfDisposed();
            SnapshotBuilder.WriteCustomMetadata(name, value);
        }

        public IVolumeImage Commit(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            if (_committedVolumeImage != null)
            {
                throw new InvalidOperationException("The volume image has been committed already.");
            }

            // The image's header (its name, replay info and metadata) is stored with the snapshot, where the image reads it.
            SnapshotBuilder.WriteCustomMetadata("header", Parameters.Header);
            var snapshot = SnapshotBuilder.Commit(cancellationToken);
            var volumeImage = GetVolumeImage(snapshot);

            var volumeImageInternal = volumeImage as IVolumeImageInternal;
            if (volumeImageInternal != null)
            {
                // Links the new image to the image of its volume it is built on (and to any built on it).
                var relatives = _recoveryPointsStorage
                    .FindVolumeImages(x => x.AgentId == volumeImage.AgentId && x.DriverVolumeId == volumeImage.DriverVolumeId && x.RepositoryId == volumeImage.RepositoryId)
                    .ToList();
                volumeImageInternal.ResolveRelatives(relatives);
            }

            if (_recoveryPointsStorage.FindVolumeImage(volumeImage.Id) == null)
            {
                _recoveryPointsStorage.AddVolumeImage(volumeImage);
            }

            _committedVolumeImage = volumeImage;
            _logger.Debug("Volume image '{0}' committed", volumeImage.DisplayName);
            return volumeImage;
        }

        public void MarkComplete(IVolumeImage volumeImage)
        {
            ThrowIfDisposed();
            if (volumeImage == null || !ReferenceEquals(volumeImage, _committedVolumeImage))
            {
                throw new ArgumentException("The volume image is not the one this builder committed.", nameof(volumeImage));
            }

            _isComplete = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets the volume image of the committed snapshot.
        /// </summary>
        protected virtual IVolumeImage GetVolumeImage(IImplementationDependentVolumeSnapshot volumeSnapshot)
        {
            return _volumeImageFactory.Create(Parameters.Repository, _agentAssociation, volumeSnapshot);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing || _disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                if (_committedVolumeImage != null && !_isComplete)
                {
                    // The job that built the image did not finish: the image is taken back.
                    _logger.Warn("Volume image '{0}' was committed but not completed; it is deleted", _committedVolumeImage.DisplayName);
                    var volumeImageInternal = _committedVolumeImage as IVolumeImageInternal;
                    if (volumeImageInternal != null)
                    {
                        volumeImageInternal.Delete(CancellationToken.None, true);
                    }
                }
            }
            finally
            {
                SnapshotBuilder.Dispose();
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
