/*
 * Applies the appliance's version limits on top of the base background job service. Each job
 * request passes the eligibility validator before it is pushed. The rollup entry's maximum
 * concurrent jobs in the configuration is lowered to the version's simultaneous-rollup limit on
 * read, rejected on write when above it, and re-lowered and saved whenever the limits change. When
 * enough rollups are already running, a new rollup job is marked blocked on a started rollup
 * instead of being started.
 */
using System;
using System.Linq;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.Rollup;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.BackgroundJobs
{
    [RestoreAfter(typeof(ILicenseService))]
    public class LimitedBackgroundJobService : BackgroundJobService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IBackgroundJobsOrganizer _backgroundJobsOrganizer;
        private readonly ILimitedJobEligibilityValidator _limitedJobEligibilityValidator;

        private readonly IVersionLimitationManager _versionLimitationManager;

        public LimitedBackgroundJobService(IBackgroundJobInfoWritersFactory jobsInfoWritersFactory, IBackgroundJobEventGenerator backgroundJobEventGenerator, IBackgroundJobsOrganizer jobsOrganizer,
            IBackgroundJobInstanceBuilder jobInstanceBuilder, IBackgroundJobsCompatibilityRulesStorage jobsCompatibilityRulesStorage,
            IConfigurationService configurationService, IEventGenerator eventGenerator, ILimitedJobEligibilityValidator limitedJobEligibilityValidator,
            IBackgroundJobRepositoriesRetriever backgroundJobRepositoriesRetriever, IRepositoriesProvider repositoriesProvider,
            IVersionLimitationManager versionLimitationManager, IBackgroundJobInfoRetriever jobInfoRetriever, IWhiteLabelingService whiteLabelingService)
            : base(jobsInfoWritersFactory, backgroundJobEventGenerator, jobsOrganizer, jobInstanceBuilder, jobsCompatibilityRulesStorage,
                configurationService, eventGenerator, backgroundJobRepositoriesRetriever, repositoriesProvider, jobInfoRetriever, whiteLabelingService)
        {
            _limitedJobEligibilityValidator = limitedJobEligibilityValidator;
            _versionLimitationManager = versionLimitationManager;
            _backgroundJobsOrganizer = jobsOrganizer;

            // Subscribing here means a change of limits re-lowers and saves the stored rollup
            // setting without waiting for the next read or write.
            versionLimitationManager.VersionLimitationsChanged += OnVersionLimitationsChanged;
        }

        public override IBackgroundJob PushJobToStart(BackgroundJobRequest backgroundJobRequest)
        {
            // If the validator throws, the base never sees the request and nothing is queued.
            _limitedJobEligibilityValidator.ValidateJobEligibility(backgroundJobRequest);

            return base.PushJobToStart(backgroundJobRequest);
        }

        public override BackgroundJobServiceConfiguration ReadConfiguration()
        {
            var config = base.ReadConfiguration();
            // The result is ignored because the check lowers the value in place, so callers never
            // read more than the limit; for example, a stored 5 with a limit of 2 reads back as 2.
            CheckRollupLimits(_versionLimitationManager.VersionLimitation, config);
            return config;
        }

        public override void WriteConfiguration(BackgroundJobServiceConfiguration config)
        {
            // A false result means the value was above the limit, so the write is refused as a
            // whole rather than silently saved at the lowered value.
            if (!CheckRollupLimits(_versionLimitationManager.VersionLimitation, config))
            {
                throw new ApplianceRestrictionException(RollupLocalization.Culture.Format(RollupLocalization.OnlyAmountSimultaneousRollupsAreAcceptableForThisAppliance,
                    _versionLimitationManager.VersionLimitation.ProductAlias, _versionLimitationManager.VersionLimitation.RollupLimitations.MaxNumberOfSimultaneousRollups));
            }

            base.WriteConfiguration(config);
        }

        protected override void PushToStart(IBackgroundJob job)
        {
            if (job is RollupJob)
            {
                // Only rollup jobs are counted; other job types never count toward this limit.
                var runningRollupCount = _backgroundJobsOrganizer.GetRunningJobs<RollupJob>().Count();

                // With a limit of 1 and one rollup running, 1 >= 1 so the new rollup is a
                // candidate for blocking.
                if (runningRollupCount >= _versionLimitationManager.VersionLimitation.RollupLimitations.MaxNumberOfSimultaneousRollups)
                {
                    // Only a rollup that has already started is used as the blocker; if none has,
                    // the job falls through and starts normally even when the count is at the
                    // limit.
                    var runningRollup = _backgroundJobsOrganizer.RunningJobs.Where(x => x.Status.HasStarted()).FirstOrDefault(x => x is RollupJob);

                    if (runningRollup != null)
                    {
                        string blockReasonFormat = RollupLocalization.Culture.Format(RollupLocalization.OnlyAmountSimultaneousRollupsAreAcceptableForThisAppliance,
                            _versionLimitationManager.VersionLimitation.ProductAlias, _versionLimitationManager.VersionLimitation.RollupLimitations.MaxNumberOfSimultaneousRollups);

                        job.SetBlocked(runningRollup, blockReasonFormat);
                        return;
                    }
                }
            }

            base.PushToStart(job);
        }

        private void OnVersionLimitationsChanged(object sender, VersionLimitations versionLimitations)
        {
            // The base read is used because the override would already lower the value against the
            // old limits, making the check below always pass.
            var config = base.ReadConfiguration();

            if (CheckRollupLimits(versionLimitations, config))
            {
                return;
            }

            // The config passed here has already been lowered, so the override's own check passes
            // (when the manager's current limits match those in the event) and the base write
            // saves it.
            WriteConfiguration(config);
        }

        /// <summary>
        /// Returns true when nothing changed, including when limits are disabled or there is no
        /// rollup entry; returns false only after lowering the rollup entry's MaxConcurrentJobs in
        /// place.
        /// </summary>
        private static bool CheckRollupLimits(VersionLimitations versionLimitations, BackgroundJobServiceConfiguration configuration)
        {
            var rollupLimitations = versionLimitations.RollupLimitations;

            if (!rollupLimitations.IsEnabled())
            {
                return true;
            }

            var originalMaxConcurrentCount = uint.MaxValue;
            // SingleOrDefault throws if the configuration holds more than one rollup entry.
            var jobSettings = configuration.BackgroundJobSettings.SingleOrDefault(jobSetting => jobSetting.JobType == BackgroundJobType.Rollup);

            if (jobSettings != null)
            {
                originalMaxConcurrentCount = jobSettings.MaxConcurrentJobs;
            }

            var maxNumberOfSimultaneousRollups = rollupLimitations.MaxNumberOfSimultaneousRollups;

            // Values equal to or below the limit are left as they are.
            if ((jobSettings != null) && (originalMaxConcurrentCount > maxNumberOfSimultaneousRollups))
            {
                jobSettings.MaxConcurrentJobs = maxNumberOfSimultaneousRollups;
                _logger.Info("Number of simultaneous rollups was reduced to {0}", maxNumberOfSimultaneousRollups);

                return false;
            }

            return true;
        }
    }
}
