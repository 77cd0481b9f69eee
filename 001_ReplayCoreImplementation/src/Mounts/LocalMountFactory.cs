/*
 * Creates local mounts of volume images by validating the image, building any index map the mount
 * needs, and asking the virtual disk driver to mount it against a replay server address. The
 * public Mount methods differ only in whether they use the loopback address and whether the driver
 * call has a timeout; all four call MountInternal. That method first adjusts the mount flags for
 * cloud images, because the writable check later decides cloud or on-premises from those flags. It
 * then validates, builds the index map, creates a temporary account for the driver's credentials,
 * mounts, and wraps the handle and its recovery point in a LocalMount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Core.Contracts.EphemeralAccounts;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;
using Replay.Core.Implementation.ReplayEngine;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Mounts
{
    public class LocalMountFactory : ILocalMountFactory
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Used by the MountLocal methods so the driver connects to the replay server on this
        /// machine.
        /// </summary>
        private static readonly IPAddress Loopback = IPAddress.Parse("127.0.0.1");

        private readonly IReplayEngineService _replayEngineService;
        private readonly IVirtualDiskDriverService _virtualDiskDriverService;
        private readonly Common.Contracts.WmiApi.IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IIndexEntriesMapService _indexEntriesMapService;
        private readonly IVolumeImageMountabilityValidator _volumeImageMountabilityValidator;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IMetadataCacheService _metadataCacheService;
        private readonly IRepositoriesProvider _repositoriesProvider;

        public LocalMountFactory(
            IReplayEngineService replayEngineService,
            IVirtualDiskDriverService virtualDiskDriverService,
            Common.Contracts.WmiApi.IWmiWrapperFactory wmiWrapperFactory,
            IIndexEntriesMapService indexEntriesMapService,
            IVolumeImageMountabilityValidator volumeImageMountabilityValidator,
            IRecoveryPointsProvider recoveryPointsProvider,
            IMetadataCacheService metadataCacheService,
            IRepositoriesProvider repositoriesProvider)
        {
            _replayEngineService = replayEngineService;
            _virtualDiskDriverService = virtualDiskDriverService;
            _wmiWrapperFactory = wmiWrapperFactory;
            _indexEntriesMapService = indexEntriesMapService;
            _volumeImageMountabilityValidator = volumeImageMountabilityValidator;
            _recoveryPointsProvider = recoveryPointsProvider;
            _metadataCacheService = metadataCacheService;
            _repositoriesProvider = repositoriesProvider;
        }

        public ILocalMount MountLocal(IVolumeImage imageToMount,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            ProgressCallback progressCallback,
            CancellationToken cancellationToken)
        {
            // Same as Mount with the replay server at loopback; the driver call has no timeout.
            return Mount(Loopback, imageToMount, startEpochNumber, mountFlags, driveLetter, securityProvider, progressCallback, cancellationToken);
        }

        public ILocalMount MountLocalWithTimeout(IVolumeImage imageToMount,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            ProgressCallback progressCallback,
            CancellationToken cancellationToken)
        {
            // Loopback variant that routes through the driver's MountWithTimeout.
            return MountWithTimeout(Loopback, imageToMount, startEpochNumber, mountFlags, driveLetter, securityProvider, progressCallback, cancellationToken);
        }

        public ILocalMount Mount(
            IPAddress replayServerAddress,
            IVolumeImage imageToMount,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            ProgressCallback progressCallback,
            CancellationToken cancellationToken)
        {
            return MountInternal(replayServerAddress, imageToMount, startEpochNumber, mountFlags, driveLetter, securityProvider, progressCallback, cancellationToken, false);
        }

        public ILocalMount MountWithTimeout(
            IPAddress replayServerAddress,
            IVolumeImage imageToMount,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            ProgressCallback progressCallback,
            CancellationToken cancellationToken)
        {
            return MountInternal(replayServerAddress, imageToMount, startEpochNumber, mountFlags, driveLetter, securityProvider, progressCallback, cancellationToken, true);
        }

        #region Private methods

        private ILocalMount MountInternal(
            IPAddress replayServerAddress,
            IVolumeImage imageToMount,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            ProgressCallback progressCallback,
            CancellationToken cancellationToken,
            bool useTimeout)
        {
            // Cloud images are recognized by repository type here, but later checks recognize them
            // by mount flags instead. That is why the flag adjustment below must come before
            // validation.
            var isCloudDefaultVolumeImage = imageToMount.RepositoryInfo.RepositoryType == RepositoryType.Cloud;
            if (isCloudDefaultVolumeImage)
            {
                // Only the first matching branch adds a flag, so each call adds at most one. A
                // writable mount gets CreateStorageLocationIfNotExist; otherwise a mount that
                // retrieves written-to data gets UseCommonVStorLocationParentPath; otherwise
                // NoStorageLocation. For example, Writable alone becomes Writable |
                // CreateStorageLocationIfNotExist, and a mount with none of these flags becomes
                // NoStorageLocation.
                if (mountFlags.HasFlag(MountFlags.Writable) && !mountFlags.HasFlag(MountFlags.CreateStorageLocationIfNotExist))
                {
                    mountFlags |= MountFlags.CreateStorageLocationIfNotExist;
                }
                else if (mountFlags.HasFlag(MountFlags.RetrieveWrittenTo) && !mountFlags.HasFlag(MountFlags.UseCommonVStorLocationParentPath))
                {
                    mountFlags |= MountFlags.UseCommonVStorLocationParentPath;
                }
                else if (!mountFlags.HasFlag(MountFlags.NoStorageLocation))
                {
                    mountFlags |= MountFlags.NoStorageLocation;
                }
            }

            // NOTE: These validations doesn't apply completely to on-prem volumes,, as those validations are done before adding the volume artifact.
            // Thus, they are moved in a separate function and called for on-prem volumes only.
            if (!isCloudDefaultVolumeImage)
            {
                // The walk back to the base image runs only for on-premises images; cloud images
                // skip it.
                ValidateVolumeImage(imageToMount);
            }
            // Validating the volume image compatibility is common for both on-prem and cloud default volumes.
            ValidateVolumeImageCompatibility(imageToMount);
            // Uses the adjusted flags both to choose the cloud or on-premises lookup and to refuse
            // a second writable mount.
            ValidateVolumeImageMountedAsWritable(imageToMount.Id, mountFlags);

            // Called before any index map is built, so a failure here leaves nothing to release.
            LocalMount.InitializeDirectory(driveLetter);

            // Stays null when no map is needed, for example for a read-only mount of a local base
            // image or for any cloud image. LocalMount receives it either way.
            IIndexEntriesMapBase indexEntriesMap = null;
            var volumeImage = (IVolumeImageInternal)imageToMount;

            var writable = mountFlags.HasFlag(MountFlags.Writable);
            var populateCache = mountFlags.HasFlag(MountFlags.RetrieveWrittenTo);

            if (volumeImage.RepositoryInfo.RepositoryType == RepositoryType.Local)
            {
                // A local base image mounted read-only, without retrieving written-to data, needs
                // no map. An incremental image, a writable mount or a cache-populating mount does.
                if (!imageToMount.IsBaseImage || writable || populateCache)
                {
                    indexEntriesMap = _indexEntriesMapService.BuildMap(imageToMount, writable, populateCache, progressCallback, cancellationToken);
                }
            }
            else if (volumeImage.RepositoryInfo.RepositoryType == RepositoryType.Backup)
            {
                var snapshot = volumeImage.VolumeSnapshot;
                // Backup repository images must carry a BackupBasedVolumeSnapshot, or this cast
                // throws; the map is still null at that point.
                var backupSnapshot = (BackupBasedVolumeSnapshot)snapshot;
                indexEntriesMap = _indexEntriesMapService.BuildBackupBasedMap(backupSnapshot, writable, populateCache, progressCallback, cancellationToken);
            }

            try
            {
                // The temporary account only has to live through the driver mount and recovery
                // point lookup. It is disposed as soon as the LocalMount is returned or an
                // exception leaves the block.
                using (var ephemeralAccount = _replayEngineService.GenerateEphemeralAccount(imageToMount.AgentId))
                {
                    if (!isCloudDefaultVolumeImage)
                    {
                        // ReSharper disable once PossibleNullReferenceException - it's a dictionary
                        var repository = _repositoriesProvider.AllRepositories[imageToMount.RepositoryId];
                        // Only on-premises images have a repository entry to verify; the
                        // dictionary is indexed directly by the image's repository ID.
                        repository.VerifyRepositoryLocations();
                    }

                    // These credentials go to the driver together with the replay engine port and
                    // the security provider name.
                    var userInfo = new NetworkCredential(ephemeralAccount.UserName, ephemeralAccount.Password, ephemeralAccount.Domain);

                    // Both driver calls receive the same arguments, including the image's own
                    // epoch number and the caller's start epoch; only the timeout behavior
                    // differs.
                    var handle = useTimeout
                        ? _virtualDiskDriverService.MountWithTimeout(replayServerAddress,
                                                  (ushort)_replayEngineService.PortNumber,
                                                  imageToMount.Id,
                                                  imageToMount.EpochNumber,
                                                  startEpochNumber,
                                                  mountFlags,
                                                  driveLetter,
                                                  securityProvider,
                                                  userInfo)
                        : _virtualDiskDriverService.Mount(replayServerAddress,
                                                  (ushort)_replayEngineService.PortNumber,
                                                  imageToMount.Id,
                                                  imageToMount.EpochNumber,
                                                  startEpochNumber,
                                                  mountFlags,
                                                  driveLetter,
                                                  securityProvider,
                                                  userInfo);

                    // Cloud recovery points are looked up by agent and recovery point ID,
                    // on-premises ones by ID alone; volumes are not loaded in either case.
                    var recoveryPoint = isCloudDefaultVolumeImage
                        ? _recoveryPointsProvider.GetCloudRecoveryPoint(imageToMount.AgentId, imageToMount.RecoveryPointId, includeVolumes: false)
                        : _recoveryPointsProvider.GetRecoveryPoint(imageToMount.RecoveryPointId, includeVolumes: false);
                    // On success, ownership of the index map passes to the LocalMount, so it is
                    // not released here.
                    return new LocalMount(handle, imageToMount, recoveryPoint, _wmiWrapperFactory, indexEntriesMap);
                }
            }
            catch // I know this looks like a pointless catch&rethrow, but intention here is to have local exception handling (suppress & rethrow)
            {
                // Releases the map on any failure after it was built, such as a repository check,
                // driver mount or recovery point lookup error. The original exception is then
                // rethrown unchanged.
                if (indexEntriesMap != null)
                {
                    indexEntriesMap.Release();
                }

                throw;
            }
        }

        /// <summary>
        /// Walks from the image back through PreviousImage to its base image. Any orphaned image on
        /// the way throws InvalidOperationException. A chain that hits null before reaching a base
        /// throws ArgumentException with the same message. A base image passes without entering the
        /// loop.
        /// </summary>
        private static void ValidateVolumeImage(IVolumeImage volumeImage)
        {
            if (volumeImage == null)
            {
                throw new ArgumentNullException("volumeImage");
            }

            while (!volumeImage.IsBaseImage)
            {
                if (volumeImage.IsOrphaned)
                {
                    throw new InvalidOperationException(MountsLocalization.CannotMountOrphanedVolumeImage);
                }

                volumeImage = volumeImage.PreviousImage;

                if (volumeImage == null)
                {
                    throw new ArgumentException(MountsLocalization.CannotMountOrphanedVolumeImage, "volumeImage");
                }
            }
        }

        private void ValidateVolumeImageCompatibility(IVolumeImage volumeImage)
        {
            // Both checks use the same core summary metadata and a one-item volume list built from
            // this image.
            var coreSummaryMetadata = _metadataCacheService.GetCoreSummaryMetadata();

            _volumeImageMountabilityValidator.ValidateFileSystemIsSupportedByOs(
                new List<Volume> { volumeImage.VolumeMetadata },
                coreSummaryMetadata,
                volumeImage.Metadata);

            _volumeImageMountabilityValidator.ValidateDeduplicationCompatibility(
                new List<Volume> { volumeImage.VolumeMetadata },
                coreSummaryMetadata,
                volumeImage.Metadata);
        }

        /// <summary>
        /// Decides cloud versus on-premises from the flags, with the same test as IsCloudMount.
        /// After MountInternal's adjustment, every cloud image carries at least one of these three
        /// flags.
        /// </summary>
        private void ValidateVolumeImageMountedAsWritable(string volumeImageId, MountFlags mountRequestFlags)
        {
            var isCloudDefaultVolumeImage = (mountRequestFlags & MountFlags.CreateStorageLocationIfNotExist) == MountFlags.CreateStorageLocationIfNotExist
                || (mountRequestFlags & MountFlags.UseCommonVStorLocationParentPath) == MountFlags.UseCommonVStorLocationParentPath
                || (mountRequestFlags & MountFlags.NoStorageLocation) == MountFlags.NoStorageLocation;

            var localVolumeImage = isCloudDefaultVolumeImage
                ? _recoveryPointsProvider.FindCloudVolumeImage(volumeImageId)
                : _recoveryPointsProvider.FindVolumeImage(volumeImageId);

            if (localVolumeImage == null)
            {
                // attempt to find a volume image with the ID _ends with_ the ID given as a function parameter.
                // This is necessary, since the CIFS-based implementation would sometimes refer to the volume
                // image as "<root relative path>#<volume image ID>". :-|
                if (!isCloudDefaultVolumeImage)
                {
                    // Fallback for IDs that carry a path prefix before '#': compares only the text
                    // after the last '#'. SingleOrDefault throws if more than one image matches.
                    localVolumeImage = _recoveryPointsProvider.FindVolumeImages(x => x.Id.Split('#').Last() == volumeImageId)
                                                       .SingleOrDefault();
                }

                if (localVolumeImage == null)
                {
                    _logger.Error("The volume image with ID '{0}' could not be found", volumeImageId);
                    // Reached when neither lookup finds the image; the ID goes to the log before
                    // the exception is thrown.
                    throw new ArgumentException(ReplayEngineLocalization.SpecifiedVolumeImageWas);
                }
            }

            // A writable request is refused when the image is already mounted writable; read-only
            // requests pass regardless.
            if (localVolumeImage.MountedWritable && mountRequestFlags.HasFlag(MountFlags.Writable))
            {
                var exceptionMessage = ReplayEngineLocalization.Culture.Format(ReplayEngineLocalization.CannotMountVolumeImageWithPreviousWritesWhichIsMountedWritable,
                                                                               localVolumeImage.DisplayName);
                throw new InvalidOperationException(exceptionMessage);
            }
        }
        #endregion
    }
}
