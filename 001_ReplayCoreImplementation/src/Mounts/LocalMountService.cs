/*
 * Tracks the volumes that the virtual disk driver has mounted locally and links each one back to
 * its volume image and recovery point. It lists, mounts, dismounts and validates those mounts.
 * Each query starts from the driver's current mount list and resolves every mount through
 * FindVolumeImageForVDiskMount and then FindRecoveryPointVolumeImage, wrapping the results in a
 * LocalMount. Two concurrent caches, filled by the provider's deletion events, let mounts of
 * deleted volume images and recovery points still be resolved until they are dismounted or their
 * repository is cleaned. New mounts are never mounted here directly: StartMount validates the
 * request, raises an event and queues a background job. On Initialize, mounts left over from a
 * dirty shutdown are dismounted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Mounts;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.LocalMount;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.ServiceHost.Implementation.Services;
using Environment = System.Environment;
using ReplayLogger = Replay.Logging.ILogger;
using ReplayLoggerFactory = Replay.Logging.LoggerFactory;

namespace Replay.Core.Implementation.Mounts
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok")]
    [DependsOnService(typeof(IDvmRepositoryService))]
    [DependsOnService(typeof(Replay.Core.Contracts.O3E.IO3ERepositoryService))]
    [DependsOnService(typeof(Replay.Core.Contracts.O3E.Phantom.IO3ERepositoryService))]
    [DependsOnService(typeof(IReplayEngineService))]
    public sealed class LocalMountService : BaseService, ILocalMountService
    {
        /// <summary>
        /// Resolves under the machine-wide application data folder; on a typical Windows install
        /// that is C:\ProgramData\AppRecovery\MountPoints. GetMountOptions hands it to callers as
        /// the default base path.
        /// </summary>
        public static readonly string DefaultMountPointBasePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AppRecovery\\MountPoints");
        private static readonly ReplayLogger _logger = ReplayLoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Volume images reported as deleted, keyed by volume image id. Entries stay until
        /// DismountAll clears them all or CleanForRepository removes those of one repository.
        /// </summary>
        private readonly ConcurrentDictionary<string, IVolumeImage> _deletedVolumeImages = new ConcurrentDictionary<string, IVolumeImage>();
        /// <summary>
        /// Recovery points reported as deleted, keyed by recovery point id. They are used as a
        /// fallback when the provider can no longer return a mounted image's recovery point.
        /// </summary>
        private readonly ConcurrentDictionary<string, IRecoveryPoint> _deletedRecoveryPoints = new ConcurrentDictionary<string, IRecoveryPoint>();
        private readonly IVirtualDiskDriverService _virtualDiskDriverService;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IRepositoryServiceEventsProvider _repositoryServiceEventsProvider;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IEventGenerator _eventGenerator;
        private readonly IVolumeImageMountabilityValidator _volumeImageMountabilityValidator;
        private readonly IRecoveryPointLockedKeysSelector _recoveryPointLockedKeysSelector;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly IMetadataCacheService _metadataCacheService;

        /// <summary>
        /// Subscribes to repository deletion and to volume image and recovery point deletion, so
        /// the handlers stay attached to those providers until Dispose detaches them.
        /// </summary>
        public LocalMountService(
            IVirtualDiskDriverService virtualDiskDriverService,
            IRecoveryPointsProvider recoveryPointsProvider,
            IBackgroundJobService backgroundJobService,
            IEventGenerator eventGenerator,
            IWmiWrapperFactory wmiWrapperFactory,
            IVolumeImageMountabilityValidator volumeImageMountabilityValidator,
            IRepositoryServiceEventsProvider repositoryServiceEventsProvider,
            IRecoveryPointLockedKeysSelector recoveryPointLockedKeysSelector,
            ICoreSettingsService coreSettingsService,
            IMetadataCacheService metadataCacheService)
        {
            _virtualDiskDriverService = virtualDiskDriverService;
            _recoveryPointsProvider = recoveryPointsProvider;
            _backgroundJobService = backgroundJobService;
            _wmiWrapperFactory = wmiWrapperFactory;
            _eventGenerator = eventGenerator;
            _volumeImageMountabilityValidator = volumeImageMountabilityValidator;
            _repositoryServiceEventsProvider = repositoryServiceEventsProvider;
            _recoveryPointLockedKeysSelector = recoveryPointLockedKeysSelector;

            _repositoryServiceEventsProvider.DeleteRepositoryStarted += OnDeleteRepositoryStarted;

            _coreSettingsService = coreSettingsService;
            _metadataCacheService = metadataCacheService;

            _recoveryPointsProvider.VolumeImageDeleted += OnVolumeImageDeleted;
            _recoveryPointsProvider.RecoveryPointDeleted += OnRecoveryPointDeleted;
        }

        /// <summary>
        /// Runs the dirty-shutdown cleanup once when the service starts, before any mount is
        /// queried.
        /// </summary>
        public override void Initialize()
        {
            DismountCorruptedMounts();
        }

        public MountOptions GetMountOptions()
        {
            return new MountOptions
            {
                DefaultMountPointBasePath = DefaultMountPointBasePath
            };
        }

        /// <inheritdoc />
        public IEnumerable<ILocalMount> GetMounts()
        {
            // false is passed here as in every other call to the driver in this class.
            IEnumerable<IVirtualDiskDriverMount> vdiskMounts = _virtualDiskDriverService.GetMounts(false);
            
            var result = new List<ILocalMount>();

            // Every driver mount is returned, even when no volume image can be found; in that case
            // LocalMount receives null for both the image and the recovery point.
            foreach (IVirtualDiskDriverMount vdiskMount in vdiskMounts)
            {
                IVolumeImage volumeImage = FindVolumeImageForVDiskMount(vdiskMount);

                result.Add(new LocalMount(vdiskMount, volumeImage, FindRecoveryPointVolumeImage(volumeImage), _wmiWrapperFactory, null));
            }

            return result;
        }
        
        /// <inheritdoc />
        public IEnumerable<ILocalMount> GetMounts(Guid agentId)
        {
            var result = new List<ILocalMount>();

            foreach (IVirtualDiskDriverMount vdiskMount in _virtualDiskDriverService.GetMounts(false))
            {
                IVolumeImage volumeImage = FindVolumeImageForVDiskMount(vdiskMount);

                if (volumeImage != null && volumeImage.AgentId == agentId)
                {
                    result.Add(new LocalMount(vdiskMount, volumeImage, FindRecoveryPointVolumeImage(volumeImage), _wmiWrapperFactory, null));
                }
            }

            return result;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We have to try to dismaunt all and don't throw on first only volume.")]
        public void DismountAll()
        {
            // GetMounts returns a List, so the two enumerations below see the same mounts.
            IEnumerable<ILocalMount> mounts = GetMounts();
            try
            {
                var failedDismounts = new List<Exception>();

                // Every mount is tried, even after a failure, and the errors are collected so that
                // one stuck volume does not leave the rest mounted.
                foreach (ILocalMount mount in mounts)
                {
                    try
                    {
                        mount.Dismount();
                    }
                    catch (Exception ex)
                    {
                        _logger.DebugException(ex, "Failed to dismount volume.");
                        failedDismounts.Add(ex);
                    }
                }

                // The exception is thrown only after all attempts, and only when at least one
                // failed; the summary event is then skipped.
                if (failedDismounts.Any())
                {
                    throw new AggregateException(failedDismounts);
                }

                // With nothing to dismount, no event is raised and only a debug line is logged.
                if (!mounts.Any())
                {
                    _logger.Debug("There is no recovery points for dismount");
                }
                else
                {
                    _eventGenerator.GenerateEvent<DismountAllRecoveryPointsOnCoreEvent, LocalDismountEventDetailsInfo>(
                        new LocalDismountEventDetailsInfo());
                }
            }
            finally
            {
                _virtualDiskDriverService.DismountAll();

                _deletedVolumeImages.Clear();
                _deletedRecoveryPoints.Clear();
            }
        }

        /// <summary>
        /// There is no per-mount error handling here: the first failing Dismount stops the loop and
        /// no event is raised. When no mounts match, the agent event is still raised.
        /// </summary>
        public void DismountAll(Guid agentId)
        {
            foreach (ILocalMount mount in GetMounts(agentId))
            {
                mount.Dismount();
            }
            _eventGenerator.GenerateEvent<DismountAllRecoveryPointsForAgentEvent, LocalDismountEventDetailsInfo>(
                new LocalDismountEventDetailsInfo(agentId));
        }

        /// <summary>
        /// Repository cleanup runs in finally, so the deleted caches drop this repository's entries
        /// even when a dismount throws.
        /// </summary>
        public void DismountAllForRepository(Guid repositoryId)
        {
            try
            {
                IEnumerable<ILocalMount> mounts = GetMountsForRepository(repositoryId);

                foreach (ILocalMount mount in mounts)
                {
                    mount.Dismount();
                }
            }
            finally
            {
                CleanForRepository(repositoryId);
            }
        }

        /// <summary>
        /// A mount is matched by its virtual volume name. SingleOrDefault also throws
        /// InvalidOperationException if more than one mount has that name. The dismount event is
        /// raised only after Dismount returns normally.
        /// </summary>
        public void Dismount(VolumeName mountedVolumeName)
        {
            IVirtualDiskDriverMount vdiskMount = _virtualDiskDriverService.GetMounts(false)
                .SingleOrDefault(m => m.VirtualVolumeName == mountedVolumeName);
            if (vdiskMount == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Mounted volume '{0}' not found", mountedVolumeName));
            }

            IVolumeImage volumeImage = FindVolumeImageForVDiskMount(vdiskMount);
            var localMount = new LocalMount(vdiskMount, volumeImage, FindRecoveryPointVolumeImage(volumeImage), _wmiWrapperFactory, null);

            localMount.Dismount();

            NotifyLocalMountDismounted(localMount);
        }

        /// <summary>
        /// Validation happens in order: request checks, then the orphan check, then the event, and
        /// only after that is the job queued. Any validation failure throws before an event or job
        /// is created.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It is correct")]
        public IBackgroundJob StartMount(LocalMountJobRequest request)
        {
            // false is passed, as with the other provider calls in this class.
            IRecoveryPoint recoveryPoint = _recoveryPointsProvider.GetRecoveryPoint(request.RecoveryPointId, false);
            ValidateLocalMountJobRequest(request, recoveryPoint);
            // A null VolumeImagesToMount means all volume images of the recovery point.
            ValidateVolumeImagesConsistance(request.VolumeImagesToMount ?? recoveryPoint.VolumeImages.Select(x => x.Id), recoveryPoint);

            // For the null case the names come from the summary info and are materialized with
            // ToArray. Otherwise only images whose ids appear in the request are taken.
            IEnumerable<string> volumesDisplayNamesToMount = (request.VolumeImagesToMount == null)
                ? recoveryPoint.GetSummaryInfo().VolumeImageSummaries.Select(x => x.VolumeDisplayName).ToArray()
                : recoveryPoint.VolumeImages
                    .Where(x => request.VolumeImagesToMount.Contains(x.Id))
                    .Select(x => x.VolumeDisplayName);

            // The names are joined with "','"; for C: and D: the result is C:','D:.
            var volumesDisplayNamesToMountAsString = string.Join("','", volumesDisplayNamesToMount);

            // Replaces any agent ids on the request with the recovery point's single agent before
            // the job is pushed.
            request.AgentIds = new AgentIdsCollection { recoveryPoint.AgentId };

            _eventGenerator.GenerateEvent<MountRecoveryPointEvent, LocalMountEventDetailsInfo>(
                new LocalMountEventDetailsInfo(recoveryPoint.AgentId, request.JobId, volumesDisplayNamesToMountAsString));

            return _backgroundJobService.PushJobToStart(request);
        }

        public Dictionary<IVolumeImage, string> GetSubdirectoriesForVolumeImagesToMount(IEnumerable<IVolumeImage> volumeImagesToMount)
        {
            return VolumeToDirectoryMapper.GetSubdirectoriesForVolumeImagesToMount(volumeImagesToMount);
        }

        /// <summary>
        /// Passes in the current mounts with display names filled in, so the validator can compare
        /// them against the requested images.
        /// </summary>
        public void VerifyVolumeImagesMountability(MountType mountType, IEnumerable<string> volumeImageIds)
        {
            IEnumerable<IVirtualDiskDriverMount> vDiskMounts = GetMountsWithDisplayName();
            _volumeImageMountabilityValidator.VerifyVolumeImagesMountability(mountType, volumeImageIds, vDiskMounts);
        }

        /// <summary>
        /// Only removes cache entries. Nothing is dismounted here. The first query is copied with
        /// ToList before removal. Removing from the second query while enumerating it is allowed
        /// because ConcurrentDictionary enumeration tolerates concurrent changes.
        /// </summary>
        public void CleanForRepository(Guid repositoryId)
        {
            var deletedVolumeImagesToRemove = _deletedVolumeImages
                .Where(x => x.Value.RepositoryId == repositoryId)
                .Select(x => x.Key)
                .ToList();
            foreach (string volumeImageId in deletedVolumeImagesToRemove)
            {
                IVolumeImage volumeImage;
                _deletedVolumeImages.TryRemove(volumeImageId, out volumeImage);
            }

            var deletedRecoveryPointsToRemove = _deletedRecoveryPoints
                .Where(x => x.Value.RepositoryId == repositoryId)
                .Select(x => x.Key);
            foreach (string recoveryPointId in deletedRecoveryPointsToRemove)
            {
                IRecoveryPoint recoveryPoint;
                _deletedRecoveryPoints.TryRemove(recoveryPointId, out recoveryPoint);
            }
        }

        /// <summary>
        /// Overwrites the display name on each mount's VirtualVolumeName with the volume image's
        /// display name whenever the image resolves. Mounts without an image keep their existing
        /// name.
        /// </summary>
        public IEnumerable<IVirtualDiskDriverMount> GetMountsWithDisplayName()
        {
            IEnumerable<IVirtualDiskDriverMount> vdiskMounts = _virtualDiskDriverService.GetMounts(false);

            foreach (IVirtualDiskDriverMount vdiskMount in vdiskMounts)
            {
                IVolumeImage volumeImage = FindVolumeImageForVDiskMount(vdiskMount);

                if (volumeImage != null)
                {
                    vdiskMount.VirtualVolumeName.DisplayName = volumeImage.VolumeDisplayName;
                }
            }

            return vdiskMounts;
        }

        /// <summary>
        /// Detaches the repository and volume image handlers, then attempts a full dismount. Any
        /// exception from it is logged and swallowed so that base.Dispose always runs.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "For prevent defect D-14892 we have to catch all exceptions here.")]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _repositoryServiceEventsProvider.DeleteRepositoryStarted -= OnDeleteRepositoryStarted;
                _recoveryPointsProvider.VolumeImageDeleted -= OnVolumeImageDeleted;

                try
                {
                    DismountAll();
                }
                catch (Exception ex)
                {
                    _logger.DebugException(ex, "Failed to dismount.");
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Mounts whose recovery point could not be resolved produce no dismount event. Agent id
        /// and host name both come from the recovery point info.
        /// </summary>
        private void NotifyLocalMountDismounted(ILocalMount mount)
        {
            if (mount.GetInfo().RecoveryPointInfo != null)
            {
                _eventGenerator.GenerateEvent<LocalDismountEvent, LocalDismountEventDetailsInfo>(
                    new LocalDismountEventDetailsInfo(
                        mount.GetInfo().RecoveryPointInfo.AgentId,
                        mount.MountType,
                        mount.MountedVolumeDisplayName,
                        mount.GetInfo().RecoveryPointInfo.AgentHostName));
            }
        }

        /// <summary>
        /// Every failure is logged as a warning and rethrown with throw, which keeps the original
        /// stack trace. The existence and mountability checks receive the request's list as given,
        /// which may be null; the other checks use the list defaulted to all images of the recovery
        /// point.
        /// </summary>
        private void ValidateLocalMountJobRequest(LocalMountJobRequest request, IRecoveryPoint recoveryPoint)
        {
            try
            {
                IEnumerable<IVirtualDiskDriverMount> vDiskMounts = GetMountsWithDisplayName();
                IEnumerable<string> volumeImageIds = request.VolumeImagesToMount ?? recoveryPoint.VolumeImages.Select(x => x.Id);

                _volumeImageMountabilityValidator.ValidateVolumeImagesExistence(request.VolumeImagesToMount, recoveryPoint.VolumeImages.Select(x => x.Id));
                _volumeImageMountabilityValidator.ValidateRecoveryPointLockedKeys(_recoveryPointLockedKeysSelector.SelectRecoveryPointLockedKeys(recoveryPoint).LockedKeys);
                // The mount point is checked against the display names of the requested images and
                // against the mount points already in use by the driver.
                _volumeImageMountabilityValidator.ValidateMountPoint(request.MountPoint, volumeImageIds.Select(v => _recoveryPointsProvider.FindVolumeImage(v).VolumeDisplayName), vDiskMounts.Select(x => x.MountPoint));
                _volumeImageMountabilityValidator.ValidateShareName(request.ShareName);
                _volumeImageMountabilityValidator.ValidateAllowedGroupName(request.ShareAllowedGroup);
                _volumeImageMountabilityValidator.VerifyVolumeImagesMountability(request.MountType, request.VolumeImagesToMount, vDiskMounts);

                // Both queries are lazy, so FindVolumeImage runs again each time the validators
                // enumerate them.
                var volumes = volumeImageIds.Select(v => _recoveryPointsProvider.FindVolumeImage(v).VolumeMetadata);
                var volumeAgentsMetadata = volumeImageIds.Select(v => _recoveryPointsProvider.FindVolumeImage(v).Metadata);
                var coreMetadata = _metadataCacheService.GetCoreSummaryMetadata();
                // Only the first image's metadata is passed, together with the volume metadata of
                // all requested images and the core's cached summary metadata.
                _volumeImageMountabilityValidator.ValidateFileSystemIsSupportedByOs(volumes, coreMetadata, volumeAgentsMetadata.FirstOrDefault());
                _volumeImageMountabilityValidator.ValidateDeduplicationCompatibility(volumes, coreMetadata, volumeAgentsMetadata.FirstOrDefault());
            }
            catch (Exception e)
            {
                _logger.WarnException(e, "Invalid local mount request.");
                throw;
            }
        }

        /// <summary>
        /// Only InvalidOperationException is caught and logged. Any other exception from the
        /// dismount reaches whoever raised the repository deletion event.
        /// </summary>
        private void OnDeleteRepositoryStarted(object sender, DeleteRepositoryStartedEventArgs deleteRepositoryStartedEventArgs)
        {
            try
            {
                DismountAllForRepository(deleteRepositoryStartedEventArgs.RepositoryId);
            }
            catch(InvalidOperationException ex)
            {
                _logger.WarnException(ex, "Failed to dismount all mounts for repository {0}.", deleteRepositoryStartedEventArgs.RepositoryId);
            }
        }

        /// <summary>
        /// Resolution order is: a cloud image when the mount's flags mark it as a cloud mount and
        /// that image reports Mounted, then the live volume image, then the deleted cache by exact
        /// id, and finally the closest deleted image by Compare. Null is returned if none of these
        /// match.
        /// </summary>
        private IVolumeImage FindVolumeImageForVDiskMount(IVirtualDiskDriverMount vdiskMount)
        {
            _logger.Trace("Searching for volume image {0}", vdiskMount.VolumeImageId);
            if (LocalMountServiceExtensions.IsCloudMount(vdiskMount.Flags))
            {
                ICloudVolumeImage cloudVolumeImage = _recoveryPointsProvider.FindCloudVolumeImage(vdiskMount.VolumeImageId) as ICloudVolumeImage;
                if (cloudVolumeImage != null && cloudVolumeImage.Mounted)
                {
                    return cloudVolumeImage;
                }
            }

            IVolumeImage volumeImage = _recoveryPointsProvider.FindVolumeImage(vdiskMount.VolumeImageId);
            if (volumeImage != null)
            {
                return volumeImage;
            }

            if (_deletedVolumeImages.TryGetValue(vdiskMount.VolumeImageId, out volumeImage))
            {
                _logger.Trace("Found among partly deleted RP {0}", volumeImage.VolumeName);
                return volumeImage;
            }


            // Each deleted image is scored against the mount's id, and the highest nonzero score
            // wins. For example, a mount id abc:7 finds no exact entry, but a deleted abc:3 scores
            // 1 and is returned. If every score is 0, FirstOrDefault yields null and so does the
            // method.
            return _deletedVolumeImages.Select(x => x.Value)
                .Select(vi => new {order = Compare(vi.Id, vdiskMount.VolumeImageId), volume = vi})
                .OrderByDescending(x => x.order)
                .FirstOrDefault(x => x.order != 0)?.volume;
        }

        /// <summary>
        /// Resolution order is: the live recovery point, then the deleted cache, then the cloud
        /// recovery point. A not-found exception from the cloud lookup is treated as no result and
        /// null is returned.
        /// </summary>
        private IRecoveryPoint FindRecoveryPointVolumeImage(IVolumeImage volumeImage)
        {
            if (volumeImage == null)
            {
                return null;
            }

            IRecoveryPoint recoveryPoint = _recoveryPointsProvider.SafeGetRecoveryPoint(volumeImage.RecoveryPointId, false);
            if (recoveryPoint != null)
            {
                return recoveryPoint;
            }

            if (_deletedRecoveryPoints.TryGetValue(volumeImage.RecoveryPointId, out recoveryPoint))
            {
                return recoveryPoint;
            }

            try
            {
                return _recoveryPointsProvider.GetCloudRecoveryPoint(volumeImage.AgentId, volumeImage.RecoveryPointId, false);
            }
            catch (Core.Contracts.RecoveryPoints.RecoveryPointNotFoundException)
            {
            }

            return null;
        }

        /// <summary>
        /// Runs only when the stored settings mark the last shutdown as dirty. Each driver mount is
        /// wrapped without an image or recovery point and dismounted. A failing dismount throws out
        /// of Initialize.
        /// </summary>
        private void DismountCorruptedMounts()
        {
            var coreSettings = _coreSettingsService.ReadConfiguration();
            if (coreSettings.DirtyShutdown == CoreDirtyShutdownState.Dirty)
            {
                _logger.Debug("Core has been stopped with dirty shutdown. All existing mounts should be dismounted");
                foreach (IVirtualDiskDriverMount vdiskMount in _virtualDiskDriverService.GetMounts(false))
                {
                    var lm = new LocalMount(vdiskMount, null, null, _wmiWrapperFactory, null);
                    lm.Dismount();
                }
            }
        }

        /// <summary>
        /// Scores how closely two ids match. It returns 2 for identical ids, 1 when the text before
        /// the first ':' is equal (abc:1 and abc:2), and 0 when they differ or either id is null,
        /// empty or whitespace.
        /// </summary>
        private static int Compare(string volumeImageId1, string volumeImageId2)
        {
            if (string.IsNullOrWhiteSpace(volumeImageId1) || string.IsNullOrWhiteSpace(volumeImageId2))
            {
                return 0;
            }

            if (volumeImageId1 == volumeImageId2)
            {
                return 2;
            }

            if (volumeImageId1.Split(':')[0] == volumeImageId2.Split(':')[0])
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Ids the provider cannot find are skipped. All orphaned names are collected before
        /// throwing, so the logged message lists every one, while the thrown exception carries only
        /// the general text.
        /// </summary>
        private void ValidateVolumeImagesConsistance(IEnumerable<string> volumeImageIds, IRecoveryPoint recoveryPoint)
        {
            var orphanedVolumeImages = new List<string>();

            volumeImageIds.ForEach(v =>
                                       {
                                           IVolumeImage volumeImage = _recoveryPointsProvider.FindVolumeImage(v);
                                           if (volumeImage != null && volumeImage.IsOrphaned)
                                           {
                                               orphanedVolumeImages.Add(volumeImage.DisplayName);
                                           }
                                       });

            if (orphanedVolumeImages.Any())
            {
                var ex = new InvalidOperationException("Cannot mount orphaned volume image(s)");
                var msg = string.Format(CultureInfo.InvariantCulture, "Cannot mount orphaned volume image(s) '{0}' from RP '{1}'",
                    string.Join(", ", orphanedVolumeImages),
                    recoveryPoint.DisplayName);
                _logger.ErrorException(ex, msg);
                throw ex;
            }
        }

        /// <summary>
        /// Both the image and its RecoveryPointId must be present before the repository is
        /// compared. Mounts that cannot be resolved are left out, so the per-repository dismount
        /// does not reach them.
        /// </summary>
        private IEnumerable<ILocalMount> GetMountsForRepository(Guid repositoryId)
        {
            IEnumerable<IVirtualDiskDriverMount> vdiskMounts = _virtualDiskDriverService.GetMounts(false);

            var result = new List<ILocalMount>();

            foreach (IVirtualDiskDriverMount vdiskMount in vdiskMounts)
            {
                IVolumeImage volumeImage = FindVolumeImageForVDiskMount(vdiskMount);

                if (volumeImage != null && volumeImage.RecoveryPointId != null && volumeImage.RepositoryId == repositoryId)
                {
                    result.Add(new LocalMount(vdiskMount, volumeImage, FindRecoveryPointVolumeImage(volumeImage), _wmiWrapperFactory, null));
                }
            }

            return result;
        }

        /// <summary>
        /// TryAdd keeps the first entry when the same id is reported twice.
        /// </summary>
        private void OnVolumeImageDeleted(object sender, VolumeImageEventArgs e)
        {
            _deletedVolumeImages.TryAdd(e.VolumeImage.Id, e.VolumeImage);
        }

        /// <summary>
        /// As with volume images, a repeated recovery point id keeps the entry that was stored
        /// first.
        /// </summary>
        private void OnRecoveryPointDeleted(object sender, RecoveryPointEventArgs e)
        {
            _deletedRecoveryPoints.TryAdd(e.RecoveryPoint.Id, e.RecoveryPoint);
        }
    }
}
