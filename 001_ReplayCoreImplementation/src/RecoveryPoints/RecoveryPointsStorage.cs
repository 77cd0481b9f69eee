/*
 * Keeps an in-memory catalog of volume images keyed by image id and of recovery points keyed by
 * recovery point id, attaching each added image to the point for its repository, agent and
 * creation time and creating that point through the factory when none exists yet. All three
 * collections are read and changed under one lock, and most queries copy the visible entries into
 * a list first, so their filters run on a snapshot. Hiding a repository only records its id, which
 * lookups then consult; RemoveForRepository drops its entries and that mark together. The catalog
 * subscribes to each point's own deletion events to keep its indexes current, then raises its own
 * events once the lock is released.
 */
namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Repositories;
    using Replay.Core.Contracts.CloudStorage;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Repositories;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// The catalog of the recovery points the Core knows of. Volume images are added to it (by the loaders of the
    /// repositories and by the builders of new images) and gathered into recovery points by agent, repository and
    /// creation time. The recovery points of a hidden repository stay in the catalog but are left out of its answers.
    /// </summary>
    public sealed class RecoveryPointsStorage : IRecoveryPointsStorage
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Builds the recovery point object for the first image of a new repository, agent and time
        /// combination.
        /// </summary>
        private readonly IRecoveryPointsFactory _recoveryPointsFactory;

        /// <summary>
        /// Guards the three collections below; no event is raised while it is held.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Lookups use the id from RecoveryPoint.MakeRecoveryPointId, but entries are added under
        /// recoveryPoint.Id, so the factory's points must carry that same id for images of one time
        /// to share a single point.
        /// </summary>
        private readonly Dictionary<string, IRecoveryPoint> _recoveryPoints = new Dictionary<string, IRecoveryPoint>();

        /// <summary>
        /// Holds images of hidden repositories too; they are filtered out on read, not removed.
        /// </summary>
        private readonly Dictionary<string, IVolumeImage> _volumeImages = new Dictionary<string, IVolumeImage>();

        /// <summary>
        /// Adding an id twice has no extra effect, so one ShowForRepository call undoes any number
        /// of hides.
        /// </summary>
        private readonly HashSet<Guid> _hiddenRepositories = new HashSet<Guid>();

        public RecoveryPointsStorage(IRecoveryPointsFactory recoveryPointsFactory)
        {
            _recoveryPointsFactory = recoveryPointsFactory;
        }

        public event EventHandler<RecoveryPointEventArgs> RecoveryPointAdded;

        public event EventHandler<RecoveryPointEventArgs> RecoveryPointAddedToStorage;

        public event EventHandler<RecoveryPointEventArgs> RecoveryPointDeleted;

        public event EventHandler<VolumeImageEventArgs> VolumeImageDeleted;

        /// <summary>
        /// Gathers images through the visible recovery points rather than from _volumeImages, and
        /// returns a copied list.
        /// </summary>
        public IEnumerable<IVolumeImage> VolumeImages
        {
            get { return GetVisibleRecoveryPoints().SelectMany(x => x.VolumeImages).ToList(); }
        }

        /// <summary>
        /// Events fire only when the image created a new recovery point; an image joining an
        /// existing point raises nothing, and raiseEvents set to false suppresses even the
        /// new-point events.
        /// </summary>
        public void AddVolumeImage(IVolumeImage volumeImage, bool raiseEvents = true)
        {
            if (volumeImage == null)
            {
                throw new ArgumentNullException(nameof(volumeImage));
            }

            IRecoveryPoint recoveryPoint;
            bool isNew = false;

            lock (_lock)
            {
                var recoveryPointId = RecoveryPoint.MakeRecoveryPointId(volumeImage.RepositoryId, volumeImage.AgentId, volumeImage.UtcCreatedTimestamp);
                if (!_recoveryPoints.TryGetValue(recoveryPointId, out recoveryPoint))
                {
                    // The catalog subscribes at creation so that later deletions inside the point
                    // come back to it and update its indexes.
                    recoveryPoint = _recoveryPointsFactory.Create(volumeImage.AgentId, volumeImage.RepositoryId, volumeImage.UtcCreatedTimestamp);
                    recoveryPoint.VolumeImageDeleted += OnVolumeImageDeleted;
                    recoveryPoint.Deleted += OnRecoveryPointDeleted;
                    _recoveryPoints.Add(recoveryPoint.Id, recoveryPoint);
                    isNew = true;
                }

                // The image is stamped with its point's id before being added, so the point and
                // the image agree on their link.
                volumeImage.RecoveryPointId = recoveryPoint.Id;
                recoveryPoint.AddImage(volumeImage);
                // The indexer overwrites, so re-adding an image with the same id replaces the old
                // entry instead of throwing as Add would.
                _volumeImages[volumeImage.Id] = volumeImage;
            }

            _logger.Debug("Volume image '{0}' added to recovery point '{1}'", volumeImage.DisplayName, recoveryPoint.Id);

            // RecoveryPointAdded is raised before RecoveryPointAddedToStorage, each through Raise
            // so a failing listener is only logged.
            if (raiseEvents && isNew)
            {
                Raise(RecoveryPointAdded, recoveryPoint);
                Raise(RecoveryPointAddedToStorage, recoveryPoint);
            }
        }

        /// <summary>
        /// Points are left out when their repository is hidden or the point itself reports
        /// IsHidden; with includeUnprotected false, orphaned-chain points go too, and with
        /// includeUnreadable false, only complete points remain.
        /// </summary>
        public IRecoveryPointsDictionary<IRecoveryPoint> QueryRecoveryPoints(Guid agentId, bool includeUnprotected = true, bool includeUnreadable = true)
        {
            return GetVisibleRecoveryPoints()
                .Where(x => x.AgentId == agentId && !x.IsHidden)
                .Where(x => includeUnprotected || !x.IsFromOrphanedChain)
                .Where(x => includeUnreadable || x.IsComplete)
                .ToDictionary(x => x.Id)
                .ToRecoveryPointsDictionary();
        }

        public IRecoveryPointsDictionary<IRecoveryPoint> QueryRecoveryPoints(IRepository repository, bool includeUnprotected = true)
        {
            return GetVisibleRecoveryPoints()
                .Where(x => x.RepositoryId == repository.Id && !x.IsHidden)
                .Where(x => includeUnprotected || !x.IsFromOrphanedChain)
                .ToDictionary(x => x.Id)
                .ToRecoveryPointsDictionary();
        }

        /// <summary>
        /// Ignores both the hidden-repository set and the points' own IsHidden flag, and builds its
        /// result while still holding the lock.
        /// </summary>
        public IRecoveryPointsDictionary<IRecoveryPoint> QueryRecoveryPointsIncludingHidden(IRepository repository)
        {
            lock (_lock)
            {
                return _recoveryPoints.Values
                    .Where(x => x.RepositoryId == repository.Id)
                    .ToDictionary(x => x.Id)
                    .ToRecoveryPointsDictionary();
            }
        }

        /// <summary>
        /// A point counts as cloud when any of its images lives in a cloud repository; points that
        /// are not ICloudRecoveryPoint are dropped by OfType. Unlike QueryRecoveryPoints, the
        /// IsHidden flag is not checked.
        /// </summary>
        public IRecoveryPointsDictionary<ICloudRecoveryPoint> QueryCloudRecoveryPoints(Guid agentId)
        {
            return GetVisibleRecoveryPoints()
                .Where(x => x.AgentId == agentId && IsCloud(x))
                .OfType<ICloudRecoveryPoint>()
                .ToDictionary(x => x.Id)
                .ToRecoveryPointsDictionary();
        }

        /// <summary>
        /// Throws RecoveryPointNotFoundException for a null or empty id, an unknown id, or a point
        /// in a hidden repository.
        /// </summary>
        public IRecoveryPoint GetRecoveryPoint(string recoveryPointId, bool includeVolumes = true)
        {
            var recoveryPoint = FindRecoveryPoint(recoveryPointId, includeVolumes);
            if (recoveryPoint == null)
            {
                throw new RecoveryPointNotFoundException(SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.RecoveryPointNotFound, recoveryPointId));
            }

            return recoveryPoint;
        }

        /// <summary>
        /// Same lookup as GetRecoveryPoint, but returns null instead of throwing.
        /// </summary>
        public IRecoveryPoint SafeGetRecoveryPoint(string recoveryPointId, bool fill = true)
        {
            return FindRecoveryPoint(recoveryPointId, fill);
        }

        /// <summary>
        /// A null or empty id returns null without taking the lock; a point in a hidden repository
        /// is reported as absent.
        /// </summary>
        public IRecoveryPoint FindRecoveryPoint(string recoveryPointId, bool includeVolumes)
        {
            if (string.IsNullOrEmpty(recoveryPointId))
            {
                return null;
            }

            lock (_lock)
            {
                IRecoveryPoint recoveryPoint;
                return _recoveryPoints.TryGetValue(recoveryPointId, out recoveryPoint) && !_hiddenRepositories.Contains(recoveryPoint.RepositoryId)
                    ? recoveryPoint
                    : null;
            }
        }

        /// <summary>
        /// A missing point, a point of another agent, and a point that is not cloud all raise the
        /// same exception, so callers cannot tell these cases apart.
        /// </summary>
        public ICloudRecoveryPoint GetCloudRecoveryPoint(Guid agentId, string recoveryPointId, bool includeVolumes = true, bool isRootCloudRecoveryPoint = false)
        {
            var recoveryPoint = FindRecoveryPoint(recoveryPointId, includeVolumes) as ICloudRecoveryPoint;
            if (recoveryPoint == null || recoveryPoint.AgentId != agentId || !IsCloud(recoveryPoint))
            {
                throw new RecoveryPointNotFoundException(SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.RecoveryPointNotFound, recoveryPointId));
            }

            return recoveryPoint;
        }

        /// <summary>
        /// Returns the newest visible cloud point of the agent by creation time, or null when the
        /// agent has none.
        /// </summary>
        public IRecoveryPoint FindLastCloudRecoveryPoint(Guid agentId)
        {
            return QueryCloudRecoveryPoints(agentId).Values.OrderByDescending(x => x.UtcCreateTimestamp).FirstOrDefault();
        }

        /// <summary>
        /// Mirrors FindRecoveryPoint for images: empty ids and images of hidden repositories give
        /// null.
        /// </summary>
        public IVolumeImage FindVolumeImage(string volumeImageId)
        {
            if (string.IsNullOrEmpty(volumeImageId))
            {
                return null;
            }

            lock (_lock)
            {
                IVolumeImage volumeImage;
                return _volumeImages.TryGetValue(volumeImageId, out volumeImage) && !_hiddenRepositories.Contains(volumeImage.RepositoryId)
                    ? volumeImage
                    : null;
            }
        }

        /// <summary>
        /// When several visible images match, the first in snapshot order is returned, not the
        /// newest.
        /// </summary>
        public IVolumeImage FindVolumeImage(Guid agentId, Guid driverVolumeId, uint epochNumber, Guid repositoryId)
        {
            return FindVolumeImages(x => x.AgentId == agentId && x.DriverVolumeId == driverVolumeId && x.EpochNumber == epochNumber && x.RepositoryId == repositoryId)
                .FirstOrDefault();
        }

        public IVolumeImage FindVolumeImageByReallyUniqueId(string reallyUniqueId)
        {
            return FindVolumeImages(x => x.ReallyUniqueId == reallyUniqueId).FirstOrDefault();
        }

        /// <summary>
        /// Cloud-ness is judged by the image's RepositoryInfo; an image whose RepositoryInfo is
        /// null never counts.
        /// </summary>
        public IVolumeImage FindCloudVolumeImage(string volumeImageId)
        {
            var volumeImage = FindVolumeImage(volumeImageId);
            return volumeImage != null && IsCloud(volumeImage) ? volumeImage : null;
        }

        public IVolumeImage FindCloudVolumeImage(Guid agentId, Guid driverVolumeId, uint epochNumber, Guid repositoryId)
        {
            var volumeImage = FindVolumeImage(agentId, driverVolumeId, epochNumber, repositoryId);
            return volumeImage != null && IsCloud(volumeImage) ? volumeImage : null;
        }

        public IEnumerable<IVolumeImage> FindVolumeImages(Guid driverVolumeId)
        {
            return FindVolumeImages(x => x.DriverVolumeId == driverVolumeId);
        }

        /// <summary>
        /// The predicate runs on a copied list outside the lock, so it may call back into the
        /// catalog.
        /// </summary>
        public IEnumerable<IVolumeImage> FindVolumeImages(Func<IVolumeImage, bool> predicate)
        {
            return GetVisibleVolumeImages().Where(predicate).ToList();
        }

        /// <summary>
        /// Example: three images with the same agent, volume, epoch and repository created at t1
        /// &lt; t2 &lt; t3 yield the t2 and t3 images, while a group of one yields nothing. The
        /// repository is part of the key, so one epoch stored in two repositories is not a
        /// duplicate, and with equal timestamps the stable OrderBy keeps whichever image comes
        /// first in the snapshot.
        /// </summary>
        public IEnumerable<IVolumeImage> FindDuplicatedVolumeImages(Func<IVolumeImage, bool> predicate)
        {
            // The oldest image of each agent, volume and epoch is the original; the others are its duplicates.
            return GetVisibleVolumeImages()
                .Where(predicate)
                .GroupBy(x => new { x.AgentId, x.DriverVolumeId, x.EpochNumber, x.RepositoryId })
                .Where(x => x.Count() > 1)
                .SelectMany(x => x.OrderBy(y => y.UtcCreatedTimestamp).Skip(1))
                .ToList();
        }

        /// <summary>
        /// VolumeName is compared with Equals, so a match follows that type's equality; the result
        /// is the newest image, or null.
        /// </summary>
        public IVolumeImage GetLatestVolumeImageForAgent(Guid agentId, VolumeName volumeName)
        {
            return GetVisibleVolumeImages()
                .Where(x => x.AgentId == agentId && Equals(x.VolumeName, volumeName))
                .OrderByDescending(x => x.UtcCreatedTimestamp)
                .FirstOrDefault();
        }

        public bool AgentHasRecoveryPoints(Guid agentId)
        {
            return GetVisibleRecoveryPoints().Any(x => x.AgentId == agentId);
        }

        /// <summary>
        /// Comparison ignores case; a null key id matches images whose EncryptionKeyId is also
        /// null.
        /// </summary>
        public bool HasEncryptionKey(string encryptionKeyId)
        {
            return GetVisibleVolumeImages().Any(x => string.Equals(x.EncryptionKeyId, encryptionKeyId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlike AgentHasRecoveryPoints, this counts points of hidden repositories as well.
        /// </summary>
        public bool RepositoryHasRecoveryPoints(Guid repositoryId)
        {
            lock (_lock)
            {
                return _recoveryPoints.Values.Any(x => x.RepositoryId == repositoryId);
            }
        }

        /// <summary>
        /// Only marks the repository: nothing is removed and no event is raised, so
        /// ShowForRepository restores every entry as it was.
        /// </summary>
        public void HideForRepository(Guid repositoryId)
        {
            lock (_lock)
            {
                _hiddenRepositories.Add(repositoryId);
            }

            _logger.Info("Recovery points of repository '{0}' are hidden", repositoryId);
        }

        public void ShowForRepository(Guid repositoryId)
        {
            lock (_lock)
            {
                _hiddenRepositories.Remove(repositoryId);
            }

            _logger.Info("Recovery points of repository '{0}' are shown", repositoryId);
        }

        /// <summary>
        /// Handlers are unsubscribed before removal so later deletions from these points no longer
        /// reach the catalog; the hide mark is cleared so a reloaded repository is visible again.
        /// </summary>
        public void RemoveForRepository(Guid repositoryId)
        {
            List<IRecoveryPoint> removed;
            lock (_lock)
            {
                removed = _recoveryPoints.Values.Where(x => x.RepositoryId == repositoryId).ToList();
                foreach (var recoveryPoint in removed)
                {
                    recoveryPoint.VolumeImageDeleted -= OnVolumeImageDeleted;
                    recoveryPoint.Deleted -= OnRecoveryPointDeleted;
                    _recoveryPoints.Remove(recoveryPoint.Id);
                    foreach (var volumeImage in recoveryPoint.VolumeImages)
                    {
                        _volumeImages.Remove(volumeImage.Id);
                    }
                }

                _hiddenRepositories.Remove(repositoryId);
            }

            _logger.Info(string.Format(CultureInfo.InvariantCulture, "{0} recovery points of repository '{1}' removed from the catalog", removed.Count, repositoryId));

            foreach (var recoveryPoint in removed)
            {
                // One RecoveryPointDeleted per removed point, raised outside the lock; no
                // VolumeImageDeleted is raised for the removed images.
                Raise(RecoveryPointDeleted, recoveryPoint);
            }
        }

        private static bool IsCloud(IRecoveryPoint recoveryPoint)
        {
            return recoveryPoint.VolumeImages.Any(IsCloud);
        }

        /// <summary>
        /// Images with no RepositoryInfo are treated as not cloud.
        /// </summary>
        private static bool IsCloud(IVolumeImage volumeImage)
        {
            return volumeImage.RepositoryInfo != null && volumeImage.RepositoryInfo.RepositoryType == RepositoryType.Cloud;
        }

        /// <summary>
        /// The copy is made under the lock so callers can filter and enumerate it while other
        /// threads change the catalog.
        /// </summary>
        private List<IRecoveryPoint> GetVisibleRecoveryPoints()
        {
            lock (_lock)
            {
                return _recoveryPoints.Values.Where(x => !_hiddenRepositories.Contains(x.RepositoryId)).ToList();
            }
        }

        private List<IVolumeImage> GetVisibleVolumeImages()
        {
            lock (_lock)
            {
                return _volumeImages.Values.Where(x => !_hiddenRepositories.Contains(x.RepositoryId)).ToList();
            }
        }

        /// <summary>
        /// Only the catalog's image index changes here. The handler is invoked directly rather than
        /// through Raise, so a listener's exception goes back to the recovery point that raised the
        /// deletion.
        /// </summary>
        private void OnVolumeImageDeleted(IVolumeImage volumeImage)
        {
            lock (_lock)
            {
                _volumeImages.Remove(volumeImage.Id);
            }

            var handler = VolumeImageDeleted;
            if (handler != null)
            {
                handler(this, new VolumeImageEventArgs(volumeImage));
            }
        }

        /// <summary>
        /// Only the point's own entry is removed here; its images leave _volumeImages through
        /// OnVolumeImageDeleted.
        /// </summary>
        private void OnRecoveryPointDeleted(IRecoveryPoint recoveryPoint)
        {
            lock (_lock)
            {
                recoveryPoint.VolumeImageDeleted -= OnVolumeImageDeleted;
                recoveryPoint.Deleted -= OnRecoveryPointDeleted;
                _recoveryPoints.Remove(recoveryPoint.Id);
            }

            Raise(RecoveryPointDeleted, recoveryPoint);
        }

        /// <summary>
        /// A null handler means no listeners. Each listener receives its own RecoveryPointEventArgs
        /// instance, and any exception it throws is logged and swallowed.
        /// </summary>
        private void Raise(EventHandler<RecoveryPointEventArgs> handler, IRecoveryPoint recoveryPoint)
        {
            if (handler == null)
            {
                return;
            }

            // One failing listener must not keep the others from hearing of the change.
            foreach (EventHandler<RecoveryPointEventArgs> listener in handler.GetInvocationList())
            {
                try
                {
                    listener(this, new RecoveryPointEventArgs(recoveryPoint));
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, "A listener of the recovery point catalog failed on '{0}'", recoveryPoint.Id);
                }
            }
        }
    }
}
