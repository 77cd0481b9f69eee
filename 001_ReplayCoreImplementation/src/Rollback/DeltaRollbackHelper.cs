/*
 * Decides whether a volume image qualifies for the roll forward or the delta rollback mode of
 * restore onto an existing target volume, and returns the epoch number such a restore starts from.
 * Both eligibility checks look up the target volume in the agent metadata by its GUID name. They
 * then test the image, the volume's clean flag and its recorded previous epoch against image
 * chains fetched from the recovery points provider. The start-epoch methods rerun the matching
 * eligibility check and throw InvalidOperationException when it fails. Images in replicated
 * repositories use the provider's cloud queries, and an empty source agent id switches to lookups
 * by driver volume id alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Rollback
{
    /// <summary>
    /// Holds no state besides the provider, so each call recomputes eligibility from fresh provider
    /// queries.
    /// </summary>
    public class DeltaRollbackHelper : IDeltaRollbackHelper
    {
        /// <summary>
        /// Every chain and epoch lookup below goes through this provider, with separate calls for
        /// cloud and local images.
        /// </summary>
        private readonly Replay.Core.Contracts.RecoveryPoints.IRecoveryPointsProvider _recoveryPointsProvider;

        public DeltaRollbackHelper(Replay.Core.Contracts.RecoveryPoints.IRecoveryPointsProvider recoveryPointsProvider)
        {
            _recoveryPointsProvider = recoveryPointsProvider;
        }

        /// <summary>
        /// Roll forward needs a non-base image whose epoch is newer than the target volume's
        /// recorded previous epoch, on a clean non-ESXi volume, with both epochs in one image
        /// chain. Checks run in order, and the first failure logs its reason and returns false.
        /// </summary>
        public bool IsEligibleForRollForward(IVolumeImage volumeImage, VolumeName targetVolumeName, AgentMetadata targetAgentMetadata)
        {
            if (IsVolumeImageBase(volumeImage))
            {
                _logger.Debug("Volume '{0}' is not eligible for roll forward because volume image '{1}' is a base image",
                    targetVolumeName, volumeImage.DisplayName);
                return false;
            }

            // Null when no volume in the metadata has the same GUID name; later steps dereference
            // it, so the null check must come first.
            var targetVolume = GetVolumeMetadata(targetAgentMetadata, targetVolumeName);

            if (targetVolume == null)
            {
                _logger.Debug(
                    "The volume '{0}' is not eligible for roll forward because its metadata could not be obtained. Possibly the URC rollback with automatic disk partitioning is in progress",
                    targetVolumeName);
                return false;
            }

            // ESXi virtual machines are refused here but accepted early in
            // IsEligibleForDeltaRollback, so for them the two modes never both apply.
            if (targetAgentMetadata is AgentMetadataEsxVirtualMachine)
            {
                _logger.Debug(
                    "Volume '{0}' is not eligible for roll forward because ESXi virtual machine's restore is always as 'delta rollback'",
                    targetVolumeName);
                return false;
            }

            if (!IsVolumeClean(targetVolume))
            {
                _logger.Debug(
                    "Volume '{0}' is not eligible for roll forward because target volume is not clean", targetVolumeName);
                return false;
            }

            // The image must be strictly newer than the volume's state: previous epoch 5 with
            // image epoch 8 passes, while 8 with 8, or 9 with 8, fails. A null previous epoch also
            // fails, which makes the .Value below safe to read.
            if (targetVolume.PreviousEpochNumber == null || targetVolume.PreviousEpochNumber >= volumeImage.EpochNumber)
            {
                _logger.Debug(
                    "Volume '{0}' is not eligible for roll forward because previous epoch number '{1}' is not less than volume image epoch number '{2}'",
                    targetVolumeName, targetVolume.PreviousEpochNumber, volumeImage.EpochNumber);
                return false;
            }

            // it is theoretically impossible to get the volume image, which doesn't have repository or has Replicated base image:
            // image with Replicated base means that this image is full one (isFull is also true), which means that there is
            // no parent for it
            // if it is possible, then how the roll forward should behave, if target volume does not have config (e.g. it was formatted)?
            if (!AreEpochsInTheSameChain(volumeImage.RepositoryId, volumeImage.AgentId, targetVolume.DriverId.Value, volumeImage.EpochNumber,
                targetVolume.PreviousEpochNumber.Value, volumeImage.RepositoryInfo.RepositoryType == RepositoryType.Replicated))
            {
                _logger.Debug(
                    "Volume '{0}' is not eligible for roll forward because previous epoch number '{1}' and volume image epoch number '{2}' are not in the same chain",
                    targetVolumeName, targetVolume.PreviousEpochNumber, volumeImage.EpochNumber);
                return false;
            }

            _logger.Debug("Volume '{0}' is eligible for roll forward", targetVolumeName);

            return true;
        }

        /// <summary>
        /// Delta rollback needs the target volume's previous epoch to equal the newest epoch
        /// recorded for its driver id and to share a chain with the image. ESXi virtual machines
        /// pass as soon as the image is not a base image, the metadata exists and some epoch is
        /// found for the driver id.
        /// </summary>
        public bool IsEligibleForDeltaRollback(IVolumeImage volumeImage, VolumeName targetVolumeName, AgentMetadata targetAgentMetadata)
        {
            // Replicated repositories mark cloud images, which every later lookup in this method
            // queries through the provider's cloud calls.
            var isCloudImage = volumeImage.RepositoryInfo.RepositoryType == RepositoryType.Replicated;

            if (IsVolumeImageBase(volumeImage))
            {
                _logger.Debug("Volume '{0}' is not eligible for delta rollback because volume image '{1}' is a base image",
                    targetVolumeName, volumeImage.DisplayName);
                return false;
            }

            var targetVolume = GetVolumeMetadata(targetAgentMetadata, targetVolumeName);

            if (targetVolume == null)
            {
                _logger.Debug(
                    "The volume '{0}' is not eligible for delta rollback because its metadata could not be obtained. Possibly the URC rollback with automatic disk partitioning is in progress",
                    targetVolumeName);
                return false;
            }

            // Computed before the ESXi shortcut, so an ESXi target with no images for its driver
            // id still fails.
            var latestEpochNumber = GetLatestEpochNumberFromChain(volumeImage.AgentId, targetVolume.DriverId.Value, isCloudImage);

            // latestEpochNumber can be 0 only if there are no images at all with specified target volume's driver id
            if (latestEpochNumber == 0)
            {
                _logger.Debug(
                    "Volume '{0}' is not eligible for delta rollback because latest epoch number for this volume could not be found. Possibly the volume was formatted",
                    targetVolumeName);

                return false;
            }

            // ESXi targets skip the clean, previous-epoch, chain and latest-epoch checks entirely.
            if (targetAgentMetadata is AgentMetadataEsxVirtualMachine)
            {
                _logger.Debug("Volume '{0}' is eligible for delta rollback", targetVolumeName);

                return true;
            }

            if (!IsVolumeClean(targetVolume))
            {
                _logger.Debug(
                    "Volume '{0}' is not eligible for delta rollback because target volume is not clean", targetVolumeName);
                return false;
            }

            if (targetVolume.PreviousEpochNumber == null)
            {
                _logger.Debug(
                    "Volume '{0}' is not eligible for delta rollback because previous epoch number for this volume was not specified",
                    targetVolumeName);

                return false;
            }

            var targetVolumePreviousEpochNumber = targetVolume.PreviousEpochNumber.Value;

            // Same chain test as in roll forward; the epoch arguments come in the other order, but
            // AreEpochsInTheSameChain sorts them itself.
            if (!AreEpochsInTheSameChain(volumeImage.RepositoryId, volumeImage.AgentId, targetVolume.DriverId.Value, targetVolumePreviousEpochNumber,
                volumeImage.EpochNumber, isCloudImage))
            {
                _logger.Debug(
                    "Volume '{0}' is not eligible for delta rollback because previous epoch number '{1}' and volume image epoch number '{2}' are not in the same chain",
                    targetVolumeName, targetVolume.PreviousEpochNumber, volumeImage.EpochNumber);
                return false;
            }

            // Example: images for the driver id at epochs 3, 5 and 7 give latestEpochNumber 7, so
            // a volume whose previous epoch is 5 fails here even when epoch 5 lies in the image's
            // chain.
            if (targetVolumePreviousEpochNumber != latestEpochNumber)
            {
                _logger.Debug(
                    "Volume '{0}' is not eligible for delta rollback because target volume previous epoch number '{1}' is not equal to latest epoch number in volume images chain '{2}'",
                    targetVolumeName, targetVolumePreviousEpochNumber, latestEpochNumber);

                return false;
            }

            _logger.Debug("Volume '{0}' is eligible for delta rollback", targetVolumeName);

            return true;
        }

        /// <summary>
        /// Reruns the eligibility check and returns the image's own PreviousEpochNumber, not the
        /// target volume's. When the volume is not eligible, throws InvalidOperationException with
        /// a localized message naming the volume.
        /// </summary>
        public uint GetStartEpochNumberForDeltaRollback(IVolumeImage volumeImage, VolumeName targetVolume, AgentMetadata targetAgentMetadata)
        {
            if (IsEligibleForDeltaRollback(volumeImage, targetVolume, targetAgentMetadata))
            {
                var epochNumber = volumeImage.PreviousEpochNumber;

                return epochNumber;
            }

            throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture,
                RollbackLocalization.CannotDeterminePreviousEpochNumberBecauseTargetVolumeIsNotEligibleForDeltaRollback,
                targetVolume));
        }

        /// <summary>
        /// Returns the target volume's recorded previous epoch. The eligibility check has already
        /// shown that the metadata exists and the epoch is non-null, so the second lookup and
        /// .Value rely on it. Throws InvalidOperationException when the volume is not eligible.
        /// </summary>
        public uint GetStartEpochNumberForRollForward(IVolumeImage volumeImage, VolumeName targetVolume, AgentMetadata targetAgentMetadata)
        {
            if (IsEligibleForRollForward(volumeImage, targetVolume, targetAgentMetadata))
            {
                var targetVolumeConfig = GetVolumeMetadata(targetAgentMetadata, targetVolume);

                var previousEpochNumber = targetVolumeConfig.PreviousEpochNumber.Value;

                return previousEpochNumber;
            }

            throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture,
                RollbackLocalization.CannotDeterminePreviousEpochNumberBecauseTargetVolumeIsNotEligibleForRollForward, targetVolume));
        }

        /// <summary>
        /// Returns the highest epoch among images with the given driver volume id, or 0 when none
        /// are found, which callers read as no chain at all.
        /// </summary>
        private uint GetLatestEpochNumberFromChain(Guid sourceAgentId, Guid targetVolumeDriverId, bool isCloudVolume)
        {
            IList<IVolumeImage> volumeImages = null;

            // With a known agent, all of that agent's recovery points, cloud or local, are
            // flattened and filtered by driver id. With an empty agent id only a search by driver
            // id is possible, and cloud images yield nothing.
            if (sourceAgentId != Guid.Empty)
            {
                _logger.Debug(
                    "Using agent id '{0}' to find volume images chain for driver volume id '{1}'", sourceAgentId, targetVolumeDriverId);

                volumeImages = isCloudVolume
                    ? _recoveryPointsProvider.QueryCloudRecoveryPoints(sourceAgentId).Values.SelectMany(rp => rp.VolumeImages)
                        .Where(vi => vi.DriverVolumeId == targetVolumeDriverId).ToList()
                    : _recoveryPointsProvider.QueryRecoveryPoints(sourceAgentId, false, false).Values.SelectMany(rp => rp.VolumeImages)
                        .Where(vi => vi.DriverVolumeId == targetVolumeDriverId).ToList();
            }
            else
            {
                _logger.Debug(
                    "Using agent client to find volume images chain for driver volume id '{0}'. Possibly rollback to URC is being performed",
                    targetVolumeDriverId);

                volumeImages = isCloudVolume
                    ? new List<IVolumeImage>()
                    : _recoveryPointsProvider.FindVolumeImages(targetVolumeDriverId).ToList();
            }

            if (!volumeImages.Any())
            {
                return 0;
            }

            // Picks the maximum epoch: images at epochs 3, 7 and 5 give 7.
            return volumeImages.Select(vi => vi.EpochNumber).OrderByDescending(epoch => epoch).First();
        }

        /// <summary>
        /// Tells whether two epochs of one driver volume lie in one image chain. Argument order
        /// does not matter: the image at the later epoch is located and its ancestry is searched
        /// for the older one. Returns false whenever that image cannot be pinned down.
        /// </summary>
        private bool AreEpochsInTheSameChain(Guid repositoryId, Guid sourceAgentId, Guid driverVolumeId, uint firstEpoch,
            uint secondEpoch, bool isCloudImage)
        {
            bool areEpochsInTheSameChain = false;

            // Example: firstEpoch 12 and secondEpoch 9 give laterEpoch 12 and olderEpoch 9.
            var laterEpoch = Math.Max(firstEpoch, secondEpoch);
            var olderEpoch = Math.Min(firstEpoch, secondEpoch);

            IVolumeImage volumeImageToFindChainFor = null;

            if (sourceAgentId != Guid.Empty)
            {
                _logger.Debug(
                    "Using agent id '{0}' to find volume image for driver volume id '{1}' epoch number '{2}'", sourceAgentId,
                    driverVolumeId, laterEpoch);

                var localVolumeImage = isCloudImage
                    ? _recoveryPointsProvider.FindCloudVolumeImage(sourceAgentId, driverVolumeId, laterEpoch, repositoryId)
                    : _recoveryPointsProvider.FindVolumeImage(sourceAgentId, driverVolumeId, laterEpoch, repositoryId);

                volumeImageToFindChainFor = localVolumeImage;
            }
            else
            {
                _logger.Debug(
                    "Using agent client to find volume image for driver volume id '{0}' epoch number '{1}'. Possibly rollback to URC is being performed",
                    driverVolumeId, laterEpoch);

                // Without an agent id, cloud images cannot be searched, so the empty array leaves
                // the result false.
                var volumeImagesForTargetVolumeDriverId = isCloudImage
                    ? new List<IVolumeImage>().ToArray()
                    : _recoveryPointsProvider.FindVolumeImages(driverVolumeId)
                        .Where(vi => vi.EpochNumber == laterEpoch)
                        .ToArray();

                if (volumeImagesForTargetVolumeDriverId.Any())
                {
                    // More than one match makes the image ambiguous, so none is chosen and the
                    // method returns false rather than picking one.
                    if (volumeImagesForTargetVolumeDriverId.Length > 1)
                    {
                        _logger.Warn(
                            "'{0}' volume images with driver id '{1}' epoch number '{2}' have been found. This is strange and prevents us from determining correct volume image for delta rollback",
                            volumeImagesForTargetVolumeDriverId.Length, driverVolumeId, laterEpoch);
                    }
                    else
                    {
                        volumeImageToFindChainFor = volumeImagesForTargetVolumeDriverId.Single();
                    }
                }
                else
                {
                    _logger.Debug(
                        "No volume images with driver id '{0}' epoch number '{1}' have been found", driverVolumeId,
                        laterEpoch);
                }
            }

            if (volumeImageToFindChainFor != null)
            {
                // Cloud images are checked by fetching the image at the older epoch and asking the
                // later one whether it is an ancestor; a missing older image gives false.
                if (isCloudImage)
                {
                    var ancestorVolumeImage = _recoveryPointsProvider.FindCloudVolumeImage(sourceAgentId, driverVolumeId, olderEpoch,
                        repositoryId);

                    areEpochsInTheSameChain = ancestorVolumeImage != null && volumeImageToFindChainFor.IsAncestor(ancestorVolumeImage);
                }
                else
                {
                    // Local images walk the later image's chain and match on epoch number only.
                    areEpochsInTheSameChain = volumeImageToFindChainFor.GetImageChain().Any(vi => vi.EpochNumber == olderEpoch);
                }
            }
            else
            {
                _logger.Debug("Volume image cannot not be found for epoch '{0}'", laterEpoch);
            }

            return areEpochsInTheSameChain;
        }

        /// <summary>
        /// A null IsClean flag counts as not clean.
        /// </summary>
        private static bool IsVolumeClean(Volume volume)
        {
            return volume.IsClean.GetValueOrDefault(false);
        }

        private static Volume GetVolumeMetadata(AgentMetadata agentMetadata, VolumeName targetVolume)
        {
            // Matches by GUID name and returns null when no volume has it; SingleOrDefault throws
            // if two volumes share the name.
            return agentMetadata.Volumes.SingleOrDefault(x => x.Name.GuidName == targetVolume.GuidName);
        }

        private static bool IsVolumeImageBase(IVolumeImage volumeImage)
        {
            return volumeImage.IsBaseImage;
        }

        /// <summary>
        /// Static logger shared by all instances; each eligibility step writes to it why a check
        /// failed.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
