/*
 * Enforces a retention-policy range check on top of the rollup service's configuration handling.
 * Writes, applies and validity checks reject a disallowed policy by letting the validator's
 * exception propagate. Reads instead swap a rejected policy for the default and log a warning.
 * When version limitations change, the stored configuration is re-read, corrected the same way and
 * written back through the base methods.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;

namespace Replay.Core.Implementation.Rollup
{
    [RestoreAfter(typeof(ILicenseService))]
    [BackupConfigurationName(typeof(RollupService))]
    public class LimitedRollupService : RollupService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IRetentionPolicyRangeValidator _retentionPolicyRangeValidator;

        public LimitedRollupService(IConfigurationService configurationService, IBackgroundJobService backgroundJobService,
            INightlyJobsService nightlyJobsService, IAgentsProvider agentsProvider, IRecoveryPointsProvider recoveryPointsProvider,
            IWhiteLabelingService whiteLabelingService, IEventGenerator eventGenerator, IVersionLimitationManager versionLimitationManager, IRetentionPolicyRangeValidator retentionPolicyRangeValidator)
            : base(configurationService, backgroundJobService, nightlyJobsService, agentsProvider, recoveryPointsProvider,
                   eventGenerator, whiteLabelingService)
        {
            // The constructor subscribes to limitation changes, so stored settings are rechecked
            // whenever the allowed range may have shifted.
            versionLimitationManager.VersionLimitationsChanged += OnVersionLimitationsChanged;
            _retentionPolicyRangeValidator = retentionPolicyRangeValidator;
        }

        /// <summary>
        /// Unlike ReadConfiguration, a rejected policy fails the whole write here, and nothing
        /// reaches the base store.
        /// </summary>
        public override void WriteConfiguration(RollupServiceConfiguration config)
        {
            ThrowIfConfigurationIsNotAllowed(config);
            base.WriteConfiguration(config);
        }

        public override RollupServiceConfiguration ReadConfiguration()
        {
            RollupServiceConfiguration configurationRead = base.ReadConfiguration();
            try
            {
                // Only ApplianceRestrictionException is caught; any other exception from the
                // validator still escapes to the caller.
                ThrowIfConfigurationIsNotAllowed(configurationRead);
            }
            catch (ApplianceRestrictionException e)
            {
                // Only Policy is reset; every other setting from the stored configuration is
                // returned unchanged.
                configurationRead.Policy = RetentionPolicyFactory.GetDefaultRetentionPolicy();
                _logger.WarnException(e, "Identified attempt to use configuration of rollup service that is not allowed for this product. Default configuration will be used.");
            }
            return configurationRead;
        }

        protected override void ApplyConfiguration(RollupServiceConfiguration oldConfiguration, RollupServiceConfiguration newConfiguration)
        {
            ThrowIfConfigurationIsNotAllowed(newConfiguration);
            base.ApplyConfiguration(oldConfiguration, newConfiguration);
        }

        protected override void CheckConfigurationIsValid(RollupServiceConfiguration config)
        {
            // Base validation runs first, so its errors take precedence over the range check.
            base.CheckConfigurationIsValid(config);
            ThrowIfConfigurationIsNotAllowed(config);
        }

        private void OnVersionLimitationsChanged(object sender, VersionLimitations versionLimitations)
        {
            // This uses the base read, which skips the substitution and logging in the override;
            // the check below repeats them once.
            RollupServiceConfiguration configurationRead = base.ReadConfiguration();
            try
            {
                ThrowIfConfigurationIsNotAllowed(configurationRead);
            }
            catch (ApplianceRestrictionException e)
            {
                configurationRead.Policy = RetentionPolicyFactory.GetDefaultRetentionPolicy();
                _logger.WarnException(e, "Identified attempt to use configuration of rollup service that is not allowed for this product. Default configuration will be used.");
            }
            // The configuration is written back even when it passed. The base method is used so
            // the range check is not run a second time.
            base.WriteConfiguration(configurationRead);
        }

        private void ThrowIfConfigurationIsNotAllowed(RollupServiceConfiguration configuration)
        {
            // The check is limited to the Policy property of the configuration.
            _retentionPolicyRangeValidator.ValidateRetentionPolicyRange(configuration.Policy);
        }
    }
}
