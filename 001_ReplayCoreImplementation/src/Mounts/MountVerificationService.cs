/*
 * Decides whether the given volume images can be mounted, and throws when they cannot. It first
 * builds one list of every current mount: local mounts from the local mount service, plus remote
 * mounts rebuilt as VirtualDiskDriverMount objects. It hands that list, the requested mount type
 * and the image ids to the mountability validator. It then looks up each image's volume metadata
 * through the recovery points provider and checks it against the core's cached summary metadata
 * for single instance storage compatibility. One exception names every incompatible image. The
 * validator runs before the compatibility check, so any exception it raises is seen first.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Mounts;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.VirtualDiskDriver.Exceptions;
using Replay.Common.Implementation.VirtualDiskDriver;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Mounts
{
    /// <summary>
    /// This class provides information about mountability of the image
    /// </summary>
    public class MountVerificationService : IMountVerificationService
    {
        private readonly ILocalMountService _localMountService;
        private readonly IRemoteMountService _remoteMountService;
        private readonly IVolumeImageMountabilityValidator _volumeImageMountabilityValidator;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IMetadataCacheService _metadataCacheService;
        private readonly IFileSystemCompatibilityValidator _fileSystemCompatibilityValidator;

        /// <summary>
        /// Initializes a new instance of the <see cref="MountVerificationService" /> class.
        /// </summary>
        /// <param name="localMountService">The local mount service instance.</param>
        /// <param name="remoteMountService">The remote mount service instance.</param>
        /// <param name="volumeImageMountabilityValidator">VolumeImageMountabilityValidator instance.</param>
        /// <param name="recoveryPointsProvider">Recovery points provider instance.</param>
        /// <param name="metadataCacheService">Metadata cache service instance.</param>
        /// <param name="fileSystemCompatibilityValidator">File system compatibility validator instance.</param>
        public MountVerificationService(ILocalMountService localMountService, 
            IRemoteMountService remoteMountService,
            IVolumeImageMountabilityValidator volumeImageMountabilityValidator,
            IRecoveryPointsProvider recoveryPointsProvider,
            IMetadataCacheService metadataCacheService,
            IFileSystemCompatibilityValidator fileSystemCompatibilityValidator)
        {
            _localMountService = localMountService;
            _remoteMountService = remoteMountService;
            _volumeImageMountabilityValidator = volumeImageMountabilityValidator;
            _recoveryPointsProvider = recoveryPointsProvider;
            _metadataCacheService = metadataCacheService;
            _fileSystemCompatibilityValidator = fileSystemCompatibilityValidator;
        }

        /// <inheritdoc />
        public void VerifyVolumeImagesMountability(MountType mountType, IEnumerable<string> volumeImageIds)
        {
            // A new list is built so remote mounts can be appended without altering the sequence
            // returned by the local mount service.
            var alreadyMountedVolumes = new List<IVirtualDiskDriverMount>(_localMountService.GetMountsWithDisplayName());

            var remoteMounts = _remoteMountService.GetRemoteMounts();
            foreach (var remoteMountItem in remoteMounts)
            {
                // Each remote mount is reshaped into the same mount type the local service
                // returns, so the validator sees local and remote mounts as one uniform list. The
                // volume image id, volume name, display name, remote IP address and mount type are
                // carried over from the remote item.
                alreadyMountedVolumes.Add(new VirtualDiskDriverMount(remoteMountItem.VolumeImage.Id, remoteMountItem.VolumeImage.VolumeName, remoteMountItem.MountedVolumeDisplayName, remoteMountItem.RemoteMachineIpAddress, remoteMountItem.MountType));
            }

            // Only the requested images are passed as ids, while the whole combined mount list
            // goes with them so they can be compared against everything already mounted.
            _volumeImageMountabilityValidator.VerifyVolumeImagesMountability(mountType, volumeImageIds, alreadyMountedVolumes);

            // This query is lazy: FindVolumeImage runs for each id only when the ToList below
            // enumerates it, so volumeImageIds is enumerated a second time at that point.
            var volumeImagesMetadata = volumeImageIds.Select(v => _recoveryPointsProvider.FindVolumeImage(v).VolumeMetadata);

            // The core summary metadata is read once and shared by every per-image compatibility
            // check in the query below.
            CoreSummaryMetadata coreSummaryMetadata = _metadataCacheService.GetCoreSummaryMetadata();
            var incompatibleWithSingleInstanceDisplayName = volumeImagesMetadata.Where(volumeImageMetadata => !_fileSystemCompatibilityValidator.IsSingleInstanceStorageCompatible(volumeImageMetadata, coreSummaryMetadata))
                                                                                .Select(volumeImageMetadata => volumeImageMetadata.DisplayName)
                                                                                .ToList();

            if (incompatibleWithSingleInstanceDisplayName.Any())
            {
                // All incompatible display names are joined into one message. Two failing images
                // shown as "C:" and "D:" produce the single argument "C:, D:" rather than two
                // separate exceptions.
                string errorMessage = SafeFormatter.Format(CultureInfo.CurrentCulture, MountsLocalization.MountLikelyToFailDueToSisIncompatibility, string.Join(", ", incompatibleWithSingleInstanceDisplayName));
                throw new SingleInstanceStorageNotSupportedException(errorMessage);
            }
        }
    }
}
