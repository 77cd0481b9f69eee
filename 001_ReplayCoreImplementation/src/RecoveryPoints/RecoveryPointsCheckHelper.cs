namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Encryption;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions.RecoveryPointCheck;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.Checks;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// Removes integrity and checksum checks from a job when none of its images can be decrypted.
    /// </summary>
    public class RecoveryPointsCheckHelper : IRecoveryPointsCheckHelper
    {
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IEventGenerator _eventGenerator;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public RecoveryPointsCheckHelper(IEncryptionKeyService encryptionKeyService, IEventGenerator eventGenerator)
        {
            _encryptionKeyService = encryptionKeyService;
            _eventGenerator = eventGenerator;
        }

        public RecoveryPointsCheckTargets AdjustRecoveryPointsCheckTargetsBeforeRunningJob(
            Guid agentId, 
            IEnumerable<IVolumeImage> volumeImages,
            RecoveryPointsCheckTargets desiredTargets)
        {
            // Only holds when every image has a key id and that key is locked. One unencrypted
            // image, or one with an unlocked key, keeps all desired targets. An empty image list
            // also counts as all encrypted. GetKeyInfo is called only for non-empty ids.
            var allImagesEncrypted =
                volumeImages.All(
                    vi =>
                    !string.IsNullOrEmpty(vi.EncryptionKeyId)
                    && _encryptionKeyService.GetKeyInfo(vi.EncryptionKeyId).IsLocked);

            if (allImagesEncrypted)
            {
                _logger.Warn("Skipping checks that require volume images decryption since we do not have corresponding unlocked encryption key");

                // One skipped event is raised for each check that was requested. If neither was
                // requested, no event is raised, but the result is still masked.
                if ((desiredTargets & RecoveryPointsCheckTargets.Integrity) == RecoveryPointsCheckTargets.Integrity)
                {
                    NotifyCheckSkippedForVolumesDueToUnlockedEncryptionKey(
                        agentId,
                        BackgroundJobType.IntegrityCheck.ToLocalizedString(),
                        volumeImages);
                }

                if ((desiredTargets & RecoveryPointsCheckTargets.CheckSum) == RecoveryPointsCheckTargets.CheckSum)
                {
                    NotifyCheckSkippedForVolumesDueToUnlockedEncryptionKey(
                        agentId,
                        BackgroundJobType.ChecksumCheck.ToLocalizedString(),
                        volumeImages);
                }

                // Clears only the Integrity and CheckSum bits; every other requested target passes
                // through unchanged.
                return desiredTargets & ~(RecoveryPointsCheckTargets.Integrity | RecoveryPointsCheckTargets.CheckSum);
            }

            return desiredTargets;
        }

        private void NotifyCheckSkippedForVolumesDueToUnlockedEncryptionKey(
            Guid agentId, 
            string checkJobName,
            IEnumerable<IVolumeImage> volumeImages)
        {
            // Volume display names are joined with commas and inserted into the localized
            // locked-key text. This enumerates volumeImages again.
            var eventDetailsInfo = new RecoveryPointCheckEventDetailsInfo(agentId)
            {
                CheckJobName = checkJobName,
                VolumeNames = SafeFormatter.Format(
                    RecoveryPointsLocalization.Culture,
                    RecoveryPointsLocalization.EncryptionKeyIsLocked,
                    string.Join(",", volumeImages.Select(x => x.VolumeDisplayName)))
            };

            _eventGenerator.GenerateEvent<RecoveryPointCheckSkippedEvent, RecoveryPointCheckEventDetailsInfo>(eventDetailsInfo);
        }
    }
}
