/*
 * Rejects a backup job request aimed at a cloud location when the current version's archive limits
 * are enabled and forbid cloud archiving, by throwing ApplianceRestrictionException with the
 * product's alias. All other requests return without effect. Limits are read from the manager on
 * every call, so a change of version applies to the next request.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Backup.Location;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public class LimitedJobEligibilityValidator : ILimitedJobEligibilityValidator
    {
        private IVersionLimitationManager _versionLimitationManager;

        public LimitedJobEligibilityValidator(IVersionLimitationManager versionLimitationManager)
        {
            _versionLimitationManager = versionLimitationManager;
        }

        public void ValidateJobEligibility(BackgroundJobRequest backgroundJobRequest)
        {
            // Requests of any other type become null here and pass without checks.
            var backupJobRequest = backgroundJobRequest as BackupJobRequest;

            if (backupJobRequest != null)
            {
                var archiveLimitations = _versionLimitationManager.VersionLimitation.ArchiveLimitations;

                // Cloud location is tested last, so it is only inspected when the limits are
                // enabled and forbid cloud archiving.
                if (archiveLimitations.IsEnabled() && !archiveLimitations.CanArchiveToCloud && backupJobRequest.Location.IsCloudLocation())
                {
                    throw new ApplianceRestrictionException(BackupLocalization.Culture.Format(BackupLocalization.ApplianceCloudBackupRestrictionViolation,
                        _versionLimitationManager.VersionLimitation.ProductAlias));
                }
            }
        }
    }
}
